/*
 * Keeps a Hashtable whose entries age out. Each write records its time in a side dictionary of
 * stamps, and a thread-pool timer started in the constructor sweeps those stamps. A sweep collects
 * and removes stale entries under SyncRoot, then passes each one to the TimeExpired handlers after
 * the lock is released. Add, the indexer and the sweep all take SyncRoot, so a key and its stamp
 * change together.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace SafeGuard.Utilities.CustomCollections
{
    /// <summary>
    /// Hashtable whose entries expire: Add and the indexer setter stamp the key with the current
    /// time, and a timer removes keys older than ExpirationTime, then raises TimeExpired once per
    /// removed key. Writes and the expiry sweep lock SyncRoot.
    /// </summary>
    public class TimedHashTable : Hashtable
    {
        #region Nested Types

        public delegate void TimeExpiredDelegate(object sender, TimeExpiredEventArgs e);

        public class TimeExpiredEventArgs : EventArgs
        {
            public object Key { get; private set; }
            public object Value { get; private set; }

            public TimeExpiredEventArgs(object key, object value)
            {
                this.Key = key;
                this.Value = value;
            }
        }

        #endregion

        #region Private Fields

        /// <summary>
        /// Time of the last write of each key. A sweep looks only here, so an entry's age comes
        /// from its stamp alone.
        /// </summary>
        private Dictionary<object, DateTime> _stamps = new Dictionary<object, DateTime>();
        private Timer _timer;
        private int _check_interval = 1000;
        private TimeSpan _expiration_time = new TimeSpan(0, 1, 0);
        private int _checking = 0;

        #endregion

        public event TimeExpiredDelegate TimeExpired;

        public TimedHashTable()
        {
            _timer = new Timer(_CheckExpired, null, _check_interval, _check_interval);
        }

        #region Properties

        /// <summary>
        /// Milliseconds between expiry checks (default 1000).
        /// </summary>
        public int CheckInterval
        {
            set
            {
                _check_interval = value;
                // Change restarts the schedule, so the next sweep comes value milliseconds after
                // this call.
                _timer.Change(value, value);
            }
        }

        /// <summary>
        /// Age after which a key is removed (default one minute).
        /// </summary>
        public TimeSpan ExpirationTime
        {
            // Read at every sweep and compared with the stamps, so a new value also applies to
            // entries already in the table.
            set { _expiration_time = value; }
        }

        public override object this[object key]
        {
            get { return base[key]; }
            set
            {
                lock (this.SyncRoot)
                {
                    base[key] = value;
                    // Writing an existing key replaces its value and resets its age to zero.
                    _stamps[key] = DateTime.Now;
                }
            }
        }

        #endregion

        #region Public Methods

        public override void Add(object key, object value)
        {
            lock (this.SyncRoot)
            {
                // base.Add throws on a duplicate key before the stamp line runs, so the existing
                // entry keeps its old stamp.
                base.Add(key, value);
                _stamps[key] = DateTime.Now;
            }
        }

        #endregion

        #region Private Methods

        private void _CheckExpired(object state)
        {
            // A slow handler must not let sweeps overlap.
            if (Interlocked.Exchange(ref _checking, 1) == 1)
            {
                // A tick that finds a sweep running is dropped, not queued.
                return;
            }

            try
            {
                // Expired entries are gathered first because removing from _stamps inside its own
                // foreach would throw.
                List<TimeExpiredEventArgs> expired = new List<TimeExpiredEventArgs>();
                lock (this.SyncRoot)
                {
                    DateTime now = DateTime.Now;
                    foreach (KeyValuePair<object, DateTime> stamp in _stamps)
                    {
                        // With the defaults, a key written at second 0 is removed by the first
                        // sweep at or after second 60, so it can live up to about 61 seconds.
                        if (now - stamp.Value >= _expiration_time)
                        {
                            expired.Add(new TimeExpiredEventArgs(stamp.Key, base[stamp.Key]));
                        }
                    }

                    foreach (TimeExpiredEventArgs e in expired)
                    {
                        base.Remove(e.Key);
                        _stamps.Remove(e.Key);
                    }
                }

                // Handlers run outside the lock, so other threads can write the table while they
                // run. The local copy keeps the handler list fixed for this sweep.
                TimeExpiredDelegate handler = this.TimeExpired;
                if (handler != null)
                {
                    foreach (TimeExpiredEventArgs e in expired)
                    {
                        try
                        {
                            handler(this, e);
                        }
                        catch (Exception)
                        {
                            // a failing handler must not stop the timer
                        }
                    }
                }
            }
            finally
            {
                // Cleared in finally so an exception in a sweep does not block every later sweep.
                Interlocked.Exchange(ref _checking, 0);
            }
        }

        #endregion
    }
}
