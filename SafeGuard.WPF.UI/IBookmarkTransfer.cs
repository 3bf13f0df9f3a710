using System.ServiceModel;
using SafeGuard.WCF;
using VideoClipBuilder.Common;

namespace SafeGuard.WPFClient
{
    /// <summary>
    /// The Download Manager's service (127.0.0.1, WCFDefaults.LocalServicePort, "WPFCLIENT"):
    /// the client hands it bookmarks to build and download.
    /// </summary>
    [ServiceContract]
    public interface IBookmarkTransfer : IServiceContractBase
    {
        [OperationContract]
        bool StartProcessing(BookmarkDetails bookmark);
    }
}
