/*
 * Keeps a set of camera numbers whose entries expire 20 seconds after they were last marked
 * active, and raises NoCameraActivity when an entry expires and at most one remains. AddActivity
 * refreshes a camera's entry and starts the clock on the first call after a reset. CanCheck tells
 * the caller whether more than 20 seconds have passed since that start.
 */
using System;
using SafeGuard.Utilities.CustomCollections;

namespace SafeGuard.WPFClient
{
    class VideoLossHelper
    {
        bool _started = false;
        TimedHashTable _active_cameras = new TimedHashTable();
        DateTime _start_time = new DateTime();

        public event EventHandler<EventArgs> NoCameraActivity;

        object _sync = new Object();
        int _camera_inactivity_timeout = 20; // 20 seconds

        public VideoLossHelper()
        {
            // The expiry uses the same 20 seconds that CanCheck compares against.
            _active_cameras.ExpirationTime = new TimeSpan(0, 0, _camera_inactivity_timeout);
            _active_cameras.TimeExpired += new TimedHashTable.TimeExpiredDelegate(_active_cameras_TimeExpired);
        }

        void _active_cameras_TimeExpired(object sender, TimedHashTable.TimeExpiredEventArgs e)
        {
            // When the event fires, the tracking state is reset first, so a later AddActivity
            // starts a new 20-second window.
            if (_active_cameras.Count <= 1)
            {
                this.Reset();
                if (NoCameraActivity != null)
                {
                    NoCameraActivity(this, new EventArgs());
                }
            }
        }

        public void AddActivity(int camera)
        {
            _active_cameras[camera] = 1;
            if (_started == false)
            {
                _started = true;
                _start_time = DateTime.Now;
            }
        }

        public bool Contains(int camera)
        {
            return _active_cameras.ContainsKey(camera);
        }

        public void Reset()
        {
            _start_time = new DateTime();
            _started = false;
        }

        public bool CanCheck()
        {
            // For example, with a first activity at t=0, CanCheck is false at t=20 and true at
            // t=21; after Reset, _started is false, so CanCheck stays false until new activity
            // arrives.
            return (DateTime.Now.Subtract(_start_time).TotalSeconds > _camera_inactivity_timeout) && _started == true;
        }
    }
}
