/*
 * Contract for loadable plugins: settable name and description, plus a reported type.
 */
using System;

namespace SafeGuard.Plugin
{
    public interface ISGPlugin
    {
        String Name { get; set; }
        String Description { get; set; }

        Type GetPluginType();
    }
}
