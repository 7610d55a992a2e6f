/*
 * Runs an external expansion tool, chosen by whether the OS is 64-bit, and reduces its exit code
 * to a success check. Expand writes a whole expanded file into a new temp file, and ApplyDelta
 * builds a target file from a source file and a delta file.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace SafeEraseAgent
{
    public static class SxsExpand
    {
        private static int CallSxsExp(string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo(Environment.Is64BitOperatingSystem ? "SxsExp64.exe" : "SxsExp32.exe", arguments)
            {
                RedirectStandardError = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            }))
            {
                // Every nonzero exit code and a null process collapse to int.MaxValue, so callers
                // can only test the result against 0.
                if (process == null) return int.MaxValue;
                process.WaitForExit();
                if (process.ExitCode == 0) return process.ExitCode;
                return int.MaxValue;
            }
        }

        /// <summary>
        /// Returns the path of a new temp file holding the expanded data, or null if the tool
        /// failed; the temp file is then deleted here.
        /// </summary>
        public static string Expand(string filename)
        {
            string tempFile = Path.GetTempFileName();
            int result = CallSxsExp("\"" + filename + "\" \"" + tempFile + "\"");
            // GetTempFileName has already created an empty file, so on failure it is removed here;
            // on success the caller owns the temp file and must delete it.
            if (result != 0) File.Delete(tempFile);
            return result == 0 ? tempFile : null;
        }

        public static bool ApplyDelta(string sourceFile, string deltaFile, string targetFile)
        {
            int result = CallSxsExp(" /d \"" + sourceFile + "\" \"" + deltaFile + "\" \"" + targetFile + "\"");
            return result == 0;
        }
    }
}
