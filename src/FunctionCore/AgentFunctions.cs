/*
 * Builds a WinPE boot image from the recovery image file under System32\recovery. Each public step
 * either runs a Windows tool (DISM, reg) or edits files under the folder where that image is
 * mounted, and most of them report failure as false instead of throwing. The mount folder made by
 * PrepareRecoveryWim links the steps: packages, side-by-side assemblies, .reg files, start.cmd and
 * winpeshl.ini must all be written into it while it is mounted. UnmountRecoveryWim then commits
 * everything to the image. When WinPE boots, that folder's root is drive X:\, the drive that
 * start.cmd and FixupRegFiles point at.
 */
using System;
using System.IO;
using System.Text;
using SafeEraseAgent;

namespace FunctionCore
{
    /// <summary>
    /// The steps that build the WinPE boot environment, each through the Windows tool its name implies.
    /// </summary>
    public static class AgentFunctions
    {
        /// <summary>
        /// Registry key exported as a whole, as a fixed-name .reg file in the image root beside the
        /// one ExportProductRegistry writes.
        /// </summary>
        private const string SafeEraseRegistryKey = "HKLM\\SOFTWARE\\ALRITRA\\ALRITRA SafeErase";

        /// <summary>
        /// True only when ExecuteProcess returns 0 for the command; its two null arguments are
        /// passed through unchanged.
        /// </summary>
        private static bool Run(string command, string parameter)
        {
            return SafeErase.ExecuteProcess(command, parameter, null, null) == 0;
        }

        /// <summary>
        /// Folder name in the ADK package tree and the architecture of the side-by-side assemblies.
        /// It follows the operating system, so a 32-bit process on 64-bit Windows still gets amd64.
        /// </summary>
        private static string Architecture
        {
            get { return Environment.Is64BitOperatingSystem ? "amd64" : "x86"; }
        }

        /// <summary>
        /// The cancel flag is read once, before DISM starts; setting it later does not stop a
        /// repair that is already running.
        /// </summary>
        public static bool MakeSystemConsistent(ref bool cancel)
        {
            return !cancel && Run("DISM.exe", "/Online /Cleanup-Image /RestoreHealth");
        }

        public static bool PrepareRecoveryWim(out string mountedDir, out string mountedWim, ref bool cancel)
        {
            // The ticks in hex make the folder name differ from call to call; for example, 255
            // ticks gives winre-mountFF.
            mountedDir = Path.Combine(Path.GetTempPath(), "winre-mount" + DateTime.Now.Ticks.ToString("X"));
            mountedWim = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "recovery",
                "winre_new.wim");
            Directory.CreateDirectory(mountedDir);
            // The mount folder is created even when the image file is missing, and in that case
            // the result is false.
            return File.Exists(mountedWim);
        }

        public static bool MountRecoveryWim(string mountedDir, string mountedWim)
        {
            // Only image index 1 is mounted. The quotes keep each path one argument even when it
            // contains spaces.
            return Run("DISM.exe", "/Mount-Wim /WimFile:\"" + mountedWim + "\" /Index:1 /MountDir:\"" + mountedDir + "\"");
        }

        public static bool UnmountRecoveryWim(string mountedDir)
        {
            // /Commit writes every change made under mountedDir back into the image file, so all
            // editing steps must come before this call.
            return Run("DISM.exe", "/Unmount-Wim /MountDir:\"" + mountedDir + "\" /Commit");
        }

        public static bool AddOptionalPePackage(string adk, string mountedDir)
        {
            // For adk C:\ADK on 64-bit Windows this yields C:\ADK\Windows Preinstallation
            // Environment\amd64\WinPE_OCs\.
            var ocs = adk + "\\Windows Preinstallation Environment\\" + Architecture + "\\WinPE_OCs\\";
            foreach (var package in new[] { "WinPE-WMI", "WinPE-NetFx" })
            {
                // Packages are added in the listed order, and the loop stops at the first failure;
                // packages already added stay in the mounted image.
                if (!Run("DISM.exe", "/Image:\"" + mountedDir + "\" /Add-Package /PackagePath:\"" + ocs + package + ".cab\""))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Copies the side-by-side assemblies the GUI needs beside WinPE's own (common controls, GDI+).
        /// </summary>
        public static bool CopyAdditionalSystemDlls(string mountedDir)
        {
            try
            {
                // Both assembly families are collected first, then copied in one pass by
                // CopyFileList.
                var sxs = new SxsExtract();
                sxs.RecurseManifestHierarchy("Microsoft.Windows.Common-Controls", "6595b64144ccf1df", Architecture, "none", "*");
                sxs.RecurseManifestHierarchy("Microsoft.Windows.GdiPlus", "6595b64144ccf1df", Architecture, "none", "*");
                sxs.CopyFileList(Path.Combine(mountedDir, "Windows", "WinSxS"));
                return true;
            }
            catch (Exception ex)
            {
                LogClass.WriteToLog(ex.ToString());
                return false;
            }
            finally
            {
                // Temporary files are removed both on success and after a logged exception.
                SxsExtract.CleanupTempFiles();
            }
        }

        /// <summary>
        /// Recursive copy that overwrites existing files. The destination is created even when the
        /// source is empty, and a missing source throws instead of returning false.
        /// </summary>
        public static void CopyFolder(string sourceFolder, string destFolder)
        {
            Directory.CreateDirectory(destFolder);
            foreach (var file in Directory.GetFiles(sourceFolder))
                File.Copy(file, Path.Combine(destFolder, Path.GetFileName(file)), true);
            foreach (var folder in Directory.GetDirectories(sourceFolder))
                CopyFolder(folder, Path.Combine(destFolder, Path.GetFileName(folder)));
        }

        public static bool ExportSafeEraseRegistry(string mountedDir, string fileName)
        {
            return Run("reg.exe", "export \"" + SafeEraseRegistryKey + "\" \"" + Path.Combine(mountedDir, "ALRITRA SafeErase.reg") + "\" /y");
        }

        public static bool ExportProductRegistry(string mountedDir, string fileName)
        {
            // The key is the vendor key's subkey named fileName; for example, fileName Product is
            // exported to mountedDir\Product.reg.
            return Run("reg.exe", "export \"HKLM\\SOFTWARE\\ALRITRA\\" + fileName + "\" \"" + Path.Combine(mountedDir, fileName + ".reg") + "\" /y");
        }

        /// <summary>
        /// Points the product folder in the exported .reg files at its place in the image, X:\startupName.
        /// </summary>
        public static bool FixupRegFiles(string mountedDir, string productDirectory, string startupName)
        {
            try
            {
                // .reg files store backslashes doubled, so the search text is doubled too:
                // C:\Program Files\Product becomes C:\\Program Files\\Product and is replaced by
                // X:\\Product. The replace is case-sensitive. An empty productDirectory makes it
                // throw, which ends in false.
                var from = productDirectory.TrimEnd('\\').Replace("\\", "\\\\");
                var to = ("X:\\" + startupName).Replace("\\", "\\\\");
                // Only .reg files in the top folder are rewritten, and each is saved back as
                // UTF-16.
                foreach (var regFile in Directory.GetFiles(mountedDir, "*.reg"))
                {
                    var text = File.ReadAllText(regFile);
                    File.WriteAllText(regFile, text.Replace(from, to), Encoding.Unicode);
                }

                return true;
            }
            catch (Exception ex)
            {
                LogClass.WriteToLog(ex.ToString());
                return false;
            }
        }

        public static bool WriteStartCMD(string mountedDir, string startupExe)
        {
            // The %% escapes the for variable inside a batch file. The agent is started without
            // waiting, and the empty title stops start from taking its quoted path as a window
            // title. The startup program then runs in the foreground from X:\<name>\; for example,
            // Product.exe runs as X:\Product\Product.exe.
            return WriteFile(Path.Combine(mountedDir, "start.cmd"),
                "@echo off\r\n" +
                "for %%f in (X:\\*.reg) do reg import \"%%f\"\r\n" +
                "start \"\" \"X:\\Shared\\SafeEraseAgent\\SafeEraseAgent.exe\"\r\n" +
                "\"X:\\" + Path.GetFileNameWithoutExtension(startupExe) + "\\" + Path.GetFileName(startupExe) + "\"\r\n");
        }

        /// <summary>
        /// The LaunchApps entry makes WinPE run cmd /c X:\start.cmd at startup instead of its
        /// default shell.
        /// </summary>
        public static bool WriteWinpeshlINI(string mountedDir)
        {
            return WriteFile(Path.Combine(mountedDir, "Windows", "System32", "winpeshl.ini"),
                "[LaunchApps]\r\n%SYSTEMROOT%\\System32\\cmd.exe, /c X:\\start.cmd\r\n");
        }

        private static bool WriteFile(string path, string text)
        {
            try
            {
                // Creates System32 or any other missing parent folder inside the image; the text
                // is written in File.WriteAllText's default encoding.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, text);
                return true;
            }
            catch (Exception ex)
            {
                LogClass.WriteToLog(ex.ToString());
                return false;
            }
        }
    }
}
