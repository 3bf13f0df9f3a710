using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using SafeGuard.Utilities.XML.Binary;

namespace SafeGuard.Utilities
{
    /// <summary>
    /// Per-application settings in AppData\SafeGuard\&lt;ApplicationName&gt;.dat: a serialized
    /// Dictionary&lt;string, byte[]&gt; mapping each key to the BinaryFormatter bytes of its value.
    /// Get decodes only its own key. Set re-reads the file and writes it under a named mutex, so
    /// several instances and programs can share one application name.
    /// </summary>
    public class ConfigurationStorage
    {
        #region Private Fields

        private string _application_name = "SafeGuard";
        private Serialize _serializer = new Serialize();

        #endregion

        #region Properties

        public string ApplicationName
        {
            set { _application_name = value; }
        }

        /// <summary>
        /// Set true by every caller: each Set writes the file.
        /// </summary>
        public bool AutoSave { get; set; }

        private string _FileName
        {
            get
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SafeGuard");
                return Path.Combine(folder, _application_name + ".dat");
            }
        }

        #endregion

        #region Public Methods

        public bool Exists(string key)
        {
            return _Read().ContainsKey(key);
        }

        /// <summary>
        /// Returns the stored value, or null when the key is absent or cannot be decoded.
        /// </summary>
        public object Get(string key)
        {
            byte[] data;
            _Read().TryGetValue(key, out data);

            object retVal = null;
            try
            {
                retVal = _serializer.FromArray(data);
            }
            catch (Exception)
            {
                retVal = null;
            }

            return retVal;
        }

        /// <summary>
        /// Stores the value (null is stored as missing data and reads back as null).
        /// </summary>
        public void Set(string key, object value)
        {
            byte[] data = _serializer.ToArray(value);
            using (Mutex m = _CreateMutex())
            {
                bool owned = _Acquire(m);
                try
                {
                    Dictionary<string, byte[]> values = _ReadFile();
                    values[key] = data;
                    Directory.CreateDirectory(Path.GetDirectoryName(_FileName));
                    _serializer.ToDisk(_FileName, values, true);
                }
                finally
                {
                    if (owned)
                    {
                        m.ReleaseMutex();
                    }
                }
            }
        }

        #endregion

        #region Private Methods

        private Mutex _CreateMutex()
        {
            return new Mutex(false, "SafeGuard.ConfigurationStorage." + _application_name);
        }

        private static bool _Acquire(Mutex m)
        {
            try
            {
                return m.WaitOne(10000);
            }
            catch (AbandonedMutexException)
            {
                return true;
            }
        }

        /// <summary>
        /// Reads the file under the mutex so a half-written file is never seen.
        /// </summary>
        private Dictionary<string, byte[]> _Read()
        {
            using (Mutex m = _CreateMutex())
            {
                bool owned = _Acquire(m);
                try
                {
                    return _ReadFile();
                }
                finally
                {
                    if (owned)
                    {
                        m.ReleaseMutex();
                    }
                }
            }
        }

        private Dictionary<string, byte[]> _ReadFile()
        {
            Dictionary<string, byte[]> values = _serializer.FromDisk(_FileName) as Dictionary<string, byte[]>;
            return values ?? new Dictionary<string, byte[]>();
        }

        #endregion
    }
}
