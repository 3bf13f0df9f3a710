using System;
using System.Collections.Generic;

namespace SafeGuard.Utilities
{
    /// <summary>
    /// The process arguments as a case-insensitive set of keys (each maps to an empty string).
    /// Accepts key, /key and -key; the program path is skipped.
    /// </summary>
    public class Commandline
    {
        private Dictionary<string, string> _arguments = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public Commandline()
        {
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 1; i < args.Length; i++)
            {
                string arg = args[i].TrimStart('/', '-');
                if (arg.Length == 0)
                {
                    continue;
                }
                _arguments[arg] = string.Empty;
            }
        }

        public Dictionary<string, string> Arguments
        {
            get { return _arguments; }
        }
    }
}
