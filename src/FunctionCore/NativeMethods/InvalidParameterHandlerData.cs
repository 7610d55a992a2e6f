/*
 * Sequential UTF-16 layout of the expression, function, file and line reported by the engine's
 * invalid-parameter handler. Each string is an inline 260-character buffer, so longer text is cut
 * off, and Serializable lets the struct travel to ExceptionCallback.
 */
using System;
using System.Runtime.InteropServices;

namespace FunctionCore.NativeMethods
{
    [Serializable]
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct InvalidParameterHandlerData
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string expression;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string function;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string file;
        public uint line;
    }
}
