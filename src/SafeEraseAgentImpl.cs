/*
 * Carries out the agent contract's operations: it toggles the shared pause flag, sets LogClass
 * options and writes engine logging settings into a versioned HKLM registry key. The Init methods
 * set the ProcessRegistryBaseKey environment variable and write values, and the DeInit methods
 * remove those same values. The logging setup expects SetLogging to have supplied
 * LogClass.LogDirectory first, unless the directory is passed in. Other members clear browser
 * web-cache data, list locking processes, copy files and report the running agent's file version,
 * mostly reporting failure as a return value rather than an exception.
 */
using FunctionCore;
using FunctionCore.NativeMethods;
using FunctionCore.Utilities;
using FunctionCore.Wrapper;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace SafeEraseAgent
{
    public class SafeEraseAgentImpl : FunctionCore.ServiceInterface.ISafeEraseAgent
    {
        /// <summary>
        /// Set only by SetLogging and shared by all instances.
        /// </summary>
        public static string prod { get; private set; }

        /// <summary>
        /// Both pause methods only change the static flag and always return true.
        /// </summary>
        public bool PauseEngine()
        {
            SafeEraseAgent.PauseEngine = true;
            return true;
        }

        public bool ContinueEngine()
        {
            SafeEraseAgent.PauseEngine = false;
            return true;
        }

        /// <summary>
        /// LogDirectory stored here is what InitDiskImageBaseLog and InitOOSEEngineLog combine with
        /// their file names, so call this first.
        /// </summary>
        public bool SetLogging(bool guiLog, string logDirectory, string product)
        {
            prod          = product;
            LogClass.LogGui = guiLog;
            LogClass.LogDirectory = logDirectory;
            return true;
        }

        public bool WriteToLog(string logEntry)
        {
            LogClass.WriteToLog(logEntry);
            return true;
        }

        /// <summary>
        /// The environment variable is set before the try, so it stays set even when the registry
        /// write fails. CreateSubKey opens or creates the key under HKLM, and a lack of write
        /// access ends in false.
        /// </summary>
        public bool InitDiskImageBaseLog()
        {
            Environment.SetEnvironmentVariable("ProcessRegistryBaseKey",
                "SOFTWARE\\ALRITRA\\ALRITRA SafeErase\\" + Constants.MajorVersion, EnvironmentVariableTarget.Process);
            try
            {
                RegistryKey rg = Microsoft.Win32.Registry.LocalMachine;
                RegistryKey rgSetKey = rg.CreateSubKey("SOFTWARE\\ALRITRA\\ALRITRA SafeErase\\" + Constants.MajorVersion);

                rgSetKey.SetValue("LogFile", Path.Combine(LogClass.LogDirectory, "DI_Engine.log"));
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The log name uses the format Engine_yyyy-MM-dd.log under the current culture, so a
        /// culture with a non-Gregorian calendar yields different year digits.
        /// </summary>
        public bool InitOOSEEngineLog()
        {
            Environment.SetEnvironmentVariable("ProcessRegistryBaseKey",
                "SOFTWARE\\ALRITRA\\ALRITRA SafeErase\\" + Constants.MajorVersion, EnvironmentVariableTarget.Process);
            string logFileName = "Engine_" + DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.CurrentCulture) + ".log";
            try
            {
                RegistryKey rg = Microsoft.Win32.Registry.LocalMachine;
                // Each CreateSubKey reopens the same key, so all six values land together. The int
                // values are stored as DWORD; __LogLevel__ states the kind explicitly.
                RegistryKey rg2 = rg.CreateSubKey("SOFTWARE\\ALRITRA\\ALRITRA SafeErase\\" + Constants.MajorVersion);
                rg2.SetValue("__LogFile__", Path.Combine(LogClass.LogDirectory, logFileName));
                rg2 = rg.CreateSubKey("SOFTWARE\\ALRITRA\\ALRITRA SafeErase\\" + Constants.MajorVersion);
                rg2.SetValue("__LogLevel__", 15, Microsoft.Win32.RegistryValueKind.DWord);
                rg2 = rg.CreateSubKey("SOFTWARE\\ALRITRA\\ALRITRA SafeErase\\" + Constants.MajorVersion);
                rg2.SetValue("__LogNoEncrypt_@@__", 1298);
                rg2 = rg.CreateSubKey("SOFTWARE\\ALRITRA\\ALRITRA SafeErase\\" + Constants.MajorVersion);
                rg2.SetValue("__LogToFile__", 1);
                rg2 = rg.CreateSubKey("SOFTWARE\\ALRITRA\\ALRITRA SafeErase\\" + Constants.MajorVersion);
                rg2.SetValue("__NoFlush__", 0);
                rg2 = rg.CreateSubKey("SOFTWARE\\ALRITRA\\ALRITRA SafeErase\\" + Constants.MajorVersion);
                rg2.SetValue("__OpenConsole__", 0);
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same as InitDiskImageBaseLog, but the directory comes from the caller instead of
        /// LogClass.
        /// </summary>
        public bool InitDiskImageBaseLog2(string LogDirectory)
        {
            Environment.SetEnvironmentVariable("ProcessRegistryBaseKey",
                "SOFTWARE\\ALRITRA\\ALRITRA SafeErase\\" + Constants.MajorVersion, EnvironmentVariableTarget.Process);
            try
            {
                RegistryKey rg = Microsoft.Win32.Registry.LocalMachine;
                RegistryKey rgSetKey = rg.CreateSubKey("SOFTWARE\\ALRITRA\\ALRITRA SafeErase\\" + Constants.MajorVersion);

                rgSetKey.SetValue("LogFile", Path.Combine(LogDirectory, "DI_Engine.log"));
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same as InitOOSEEngineLog, except the directory comes from the caller and __NoFlush__ is
        /// written as 1 instead of 0.
        /// </summary>
        public bool InitOOSEEngineLog2(string LogDirectory)
        {
            Environment.SetEnvironmentVariable("ProcessRegistryBaseKey",
                "SOFTWARE\\ALRITRA\\ALRITRA SafeErase\\" + Constants.MajorVersion, EnvironmentVariableTarget.Process);
            string logFileName = "Engine_" + DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.CurrentCulture) + ".log";
            try
            {
                RegistryKey rg = Microsoft.Win32.Registry.LocalMachine;
                RegistryKey rg2 = rg.CreateSubKey("SOFTWARE\\ALRITRA\\ALRITRA SafeErase\\" + Constants.MajorVersion);
                rg2.SetValue("__LogFile__", Path.Combine(LogDirectory, logFileName));
                rg2 = rg.CreateSubKey("SOFTWARE\\ALRITRA\\ALRITRA SafeErase\\" + Constants.MajorVersion);
                rg2.SetValue("__LogLevel__", 15, Microsoft.Win32.RegistryValueKind.DWord);
                rg2 = rg.CreateSubKey("SOFTWARE\\ALRITRA\\ALRITRA SafeErase\\" + Constants.MajorVersion);
                rg2.SetValue("__LogNoEncrypt_@@__", 1298);
                rg2 = rg.CreateSubKey("SOFTWARE\\ALRITRA\\ALRITRA SafeErase\\" + Constants.MajorVersion);
                rg2.SetValue("__LogToFile__", 1);
                rg2 = rg.CreateSubKey("SOFTWARE\\ALRITRA\\ALRITRA SafeErase\\" + Constants.MajorVersion);
                rg2.SetValue("__NoFlush__", 1);
                rg2 = rg.CreateSubKey("SOFTWARE\\ALRITRA\\ALRITRA SafeErase\\" + Constants.MajorVersion);
                rg2.SetValue("__OpenConsole__", 0);
            }
            catch
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// When the key does not exist, OpenSubKey returns null and GetValue throws, which ends in
        /// false. The existence check avoids the exception DeleteValue raises for a missing value.
        /// </summary>
        public bool DeInitDiskImageBaseLog()
        {
            try
            {
                RegistryKey rg2 = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\ALRITRA\\ALRITRA SafeErase\\" + Constants.MajorVersion, true);
                if (rg2.GetValue("LogFile") != null)
                {
                    rg2.DeleteValue("LogFile");
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Removes the six values InitOOSEEngineLog writes, skipping any that are absent; the
        /// environment variable is left as it is.
        /// </summary>
        public bool DeInitOOSEEngineLog()
        {
            try
            {
                RegistryKey rg2 = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\ALRITRA\\ALRITRA SafeErase\\" + Constants.MajorVersion, true);

                if (rg2.GetValue("__LogFile__") != null)
                {
                    rg2.DeleteValue("__LogFile__");
                }

                if (rg2.GetValue("__LogLevel__") != null)
                {
                    rg2.DeleteValue("__LogLevel__");
                }

                if (rg2.GetValue("__LogNoEncrypt_@@__") != null)
                {
                    rg2.DeleteValue("__LogNoEncrypt_@@__");
                }
                if (rg2.GetValue("__LogToFile__") != null)
                {
                    rg2.DeleteValue("__LogToFile__");
                }

                if (rg2.GetValue("__NoFlush__") != null)
                {
                    rg2.DeleteValue("__NoFlush__");
                }

                if (rg2.GetValue("__OpenConsole__") != null)
                {
                    rg2.DeleteValue("__OpenConsole__");
                }
            }
            catch
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Always true, so a client can confirm that the agent endpoint answers.
        /// </summary>
        public bool Ping()
        {
            return true;
        }

        /// <summary>
        /// toDelete must match "history", "cache" or "cookies" exactly, case included, and anything
        /// else returns 1. The helpers' results pass through unchanged, and WriteToLog is handed to
        /// them for logging.
        /// </summary>
        public int DelFromWebcacheV01(string path, string toDelete)
        {
            try
            {
                if (toDelete == "history")
                    return IEHelper.DelHistoryFromWebCacheV01(path, WriteToLog);
                else if (toDelete == "cache")
                    return IEHelper.DelCacheFromWebCacheV01(path, WriteToLog);
                else if (toDelete == "cookies")
                    return IEHelper.DelCookiesFromWebCacheV01(path, WriteToLog);
                return 1; // Error
            }
            catch (Exception ex)
            {
                WriteToLog(ex.ToString());
                return 1;
            }
        }

        public List<string> WhoIsLocking(string path)
        {
            return FileUtil.WhoIsLocking(path);
        }

        /// <summary>
        /// Target is deleted before the copy, so if the copy then fails, the old target is gone and
        /// false is returned.
        /// </summary>
        public bool CopyTempfileToTarget(string tempfile, string target)
        {
            try
            {
                if (File.Exists(target))
                {
                    File.Delete(target);
                }
                File.Copy(tempfile, target, true);
                return true;
            }
            catch(Exception ex)
            {
                LogClass.WriteToLog(ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Takes the first process named SafeEraseAgent; with none, indexing throws and the catch
        /// runs. A file version that cannot be parsed gives null.
        /// </summary>
        public Version GetRunningAgentVersion()
        {
            try
            {
                var fvi = Process.GetProcessesByName("SafeEraseAgent")[0].MainModule.FileVersionInfo.FileVersion;
                Version ver = null;
                Version.TryParse(fvi, out ver);
                return ver;
            }
            catch(Exception ex)
            {
                LogClass.WriteToLog(ex.Message);
                Version ver = null;
                // Version.TryParse needs at least major and minor, so "0" fails and this path also
                // returns null.
                Version.TryParse("0", out ver);
                return ver;
            }
        }
    }
}
