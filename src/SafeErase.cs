/*
 * Exposes a per-session WCF service that drives native erase routines and builds a bootable
 * recovery image. Each long-running operation first stores the caller's callback channel in the
 * static SafeEraseAgent.Callback. It then calls into NativeMethods with one of the private
 * callbacks, which waits while SafeEraseAgent.PauseEngine is set, unmarshals the native progress
 * structure, forwards it to the client and maps the client's reply to 0 or 1. Named object lists
 * and the trash file list are per-session state: CreateObjectList, AddToObjectList and
 * EnumerateTrashFiles must fill them before RunList or GetTrashFile read them.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.Threading;
using FunctionCore;
using FunctionCore.ServiceInterface;

namespace SafeEraseAgent
{
    /// <summary>
    /// PerSession gives each client session its own instance, so the fields below are not shared
    /// between clients. Reentrant lets another call from the same session, such as
    /// CancelBootEnvironmentPrepare, run while this instance is making an outgoing callback.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Reentrant)]
    public class SafeErase : ISafeErase
    {
        /// <summary>
        /// Named path lists, keyed by list name. CreateObjectList and AddToObjectList build them,
        /// RunList consumes them and DeleteObjectList drops them.
        /// </summary>
        private Dictionary<string, List<string>> objectDictionary =
            new Dictionary<string, List<string>>();

        /// <summary>
        /// Filled by EnumerateTrashFiles and read by index through GetTrashFile; each enumeration
        /// replaces the previous contents.
        /// </summary>
        private List<string> TrashFiles = new List<string>();
        /// <summary>
        /// Set by CancelBootEnvironmentPrepare, polled between the steps of PrepareBootEnvironment
        /// and passed by ref into AgentFunctions so long steps can see it; reset in the finally
        /// block.
        /// </summary>
        private bool CancelPePrepare = false;

        public bool Ping()
        {
            return true;
        }

        /// <summary>
        /// Builds a WinPE image from the ADK, installs it as the new recovery image with the
        /// product and agent folders plus registry exports inside, then enables booting into it.
        /// Returns false on a failed step, or when any exception, including cancellation, is caught
        /// and logged.
        /// </summary>
        public bool PrepareBootEnvironment(string productDirectory, string adk, bool makeSystemConsistent,
            string startupExe)
        {
            // Initialised here so the finally block can test them even if an early step throws
            // before PrepareRecoveryWim fills them.
            var mountedDir = "";
            var mountedWim = "";
            try
            {
                SafeEraseAgent.Callback = OperationContext.Current.GetCallbackChannel<ISafeEraseCallback>();
                SafeEraseAgent.Callback.Callback(ServiceAction.CHECKING_ADK, 0, "PrepareBootEnvironment1");

                if (makeSystemConsistent)
                {
                    AgentFunctions.MakeSystemConsistent(ref CancelPePrepare);
                }

                if (CancelPePrepare)
                    throw new OperationCanceledException();

                //Backup old WinRE
                SafeEraseAgent.Callback.Callback(ServiceAction.BACKUP, 0, "PrepareBootEnvironment2");
                // The trailing space separates the architecture from the work directory in the
                // copype argument string, giving "amd64 <workDir>".
                var architecture = (Environment.Is64BitOperatingSystem) ? "amd64 " : "x86 ";
                // Uses the machine-level TEMP rather than the user's. The hex tick count gives
                // each run its own work folder.
                var workDir = Path.Combine(Environment.GetEnvironmentVariable("TEMP", EnvironmentVariableTarget.Machine),
                    ("winre-backup" + DateTime.Now.Ticks.ToString("X")));
                var recov = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "recovery");
                //new version of windows needs to be winpe-fied
                if (ExecuteProcess(adk + "\\Windows Preinstallation Environment\\copype.cmd", architecture + workDir,
                        adk + "\\Windows Preinstallation Environment", adk + "\\Deployment Tools\\x86\\oscdimg") != 0)
                    return false;

                // Keeps exactly one previous image: any older winre_old.wim is deleted first
                // because File.Move fails when the target exists.
                if (File.Exists(recov + "\\winre.wim"))
                {
                    if (File.Exists(recov + "\\winre_old.wim"))
                        File.Delete(recov + "\\winre_old.wim");

                    File.Move(recov + "\\winre.wim", recov + "\\winre_old.wim");
                }

                if (File.Exists(recov + "\\winre_new.wim"))
                    File.Delete(recov + "\\winre_new.wim");

                // The boot.wim that copype produced becomes winre_new.wim, which
                // PrepareRecoveryWim works from.
                File.Move(workDir + "\\media\\sources\\boot.wim", recov + "\\winre_new.wim");

                if (!AgentFunctions.PrepareRecoveryWim(out mountedDir, out mountedWim, ref CancelPePrepare))
                    throw new Exception("");
                if (CancelPePrepare)
                    throw new OperationCanceledException();

                SafeEraseAgent.Callback.Callback(ServiceAction.MOUNTING, 0, "PrepareBootEnvironment4");

                if (!AgentFunctions.MountRecoveryWim(mountedDir, mountedWim))
                    return false;
                if (CancelPePrepare)
                    throw new OperationCanceledException();

                SafeEraseAgent.Callback.Callback(ServiceAction.DISM_ADD, 0, "PrepareBootEnvironment5");

                // A missing optional package or extra DLLs is only logged; the build continues.
                if (!AgentFunctions.AddOptionalPePackage(adk, mountedDir))
                {
                    LogClass.WriteToLog("Can not import Net package from adk");
                }

                if (!AgentFunctions.CopyAdditionalSystemDlls(mountedDir))
                {
                    LogClass.WriteToLog("Can not copy additional system dlls");
                }

                if (CancelPePrepare)
                    throw new OperationCanceledException();

                SafeEraseAgent.Callback.Callback(ServiceAction.COPY, 0, "PrepareBootEnvironment6");
                AgentFunctions.CopyFolder(productDirectory,
                    Path.Combine(mountedDir, Path.GetFileNameWithoutExtension(startupExe)));
                // Copies the folder containing the first running process named SafeEraseAgent into
                // the image. This throws, and so returns false through the catch, if no such
                // process is found.
                AgentFunctions.CopyFolder(
                    Path.GetDirectoryName(System.Diagnostics.Process.GetProcessesByName("SafeEraseAgent")[0].MainModule
                        .FileName),
                    Path.Combine(mountedDir, "Shared\\SafeEraseAgent"));

                if (CancelPePrepare)
                    throw new OperationCanceledException();

                // Built from the last folder name of the product directory: for "C:\Apps\Foo" it
                // gives "ALRITRA Foo", which both registry exports receive.
                var fileName = "ALRITRA " + new DirectoryInfo(productDirectory).Name;

                if (!AgentFunctions.ExportSafeEraseRegistry(mountedDir, fileName))
                    return false;
                if (!AgentFunctions.ExportProductRegistry(mountedDir, fileName))
                    return false;

                if (!AgentFunctions.FixupRegFiles(mountedDir, productDirectory,
                        Path.GetFileNameWithoutExtension(startupExe)))
                    return false;

                if (!AgentFunctions.WriteStartCMD(mountedDir, startupExe))
                    return false;
                if (!AgentFunctions.WriteWinpeshlINI(mountedDir))
                    return false;

                if (CancelPePrepare)
                    throw new OperationCanceledException();
                SafeEraseAgent.Callback.Callback(ServiceAction.UNMOUNTING, 0, "PrepareBootEnvironment7");

                if (!AgentFunctions.UnmountRecoveryWim(mountedDir))
                    return false;
                if (CancelPePrepare)
                    throw new OperationCanceledException();

                SafeEraseAgent.Callback.Callback(ServiceAction.COMPLETE, 0, "PrepareBootEnvironment8");

                SafeEraseAgent.Callback.Callback(ServiceAction.REAGENTC_ENABLE, 0, "PrepareBootEnvironment9");
                // Reports REAGENTC_ENABLE and then returns the result of enabling the recovery
                // environment, so success means the image is built and set as the next boot
                // target.
                return StartBootEnvironment();
            }
            catch (Exception ex)
            {
                LogClass.WriteToLog(ex.ToString());
                return false;
            }
            finally
            {
                // Clears a pending cancel so the next call starts fresh. Also unmounts whenever a
                // mount directory was obtained, including on early return or exception.
                CancelPePrepare = false;
                if (!string.IsNullOrWhiteSpace(mountedDir))
                {
                    AgentFunctions.UnmountRecoveryWim(mountedDir);
                }
            }
        }

        /// <summary>
        /// Runs a command hidden and waits for it to end. Returns its exit code, or -2 when the
        /// process cannot be started.
        /// </summary>
        public static int ExecuteProcess(string command, string parameter, string winPERoot, string oscdImgRoot)
        {
            // UseShellExecute must be false for the EnvironmentVariables entries below to reach
            // the child process.
            ProcessStartInfo startInfo = new ProcessStartInfo(command, parameter)
            {
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                UseShellExecute = false
            };
            
            // Each variable is only set when a non-blank value is given, so the child otherwise
            // inherits whatever the agent's environment holds.
            if (!string.IsNullOrWhiteSpace(winPERoot))
            {
                startInfo.EnvironmentVariables["WinPERoot"] = winPERoot;
            }
            if (!string.IsNullOrWhiteSpace(oscdImgRoot))
            {
                startInfo.EnvironmentVariables["OSCDImgRoot"] = oscdImgRoot;
            }

            try
            {
                Process copype = new Process
                {
                    StartInfo = startInfo
                };
                
                copype.Start();
                copype.WaitForExit();
                return copype.ExitCode;
            }
            catch (Exception ex)
            {
                LogClass.WriteToLog(ex.Message);
                return -2;
            }
        }

        /// <summary>
        /// Runs reagentc /enable and then /boottore. The second step only runs if the first exited
        /// with 0, and any null process or non-zero exit returns false.
        /// </summary>
        public bool StartBootEnvironment()
        {
            //now set reagentc
            var reagentcProcess = Process.Start("reagentc.exe", "/enable");

            if (reagentcProcess == null)
                return false;

            reagentcProcess.WaitForExit();
            if (reagentcProcess.ExitCode != 0)
                return false;

            reagentcProcess = Process.Start("reagentc.exe", "/boottore");
            if (reagentcProcess == null)
                return false;
            reagentcProcess.WaitForExit();
            if (reagentcProcess.ExitCode != 0)
                return false;

            return true;
        }

        /// <summary>
        /// Starts native recovery analysis of one region; progress reaches the client through
        /// UneraseCallback.
        /// </summary>
        public bool UneraseAnalyze(UInt32 dwDriveId, UInt32 dwRegionNumber)
        {
            SafeEraseAgent.Callback = OperationContext.Current.GetCallbackChannel<ISafeEraseCallback>();

            return NativeMethods.UneraseAnalyze(dwDriveId, dwRegionNumber, UneraseCallback);
        }

        /// <summary>
        /// Asks the native side for a user's trash files and copies them into TrashFiles. Returns
        /// the count, or 0 when the native result is null or anything throws.
        /// </summary>
        public int EnumerateTrashFiles(string szUserSid, bool bgetRecycleBinFolderPerDrive)
        {
            try
            {
                // Cleared first so a failed or empty enumeration never leaves the previous list
                // visible to GetTrashFile.
                TrashFiles.Clear();
                IntPtr fileList = IntPtr.Zero;
                uint trashFileCount = 0;
                
                LogClass.WriteToLog("try List NativeMethods.ListTrashFiles");
                var res = NativeMethods.ListTrashFiles(szUserSid, ref fileList, ref trashFileCount,
                    bgetRecycleBinFolderPerDrive);
                LogClass.WriteToLog("successfully listed Trashfiles");
                if (res == IntPtr.Zero)
                {
                    return 0;
                }
                
                LogClass.WriteToLog("res contains trashfiles");
                // The native result is read as an array of trashFileCount pointers, each pointing
                // to a UTF-16 string. With a count of 3, three pointers are copied and turned into
                // three strings.
                var mPtrArray = new IntPtr[trashFileCount];

                LogClass.WriteToLog("try Marshal.copy");
                Marshal.Copy(res, mPtrArray, 0, (int) trashFileCount);
                LogClass.WriteToLog(
                    "successfully copied from unmanaged pointer to managed pointer");

                for (var i = 0; i < trashFileCount; i++)
                {
                    TrashFiles.Add(Marshal.PtrToStringUni(mPtrArray[i]));
                }

                LogClass.WriteToLog("successfully added all trashfiles to list");

                LogClass.WriteToLog("try NativeMethods.FreeTrashFiles");
                // Called only after all strings have been copied into managed memory, because the
                // pointers are not read after this.
                NativeMethods.FreeTrashFiles(res, trashFileCount);
                LogClass.WriteToLog("successfully freed Trashfiles");
                return TrashFiles.Count;
            }
            catch (Exception ex)
            {
                LogClass.WriteToLog(ex.ToString());
                return 0;
            }
        }

        /// <summary>
        /// An index outside 0..Count-1 is logged and returns an empty string instead of throwing to
        /// the client.
        /// </summary>
        public string GetTrashFile(int index)
        {
            try
            {
                
                return TrashFiles[index];
            }
            catch (Exception ex)
            {
                LogClass.WriteToLog(ex.ToString());
                return "";
            }
        }

        /// <summary>
        /// Progress arrives through ListCallback, which forwards it as a ProcessTrashCallback
        /// event.
        /// </summary>
        public bool ProcessTrash(string szUserSid, NativeMethods.ESafeEraseMethode sem, bool bAnalyzeOnly, bool ignoreSSD)
        {
            SafeEraseAgent.Callback = OperationContext.Current.GetCallbackChannel<ISafeEraseCallback>();

            return NativeMethods.ProcessTrash(szUserSid, sem, bAnalyzeOnly, ListCallback, ignoreSSD);
        }

        public bool EraseFreespace(uint diskId, uint regionNumber, bool analyzeOnly, bool doClusterTips,
            bool doFsRecords, bool doFreeSpace, NativeMethods.ESafeEraseMethode sem, bool ignoreSSD)
        {
            SafeEraseAgent.Callback = OperationContext.Current.GetCallbackChannel<ISafeEraseCallback>();
            
            // The callback delegate travels inside the parameter structure rather than as a
            // separate argument.
            NativeMethods._ERASEFREESPACE_PARAM param = new NativeMethods._ERASEFREESPACE_PARAM
            {
                sem = sem,
                dwRegionNumber = regionNumber,
                bAnalyzeOnly = analyzeOnly,
                bIsDoClusterTips = doClusterTips,
                bIsDoFreeSpace = doFreeSpace,
                bIsDoFsRecords = doFsRecords,
                cb = EraseFreespaceCallback,
                dwDiskId = diskId,
            };
            return NativeMethods.EraseFreespace(ref param, ignoreSSD);

        }

        /// <summary>
        /// Returns false for an unknown list name. Otherwise it joins the list with "|", so
        /// ["C:\a", "C:\b"] becomes "C:\a|C:\b", and runs the native erase while impersonating the
        /// user of the active console session.
        /// </summary>
        public bool RunList(string objectList, NativeMethods.ESafeEraseMethode sem, bool bAnalyzeOnly, bool ignoreSSD)
        {
            SafeEraseAgent.Callback = OperationContext.Current.GetCallbackChannel<ISafeEraseCallback>();
            if (!objectDictionary.ContainsKey(objectList))
            {
                LogClass.WriteToLog("List not found: " + objectList);
                return false;
            }
            string list = string.Join("|", objectDictionary[objectList]);
            IntPtr token = IntPtr.Zero;
            // The token is taken from the session attached to the physical console. Its return
            // value is not checked, so a failed query leaves the token as IntPtr.Zero.
            NativeMethods.WTSQueryUserToken(NativeMethods.WTSGetActiveConsoleSessionId(), ref token);
            // The SafeAccessTokenHandle owns the token and closes it when the using block ends.
            using (var tokenHandle = new Microsoft.Win32.SafeHandles.SafeAccessTokenHandle(token))
            return System.Security.Principal.WindowsIdentity.RunImpersonated(tokenHandle,
                () =>
                {
                    return NativeMethods.RunList(list, sem, bAnalyzeOnly, ListCallback, ignoreSSD);
                });
        }


        public bool MoveFiles(string szList, string szTarget, NativeMethods.ESafeEraseMethode sem, bool ignoreSSD)
        {
            SafeEraseAgent.Callback = OperationContext.Current.GetCallbackChannel<ISafeEraseCallback>();
            
            return NativeMethods.MoveFiles(szList, szTarget, sem, MoveFilesCallback, ignoreSSD);
        }

        public bool EraseRegion(UInt32 dwDriveId, UInt32 dwRegionNumber, NativeMethods.ESafeEraseMethode sem,
            bool bAnalyzeOnly, string szReportPath, bool ignoreSSD)
        {
            SafeEraseAgent.Callback = OperationContext.Current.GetCallbackChannel<ISafeEraseCallback>();
            
            return NativeMethods.EraseRegion(dwDriveId, dwRegionNumber, sem, bAnalyzeOnly, szReportPath,
                EraseRegionCallback, ignoreSSD);
        }

        /// <summary>
        /// Shares EraseRegionCallback with EraseRegion, so the client receives the same
        /// EraseDiskCallback events for whole disks and single regions.
        /// </summary>
        public bool EraseDisk(uint dwDriveId, NativeMethods.ESafeEraseMethode sem, bool analyzeOnly, bool ignoreSSD)
        {
            SafeEraseAgent.Callback = OperationContext.Current.GetCallbackChannel<ISafeEraseCallback>();

            return NativeMethods.EraseDisk(dwDriveId, sem, analyzeOnly, EraseRegionCallback, ignoreSSD);
        }

        /// <summary>
        /// Writes 1 GiB (1073741824 bytes) of random data with write-through and returns the
        /// elapsed milliseconds, or -1 on any failure. The timing starts before the random fill, so
        /// the fill time is included.
        /// </summary>
        public long GetMillisecondsForGigabyteDeletion(string tempFile)
        {
            ulong defaultChunkSize = 1024UL * 1024 * 1024; //1GiB
            try
            {
                Byte[] myByte = new Byte[defaultChunkSize];
                Stopwatch sw = new Stopwatch();
                sw.Start();
                var rand = new Random(DateTime.Now.GetHashCode());
                // Randomize data before erasure
                rand.NextBytes(myByte);
                //create temp file with the chunk size and write the whole chunk to it
                using (FileStream fs = File.Create(tempFile, (int) defaultChunkSize, FileOptions.WriteThrough))
                    fs.Write(myByte, 0, (int) defaultChunkSize);
                sw.Stop();

                //delete tempfile
                File.Delete(tempFile);
                return sw.ElapsedMilliseconds;
            }
            catch
            {
                //delete what the failed write left behind
                try { File.Delete(tempFile); } catch { }
                return -1;
            }
            finally
            {
                // Forces collection so the 1 GiB buffer is released right away instead of staying
                // in the process.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }


        /// <summary>
        /// Used by EraseRegion and EraseDisk. A null parameter returns 1 without contacting the
        /// client; otherwise a client result of 0 is returned as 0 and anything else as 1.
        /// </summary>
        private int EraseRegionCallback(IntPtr param)
        {
            // Blocks the native worker in 500 ms sleeps while the shared pause flag is set, so a
            // pause stops progress inside the native call itself.
            if (SafeEraseAgent.PauseEngine)
            {
                while (SafeEraseAgent.PauseEngine)
                {
                    Thread.Sleep(500);
                }
            }
            if (param == IntPtr.Zero)
                return 1;

            var callbackParam =
                (NativeMethods._DISKEARSE_CALLBACK) Marshal.PtrToStructure(param,
                    typeof(NativeMethods._DISKEARSE_CALLBACK));

            if (SafeEraseAgent.Callback.EraseDiskCallback(callbackParam) == 0)
                return 0;
            return 1;
        }

       


        /// <summary>
        /// Same pause, null and 0-or-1 mapping as EraseRegionCallback, but for MoveFiles progress.
        /// </summary>
        private int MoveFilesCallback(IntPtr param)
        {
            if (SafeEraseAgent.PauseEngine)
            {
                while (SafeEraseAgent.PauseEngine)
                {
                    Thread.Sleep(500);
                }
            }
            if (param == IntPtr.Zero)
                return 1;

            var callbackParam =
                (NativeMethods._LISTMOVE_CALLBACK) Marshal.PtrToStructure(param,
                    typeof(NativeMethods._LISTMOVE_CALLBACK));

            if (SafeEraseAgent.Callback.ListMoveCallback(callbackParam) == 0)
                return 0;
            return 1;
        }

        /// <summary>
        /// Copies every field of the native freespace structure into a FreespaceWipingEventArgs.
        /// This keeps the client contract independent of the interop layout.
        /// </summary>
        private int EraseFreespaceCallback(IntPtr param)
        {
            if (SafeEraseAgent.PauseEngine)
            {
                while (SafeEraseAgent.PauseEngine)
                {
                    Thread.Sleep(500);
                }
            }
            if (param == IntPtr.Zero)
                return 1;

            var callbackParam =
                (NativeMethods.FREESPACEWIPING_CALLBACK) Marshal.PtrToStructure(param,
                    typeof(NativeMethods.FREESPACEWIPING_CALLBACK));

            FreespaceWipingEventArgs e = new FreespaceWipingEventArgs
            {
                win32Error = callbackParam.dwWin32Error,
                progress = callbackParam.iProgress,
                passCurrent = callbackParam.iPassCurr,
                diskId = callbackParam.iDiskId,
                eProcessStep = callbackParam.eProcessStep,
                isStepChange = callbackParam.bIsStepChange,
                timeRemain = callbackParam.iTimeRemain,
                checkForCancelOnly = callbackParam.bCheckForCancelOnly,
                passTotal = callbackParam.iPassTotal,
                FSRecordTotal = callbackParam.llFSRecordTotal,
                clusterTipFileCurr = callbackParam.llClusterTipFileCurr,
                clusterTipFileName = callbackParam.szClusterTipFileName,
                clusterTipFileTotal = callbackParam.llClusterTipFileTotal,
                freeClusterTotalBytesE = callbackParam.llFreeClusterTotalBytesE,
                freeFSRecordCurr = callbackParam.llFreeFSRecordCurr,
                freeFSRecordTotal = callbackParam.llFreeFSRecordTotal,
                freeFSTotalBytesE = callbackParam.llFreeFSTotalBytesE,
                freeSpaceClusterCurr = callbackParam.llFreeSpaceClusterCurr,
                freeSpaceClusterTotal = callbackParam.llFreeSpaceClusterTotal,
                isErrorOccurred = callbackParam.bIsErrorOccurred,
                regionId = callbackParam.iRegionId,
                seError = callbackParam.dwSeError,
                totalBytesA = callbackParam.llTotalBytesA,
                totalBytesE = callbackParam.llTotalBytesE
            };


            if (SafeEraseAgent.Callback.FreespaceWipingCallback(e) == 0)
                return 0;
            return 1;
        }

        /// <summary>
        /// Serves both ProcessTrash and RunList, and every event goes to the client's
        /// ProcessTrashCallback.
        /// </summary>
        private int ListCallback(IntPtr param)
        {
            if (SafeEraseAgent.PauseEngine)
            {
                while (SafeEraseAgent.PauseEngine)
                {
                    Thread.Sleep(500);
                }
            }
            if (param == IntPtr.Zero)
                return 1;

            var callbackParam =
                (NativeMethods.LISTEARSE_CALLBACK) Marshal.PtrToStructure(param,
                    typeof(NativeMethods.LISTEARSE_CALLBACK));


            ListEventArgs e = new ListEventArgs
            {
                itemDoneSize = callbackParam.llItemDoneSize,
                processStep = callbackParam.eProcessStep,
                win32Error = callbackParam.dwWin32Error,
                passCurrent = callbackParam.iPassCurr,
                itemCurrent = callbackParam.iItemCurr,
                progress = callbackParam.iProgress,
                isItemFound = callbackParam.bIsItemFound,
                isItemDone = callbackParam.bIsItemDone,
                isErrorOccured = callbackParam.bIsErrorOccurred,
                checkForCancelOnly = callbackParam.bCheckForCancelOnly,
                isItemErase = callbackParam.bIsItemErase,
                isStepChange = callbackParam.bIsStepChange,
                itemName = callbackParam.szItemName,
                itemTotal = callbackParam.iItemTotal,
                passTotal = callbackParam.iPassTotal,
                timeRemain = callbackParam.iTimeRemain,
                totalBytesA = callbackParam.llTotalBytesA
            };

            if (SafeEraseAgent.Callback.ProcessTrashCallback(e) == 0)
                return 0;
            return 1;
        }

        /// <summary>
        /// Forwards only the file name, progress and found count of each analysis event.
        /// </summary>
        private int UneraseCallback(IntPtr param)
        {
            if (SafeEraseAgent.PauseEngine)
            {
                while (SafeEraseAgent.PauseEngine)
                {
                    Thread.Sleep(500);
                }
            }
            if (param == IntPtr.Zero)
                return 1;

            var callbackParam = (NativeMethods.ANALYZE_CALLBACK) Marshal.PtrToStructure(param,
                typeof(NativeMethods.ANALYZE_CALLBACK));


            if (SafeEraseAgent.Callback.UneraseCallback(callbackParam.szFilename, callbackParam.iProgress,
                    callbackParam.ullFoundCount) == 0)
                return 0;
            return 1;
        }

        public int GetMaxActionsPossible()
        {
            return NativeMethods.GetMaxActionPossible();
        }

        /// <summary>
        /// Always reports true, since the native setter returns nothing to check.
        /// </summary>
        public bool SetUpdateInterval(int interval)
        {
            NativeMethods.SetUpdateInterval(interval);
            return true;
        }

        /// <summary>
        /// Looks the user up in the domain when the machine belongs to one, falling back to the
        /// local machine. Returns true if any of the user's authorization groups is the built-in
        /// Administrators, Domain Admins, Enterprise Admins or the Administrator account SID.
        /// </summary>
        public bool IsAdministratorNoCache(string username)
        {
            try
            {
                PrincipalContext context;
                try
                {
                    // Throws ActiveDirectoryObjectNotFoundException on a machine with no domain,
                    // which selects the local machine context below.
                    Domain.GetComputerDomain();
                    try
                    {
                        context = new PrincipalContext(ContextType.Domain);
                    }
                    catch (PrincipalServerDownException)
                    {
                        // A domain member whose domain controller cannot be reached also falls
                        // back to local accounts.
                        context = new PrincipalContext(ContextType.Machine);
                    }
                }
                catch (ActiveDirectoryObjectNotFoundException)
                {
                    context = new PrincipalContext(ContextType.Machine);
                }

                using (context)
                using (var user = UserPrincipal.FindByIdentity(context, username))
                if (user != null)
                {
                    // An unknown user skips this block and returns false; any lookup exception is
                    // swallowed and also returns false.
                    return user.GetAuthorizationGroups().Any(principal =>
                        principal.Sid.IsWellKnown(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid)
                        || principal.Sid.IsWellKnown(System.Security.Principal.WellKnownSidType.AccountDomainAdminsSid)
                        || principal.Sid.IsWellKnown(System.Security.Principal.WellKnownSidType.AccountAdministratorSid)
                        || principal.Sid.IsWellKnown(System.Security.Principal.WellKnownSidType
                            .AccountEnterpriseAdminsSid));
                }
            }
            catch (Exception)
            {
                // ignore
            }

            return false;
        }

        public bool CreateObjectList(string listName)
        {
            try
            {
                // Dictionary.Add throws on an existing name, so a duplicate list name is logged
                // and returns false without clearing the existing list.
                objectDictionary.Add(listName, new List<string>());
                return true;
            }
            catch (Exception ex)
            {
                LogClass.WriteToLog(ex.Message);
                return false;
            }
        }

        public bool AddToObjectList(string listName, string objectName)
        {
            try
            {
                // An unknown list name throws KeyNotFoundException and returns false. Duplicate
                // entries within a list are kept.
                objectDictionary[listName].Add(objectName);
                return true;
            }
            catch (Exception ex)
            {
                LogClass.WriteToLog(ex.Message);
                return false;
            }
        }

        public bool DeleteObjectList(string listName)
        {
            try
            {
                // Remove on a missing name returns false without throwing, so this method still
                // reports true; only a null name reaches the catch.
                objectDictionary.Remove(listName);
                return true;
            }
            catch (Exception ex)
            {
                LogClass.WriteToLog(ex.Message);
                return false;
            }
        }

        public bool CancelBootEnvironmentPrepare()
        {
            // Only sets the flag; PrepareBootEnvironment stops at its next check and the flag is
            // cleared when that call ends.
            CancelPePrepare = true;
            return true;
        }
    }
}
