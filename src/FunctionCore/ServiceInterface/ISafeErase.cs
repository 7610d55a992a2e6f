/*
 * Duplex WCF contract for the erase jobs, boot environment preparation, timing and object lists.
 * The callback contract lets the service call back into the calling client while a job runs.
 * Object lists are built by name with CreateObjectList and AddToObjectList and then run with
 * RunList. As the tests show, creating a name twice, adding to an unknown list and running a
 * deleted list each return false.
 */
using System;
using System.ServiceModel;

namespace FunctionCore.ServiceInterface
{
    /// <summary>
    /// CallbackContract requires each client to supply an ISafeEraseCallback object when it opens
    /// the channel.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(ISafeEraseCallback))]
    public interface ISafeErase
    {
        [OperationContract] bool Ping();

        [OperationContract] bool PrepareBootEnvironment(string productDirectory, string adk, bool makeSystemConsistent,
            string startupExe);

        [OperationContract] bool StartBootEnvironment();

        [OperationContract] bool UneraseAnalyze(UInt32 dwDriveId, UInt32 dwRegionNumber);

        [OperationContract] int EnumerateTrashFiles(string szUserSid, bool bgetRecycleBinFolderPerDrive);

        [OperationContract] string GetTrashFile(int index);

        [OperationContract] bool ProcessTrash(string szUserSid, NativeMethods.ESafeEraseMethode sem, bool bAnalyzeOnly,
            bool ignoreSSD);

        [OperationContract] bool EraseFreespace(uint diskId, uint regionNumber, bool analyzeOnly, bool doClusterTips,
            bool doFsRecords, bool doFreeSpace, NativeMethods.ESafeEraseMethode sem, bool ignoreSSD);

        [OperationContract] bool RunList(string objectList, NativeMethods.ESafeEraseMethode sem, bool bAnalyzeOnly,
            bool ignoreSSD);

        [OperationContract] bool MoveFiles(string szList, string szTarget, NativeMethods.ESafeEraseMethode sem,
            bool ignoreSSD);

        [OperationContract] bool EraseRegion(UInt32 dwDriveId, UInt32 dwRegionNumber, NativeMethods.ESafeEraseMethode sem,
            bool bAnalyzeOnly, string szReportPath, bool ignoreSSD);

        [OperationContract] bool EraseDisk(uint dwDriveId, NativeMethods.ESafeEraseMethode sem, bool analyzeOnly,
            bool ignoreSSD);

        [OperationContract] long GetMillisecondsForGigabyteDeletion(string tempFile);

        [OperationContract] int GetMaxActionsPossible();

        [OperationContract] bool SetUpdateInterval(int interval);

        [OperationContract] bool IsAdministratorNoCache(string username);

        [OperationContract] bool CreateObjectList(string listName);

        [OperationContract] bool AddToObjectList(string listName, string objectName);

        [OperationContract] bool DeleteObjectList(string listName);

        [OperationContract] bool CancelBootEnvironmentPrepare();
    }
}
