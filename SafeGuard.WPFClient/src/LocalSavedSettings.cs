/*
 * Settings are stored and read by string key through a ConfigurationStorage, which is set to the
 * application name "WPFCLIENT" with autosave on. Each enum overload turns the category into its
 * member name with ToString and passes it to the string overload. An enum value and its name
 * string therefore reach the same entry. Get reports success only when storage returns a non-null
 * value.
 */
using SafeGuard.Utilities;

namespace SafeGuard.WPFClient
{
    public class LocalSavedSettings
    {
        /// <summary>
        /// Member names are the storage keys, so renaming a member means values saved under the old
        /// name are no longer found.
        /// </summary>
        public enum SettingCategory { LastLogin, ScreenSplit, 
            ScreenPositions, SelectedCamera,  SiteInfo, Bookmarks,
            ClipLayout, StillLayout, LiveViewCaptionLayout, MultiViewCaptionLayout, ClientOptions, CustomizedClipFilename, 
            WindowLocation, WindowState,
            WindowAppearance}

        public enum SettingCategoryWindowAppearance
        {
            ToolbarVisible,BorderVisible,TabsVisible
        }

        private ConfigurationStorage _storage = new ConfigurationStorage();

        public LocalSavedSettings()
        {
            _storage.ApplicationName = "WPFCLIENT";
            _storage.AutoSave = true;
        }

        public bool Exists(SettingCategory category)
        {
            return _storage.Exists(category.ToString());
        }

        public bool Exists(string category)
        {
            return _storage.Exists(category);
        }

        public bool Get(SettingCategory category, out object value)
        {
            return Get(category.ToString(), out value);
        }

        public bool Get(string category, out object value)
        {
            bool ret = false;
            // A null from storage gives false with value null, whether the key is missing or its
            // stored value is null.
            value = _storage.Get(category);
            if (value != null)
                ret = true;

            return ret;
        }

        public void Set(SettingCategory category, object value)
        {
            Set(category.ToString(), value);
        }

        public void Set(string category, object value)
        {
            _storage.Set(category, value);
        }


    }
}
