using System;
using System.Text;

namespace SafeGuard.Utilities.File
{
    public static class FileTools
    {
        /// <summary>
        /// Characters Windows refuses in a file name; the same set is used on every platform.
        /// </summary>
        private const string _invalid_chars = "<>:\"/\\|?*";

        /// <summary>
        /// Removes invalid file-name characters from the last segment of the path only; the folder
        /// part (up to the last \ or /) is kept as it is.
        /// </summary>
        public static string RemoveInvalidFileNameChars(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }

            int split = path.LastIndexOfAny(new char[] { '\\', '/' }) + 1;
            StringBuilder name = new StringBuilder();
            for (int i = split; i < path.Length; i++)
            {
                char c = path[i];
                if (c >= ' ' && _invalid_chars.IndexOf(c) < 0)
                {
                    name.Append(c);
                }
            }

            return path.Substring(0, split) + name.ToString();
        }
    }
}
