// Stand-in for the SafeGuard video player that the Download Manager starts with /file "<clip>": it hands the
// clip to the shell's default program for its type.
using System;
using System.Diagnostics;
using System.IO;

namespace SafeGuardPlayer
{
    /// <summary>
    /// Usage: SafeGuardPlayer.exe /file "&lt;file&gt;". Exits with 1 when the file is missing or not given,
    /// 2 when no program could open it.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string file = null;
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (string.Equals(args[i], "/file", StringComparison.OrdinalIgnoreCase) || string.Equals(args[i], "-file", StringComparison.OrdinalIgnoreCase))
                {
                    file = args[i + 1];
                    break;
                }
            }

            if (string.IsNullOrEmpty(file) || !File.Exists(file))
            {
                Console.Error.WriteLine("File not found: " + (file ?? "(usage: SafeGuardPlayer /file \"<file>\")"));
                return 1;
            }

            try
            {
                ProcessStartInfo start = new ProcessStartInfo(Path.GetFullPath(file));
                start.UseShellExecute = true;
                Process.Start(start);
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Cannot open " + file + ": " + e.Message);
                return 2;
            }
        }
    }
}
