/*
 * Drives VideoBuilder to run ffmpeg on small JPEG frames drawn with System.Drawing. BeginBuild is
 * asynchronous: it returns a request ID at once and reports through the BuildProgress and
 * BuildComplete events, so the tests wait on an event with a time limit. Other tests cover
 * refusing a second build while one runs, the settings that are refused with their messages, a
 * streamed build fed one frame at a time, and the compatibility call that only reports whether the
 * output file exists.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using SafeGuard.FFMPEG;
using Xunit;

namespace SafeGuard.Tests
{
    /// <summary>
    /// VideoBuilder driving the machine's ffmpeg, on frames drawn by the test.
    /// </summary>
    public class VideoBuilderTests
    {
        #region Helpers

        private static string _NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "sgvideo_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static byte[] _Frame(int n)
        {
            using (Bitmap b = new Bitmap(160, 120))
            using (Graphics g = Graphics.FromImage(b))
            using (MemoryStream ms = new MemoryStream())
            {
                // The red channel and the bar position both change with n, so no two frames in a
                // row match. For n = 3, red is 60 and the bar starts at x = 30.
                g.Clear(Color.FromArgb(n * 20 % 256, 80, 160));
                g.FillRectangle(Brushes.White, n * 10 % 150, 40, 10, 40);
                b.Save(ms, ImageFormat.Jpeg);
                return ms.ToArray();
            }
        }

        private static string _FrameFolder(int count)
        {
            string folder = _NewFolder();
            for (int i = 1; i <= count; i++)
            {
                // Names run from img00001.jpg upward with five-digit zero padding, matching the
                // "img" prefix that _FileBuilder sets.
                File.WriteAllBytes(Path.Combine(folder, "img" + i.ToString("00000") + ".jpg"), _Frame(i));
            }
            return folder;
        }

        private static VideoBuilder _FileBuilder(string frames, string output)
        {
            VideoBuilder vb = new VideoBuilder();
            vb.FrameSourcePath = frames;
            vb.FrameFilePrefix = "img";
            vb.VideoOutputFile = output;
            // A bit rate of 1000 is valid here, while 0 is refused in the settings theory.
            vb.BitRate = 1000;
            return vb;
        }

        #endregion

        [Fact]
        public void BeginBuild_MakesVideoFromNumberedFrames()
        {
            string frames = _FrameFolder(20);
            string output = Path.Combine(_NewFolder(), "out.mp4");
            VideoBuilder vb = _FileBuilder(frames, output);
            List<int> progress = new List<int>();
            VideoBuilder.BuildProgressEventArgs complete = null;
            ManualResetEvent done = new ManualResetEvent(false);
            // The lock guards the list because progress events can arrive on the build's thread
            // while the test reads it.
            vb.BuildProgress += (s, e) => { lock (progress) { progress.Add(e.PercentDone); } };
            vb.BuildComplete += (s, e) => { complete = e; done.Set(); };

            string id;
            Assert.True(vb.BeginBuild(out id), vb.ErrorMessage);
            Assert.True(done.WaitOne(60000));

            Assert.True(complete.Success, vb.ErrorMessage);
            Assert.Equal(id, complete.RequestID);
            // The last progress report is expected to be 100 percent.
            Assert.Equal(100, progress[progress.Count - 1]);
            Assert.True(new FileInfo(output).Length > 0);
        }

        [Fact]
        public void BeginBuild_BusyInstance_RefusesSecondBuild()
        {
            string frames = _FrameFolder(20);
            VideoBuilder vb = _FileBuilder(frames, Path.Combine(_NewFolder(), "out.mp4"));
            ManualResetEvent done = new ManualResetEvent(false);
            vb.BuildComplete += (s, e) => done.Set();

            string id;
            Assert.True(vb.BeginBuild(out id));
            // A second call while the first build is still running is refused, with "busy" in
            // ErrorMessage.
            Assert.False(vb.BeginBuild(out id));
            Assert.Contains("busy", vb.ErrorMessage);
            // Waiting for the first build lets it finish before the test ends.
            done.WaitOne(60000);
        }

        [Theory]
        [InlineData(0, 10, "out.mp4", "Invalid BitRate setting")]
        [InlineData(1000, 30, "out.mp4", "Invalid frame rate , 30")]
        [InlineData(1000, 10, "o\"ut.mp4", "Invalid characters in file name")]
        public void BeginBuild_InvalidSettings_RefusedWithMessage(int bitrate, int framerate, string name, string message)
        {
            // An empty frame folder is enough, since each case is refused on its settings. A frame
            // rate of 30 is refused where 10 is accepted.
            VideoBuilder vb = _FileBuilder(_NewFolder(), Path.Combine(_NewFolder(), name));
            vb.BitRate = bitrate;
            vb.FrameRate = framerate;

            string id;
            Assert.False(vb.BeginBuild(out id));
            Assert.Equal(message, vb.ErrorMessage);
        }

        [Theory]
        [InlineData(VideoBuilder.VideoBuilderCodec.MPEG4)]
        [InlineData(VideoBuilder.VideoBuilderCodec.H264)]
        public void StreamBuild_ReturnsTrueWithFrameCount(VideoBuilder.VideoBuilderCodec codec)
        {
            string output = Path.Combine(_NewFolder(), "stream.mp4");
            VideoBuilder vb = new VideoBuilder();
            vb.VideoOutputFile = output;
            vb.Codec = codec;
            // The output size matches the 160×120 frames that _Frame draws.
            vb.OutputSize = new Size(160, 120);

            string id;
            Assert.True(vb.BeginStreamBuild(out id), vb.ErrorMessage);
            int count = 0;
            for (int i = 1; i <= 15; i++)
            {
                // No frame folder is used: each JPEG is passed in directly, and count reports the
                // frames added so far, 15 after the last one.
                Assert.True(vb.StreamBuildImagesAdd(_Frame(i), out count));
            }
            string message;
            bool result = vb.StreamBuildComplete(out message);

            Assert.Equal(15, count);
            Assert.True(result, message);
            Assert.True(File.Exists(output));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CompatibilityBuild_ReportsWhetherTheOutputExists(bool exists)
        {
            string output = Path.Combine(_NewFolder(), "stream.mp4");
            if (exists)
            {
                // Any bytes will do here; only whether the output file exists matters.
                File.WriteAllBytes(output, _Frame(1));
            }
            VideoBuilder vb = new VideoBuilder();
            vb.VideoOutputFile = output;
            List<bool> progress = new List<bool>();
            List<bool> complete = new List<bool>();
            ManualResetEvent done = new ManualResetEvent(false);
            // One progress report is expected, and it shows success at 100 percent only when the
            // file exists.
            vb.BuildProgress += (s, e) => progress.Add(e.Success && e.PercentDone == 100);
            vb.BuildComplete += (s, e) => { complete.Add(e.Success); if (e.PercentDone == 100) { done.Set(); } };

            string id;
            Assert.True(vb.CompatibilityBeginBuildForStreamBuild(out id));
            Assert.True(done.WaitOne(20000));

            Assert.Equal(new bool[] { exists }, progress.ToArray());
            // An existing file gives one successful completion. A missing one gives two failed
            // completions, and done fires only on a completion that carries 100 percent.
            Assert.Equal(exists ? new bool[] { true } : new bool[] { false, false }, complete.ToArray());
        }
    }
}
