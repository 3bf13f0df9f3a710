using System;
using System.IO;

namespace SafeGuard.FFMPEG
{
    /// <summary>
    /// Supplies a private copy of the ffmpeg executable to each build.
    /// </summary>
    public static class FFMPEGResource
    {
        #region Public Methods

        /// <summary>
        /// Copies the machine's ffmpeg into a new temporary folder. The executable is the one
        /// named by %SAFEGUARD_FFMPEG%, else the first one found on PATH. The caller deletes the
        /// copy and its folder when the build is done.
        /// </summary>
        /// <param name="path">the path of the copy</param>
        /// <returns>false if no ffmpeg was found or it could not be copied</returns>
        public static bool ExtractFFMPEG(out string path)
        {
            path = string.Empty;
            string source = _FindFFMPEG();
            if (source == null)
            {
                return false;
            }

            try
            {
                string folder = Path.Combine(Path.GetTempPath(), "ffmpeg_" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(folder);
                path = Path.Combine(folder, Path.GetFileName(source));
                File.Copy(source, path);
                return true;
            }
            catch (Exception)
            {
                path = string.Empty;
                return false;
            }
        }

        #endregion

        #region Private Methods

        private static string _FindFFMPEG()
        {
            string configured = Environment.GetEnvironmentVariable("SAFEGUARD_FFMPEG");
            if (!string.IsNullOrEmpty(configured))
            {
                return File.Exists(configured) ? configured : null;
            }

            string searchpath = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
            foreach (string folder in searchpath.Split(Path.PathSeparator))
            {
                foreach (string name in new string[] { "ffmpeg.exe", "ffmpeg" })
                {
                    try
                    {
                        string candidate = Path.Combine(folder.Trim('"'), name);
                        if (File.Exists(candidate))
                        {
                            return candidate;
                        }
                    }
                    catch (ArgumentException)
                    {
                    }
                }
            }
            return null;
        }

        #endregion
    }
}
