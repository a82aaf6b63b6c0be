/*
 * Plays the host's part for the tests. It initialises the IVI.NET source manager once and installs
 * the simulated driver when it is missing. It then loads that driver at a fixed address and adds
 * extension helpers that find nodes and invoke behaviors by path string.
 */
using System;
using System.IO;
using System.Linq;
using Keysight.CommandExpert.Common.Services;
using Keysight.CommandExpert.InstrumentAbstraction;
using Keysight.CommandExpert.Sources.IviNet;

namespace IviNetSource.Tests
{
    /// <summary>Does the host program's part for the tests, as the example does.</summary>
    internal static class TestHost
    {
        public const string DriverName = "SimDmm";
        public const string Address = "TCPIP0::localhost::inst0::INSTR";

        /// <summary>
        /// The lock guards _initialized so Init runs only once even when tests access Manager from
        /// several threads.
        /// </summary>
        private static readonly object _lock = new object();
        private static bool _initialized;

        public static ISourceManager Manager
        {
            get
            {
                lock (_lock)
                {
                    if (!_initialized)
                    {
                        IviNetSourceManager.Init();
                        _initialized = true;
                    }
                }
                // The lookup runs on every access, outside the lock, and First throws if no
                // manager named IVI.NET is registered.
                return ConfigurationManager.SourceManagers.First(m => m.Name == "IVI.NET");
            }
        }

        public static ICommandSet Available(string name = DriverName)
        {
            // Single throws unless exactly one available command set has the name.
            return Manager.CreateGetAvailableOperation(false).GetAvailable().Single(cs => cs.Name == name);
        }

        public static ICommandSet Installed(string name = DriverName)
        {
            // SingleOrDefault yields null when the driver is not installed, which Install relies
            // on.
            return Manager.GetInstalledCommandSets(true).SingleOrDefault(cs => cs.Name == name);
        }

        /// <summary>Installs the simulated driver unless it is installed, and returns it.</summary>
        public static ICommandSet Install()
        {
            if (Installed() == null)
            {
                Manager.CreateInstallOperation(Available()).Install();
            }
            return Installed();
        }

        public static ISource Load(RHFlags flags = RHFlags.None)
        {
            // Installs first, if needed, so the Guid always refers to an installed command set.
            return Manager.LoadCommandSet("driver", Address, Install().Guid, 0, flags);
        }

        public static IHierarchyNode Node(this ISource source, string path)
        {
            return source.GetNode(new HierarchyPath(path));
        }

        public static object[] Invoke(this ISource source, string path, int syntax, params object[] args)
        {
            // The cast throws if the node's resource is not a behavior, and a missing node fails
            // before that.
            return ((IBehavior)source.Node(path).Resource).Invoke(syntax, args);
        }

        /// <summary>The folder of this checkout.</summary>
        public static string RepoRoot
        {
            get
            {
                var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                // Walks up from the test binaries' folder to the first one holding build.sh; if
                // none exists, Parent eventually becomes null and the loop throws.
                while (!File.Exists(Path.Combine(dir.FullName, "build.sh")))
                {
                    dir = dir.Parent;
                }
                return dir.FullName;
            }
        }
    }
}
