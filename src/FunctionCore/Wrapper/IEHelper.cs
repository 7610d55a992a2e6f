/*
 * Three wrappers that each call the engine's DelFromWebCache on one path with a fixed container
 * name and return its result unchanged.
 */
namespace FunctionCore.Wrapper
{
    // The web cache database's containers are emptied by the erase engine.
    public static class IEHelper
    {
        /// <summary>
        /// log must stay referenced until the call returns, because the engine may call it during
        /// the call.
        /// </summary>
        public static int DelHistoryFromWebCacheV01(string path, ServiceInterface.NativeMethods.LogCallback log)
        {
            return ServiceInterface.NativeMethods.DelFromWebCache(path, "History", log);
        }

        public static int DelCacheFromWebCacheV01(string path, ServiceInterface.NativeMethods.LogCallback log)
        {
            return ServiceInterface.NativeMethods.DelFromWebCache(path, "Content", log);
        }

        public static int DelCookiesFromWebCacheV01(string path, ServiceInterface.NativeMethods.LogCallback log)
        {
            return ServiceInterface.NativeMethods.DelFromWebCache(path, "Cookies", log);
        }
    }
}
