/*
 * Fills a bookmark collection with one sample item: a 320x240 solid IndianRed snapshot, fixed
 * camera, ID and site values, and the current time for both start and end.
 */
using System;
using System.Windows.Media;
using VideoClipBuilder.Common;
using SafeGuard.Server.Divis;
using SafeGuard.WPF.Utilities;
using System.Collections.ObjectModel;

namespace SafeGuard.WPFClient
{
    public class BookMarkDesignTimeData : ObservableCollection<BookmarkDetails>
    {
        public BookMarkDesignTimeData()
            : base()
        {
            BookmarkDetails bd = new BookmarkDetails();
            GraphicsHelper gh = new GraphicsHelper();
            bd.Snapshot = gh.CreateImageSource(new System.Windows.Size(320, 240), System.Windows.Media.Brushes.IndianRed);
            bd.CameraName = "Front Door";
            bd.CameraNumber = 1;
            bd.StartDate = System.DateTime.Now;
            bd.EndDate = System.DateTime.Now;
            bd.ID = "123456";
            // ConnectionInformation must be assigned before SiteName is set on it, or the next
            // line would dereference null.
            bd.ConnectionInformation = new DivisHighLevelAPI.ConnectionParameters();
            bd.ConnectionInformation.SiteName = "my house";
            base.Add(bd);
        }
    }
}
