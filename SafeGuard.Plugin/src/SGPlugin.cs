/*
 * Loads an assembly from a file path, then creates each concrete type implementing ISGPlugin
 * through its parameterless constructor, returning them in a list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace SafeGuard.Plugin
{
    public static class SGPlugin
    {
        public static List<ISGPlugin> LoadPlugin(String filename)
        {
            List<ISGPlugin> pList = new List<ISGPlugin>();
            if (File.Exists(filename))
            {
                try
                {
                    Assembly lib = Assembly.LoadFile(filename);
                    if (lib != null)
                    {
                        Type[] t = lib.GetTypes();

                        foreach (Type lType in t)
                        {
                            // Abstract classes and interfaces are skipped because Activator cannot
                            // instantiate them.
                            if (typeof(ISGPlugin).IsAssignableFrom(lType) && !lType.IsAbstract && !lType.IsInterface)
                            {
                                pList.Add((ISGPlugin)Activator.CreateInstance(lType));
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            // The list is empty if the file is missing or loading fails first, and partial if a
            // later constructor throws, since the exception is swallowed.
            return pList;
        }
    }
}
