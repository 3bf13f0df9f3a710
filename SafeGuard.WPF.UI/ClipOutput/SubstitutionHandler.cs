using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using VideoClipBuilder.Common;

namespace SafeGuard.WPF.UI.ClipOutput
{
    /// <summary>
    /// Builds a clip file name from the parts a FilenameBuilder edits. Each part is
    /// { kind, value }: a Folder (where the file goes), a Text (copied as is) or a Field (one of
    /// FIELDS, taken from the bookmark).
    /// </summary>
    public class SubstitutionHandler
    {
        public const string KIND_FOLDER = "Folder";
        public const string KIND_TEXT = "Text";
        public const string KIND_FIELD = "Field";

        /// <summary>
        /// The bookmark values a Field part may name.
        /// </summary>
        public static readonly string[] FIELDS = { "CameraName", "CameraNumber", "SiteName", "SerialNumber", "StartDate", "EndDate", "Notes" };

        private const string DATE_FORMAT = "yyyy-MM-dd HH-mm-ss";

        /// <summary>
        /// The folder (default My Videos), the joined parts, then ".mp4". With no parts the
        /// name is the bookmark's default one.
        /// </summary>
        public string DoSubstitutions(List<string[]> selections, BookmarkDetails bookmark)
        {
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
            StringBuilder name = new StringBuilder();

            if (selections != null)
            {
                for (int i = 0; i < selections.Count; i++)
                {
                    string[] part = selections[i];
                    if (part == null || part.Length < 2 || part[1] == null)
                    {
                        continue;
                    }
                    if (part[0] == KIND_FOLDER && part[1].Trim().Length > 0)
                    {
                        folder = part[1].Trim();
                    }
                    else if (part[0] == KIND_TEXT)
                    {
                        name.Append(part[1]);
                    }
                    else if (part[0] == KIND_FIELD)
                    {
                        // A separator in a value (a camera named "In/Out") must not make a folder.
                        name.Append((_GetField(part[1], bookmark) ?? string.Empty).Replace('\\', '_').Replace('/', '_'));
                    }
                }
            }

            if (name.ToString().Trim().Length == 0)
            {
                name = new StringBuilder(Path.GetFileNameWithoutExtension(bookmark.GetDefaulVideoFileName()));
            }
            return folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar + name.ToString().Trim() + ".mp4";
        }

        private string _GetField(string field, BookmarkDetails bookmark)
        {
            switch (field)
            {
                case "CameraName":
                    return bookmark.CameraName;
                case "CameraNumber":
                    return (bookmark.CameraNumber + 1).ToString();
                case "SiteName":
                    return bookmark.ConnectionInformation != null ? bookmark.ConnectionInformation.SiteName : string.Empty;
                case "SerialNumber":
                    return bookmark.ConnectionInformation != null ? bookmark.ConnectionInformation.SerialNumber : string.Empty;
                case "StartDate":
                    return bookmark.StartDate.ToString(DATE_FORMAT);
                case "EndDate":
                    return bookmark.EndDate.ToString(DATE_FORMAT);
                case "Notes":
                    return bookmark.Notes;
            }
            return string.Empty;
        }
    }
}
