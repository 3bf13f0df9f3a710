// Stand-in for the clip server's build worker: renders a bookmark's recorded frames from the simulated DVR
// (SimulatedDvrStore) to numbered JPEGs and encodes them with SafeGuard.FFMPEG.VideoBuilder.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text;
using System.Threading;
using SafeGuard.FFMPEG;
using SafeGuard.Server.Divis.ClientUtilities;
using SafeGuard.Utilities.XML.Binary;
using VideoClipBuilder.Common;

namespace SafeGuard.ClipServer
{
    /// <summary>
    /// One clip build. Progress goes into the ProgressDetails it is given, under the service's lock:
    /// frames (0-50 %), then the encoder's BuildProgress (50-99 %), then Completed with 100 % and
    /// VideoFilename set to the clip in the DVR's "files" area. Builds run one at a time.
    /// </summary>
    internal class ClipBuilder
    {
        #region Constants

        private const string FRAME_PREFIX = "img";
        private const int COUNT_DIGITS = 6;
        /// <summary>Frames per second of the clip: the DVR records one frame a second, so clips play in real time.</summary>
        private const int FRAME_RATE = 1;
        private const int BIT_RATE = 100000;

        #endregion

        #region Private Fields

        private static readonly object _one_build_at_a_time = new object();

        private readonly string _serial;
        private readonly BookmarkDetails _bookmark;
        private readonly ProgressDetails _progress;
        private readonly object _sync;
        private readonly StringBuilder _log = new StringBuilder();

        #endregion

        #region Public Methods

        public ClipBuilder(string serial, BookmarkDetails bookmark, ProgressDetails progress, object sync)
        {
            _serial = serial;
            _bookmark = bookmark;
            _progress = progress;
            _sync = sync;
        }

        /// <summary>The worker thread's body.</summary>
        public void Run()
        {
            lock (_one_build_at_a_time)
            {
                string temp = Path.Combine(Path.GetTempPath(), "clipserver_" + Guid.NewGuid().ToString("N"));
                string output = null;
                string error = null;
                try
                {
                    Directory.CreateDirectory(temp);
                    _Log("Build " + _bookmark.ID + ": camera " + _bookmark.CameraNumber + ", " + _bookmark.StartDate + " - " + _bookmark.EndDate);
                    Size size;
                    int frames = _RenderFrames(temp, out size);
                    if (frames == 0)
                    {
                        error = "No Recorded Video In Range";
                    }
                    else
                    {
                        output = _OutputFile();
                        error = _Encode(temp, output, size, frames);
                    }
                }
                catch (Exception e)
                {
                    error = e.Message;
                }
                finally
                {
                    try
                    {
                        Directory.Delete(temp, true);
                    }
                    catch (Exception)
                    {
                    }
                }

                lock (_sync)
                {
                    _progress.Completed = true;
                    if (error == null && File.Exists(output))
                    {
                        _progress.Success = true;
                        _progress.PercentageDone = 100;
                        _progress.OverallPercentageDone = 100;
                        _progress.VideoFilename = output;
                        _progress.StatusMessage = "Clip Ready";
                    }
                    else
                    {
                        _progress.Success = false;
                        _progress.PercentageDone = 0;
                        _progress.OverallPercentageDone = 0;
                        _progress.StatusMessage = "Build Failed, " + (error ?? "no output");
                    }
                }
                _Log(_progress.StatusMessage);
                Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " build " + _bookmark.ID + ": " + _progress.StatusMessage);
                if (_bookmark.BuildParameters.EnableLogging)
                {
                    _WriteLog();
                }
            }
        }

        #endregion

        #region Private Methods

        /// <summary>Renders StartDate..EndDate (every skip+1-th recorded frame) as numbered JPEGs; returns the count.</summary>
        private int _RenderFrames(string folder, out Size size)
        {
            SimulatedDvrStore.Dvr dvr = SimulatedDvrStore.FindDvr(_serial);
            int camera = _bookmark.CameraNumber;
            SimulatedDvrStore.Camera cam = SimulatedDvrStore.GetCamera(dvr, camera);
            size = Size.Empty;
            if (cam == null)
            {
                return 0;
            }

            // The frame times first, so the progress can count them.
            List<DateTime> times = new List<DateTime>();
            int step = Math.Max(0, _bookmark.GetSkipFrames()) + 1;
            DateTime t;
            bool found = SimulatedDvrStore.FindRecordedTime(dvr, camera, _bookmark.StartDate, 0, out t);
            if (found && t > _bookmark.EndDate && t < _bookmark.StartDate + SimulatedDvrStore.RecordedInterval)
            {
                // A snapshot bookmark (StartDate = EndDate) between two whole seconds still gets its frame.
                times.Add(t);
            }
            while (found && t <= _bookmark.EndDate)
            {
                times.Add(t);
                for (int i = 0; i < step && found; i++)
                {
                    found = SimulatedDvrStore.FindRecordedTime(dvr, camera, t, 1, out t);
                }
            }
            _Log(times.Count + " frames, skip " + (step - 1));

            ImageLayoutParameters layout = _bookmark.GetImageLayoutParameters() ?? new ImageLayoutParameters();
            BookmarkDetails caption = (BookmarkDetails)new Serialize().CloneObject(_bookmark);
            for (int n = 0; n < times.Count; n++)
            {
                SimulatedDvrStore.Frame frame = SimulatedDvrStore.RenderFrame(dvr, camera, times[n], cam.Brightness, cam.Contrast, cam.Hue, cam.Saturation);
                if (size.IsEmpty)
                {
                    size = layout.FrameResolution.IsEmpty ? new Size(frame.Width, frame.Height) : layout.FrameResolution;
                    // The encoder wants even sizes below 3000.
                    size = new Size(Math.Max(2, Math.Min(2998, size.Width)) & ~1, Math.Max(2, Math.Min(2998, size.Height)) & ~1);
                }
                caption.StartDate = times[n];
                using (Bitmap source = SimulatedDvrStore.ToBitmap(frame))
                using (Bitmap image = new Bitmap(size.Width, size.Height))
                {
                    using (Graphics g = Graphics.FromImage(image))
                    {
                        g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                        g.DrawImage(source, 0, 0, size.Width, size.Height);
                        _DrawCaptions(g, size, layout, caption.GetCaptionText());
                    }
                    byte[] jpeg = SimulatedDvrStore.EncodeJpeg(image, layout.Quality);
                    File.WriteAllBytes(Path.Combine(folder, FRAME_PREFIX + (n + 1).ToString(new string('0', COUNT_DIGITS)) + ".jpg"), jpeg);
                }
                lock (_sync)
                {
                    _progress.PercentageDone = (n + 1) * 100 / times.Count;
                    _progress.OverallPercentageDone = (n + 1) * 50 / times.Count;
                    _progress.StatusMessage = "Creating Frames " + (n + 1) + " of " + times.Count;
                }
            }
            return times.Count;
        }

        /// <summary>Caption lines at the top left, header text at the top, footer text at the bottom.</summary>
        private static void _DrawCaptions(Graphics g, Size size, ImageLayoutParameters layout, string[] lines)
        {
            using (Font font = new Font(FontFamily.GenericSansSerif, Math.Max(8, size.Height / 24), FontStyle.Bold, GraphicsUnit.Pixel))
            using (SolidBrush back = new SolidBrush(Color.FromArgb(140, 0, 0, 0)))
            {
                if (lines.Length > 0)
                {
                    string text = string.Join(Environment.NewLine, lines);
                    SizeF box = g.MeasureString(text, font);
                    g.FillRectangle(back, 4, 4, box.Width, box.Height);
                    g.DrawString(text, font, Brushes.White, 4, 4);
                }
                _DrawCentred(g, size, font, back, layout.HeaderText, true);
                _DrawCentred(g, size, font, back, layout.FooterText, false);
            }
        }

        private static void _DrawCentred(Graphics g, Size size, Font font, Brush back, string text, bool top)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            SizeF box = g.MeasureString(text, font);
            float x = (size.Width - box.Width) / 2;
            float y = top ? 4 : size.Height - box.Height - 4;
            g.FillRectangle(back, x, y, box.Width, box.Height);
            g.DrawString(text, font, Brushes.White, x, y);
        }

        /// <summary>"&lt;camera&gt; &lt;start&gt; &lt;id&gt;.mp4" in the DVR's "files" area.</summary>
        private string _OutputFile()
        {
            string camera = string.IsNullOrEmpty(_bookmark.CameraName) ? "Camera " + (_bookmark.CameraNumber + 1) : _bookmark.CameraName;
            string id = _bookmark.ID.Length > 8 ? _bookmark.ID.Substring(0, 8) : _bookmark.ID;
            string name = camera + " " + _bookmark.StartDate.ToString("yyyy-MM-dd HH-mm-ss") + " " + id + ".mp4";
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }
            name = name.Replace('"', '_').Replace('\\', '_').Replace(':', '_');
            return Path.Combine(Path.GetFullPath(SimulatedDvrStore.GetAreaFolder(SimulatedDvrStore.FindDvr(_serial), "files")), name);
        }

        /// <summary>Runs VideoBuilder.BeginBuild and waits for BuildComplete; returns null or the error.</summary>
        private string _Encode(string folder, string output, Size size, int frames)
        {
            ImageLayoutParameters layout = _bookmark.GetImageLayoutParameters() ?? new ImageLayoutParameters();
            VideoBuilder builder = new VideoBuilder();
            builder.FrameSourcePath = folder;
            builder.FrameFilePrefix = FRAME_PREFIX;
            builder.CountDigits = COUNT_DIGITS;
            builder.VideoOutputFile = output;
            builder.OutputSize = size;
            builder.FrameRate = FRAME_RATE;
            builder.BitRate = BIT_RATE;
            // Layout quality 1-100 maps to the encoder's quantizer ceiling 31-2 (lower is better).
            builder.QualityMinimum = 2;
            builder.QualityMaximum = Math.Max(2, Math.Min(31, 31 - Math.Max(1, Math.Min(100, layout.Quality)) * 29 / 100));

            bool success = false;
            ManualResetEvent done = new ManualResetEvent(false);
            builder.BuildProgress += delegate(object sender, VideoBuilder.BuildProgressEventArgs e)
            {
                lock (_sync)
                {
                    _progress.PercentageDone = e.PercentDone;
                    _progress.OverallPercentageDone = Math.Min(99, 50 + e.PercentDone / 2);
                    _progress.StatusMessage = "Encoding Video " + e.PercentDone + "%";
                }
            };
            builder.BuildComplete += delegate(object sender, VideoBuilder.BuildProgressEventArgs e)
            {
                success = e.Success;
                done.Set();
            };

            string request;
            _Log("Encoding " + frames + " frames of " + size.Width + "x" + size.Height + " to " + output);
            if (!builder.BeginBuild(out request))
            {
                return builder.ErrorMessage;
            }
            done.WaitOne();
            _Log(builder.OutputLog);
            if (success)
            {
                return null;
            }
            // The encoder's error is its whole log: report the last line.
            string[] lines = (builder.ErrorMessage ?? string.Empty).Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            return lines.Length > 0 ? lines[lines.Length - 1].Trim() : "encoder failed";
        }

        private void _Log(string line)
        {
            _log.AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + line);
        }

        /// <summary>Writes this build's log, with the encoder output, into the DVR's "logs" area.</summary>
        private void _WriteLog()
        {
            try
            {
                string folder = SimulatedDvrStore.GetAreaFolder(SimulatedDvrStore.FindDvr(_serial), "logs");
                string name = "build " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + " " + _bookmark.ID + ".log";
                File.WriteAllText(Path.Combine(folder, name), _log.ToString());
            }
            catch (Exception)
            {
            }
        }

        #endregion
    }
}
