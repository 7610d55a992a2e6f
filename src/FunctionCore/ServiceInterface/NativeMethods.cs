/*
 * P/Invoke surface of the erase engine library: erase, trash, unerase and web cache entry points,
 * the delegates the engine calls back through, and the structures those callbacks point at. An
 * engine callback receives an IntPtr to one of the structures here, which is read with the
 * matching layout, so the structs must keep the engine's field order and sizes. The prompt and
 * invalid-parameter handlers are installed once and kept by the engine, while job callbacks and
 * the free-space parameter block are passed per call. The two WTS imports reach the Windows
 * terminal services API.
 */
using System;
using System.Runtime.InteropServices;

namespace FunctionCore.ServiceInterface
{
    public static class NativeMethods
    {
        /// <summary>
        /// Library name without extension; the loader adds .dll and searches the usual paths.
        /// </summary>
        private const string Engine = "SafeEraseEngine";
        /// <summary>
        /// Character count of each inline string buffer, which is 520 bytes in UTF-16.
        /// </summary>
        private const int MaxPath = 260;

        /// <summary>
        /// The explicit values are what the engine receives; renumbering them changes which method
        /// it runs.
        /// </summary>
        public enum ESafeEraseMethode
        {
            OnePassZero = 0,
            OnePassRandom = 1,
            DoD5220_22M = 2,
            Gutmann = 3
        }

        /// <summary>
        /// Returned from the prompt callback to the engine, so these numbers must match the
        /// engine's.
        /// </summary>
        public enum ESafeErasePromptAnswer
        {
            Retry = 0,
            Skip = 1,
            Quit = 2
        }

        /// <summary>
        /// The IntPtr points at one of the callback structures below. Without
        /// UnmanagedFunctionPointer these delegates use the platform default calling convention,
        /// unlike LogCallback.
        /// </summary>
        public delegate int EngineCallback(IntPtr param);

        public delegate ESafeErasePromptAnswer PromptCallback(IntPtr param);

        public delegate void InvalidParameterCallback(IntPtr param);

        /// <summary>
        /// Cdecl and Unicode: the engine calls it with UTF-16 text, and the bool result is
        /// marshalled as a 4-byte BOOL.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public delegate bool LogCallback(string logEntry);

        /// <summary>
        /// bool fields marshal as 4-byte Win32 BOOLs by default, so each one takes four bytes and
        /// shifts the offsets of the fields after it.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct LISTEARSE_CALLBACK
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MaxPath)] public string szItemName;
            public int iItemCurr;
            public int iItemTotal;
            public int iPassCurr;
            public int iPassTotal;
            public int iProgress;
            public bool bIsItemFound;
            public bool bIsItemDone;
            public bool bIsErrorOccurred;
            public uint dwWin32Error;
            public bool bIsItemErase;
            public long llItemDoneSize;
            public long llTotalBytesA;
            public int eProcessStep;
            public bool bCheckForCancelOnly;
            public bool bIsStepChange;
            public int iTimeRemain;
        }

        // The engine hands a LISTEARSE_CALLBACK to the move callback too; this is its leading part.
        [Serializable]
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct _LISTMOVE_CALLBACK
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MaxPath)] public string szItemName;
            public int iItemCurr;
            public int iItemTotal;
            public int iPassCurr;
            public int iPassTotal;
            public int iProgress;
            public bool bIsItemFound;
            public bool bIsItemDone;
            public bool bIsErrorOccurred;
            /// <summary>
            /// These fields must keep the same types and order as the first ten of
            /// LISTEARSE_CALLBACK, or the values are read from the wrong offsets.
            /// </summary>
            public uint dwWin32Error;
        }

        [Serializable]
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct _DISKEARSE_CALLBACK
        {
            public long llBytesDone;
            public long llBytesTotal;
            public uint dwDiskId;
            public uint dwRegionNumber;
            public int iPassCurr;
            public int iPassTotal;
            public int iProgress;
            public bool bIsErrorOccurred;
            public uint dwWin32Error;
        }

        /// <summary>
        /// Unlike the list and disk structures, this one is not Serializable; its WCF counterpart
        /// is FreespaceWipingEventArgs.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct FREESPACEWIPING_CALLBACK
        {
            public long llFSRecordTotal;
            public long llClusterTipFileCurr;
            public long llClusterTipFileTotal;
            public long llFreeClusterTotalBytesE;
            public long llFreeFSRecordCurr;
            public long llFreeFSRecordTotal;
            public long llFreeFSTotalBytesE;
            public long llFreeSpaceClusterCurr;
            public long llFreeSpaceClusterTotal;
            public long llTotalBytesA;
            public long llTotalBytesE;
            public uint dwWin32Error;
            public int iProgress;
            public int iPassCurr;
            public int iPassTotal;
            public int iDiskId;
            public int iRegionId;
            public int eProcessStep;
            public bool bIsStepChange;
            public int iTimeRemain;
            public bool bCheckForCancelOnly;
            public bool bIsErrorOccurred;
            public uint dwSeError;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MaxPath)] public string szClusterTipFileName;
        }

        /// <summary>
        /// Its three fields match UneraseCallback's foundCount, progress and fileName arguments.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct ANALYZE_CALLBACK
        {
            public ulong ullFoundCount;
            public int iProgress;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MaxPath)] public string szFilename;
        }

        [Serializable]
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct PROMPT_CALLBACK
        {
            public uint dwWin32Error;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MaxPath)] public string szItemName;
        }

        /// <summary>
        /// Passed by ref to EraseFreespace. Here bIsDoFreeSpace comes before bIsDoFsRecords, the
        /// reverse of ISafeErase.EraseFreespace's parameter order, so set the fields by name.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct _ERASEFREESPACE_PARAM
        {
            public uint dwDiskId;
            public uint dwRegionNumber;
            public ESafeEraseMethode sem;
            public bool bAnalyzeOnly;
            public bool bIsDoClusterTips;
            public bool bIsDoFreeSpace;
            public bool bIsDoFsRecords;
            /// <summary>
            /// Marshalled as a function pointer; the delegate must stay referenced for as long as
            /// the engine may call it.
            /// </summary>
            public EngineCallback cb;
        }

        // The engine keeps these two; holding them here keeps the GC from collecting them.
        private static PromptCallback userPrompt;
        private static InvalidParameterCallback invalidParameterHandler;

        /// <summary>
        /// Stores the delegate before handing it over, so it is already reachable when the engine
        /// keeps the pointer. Installing again releases the previous delegate to the GC.
        /// </summary>
        public static void InstallUserPrompt(PromptCallback callback)
        {
            userPrompt = callback;
            InstallUserPromptNative(callback);
        }

        /// <summary>
        /// Same pattern as InstallUserPrompt, for the engine's invalid-parameter handler.
        /// </summary>
        public static void InstallInvalidParameterHandler(InvalidParameterCallback callback)
        {
            invalidParameterHandler = callback;
            InstallInvalidParameterHandlerNative(callback);
        }

        [DllImport(Engine, EntryPoint = "InstallUserPrompt")]
        private static extern void InstallUserPromptNative(PromptCallback callback);

        [DllImport(Engine, EntryPoint = "InstallInvalidParameterHandler")]
        private static extern void InstallInvalidParameterHandlerNative(InvalidParameterCallback callback);

        [DllImport(Engine)]
        public static extern bool InitEal();

        [DllImport(Engine)]
        public static extern bool DeinitEal();

        /// <summary>
        /// Fills fileList and count; those same two values are what FreeTrashFiles takes.
        /// </summary>
        [DllImport(Engine, CharSet = CharSet.Unicode)]
        public static extern IntPtr ListTrashFiles(string szUserSid, ref IntPtr fileList, ref uint count,
            bool bgetRecycleBinFolderPerDrive);

        [DllImport(Engine)]
        public static extern void FreeTrashFiles(IntPtr fileList, uint count);

        [DllImport(Engine, CharSet = CharSet.Unicode)]
        public static extern bool ProcessTrash(string szUserSid, ESafeEraseMethode sem, bool bAnalyzeOnly,
            EngineCallback cb, bool ignoreSSD);

        [DllImport(Engine, CharSet = CharSet.Unicode)]
        public static extern bool RunList(string szList, ESafeEraseMethode sem, bool bAnalyzeOnly,
            EngineCallback cb, bool ignoreSSD);

        [DllImport(Engine, CharSet = CharSet.Unicode)]
        public static extern bool MoveFiles(string szList, string szTarget, ESafeEraseMethode sem,
            EngineCallback cb, bool ignoreSSD);

        [DllImport(Engine, CharSet = CharSet.Unicode)]
        public static extern bool EraseRegion(uint dwDriveId, uint dwRegionNumber, ESafeEraseMethode sem,
            bool bAnalyzeOnly, string szReportPath, EngineCallback cb, bool ignoreSSD);

        [DllImport(Engine)]
        public static extern bool EraseDisk(uint dwDriveId, ESafeEraseMethode sem, bool bAnalyzeOnly,
            EngineCallback cb, bool ignoreSSD);

        [DllImport(Engine)]
        public static extern bool EraseFreespace(ref _ERASEFREESPACE_PARAM param, bool ignoreSSD);

        [DllImport(Engine)]
        public static extern bool UneraseAnalyze(uint dwDriveId, uint dwRegionNumber, EngineCallback cb);

        [DllImport(Engine)]
        public static extern int GetMaxActionPossible();

        [DllImport(Engine)]
        public static extern void SetUpdateInterval(int interval);

        /// <summary>
        /// szContainer names the web cache container to empty; IEHelper passes History, Content or
        /// Cookies, and log receives the engine's messages.
        /// </summary>
        [DllImport(Engine, CharSet = CharSet.Unicode)]
        public static extern int DelFromWebCache(string szPath, string szContainer, LogCallback log);

        /// <summary>
        /// Session id of the physical console, or 0xFFFFFFFF when no session is attached to it.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern uint WTSGetActiveConsoleSessionId();

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report why no token came back; a token that
        /// does come back is a handle the caller must close.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true)]
        public static extern bool WTSQueryUserToken(uint sessionId, ref IntPtr token);
    }
}
