using System;
using System.Collections.Generic;
using System.Linq;
using SafeGuard.Utilities.CustomCollections;

namespace SafeGuard.WPFClient
{
    public class FramesPerSecond
    {
        TimedHashTable _f = new TimedHashTable();        
        Dictionary<int, int> _cameras = new Dictionary<int, int>();
        Queue<int> _average = new Queue<int>();
        int _frame_count;
        object _sync = new object();
        double _last_avg;
        System.Diagnostics.Stopwatch _sw = new System.Diagnostics.Stopwatch();

        public FramesPerSecond()
        {
            _f.CheckInterval = 500;
            _f.ExpirationTime = new TimeSpan(0, 0, 1);                  
        }

        public void CountFrame(int camera)
        {
            lock (_sync)
            {
                if (!_sw.IsRunning)
                {
                    _sw.Start();
                }

                // Every thirty seconds the frame count and camera set restart together, so the
                // rate covers only the current period.
                if (_sw.ElapsedMilliseconds > 30000)
                {
                    _sw.Reset();
                    _sw.Start();
                    _frame_count = 0;
                    _cameras.Clear();
                }

                _frame_count++;
                // The value is ignored; the key just records that this camera sent a frame in the
                // current period, and repeat frames add nothing.
                _cameras[camera] = 0;                
            }

            _f.Add(Guid.NewGuid().ToString(),1);

            lock (_sync)
            {
                _cameras[camera] = 0;
            }
        }

        public double FPS()
        {
            double avg = 0;
            double seconds;

            lock (_sync)
            {
                //check for a time delta otherwise the FPS is unstable at the application's start or when returning from an idle state
                if (_sw.ElapsedMilliseconds > 1000)
                {
                    seconds = _sw.ElapsedMilliseconds / 1000.0;
                    // Average per camera over the period: e.g. 900 frames in 15 s from 2 cameras
                    // gives 900 / 15 / 2 = 30. The one-second guard above keeps seconds well above
                    // zero.
                    avg = _frame_count / seconds / _cameras.Count;
                    _last_avg = avg;
                }
                else
                {
                    // In the first second of a period the last computed rate is reported, which is
                    // 0 until one has been computed.
                    avg = _last_avg;
                }
            }

            return Math.Round(avg, 1);

        }
    }
}
