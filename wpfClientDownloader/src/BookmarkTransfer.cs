/*
 * Receives bookmarks through a WCF service contract and passes each one to the BookmarkReceived
 * subscribers. The single service instance means every call reaches the same object and the same
 * handlers. StartProcessing returns true whether or not a handler is attached, and Ping does
 * nothing.
 */
using System;
using System.Linq;
using System.ServiceModel;

namespace wpfClientDownloader
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, IncludeExceptionDetailInFaults = true, AddressFilterMode = AddressFilterMode.Any)]
    public class BookmarkTransfer : SafeGuard.WPFClient.IBookmarkTransfer, SafeGuard.WCF.IServiceContractBase
    {

        #region Event Handling

        public class BookmarkReceivedEventArgs : EventArgs
        {
            public VideoClipBuilder.Common.BookmarkDetails Bookmark { get; set; }

            public BookmarkReceivedEventArgs(VideoClipBuilder.Common.BookmarkDetails bookmark)
            {
                this.Bookmark = bookmark;
            }
        }
        public delegate void BookmarkReceivedDelegate(object sender, BookmarkReceivedEventArgs e);
        public event BookmarkReceivedDelegate BookmarkReceived;

        #endregion

        public bool StartProcessing(VideoClipBuilder.Common.BookmarkDetails bookmark)
        {
            bool bRetVal = true;

            // Handlers run synchronously on the thread serving the call, so StartProcessing
            // returns only after they finish.
            if (this.BookmarkReceived != null)
            {
                this.BookmarkReceived(this, new BookmarkReceivedEventArgs(bookmark));
            }

            return bRetVal;
        }

        public void Ping()
        {
        }

    }
}
