using System;
using System.Collections.Generic;
using SafeGuard.Utilities;

namespace SafeGuard.WPF.UI
{
    /// <summary>
    /// Multi-site groups: named lists of (site, DVR camera) pairs shown together in one live view.
    /// Kept in the "WPFCLIENT" settings: the group rows, each site's login (taken from the
    /// "autostart" or "LastLogin" setting when its cameras are added, since only sites launched
    /// from the Site Manager have a name) and the sites' camera names.
    /// </summary>
    public class MultiSiteManager
    {
        private const string APPLICATION_NAME = "WPFCLIENT";
        private const string KEY_GROUPS = "MultiSiteGroups";
        private const string KEY_LOGINS = "MultiSiteLogins";
        private const string KEY_CAMERANAMES = "MultiSiteCameraNames";
        private const string KEY_AUTOSTART = "autostart";
        private const string KEY_LASTLOGIN = "LastLogin";
        private const int MAXIMUM_CHANNELS = 32;

        private ConfigurationStorage _storage = new ConfigurationStorage();

        public MultiSiteManager()
        {
            _storage.ApplicationName = APPLICATION_NAME;
            _storage.AutoSave = true;
        }

        #region Groups

        /// <summary>
        /// The group names, in the order they were created.
        /// </summary>
        public List<string> GetGroupNames()
        {
            List<string> names = new List<string>();
            List<string[]> rows = _GetRows();
            for (int i = 0; i < rows.Count; i++)
            {
                if (!names.Contains(rows[i][0]))
                {
                    names.Add(rows[i][0]);
                }
            }
            return names;
        }

        /// <summary>
        /// Adds the site's cameras (0-based DVR numbers) to the group, creating it if needed.
        /// </summary>
        public void AddCameras(string group, string site, int[] cameras)
        {
            if (string.IsNullOrEmpty(group) || string.IsNullOrEmpty(site) || cameras == null)
            {
                return;
            }

            List<string[]> rows = _GetRows();
            for (int c = 0; c < cameras.Length; c++)
            {
                string camera = cameras[c].ToString();
                bool present = false;
                for (int i = 0; i < rows.Count && !present; i++)
                {
                    present = rows[i][0] == group && rows[i][1] == site && rows[i][2] == camera;
                }
                if (!present)
                {
                    rows.Add(new string[] { group, site, camera });
                }
            }
            _storage.Set(KEY_GROUPS, rows);

            UILoginParameters login = _FindLogin(KEY_AUTOSTART, site) ?? _FindLogin(KEY_LASTLOGIN, site);
            if (login != null)
            {
                Dictionary<string, UILoginParameters> logins = _GetLogins();
                logins[site] = login;
                _storage.Set(KEY_LOGINS, logins);
            }
        }

        /// <summary>
        /// The group's sites with a known login, keyed 0..n-1 in the order they joined the group.
        /// </summary>
        public Dictionary<int, UILoginParameters> GetSites(string group)
        {
            Dictionary<int, UILoginParameters> sites = new Dictionary<int, UILoginParameters>();
            Dictionary<string, UILoginParameters> logins = _GetLogins();
            List<string> added = new List<string>();
            List<string[]> rows = _GetRows();
            for (int i = 0; i < rows.Count; i++)
            {
                string site = rows[i][1];
                if (rows[i][0] == group && !added.Contains(site) && logins.ContainsKey(site))
                {
                    UILoginParameters login = logins[site];
                    login.SiteIndex = -1;
                    login.EnhancedServerVersion = -1;
                    login.ResetAuthority();
                    sites[added.Count] = login;
                    added.Add(site);
                }
            }
            return sites;
        }

        /// <summary>
        /// For each site key: local channel (0-31, in group order) to DVR camera. Sites without
        /// cameras are left out.
        /// </summary>
        public Dictionary<int, Dictionary<int, int>> GetCameraAssigments(string group, Dictionary<int, UILoginParameters> sites)
        {
            Dictionary<int, Dictionary<int, int>> result = new Dictionary<int, Dictionary<int, int>>();
            Dictionary<string, int> keys = new Dictionary<string, int>();
            foreach (KeyValuePair<int, UILoginParameters> site in sites)
            {
                string name = site.Value.ConnectionInfo.SiteName ?? string.Empty;
                if (!keys.ContainsKey(name))
                {
                    keys[name] = site.Key;
                }
            }

            int channel = 0;
            List<string[]> rows = _GetRows();
            for (int i = 0; i < rows.Count && channel < MAXIMUM_CHANNELS; i++)
            {
                int camera;
                if (rows[i][0] == group && keys.ContainsKey(rows[i][1]) && int.TryParse(rows[i][2], out camera))
                {
                    int key = keys[rows[i][1]];
                    if (!result.ContainsKey(key))
                    {
                        result[key] = new Dictionary<int, int>();
                    }
                    result[key][channel] = camera;
                    channel++;
                }
            }
            return result;
        }

        #endregion

        #region Camera names

        /// <summary>
        /// Remembers a site's camera names (camera number to name).
        /// </summary>
        public bool SetCameraNames(string site, Dictionary<int, string> names)
        {
            try
            {
                Dictionary<string, Dictionary<int, string>> all = _storage.Get(KEY_CAMERANAMES) as Dictionary<string, Dictionary<int, string>>;
                if (all == null)
                {
                    all = new Dictionary<string, Dictionary<int, string>>();
                }
                all[site ?? string.Empty] = new Dictionary<int, string>(names);
                _storage.Set(KEY_CAMERANAMES, all);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion

        #region Storage

        /// <summary>
        /// Rows of { group, site, camera }.
        /// </summary>
        private List<string[]> _GetRows()
        {
            return (_storage.Get(KEY_GROUPS) as List<string[]>) ?? new List<string[]>();
        }

        private Dictionary<string, UILoginParameters> _GetLogins()
        {
            return (_storage.Get(KEY_LOGINS) as Dictionary<string, UILoginParameters>) ?? new Dictionary<string, UILoginParameters>();
        }

        private UILoginParameters _FindLogin(string key, string site)
        {
            UILoginParameters login = _storage.Get(key) as UILoginParameters;
            if (login != null && login.ConnectionInfo.SiteName == site)
            {
                return login;
            }
            return null;
        }

        #endregion
    }
}
