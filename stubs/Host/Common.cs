// Stand-in for the host program's common services (a host that cannot be had here): exceptions,
// logging to stderr, file and reflection helpers, the IVI configuration store reader, progress and
// popup notifications raised as events.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.Win32;

namespace Keysight.CommandExpert.Common
{
    /// <summary>An error the host reports to the user.</summary>
    public class CommandExpertException : Exception
    {
        public CommandExpertException(string message) : base(message)
        {
        }
    }

    /// <summary>Keeps the XML documentation file of each registered assembly.</summary>
    public static class CommentProvider
    {
        public static IDictionary<Assembly, string> AssemblyDocPaths { get; } = new Dictionary<Assembly, string>();

        public static void AddAssemblyPath(Assembly assembly, string xmlDocPath)
        {
            AssemblyDocPaths[assembly] = xmlDocPath;
        }
    }

    public static class EnvironmentHelper
    {
        /// <summary>The running program's folder.</summary>
        public static string BinPath
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }
    }

    public static class FileUtilities
    {
        /// <summary>Deletes a folder with all it holds; a missing folder is left alone.</summary>
        public static void DeleteDirectory(string path)
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }
    }

    /// <summary>One software module of the IVI configuration store.</summary>
    public class IviSoftwareModule
    {
        public IviSoftwareModule(string name, string modulePath, string assemblyQualifiedClassName)
        {
            Name = name;
            ModulePath = modulePath;
            AssemblyQualifiedClassName = assemblyQualifiedClassName;
        }

        public string Name { get; private set; }

        /// <summary>The full path of the driver assembly.</summary>
        public string ModulePath { get; private set; }

        public string AssemblyQualifiedClassName { get; private set; }
    }

    /// <summary>
    /// Reads the IVI configuration store file (IviConfigurationStore.xml) in the IVI.NET root folder
    /// that the registry value HKLM\SOFTWARE\IVI\IviNetStandardRootDir names. A relative module path
    /// is taken from that folder.
    /// </summary>
    public class IviConfigurationReader
    {
        public IEnumerable<IviSoftwareModule> IviSoftwareModules
        {
            get
            {
                var root = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\IVI", "IviNetStandardRootDir", null) as string;
                if (root == null || !File.Exists(Path.Combine(root, "IviConfigurationStore.xml")))
                {
                    return new IviSoftwareModule[0];
                }

                return XDocument.Load(Path.Combine(root, "IviConfigurationStore.xml")).Descendants("SoftwareModule")
                    .Select(m => new IviSoftwareModule((string)m.Attribute("Name"),
                        Path.Combine(root, (string)m.Attribute("ModulePath") ?? ""),
                        (string)m.Attribute("AssemblyQualifiedClassName")))
                    .ToList();
            }
        }
    }

    /// <summary>Logging: every message goes to stderr.</summary>
    public static class LoggingExtensions
    {
        public static void LogInfo(this object source, string message)
        {
            Write("INFO", source, message);
        }

        public static void LogWarn(this object source, string message)
        {
            Write("WARN", source, message);
        }

        public static void LogDebug(this object source, string message)
        {
            Write("DEBUG", source, message);
        }

        private static void Write(string level, object source, string message)
        {
            Console.Error.WriteLine("[{0}] {1}: {2}", level, source == null ? "-" : source.GetType().Name, message);
        }
    }

    public static class MemberInfoExtensions
    {
        /// <summary>False for a member marked [EditorBrowsable(EditorBrowsableState.Never)].</summary>
        public static bool IsMemberEditBrowseable(this MemberInfo member)
        {
            var attribute = member.GetCustomAttributes(typeof(EditorBrowsableAttribute), true).FirstOrDefault() as EditorBrowsableAttribute;
            return attribute == null || attribute.State != EditorBrowsableState.Never;
        }

        /// <summary>The key of an overloaded method in a command tree, e.g. "Measure(Int32, Double)".</summary>
        public static string SignatureWithTypeInCmdTree(this MethodInfo method)
        {
            return Keysight.CommandExpert.InstrumentAbstraction.Extentions.MethodInfoExtentions.SignatureWithType(method);
        }
    }
}

namespace Keysight.CommandExpert.Common.ParallelOperations
{
    /// <summary>An operation that reports its progress through the OperationProgress event.</summary>
    public abstract class SupportParallelOperationsBase
    {
        protected SupportParallelOperationsBase()
        {
        }

        public bool IndefiniteProgress { get; protected set; }

        public bool CanCancel { get; protected set; }

        /// <summary>Raised with the percentage done and a message.</summary>
        public event Action<int, string> OperationProgress;

        protected void FireOperationProgress(int percent, string message)
        {
            OperationProgress?.Invoke(percent, message);
        }
    }
}

namespace Keysight.CommandExpert.Common.Services
{
    /// <summary>Popup messages for the user, raised as the PopupMessage event.</summary>
    public static class ServiceNotification
    {
        /// <summary>Raised with the sender, the title and the detail of the popup.</summary>
        public static event Action<object, string, string> PopupMessage;

        public static void NotifyPopupMessage(object sender, string title, string detail)
        {
            PopupMessage?.Invoke(sender, title, detail);
        }
    }
}
