/*
 * Compiles a small library at test time with CodeDom and loads it with SGPlugin.LoadPlugin. The
 * first test checks that an instance is made only for each concrete class that implements
 * ISGPlugin. The second checks that a missing path or a file that is not an assembly gives an
 * empty list rather than an error.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using Microsoft.CSharp;
using SafeGuard.Plugin;
using Xunit;

namespace SafeGuard.Tests
{
    /// <summary>
    /// SGPlugin.LoadPlugin on a library compiled for the test.
    /// </summary>
    public class PluginTests
    {
        /// <summary>
        /// The source has one case for each filter: a concrete plugin, a subclass of it, an
        /// abstract plugin, a derived interface and a class that does not implement ISGPlugin.
        /// </summary>
        private const string PLUGIN_SOURCE = @"
using System;
namespace TestPlugins
{
    public class First : SafeGuard.Plugin.ISGPlugin
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public Type GetPluginType() { return GetType(); }
    }
    public class Second : First { }
    public abstract class Abstract : SafeGuard.Plugin.ISGPlugin
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public Type GetPluginType() { return GetType(); }
    }
    public interface IMore : SafeGuard.Plugin.ISGPlugin { }
    public class NotAPlugin { }
}";

        [Fact]
        public void LoadPlugin_MakesOneInstancePerConcreteType()
        {
            string folder = Path.Combine(Path.GetTempPath(), "sgplugin_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string library = Path.Combine(folder, "TestPlugins.dll");

            // The library references System.dll and, by location, the assembly that defines
            // ISGPlugin, so the interface resolves when compiling and when loading.
            CompilerParameters options = new CompilerParameters(new string[] { "System.dll", typeof(ISGPlugin).Assembly.Location });
            options.OutputAssembly = library;
            CompilerResults compiled = new CSharpCodeProvider().CompileAssemblyFromSource(options, PLUGIN_SOURCE);
            Assert.False(compiled.Errors.HasErrors);

            // The names are sorted because the order of loading is not part of what is checked.
            string[] names = SGPlugin.LoadPlugin(library).Select(p => p.GetPluginType().Name).OrderBy(n => n).ToArray();

            // Abstract, IMore and NotAPlugin give no instance, and Second counts on its own even
            // though it derives from First.
            Assert.Equal(new string[] { "First", "Second" }, names);
        }

        [Fact]
        public void LoadPlugin_MissingOrUnreadableFile_GivesEmptyList()
        {
            // GetTempFileName creates the file. Writing text into it makes a file that exists but
            // is no valid assembly.
            string bad = Path.GetTempFileName();
            File.WriteAllText(bad, "not a library");

            Assert.Empty(SGPlugin.LoadPlugin(Path.Combine(Path.GetTempPath(), "missing_" + Guid.NewGuid().ToString("N") + ".dll")));
            Assert.Empty(SGPlugin.LoadPlugin(bad));
        }
    }
}
