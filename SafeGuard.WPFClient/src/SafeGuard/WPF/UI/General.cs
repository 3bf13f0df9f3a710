using System.Windows.Input;
using SafeGuard.Server.Divis;
using SafeGuard.WPFClient;

namespace SafeGuard.WPF.UI
{
    /// <summary>
    /// Small helpers shared by the client windows.
    /// </summary>
    public static class General
    {
        /// <summary>
        /// True while Ctrl (either side) and A are both held; called from PreviewKeyDown handlers.
        /// </summary>
        public static bool IsCtrlAPressed()
        {
            return (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) && Keyboard.IsKeyDown(Key.A);
        }

        /// <summary>
        /// Names a site in the saved settings: its serial number, or its IP address when no serial
        /// is set.
        /// </summary>
        public static string GetSiteSignature(DivisHighLevelAPI.ConnectionParameters connection)
        {
            if (!string.IsNullOrEmpty(connection.SerialNumber))
            {
                return connection.SerialNumber;
            }
            return connection.IPAddress;
        }

        /// <summary>
        /// The settings key of one category for a site: the signature, "_" and the category name,
        /// the same form Window1 builds when it reads the keys back.
        /// </summary>
        public static string GetSiteSignature(DivisHighLevelAPI.ConnectionParameters connection, LocalSavedSettings.SettingCategory category)
        {
            return GetSiteSignature(connection) + "_" + category.ToString();
        }
    }
}
