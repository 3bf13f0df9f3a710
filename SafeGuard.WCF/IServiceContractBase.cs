using System.ServiceModel;

namespace SafeGuard.WCF
{
    /// <summary>
    /// Base of every service contract: Ping lets a client check the service answers.
    /// </summary>
    [ServiceContract]
    public interface IServiceContractBase
    {
        [OperationContract]
        void Ping();
    }
}
