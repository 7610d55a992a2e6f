/*
 * WCF service whose only contract operation, Ping, always answers true; the static pair starts and
 * stops the engine's EAL outside the contract.
 */
using FunctionCore.ServiceInterface;

namespace SafeEraseAgent
{
    public class SafeEraseEal : ISafeEraseEAL
    {
        public bool Ping()
        {
            return true;
        }

        public static bool InitEal()
        {
            return NativeMethods.InitEal();
        }

        public static bool DeinitEal()
        {
            return NativeMethods.DeinitEal();
        }
    }
}
