using System;
using System.Collections.Generic;

namespace SafeGuard.Utilities
{
    /// <summary>
    /// The process arguments as a case-insensitive map. Accepts key, /key, -key and key=value
    /// (a key without a value maps to an empty string); the program path is skipped.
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

                string value = string.Empty;
                int equals = arg.IndexOf('=');
                if (equals >= 0)
                {
                    value = arg.Substring(equals + 1);
                    arg = arg.Substring(0, equals);
                }

                _arguments[arg] = value;
            }
        }

        public Dictionary<string, string> Arguments
        {
            get { return _arguments; }
        }
    }
}
