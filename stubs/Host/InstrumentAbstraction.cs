// Stand-in for the host program's instrument abstraction (a host that cannot be had here): the
// resource, hierarchy and source-manager contracts the plug-in implements, plain data classes, the
// registry of source managers, and an XML documentation reader.
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Keysight.CommandExpert.DataModel;
using Keysight.CommandExpert.DataModel.Sequence;
using Keysight.CommandExpert.InstrumentAbstraction.CodeGeneration;

namespace Keysight.CommandExpert.InstrumentAbstraction
{
    [Flags]
    public enum RHFlags
    {
        None = 0,
        Simulate = 1
    }

    public class HelpLink
    {
        public HelpLink(string name, string uri, string description)
        {
            Name = name;
            Uri = uri;
            Description = description;
        }

        public string Name { get; private set; }

        public string Uri { get; private set; }

        public string Description { get; private set; }
    }

    public interface IResource
    {
        ICollection<HelpLink> HelpLinkValues { get; }

        string Synopsis { get; }

        string Id { get; }
    }

    public class Resource : IResource
    {
        private readonly List<HelpLink> _helpLinks = new List<HelpLink>();

        public Resource(string id)
        {
            Id = id;
        }

        protected Resource()
        {
        }

        public ICollection<HelpLink> HelpLinkValues
        {
            get { return _helpLinks; }
        }

        public string Synopsis { get; set; }

        public string Id { get; protected set; }

        public void AddHelpLink(HelpLink link)
        {
            _helpLinks.Add(link);
        }
    }

    public interface IParameterDescription
    {
        string Name { get; }

        IEnumerable<DataType> Types { get; }

        string Description { get; }
    }

    public class ParameterDescription : IParameterDescription
    {
        public ParameterDescription(string name, IEnumerable<DataType> types, bool optional, bool isArray, string description, bool byReference, object defaultValue)
        {
            Name = name;
            Types = types;
            Optional = optional;
            IsArray = isArray;
            Description = description;
            ByReference = byReference;
            DefaultValue = defaultValue;
        }

        public string Name { get; private set; }

        public IEnumerable<DataType> Types { get; private set; }

        public bool Optional { get; private set; }

        public bool IsArray { get; private set; }

        public string Description { get; private set; }

        public bool ByReference { get; private set; }

        public object DefaultValue { get; private set; }
    }

    public static class ParameterDescriptionFactory
    {
        public static IParameterDescription Create(string name, bool optional, bool isArray, string description, Type type)
        {
            return new ParameterDescription(name, new DataType[] { new ScalarType(type) }, optional, isArray, description, false, null);
        }
    }

    public class ReturnDescription
    {
        public ReturnDescription(string name, Type type, bool isArray, string description)
        {
            Name = name;
            Type = type;
            IsArray = isArray;
            Description = description;
        }

        public string Name { get; private set; }

        public Type Type { get; private set; }

        public bool IsArray { get; private set; }

        public string Description { get; private set; }
    }

    public static class ReturnDescriptionFactory
    {
        public static ReturnDescription Create(string name, Type type, bool isArray, string description)
        {
            return new ReturnDescription(name, type, isArray, description);
        }
    }

    public interface IBehaviorDescription
    {
        IEnumerable<IParameterDescription> Parameters { get; }

        IEnumerable<ReturnDescription> ReturnValues { get; }

        string Name { get; }

        string Synopsis { get; }
    }

    public class BehaviorDescription : IBehaviorDescription
    {
        public BehaviorDescription(IEnumerable<IParameterDescription> parameters, IEnumerable<ReturnDescription> returnValues, string name, string synopsis)
        {
            Parameters = parameters;
            ReturnValues = returnValues;
            Name = name;
            Synopsis = synopsis;
        }

        public IEnumerable<IParameterDescription> Parameters { get; private set; }

        public IEnumerable<ReturnDescription> ReturnValues { get; private set; }

        public string Name { get; private set; }

        public string Synopsis { get; private set; }
    }

    /// <summary>A node that runs: each syntax takes the parameters of its description.</summary>
    public interface IBehavior : IResource
    {
        object[] Invoke(int syntax, params object[] parameters);

        IList<IBehaviorDescription> Syntaxes { get; }

        bool IsGeneric { get; }

        IReadOnlyCollection<Type> GenericArguments { get; }

        IReadOnlyCollection<Type> GenericParameters { get; set; }
    }

    public interface IEntity : IResource
    {
        object Get();

        void Set(object value);
    }

    public interface IEvent : IResource
    {
    }

    /// <summary>A node over one property.</summary>
    public abstract class Entity : Resource, IEntity
    {
        public PropertyInfo PropertyInfo { get; protected set; }

        public abstract object Get();

        public abstract void Set(object value);

        /// <summary>The value of a set step as code: its variable, or a literal of the property's type.</summary>
        public CodeExpression GenerateValueExpression(StepParameter input, CodeGenerationContext context)
        {
            var variable = input as VariableReference;
            if (variable != null)
            {
                return new CodeVariableReferenceExpression(context.GetParameterName(variable.VariableId));
            }

            var type = PropertyInfo.PropertyType;
            var value = input.Value.Value;
            if (type.IsEnum)
            {
                return new CodeFieldReferenceExpression(new CodeTypeReferenceExpression(type), value.ToString());
            }

            return new CodePrimitiveExpression(value is string && type != typeof(string)
                ? Convert.ChangeType(value, type, CultureInfo.InvariantCulture)
                : value);
        }
    }

    public class Event : Resource, IEvent
    {
        public Event(EventInfo info, XmlDocumentationProvider docProvider) : base(info.Name)
        {
            EventInfo = info;
            Synopsis = docProvider == null ? null : docProvider.GetSummary(info);
        }

        public EventInfo EventInfo { get; private set; }
    }

    /// <summary>A path in a command tree: names joined by the delimiter ('/').</summary>
    public class HierarchyPath
    {
        private readonly List<string> _names;

        public HierarchyPath()
        {
            _names = new List<string>();
            Delimiter = '/';
        }

        public HierarchyPath(string path) : this()
        {
            if (!string.IsNullOrEmpty(path))
            {
                _names.AddRange(path.Split(Delimiter));
            }
        }

        public HierarchyPath(HierarchyPath parent, string name)
        {
            _names = new List<string>(parent._names) { name };
            Delimiter = parent.Delimiter;
        }

        public HierarchyPath(HierarchyPath source, int start, int count, char delimiter)
        {
            _names = source._names.GetRange(start, count);
            Delimiter = delimiter;
        }

        public int Count
        {
            get { return _names.Count; }
        }

        public char Delimiter { get; private set; }

        /// <summary>The last name of the path.</summary>
        public string Name
        {
            get { return _names.Count == 0 ? "" : _names[_names.Count - 1]; }
            set { _names[_names.Count - 1] = value; }
        }

        public string this[int index]
        {
            get { return _names[index]; }
            set { _names[index] = value; }
        }

        public HierarchyPath Parent
        {
            get { return new HierarchyPath(this, 0, Count - 1, Delimiter); }
        }

        public override string ToString()
        {
            return string.Join(Delimiter.ToString(), _names);
        }
    }

    public interface IHierarchyNode
    {
        HierarchyPath Path { get; }

        IResource Resource { get; }

        IList<IHierarchyNode> Children { get; }
    }

    /// <summary>The nodes of a command tree stored by path; adding a node adds its missing parents.</summary>
    public class HierarchyTree
    {
        private readonly Dictionary<string, Node> _nodes = new Dictionary<string, Node>();

        public HierarchyTree(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public void Add(HierarchyPath path, IResource resource)
        {
            GetOrAdd(path).Resource = resource;
        }

        public bool TryGetValue(HierarchyPath path, out IHierarchyNode node)
        {
            Node found;
            var ret = _nodes.TryGetValue(path.ToString(), out found);
            node = found;
            return ret;
        }

        private Node GetOrAdd(HierarchyPath path)
        {
            Node node;
            if (!_nodes.TryGetValue(path.ToString(), out node))
            {
                node = new Node { Path = path };
                _nodes.Add(path.ToString(), node);
                if (path.Count > 0)
                {
                    GetOrAdd(path.Parent).Children.Add(node);
                }
            }
            return node;
        }

        private class Node : IHierarchyNode
        {
            public HierarchyPath Path { get; set; }

            public IResource Resource { get; set; }

            public IList<IHierarchyNode> Children { get; } = new List<IHierarchyNode>();
        }
    }

    public interface ICommandSet
    {
        string Name { get; }

        /// <summary>The identifier sequences keep.</summary>
        string Guid { get; }
    }

    public interface IGetAvailableOperation
    {
        IList<ICommandSet> GetAvailable();
    }

    public interface IInstallOperation
    {
        void Install();
    }

    public interface IRepairOperation
    {
        void Repair();
    }

    public interface IDownloadOperation
    {
    }

    public interface IApplicationInfo
    {
    }

    public class InstrumentInfo
    {
        public InstrumentInfo(string sourceManager, string manufacturer, string model, string serialNumber, string firmwareVersion)
        {
            SourceManager = sourceManager;
            Manufacturer = manufacturer;
            Model = model;
            SerialNumber = serialNumber;
            FirmwareVersion = firmwareVersion;
        }

        public string SourceManager { get; private set; }

        public string Manufacturer { get; private set; }

        public string Model { get; private set; }

        public string SerialNumber { get; private set; }

        public string FirmwareVersion { get; private set; }
    }

    /// <summary>A loaded command set: a tree of nodes over a live instrument.</summary>
    public interface ISource : IDisposable
    {
        IHierarchyNode FindResource<T>(string hierarchy, HierarchyPath path) where T : class, IResource;

        void Connect();

        void Disconnect();

        void Reconnect();

        bool IsConnected { get; }

        string Name { get; }

        ISourceManager Manager { get; }

        RHFlags Flags { get; }

        ICollection<string> Hierarchies { get; }

        string DefaultHierarchy { get; }

        IHierarchyNode GetNode(HierarchyPath path);

        IHierarchyNode GetNode(string hierarchy, HierarchyPath path);

        bool IsOldRepeatedCapbilityPath(string hierarchy, HierarchyPath path);

        bool UpdateOldSequence(SequenceModel model);
    }

    public interface ISourceManager
    {
        string Name { get; }

        CodeGenerationSetting PreviewCodeSetting { get; }

        ICollection<CodeGenerationSetting> CodeGenerationSettings { get; }

        InstrumentInfo GetInstrumentInfo(string location);

        InstrumentInfo GetInstrumentInfo(string location, int timeout);

        IList<IApplicationInfo> GetApplicationInfo();

        IList<ICommandSet> GetInstalledCommandSets(bool forceUpdate);

        IGetAvailableOperation CreateGetAvailableOperation(bool forceUpdate);

        IGetAvailableOperation CreateGetAvailableOperation(string path, bool forceUpdate);

        IInstallOperation CreateInstallOperation(ICommandSet commandSet);

        IRepairOperation CreateRepairOperation(ICommandSet commandSet);

        IDownloadOperation CreateDownloadOperation(IList<ICommandSet> commandSets, string folder);

        bool UninstallCommandSet(ICommandSet commandSet);

        ISource LoadCommandSet(string name, string identifier, string guid, int timeout, RHFlags flags);

        List<string> GetEmbeddedRecourceFilesPathCollection(ICommandSet commandSet, ref string folderPath);
    }

    /// <summary>The host's registry of source managers.</summary>
    public static class ConfigurationManager
    {
        private static readonly List<ISourceManager> _managers = new List<ISourceManager>();

        public static IEnumerable<ISourceManager> SourceManagers
        {
            get { return _managers; }
        }

        public static void RegisterSource(ISourceManager manager)
        {
            if (!_managers.Contains(manager))
            {
                _managers.Add(manager);
            }
        }

        /// <summary>The installed command set with that id from any registered manager, or null.</summary>
        public static ICommandSet GetInstalledCommandSet(string commandSetId)
        {
            return _managers.SelectMany(m => m.GetInstalledCommandSets(false)).FirstOrDefault(cs => cs.Guid == commandSetId);
        }
    }

    /// <summary>Identifies one connection: instrument, source manager, command set, address and flags.</summary>
    public class ConfigKey
    {
        public static ConfigKey GenerateConfigKey(string instrumentName, string sourceManagerName, string commandSetId, string address, RHFlags flags)
        {
            return new ConfigKey
            {
                InstrumentName = instrumentName,
                SourceManagerName = sourceManagerName,
                CommandSetId = commandSetId,
                Location = address,
                Flags = flags
            };
        }

        public string InstrumentName { get; private set; }

        public string SourceManagerName { get; private set; }

        public string CommandSetId { get; private set; }

        public string Location { get; private set; }

        public RHFlags Flags { get; private set; }
    }

    /// <summary>
    /// Reads the summaries of the XML documentation file "&lt;assembly name&gt;.xml" found in its
    /// folders.
    /// </summary>
    public class XmlDocumentationProvider
    {
        private readonly List<string> _directories = new List<string>();
        private readonly Dictionary<string, XDocument> _docs = new Dictionary<string, XDocument>();

        public XmlDocumentationProvider(string[] directories)
        {
            foreach (var directory in directories)
            {
                AddAdditionalDir(directory);
            }
        }

        public void AddAdditionalDir(string directory)
        {
            _directories.Add(directory.TrimEnd('\\', '/'));
        }

        /// <summary>The member's summary with its white space folded, or null.</summary>
        public string GetSummary(MemberInfo member)
        {
            var type = member as Type ?? member.DeclaringType;
            var doc = GetDocument(type.Assembly.GetName().Name);
            if (doc == null)
            {
                return null;
            }

            var element = doc.Descendants("member").FirstOrDefault(m => (string)m.Attribute("name") == GetId(member));
            var summary = element == null ? null : element.Element("summary");
            if (summary == null)
            {
                return null;
            }

            return string.Join(" ", summary.Value.Split(new[] { ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries));
        }

        private XDocument GetDocument(string assemblyName)
        {
            XDocument doc;
            if (!_docs.TryGetValue(assemblyName, out doc))
            {
                var file = _directories.Select(d => Path.Combine(d, assemblyName + ".xml")).FirstOrDefault(File.Exists);
                doc = file == null ? null : XDocument.Load(file);
                if (doc != null)
                {
                    _docs[assemblyName] = doc;
                }
            }
            return doc;
        }

        private static string GetId(MemberInfo member)
        {
            var type = member as Type;
            if (type != null)
            {
                return "T:" + TypeId(type);
            }

            var prefix = TypeId(member.DeclaringType) + "." + member.Name;
            var property = member as PropertyInfo;
            if (property != null)
            {
                return "P:" + prefix + ParameterList(property.GetIndexParameters());
            }

            var method = member as MethodInfo;
            if (method != null)
            {
                var generic = method.IsGenericMethod ? "``" + method.GetGenericArguments().Length : "";
                return "M:" + prefix + generic + ParameterList(method.GetParameters());
            }

            return (member is EventInfo ? "E:" : "F:") + prefix;
        }

        private static string ParameterList(ParameterInfo[] parameters)
        {
            return parameters.Length == 0 ? "" : "(" + string.Join(",", parameters.Select(p => TypeId(p.ParameterType))) + ")";
        }

        private static string TypeId(Type type)
        {
            if (type.IsByRef)
            {
                return TypeId(type.GetElementType()) + "@";
            }
            if (type.IsArray)
            {
                return TypeId(type.GetElementType()) + "[]";
            }
            if (type.IsGenericParameter)
            {
                return (type.DeclaringMethod != null ? "``" : "`") + type.GenericParameterPosition;
            }
            if (type.IsGenericType && !type.IsGenericTypeDefinition)
            {
                var name = type.GetGenericTypeDefinition().FullName;
                return name.Substring(0, name.IndexOf('`')).Replace('+', '.') + "{" + string.Join(",", type.GetGenericArguments().Select(TypeId)) + "}";
            }
            return type.FullName.Replace('+', '.');
        }
    }
}

namespace Keysight.CommandExpert.InstrumentAbstraction.Ivi
{
    /// <summary>A source over an IVI driver.</summary>
    public interface IIviSource : ISource
    {
    }
}

namespace Keysight.CommandExpert.InstrumentAbstraction.Extentions
{
    public static class MethodInfoExtentions
    {
        /// <summary>The method's name and parameter types, e.g. "Measure(Int32, Double)".</summary>
        public static string SignatureWithType(this MethodInfo method)
        {
            return method.Name + "(" + string.Join(", ", method.GetParameters().Select(p => p.ParameterType.Name)) + ")";
        }
    }
}
