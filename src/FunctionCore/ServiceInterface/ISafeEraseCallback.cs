/*
 * Client side of the erase contract: the service calls these methods while it works, passing
 * progress, engine structures and prompts, and reads back the answers.
 */
using System.ServiceModel;
using FunctionCore.NativeMethods;

namespace FunctionCore.ServiceInterface
{
    public interface ISafeEraseCallback
    {
        [OperationContract] void Callback(ServiceAction action, int progress, string message);

        // Each job callback answers 0 to cancel the job.
        [OperationContract] int EraseDiskCallback(NativeMethods._DISKEARSE_CALLBACK data);

        [OperationContract] int ListMoveCallback(NativeMethods._LISTMOVE_CALLBACK data);

        [OperationContract] int FreespaceWipingCallback(FreespaceWipingEventArgs e);

        [OperationContract] int ProcessTrashCallback(ListEventArgs e);

        [OperationContract] int UneraseCallback(string fileName, int progress, ulong foundCount);

        /// <summary>
        /// The answer tells the engine to retry, skip or quit for the item named in data.
        /// </summary>
        [OperationContract] NativeMethods.ESafeErasePromptAnswer UserPrompt(NativeMethods.PROMPT_CALLBACK data);

        [OperationContract] void ExceptionCallback(InvalidParameterHandlerData data);
    }

    /// <summary>
    /// Stage values passed as Callback's action argument.
    /// </summary>
    public enum ServiceAction
    {
        CHECKING_ADK,
        BACKUP,
        MOUNTING,
        DISM_ADD,
        COPY,
        UNMOUNTING,
        COMPLETE,
        REAGENTC_ENABLE
    }
}
