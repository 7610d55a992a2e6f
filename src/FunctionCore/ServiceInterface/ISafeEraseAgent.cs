/*
 * Agent contract for logging, engine log setup, file helpers and a liveness check. As the tests
 * show, SetLogging's first flag switches WriteToLog on and off. The Init…Log calls write the
 * engine log settings under the major-version registry subkey; the …2 variants take the folder
 * explicitly and set __NoFlush__ to 1. The DeInit calls clear those settings again.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace FunctionCore.ServiceInterface
{
    [ServiceContract]
    public interface ISafeEraseAgent
    {
        [OperationContract] bool PauseEngine();

        [OperationContract] bool ContinueEngine();

        [OperationContract] bool SetLogging(bool guiLog, string logDirectory, string product);

        [OperationContract] bool WriteToLog(string logEntry);

        [OperationContract] bool InitDiskImageBaseLog();

        [OperationContract] bool InitOOSEEngineLog();

        [OperationContract] bool InitDiskImageBaseLog2(string LogDirectory);

        [OperationContract] bool InitOOSEEngineLog2(string LogDirectory);

        [OperationContract] bool DeInitDiskImageBaseLog();

        [OperationContract] bool DeInitOOSEEngineLog();

        [OperationContract] bool Ping();

        [OperationContract] int DelFromWebcacheV01(string path, string toDelete);

        [OperationContract] List<string> WhoIsLocking(string path);

        /// <summary>
        /// Per the tests, this replaces target with the contents of tempfile and returns false when
        /// tempfile is missing.
        /// </summary>
        [OperationContract] bool CopyTempfileToTarget(string tempfile, string target);

        [OperationContract] Version GetRunningAgentVersion();
    }
}
