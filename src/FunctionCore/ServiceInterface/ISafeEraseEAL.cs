/*
 * One-operation contract that only checks that this host answers.
 */
using System.ServiceModel;

namespace FunctionCore.ServiceInterface
{
    [ServiceContract]
    public interface ISafeEraseEAL
    {
        [OperationContract] bool Ping();
    }
}
