using System.ServiceModel;

namespace LocksmithBusinessLogic.LocksmithService
{
    /// <summary>
    /// The contract of the Locksmith WCF service.
    /// </summary>
    [ServiceContract]
    public interface ILocksmithService
    {
        /// <summary>
        /// This is the only operation. Client and service must share the same contract.
        /// </summary>
        [OperationContract]
        string Ping(string message);
    }
}
