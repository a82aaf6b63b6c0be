/*
 * Wraps one instrument driver type as a browsable source. The constructor prepares help documents
 * and then runs Init, which parses the address, creates the driver through reflection and walks
 * the driver class plus a chosen set of its interfaces. ParseType and ParseProperty recurse
 * through read-only object-valued properties. Each type they reach becomes a resource node, and
 * each method, event and property becomes a wrapper node that carries the chain of properties
 * leading from the driver to it. GetObject later replays such a chain on the live driver to reach
 * the target object. Repeated-capability collections found during parsing get an
 * IviNetRepeatEnumType provider, and the value lists it produces are cached here until the driver
 * is closed or recreated.
 */
namespace Keysight.CommandExpert.Sources.IviNet
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Security;
    using Keysight.CommandExpert.Common;
    using Keysight.CommandExpert.DataModel;
    using Keysight.CommandExpert.DataModel.Sequence;
    using Keysight.CommandExpert.InstrumentAbstraction;
    using Keysight.CommandExpert.InstrumentAbstraction.Ivi;
    using Ivi.Driver;

    /// <summary>
    /// Holds one driver instance for one address. The hierarchy is built once in the constructor;
    /// Connect and Reconnect only recreate the driver object and never re-parse types.
    /// </summary>
    internal class IviNetSource : IIviSource
    {
        /// <summary>
        /// Signature matching Init so the constructor can run it through BeginInvoke and EndInvoke.
        /// </summary>
        private delegate void InitType(string name, string address, int timeout, IviNetCommandSet cs, RHFlags flags);

        /// <summary>
        /// Live driver object, and null after Dispose. Every wrapper built during parsing is handed
        /// the instance current at that moment.
        /// </summary>
        private object _driver;
        /// <summary>
        /// Resource part from ParseAddress, reused unchanged whenever InternalConnect or
        /// InternalReconnect recreates the driver.
        /// </summary>
        private string _address;
        /// <summary>
        /// Option string from ParseAddress, already carrying the simulation prefix when the
        /// Simulate flag was set.
        /// </summary>
        private string _options;
        private RHFlags _flags;
        /// <summary>
        /// Single tree that receives every node, named after the command set's source manager.
        /// </summary>
        private HierarchyTree _hierarchy;
        private Type _driverType;
        private IHelpDocFinder _docFinder;
        private string _sourceManagerName;

        /// <summary>
        /// Splits an address of the form "resource,options" into its resource and option parts.
        /// Adds the simulation option when the simulate flag is set.
        /// </summary>
        public static void ParseAddress(string addr, RHFlags flags, out string address, out string options)
        {
            // Only the first comma splits the string, so any later commas stay inside the options.
            int comma = addr.IndexOf(',');
            // The comma must exist and must not be the last character. "DEV," has its comma at
            // index 3 and Length - 1 = 3, so the else branch runs and the whole "DEV," becomes the
            // address with no options.
            if (comma >= 0 && comma < addr.Length - 1)
            {
                // A leading comma gives an empty resource: ",Cache=false" yields address "" and
                // options "Cache=false".
                if (comma == 0)
                {
                    address = "";
                }
                else
                {
                    address = addr.Substring(0, comma);
                }
                options = addr.Substring(comma + 1);
                // The prefix is added only when the exact text "Simulate=1" is absent. With
                // Simulate set, "DEV,Cache=false" yields options "Simulate=1,Cache=false".
                if ((flags & RHFlags.Simulate) == RHFlags.Simulate && !options.Contains("Simulate=1"))
                {
                    options = "Simulate=1," + options;
                }
            }
            else
            {
                address = addr;
                // No usable comma, so the options hold only the simulation setting or are empty.
                if ((flags & RHFlags.Simulate) == RHFlags.Simulate)
                {
                    options = "Simulate=1";
                }
                else
                {
                    options = "";
                }
            }
        }

        /// <summary>
        /// Returns only after the whole command tree is built. EndInvoke blocks until Init finishes
        /// and rethrows any exception Init raised, so a driver that fails to load makes this
        /// constructor throw.
        /// </summary>
        internal IviNetSource(string name, string address, int timeout, IviNetCommandSet cs, RHFlags flags)
        {
            _sourceManagerName = cs.SourceManager;
            _hierarchy = new HierarchyTree(_sourceManagerName);
            // Flags is set here; Init stores the same value in _flags.
            this.Flags = flags;
            this.Name = name;
            _driverType = cs.Type;
            // Help documents are made ready before the driver loads, because Init asks the finder
            // for page paths of every type and member.
            _docFinder = cs.CreateHelpDocFinder(IviNetCommandSet.CacheDir);
            if (!_docFinder.HelpDocReady)
            {
                _docFinder.PrepareDocs();
            }

            // The WPF cursor is only touched on an STA thread, since WPF input objects need one.
            if (System.Threading.Thread.CurrentThread.GetApartmentState() == System.Threading.ApartmentState.STA)
            {
                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            }

            // The caller stays blocked exactly as with a direct call; the wait cursor is shown for
            // the duration and reset even when Init throws.
            InitType method = Init;
            IAsyncResult result = method.BeginInvoke(name, address, timeout, cs, flags, null, null);
            try
            {
                method.EndInvoke(result);
            }
            finally
            {
                if (System.Threading.Thread.CurrentThread.GetApartmentState() == System.Threading.ApartmentState.STA)
                {
                    System.Windows.Input.Mouse.OverrideCursor = null;
                }
            }
        }

        /// <summary>
        /// The finalizer runs the same Disconnect path as Dispose.
        /// </summary>
        ~IviNetSource()
        {
            Dispose(false);
        }

        private void Init(string name, string addr, int timeout, IviNetCommandSet cs, RHFlags flags)
        {
            // Logs the Name property, which the constructor has already set before this runs.
            this.LogInfo(string.Format("Start of Initializing IVI.NET source: {0}", this.Name));
            _flags = flags;
            // Writes the resource and option parts straight into the fields that the connect
            // methods reuse later.
            ParseAddress(addr, flags, out _address, out _options);
            // Types implementing IIviDriver are built with the IVI.NET constructor of resource
            // name, ID query, reset and options. Passing false twice skips both the identity query
            // and the reset.
            if (typeof(IIviDriver).IsAssignableFrom(cs.Type))
            {
                _driver = System.Activator.CreateInstance(cs.Type, _address, false, false, _options);
            }
            else
            {
                // Other driver types need a public parameterless constructor.
                _driver = System.Activator.CreateInstance(cs.Type);
            }

            if (_driver == null)
            {
                throw new CommandExpertException("Unable to load driver: " + cs.Name);
            }

            // The concrete class is always parsed. An interface joins it at top level only if it
            // has a name from _iviInterfaceNames, derives from IIviDriver, or is named "I" plus
            // the class name. All other interfaces are reached only through properties.
            List<Type> typeList = new List<Type>();
            Type entityTypeForCommand = cs.Type;
            typeList.Add(cs.Type);
            foreach (Type t in cs.Type.GetInterfaces())
            {
                if (Array.IndexOf(_iviInterfaceNames, t.Name) != -1
                    || typeof(IIviDriver).IsAssignableFrom(t)
                    || IsDirectInterface(cs.Type, t))
                {
                    typeList.Add(t);
                }
            }
            
            // The help finder is keyed to the concrete driver class before any page lookup.
            _docFinder.Init(entityTypeForCommand);
            string classHelpDocPath = _docFinder.RootPage;
            // A root node at the empty path carries the driver's main help page, and only when
            // such a page exists.
            if (classHelpDocPath != null)
            {
                Resource rootResource = new Resource(""); 
                rootResource.AddHelpLink(new HelpLink("IVI", new Uri(classHelpDocPath).AbsoluteUri, ""));
                _hierarchy.Add(new HierarchyPath(), rootResource);
            }

            // Each top-level type starts at a path made of its own name and an empty property
            // chain, so the class and each chosen interface form separate branches.
            foreach (Type t in typeList)
            {
                this.LogInfo(string.Format("Parsing interface: {0}", t.Name));
                ParseType(new HierarchyPath(t.Name), classHelpDocPath, t, new List<PropertyInfo>());
            }
            this.LogInfo(string.Format("End of Initializing IVI.NET source: {0}", this.Name));
        }

        /// <summary>
        /// Calling this method will connect to the device. This method will do nothing if the object is already connected
        /// </summary>
        public void Connect()
        {
            // The driver is recreated only when IsConnected reports it null or unusable.
            if (IsConnected) return;
            InternalConnect();
        }

        /// <summary>
        /// Recreates the driver with the stored address and options. The hierarchy and the wrappers
        /// built earlier are left as they are.
        /// </summary>
        private void InternalConnect()
        {
            if (typeof(IIviDriver).IsAssignableFrom(_driverType))
            {
                _driver = System.Activator.CreateInstance(_driverType, _address, false, false, _options);
            }
            else
            {
                _driver = System.Activator.CreateInstance(_driverType);
            }
        }

        /// <summary>
        /// Treats the driver as unusable if it is null, or if reading a status property throws. A
        /// driver that does not implement IIviDriver is never probed, so it counts as usable
        /// whenever it is non-null.
        /// </summary>
        private bool IsDriverDisposed()
        {
            bool driverDisposed = false;
            if (_driver == null)
            {
                driverDisposed = true;
            }
            else
            {
                try
                {
                    if (_driver is IIviDriver)
                    {
                        // The value is discarded; only whether the read throws matters.
                        var someValue = (_driver as IIviDriver).DriverOperation.QueryInstrumentStatus;
                    }
                }
                catch (Exception ex)
                {
                    driverDisposed = true;
                    this.LogDebug(string.Format("Checked driver {0} has been disposed: {1}", _driverType.Name, ex.Message));
                }
            }
            return driverDisposed;
        }

        /// <summary>
        /// Calling this method will disconnect from the device. This method will do nothing if the object is already disconnected
        /// </summary>
        public void Disconnect()
        {
            if (!IsConnected) return;
            InternalDisconnect();
        }

        /// <summary>
        /// Caches are cleared first so that repeated-capability lists read from this driver
        /// instance are not offered after it closes. _driver stays non-null, so IsConnected
        /// afterwards depends on the probe failing once Close has run.
        /// </summary>
        private void InternalDisconnect()
        {
            try
            {
                ClearCaches();

                if (_driver != null && _driver is IIviDriver)
                {
                    (_driver as IIviDriver).Close();
                }
            }
            catch (Exception e)
            {
                // Failures are logged, not rethrown, so a disconnect always returns normally.
                this.LogWarn(String.Format("Exception was thrown when disposing type {0}: {1}", _driver.GetType().Name, e.Message));
            }
        }

        /// <summary>
        /// Re-establishes connectivity with the source.
        /// </summary>
        public void Reconnect()
        {
            InternalReconnect();
        }

        /// <summary>
        /// Clears the caches, then closes and recreates the driver only when the current object
        /// implements IIviDriver. Any other driver object is kept unchanged.
        /// </summary>
        private void InternalReconnect()
        {
            ClearCaches();
            if (_driver != null && _driver is IIviDriver)
            {
                (_driver as IIviDriver).Close();
                if (typeof(IIviDriver).IsAssignableFrom(_driverType))
                {
                    _driver = System.Activator.CreateInstance(_driverType, _address, false, false, _options);
                }
                else
                {
                    _driver = System.Activator.CreateInstance(_driverType);
                }
            }
        }

        /// <summary>
        /// This property will indicate if this object is connected to the device
        /// </summary>
        public bool IsConnected
        {
            get
            {
                // Goes through IsDriverDisposed, so every check costs one status read on an
                // IIviDriver driver.
                return _driver != null && !IsDriverDisposed();
            }
        }

        public static string[] IVIInterfaceNames
        {
            get
            {
                // Same array that Init uses to pick top-level interfaces.
                return _iviInterfaceNames;
            }
        }

        /// <summary>
        /// The name of the current instance of the InstrumentSource. This is not the device name or resource locator. The name of an InstrumentSource
        /// will be unique for the InstrumentSourceManager of the instance.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// The InstrumentSourceManager for this InstrumentSource.
        /// </summary>
        public ISourceManager Manager { get { return IviNetSourceManager.Instance; } }

        public RHFlags Flags { get; private set; }

        /// <summary>
        /// The Hierarchies property contains the known hiearchies for this InstrumentSource
        /// </summary>
        public System.Collections.Generic.ICollection<string> Hierarchies { get { return new[] {_sourceManagerName}; } }

        /// <summary>
        /// The default hierarchy for this InstrumentSource
        /// </summary>
        public string DefaultHierarchy { get { return _sourceManagerName; } }

        /// <summary>
        /// Gets the node represented by the path
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public IHierarchyNode GetNode(HierarchyPath path)
        {
            // Returns null when no node exists at the path.
            IHierarchyNode ret;
            _hierarchy.TryGetValue(path, out ret);
            return ret;
        }

        /// <summary>
        /// Gets the node represented by the path, and Hierarchy name
        /// </summary>
        /// <param name="hierarchy">The hierarchy to use for this path</param>
        /// <param name="path"></param>
        /// <returns></returns>
        public IHierarchyNode GetNode(string hierarchy, HierarchyPath path)
        {
            // The hierarchy argument selects nothing, because the single tree serves every name.
            IHierarchyNode ret;
            _hierarchy.TryGetValue(path, out ret);
            return ret;
        }

        /// <summary>
        /// Finds the resource within the Hierarchy that matches the type and path supplied
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="hierarchy"></param>
        /// <param name="path"></param>
        /// <returns></returns>
        public IHierarchyNode FindResource<T>(string hierarchy, HierarchyPath path) where T : class, IResource
        {
            var node = this.GetNode(hierarchy, path);
            // Returns a node only when its resource is of type T, and otherwise returns null.
            return node != null && node.Resource is T ? node : null;
        }

        /// <summary>
        /// Replays a property chain from the driver. Each indexed property takes the next repeat
        /// parameter in order, and a missing one becomes null through ElementAtOrDefault. Example:
        /// chain [Channels, Item] with parameters ["CH1"] reads driver.Channels and then
        /// Channels["CH1"].
        /// </summary>
        internal object GetObject(IEnumerable<PropertyInfo> props, IEnumerable<object> repeatParams)
        {
            object currentObj = _driver;
            int repeatIdx = 0;
            foreach (var p in props)
            {
                if (p.GetIndexParameters().Length != 0)
                {
                    currentObj = p.GetValue(currentObj, new[] { repeatParams.ElementAtOrDefault(repeatIdx) });
                    ++repeatIdx;
                }
                else
                {
                    currentObj = p.GetValue(currentObj, null);
                }
            }
            return currentObj;
        }

        /// <summary>
        /// Follows the same chain but never indexes. At an indexed property it takes the first
        /// element the current collection enumerates, so one sample item is reached without knowing
        /// any names. An empty collection leaves currentObj as the collection itself.
        /// </summary>
        internal object GetRepeatedCollectionObject(IEnumerable<PropertyInfo> props)
        {
            object currentObj = _driver;
            foreach (var p in props)
            {
                if (p.GetIndexParameters().Length != 0 && currentObj is System.Collections.IEnumerable)
                {
                    var enumerator = currentObj as System.Collections.IEnumerable;
                    foreach(var x in enumerator)
                    {
                        currentObj = x;
                        break;
                    }
                }
                else
                {
                    currentObj = p.GetValue(currentObj, null);
                }
            }
            return currentObj;
        }


        /// <summary>
        /// Looked up by type in ParseType before a new resource node is created.
        /// </summary>
        private Dictionary<Type, Resource> _interfaceCache = new Dictionary<Type, Resource>();        //Normal Enum caches
        /// <summary>
        /// One provider per Item property, shared by every path that property appears under.
        /// ParseType calls SetInfo again each time it meets the property, passing that occurrence's
        /// chain.
        /// </summary>
        private Dictionary<PropertyInfo, IviNetRepeatEnumType> _repeatEnums = new Dictionary<PropertyInfo, IviNetRepeatEnumType>();    //Repeated EnumValueProvider

        /// <summary>
        /// Value lists per provider. They are emptied whenever the driver is closed or recreated.
        /// </summary>
        private Dictionary<IviNetRepeatEnumType, List<NamedValue>> _enumCache = new Dictionary<IviNetRepeatEnumType, List<NamedValue>>();   //The cache that hosts all enums cached

        /// <summary>
        /// Checks the cache for valid values for the RepitionCapability based on the name of the capabilites and keys
        /// </summary>
        internal bool TryGetEnumCache(IviNetRepeatEnumType enumeration, out List<NamedValue> list)
        {
            return _enumCache.TryGetValue(enumeration, out list);
        }

        internal void CacheEnumValues(IviNetRepeatEnumType enumeration, List<NamedValue> list)
        {
            // Overwrites any list already stored for the same provider.
            _enumCache[enumeration] = list;
        }

        private void ClearCaches()
        {
            _enumCache.Clear();
        }

        /// <summary>
        /// Checks every proper prefix of the path, from one segment up. When a prefix is missing
        /// but the same prefix ending in "Item" exists, the caller's path is rewritten in place.
        /// Example: A/CH1/Voltage, where A exists, A/CH1 does not and A/Item does, becomes
        /// A/Item/Voltage and returns true. The method returns false at the first prefix for which
        /// neither node exists.
        /// </summary>
        public bool IsOldRepeatedCapbilityPath(string hierarchy, HierarchyPath path)
        {
            for (int i = 1; i < path.Count; ++i)
            {
                var subPath = new HierarchyPath(path, 0, i, path.Delimiter);
                if (GetNode(subPath) == null)
                {
                    subPath.Name = "Item";
                    if (GetNode(subPath) == null)
                        return false;
                    path[i - 1] = "Item";
                }
            }
            return true;
        }

        public bool UpdateOldSequence(SequenceModel model)
        {
            // Always reports that nothing changed and leaves the model untouched.
            return false;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Both the finalizer and Dispose disconnect first so the driver is closed, then drop the
        /// reference. After that, IsConnected is false.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            Disconnect();
            _driver = null;
        }

        /// <summary>
        /// Creates a provider on first request. Because ParseType registers into the same
        /// dictionary, callers and the parser share one instance per property.
        /// </summary>
        internal IviNetRepeatEnumType GetRepeatEnumType(PropertyInfo itemProp)
        {
            IviNetRepeatEnumType info;
            if (!_repeatEnums.TryGetValue(itemProp, out info))
            {
                info = new IviNetRepeatEnumType();
                _repeatEnums[itemProp] = info;
            }
            return info;
        }

        private void LogProblem(Type type, MemberInfo info, string text)
        {
            this.LogWarn(string.Format("Failed when parse member {0} for type {1}, Error info: {2}", info.Name, type.Name, text));
        }

        /// <summary>
        /// Accepts the suffix of names such as "Item2", where "2" parses. "Items" fails because "s"
        /// is not a number.
        /// </summary>
        private bool IsNumeric(string number)
        {
            int n;
            return int.TryParse(number, out n);
        }

        /// <summary>
        /// Adds the type's node, then handles its properties, then builds repeated-capability
        /// providers, then adds methods and events. props is the chain from the driver to this
        /// type; ParseProperty pushes onto it and pops from it during recursion.
        /// </summary>
        private void ParseType(HierarchyPath path, string helpDoc, Type type, List<PropertyInfo> props)
        {
            PropertyInfo countProp = null;
            PropertyInfo nameProp = null;
            var itemProps = new List<PropertyInfo>();             // a result holder
            Resource currentNode; //Root Type
            string helpUri = null;
            try
            {
                // A failure while creating or adding the node is only logged, and the type's
                // members are still parsed.
                if (!_interfaceCache.TryGetValue(type, out currentNode))
                {
                    currentNode =
                        new Resource(type.Name)
                        {
                            Synopsis = IviNetSourceManager.DocProvider.GetSummary(type)
                        };
                }
                // The type's help page is also passed down as the fallback page for member
                // lookups.
                helpUri = _docFinder.GetDocPath(type);
                SetHelpLink(currentNode, helpUri);
                _hierarchy.Add(path, currentNode);
            }
            catch (Exception ex)
            {
                this.LogWarn(string.Format("failed to add hierarchy for type {0}, error message: {1}", type.Name, ex.Message));
            }

            foreach (PropertyInfo p in GetProperties(type))
            {
                if (IsMemberExclude(type, p))
                    continue;

                // An int Count property marks this type as a collection.
                if ((p.Name == "Count") && (p.PropertyType == typeof(int)))
                {
                    countProp = p;
                }
                else if (
                    p.Name.StartsWith("Item") &&
                    (p.Name.Substring(4) == String.Empty || IsNumeric(p.Name.Substring(4))) &&
                    p.GetIndexParameters().Length == 1 && p.PropertyType.IsInterface &&
                    (p.GetIndexParameters()[0].ParameterType == typeof(string)))
                {
                    itemProps.Add(p);
                }
                else if ((p.Name == "Name") && (p.GetIndexParameters().Length == 1) && (p.PropertyType == typeof(string)) && (p.GetIndexParameters()[0].ParameterType == typeof(int)))
                {
                    nameProp = p;
                }
                // Every property, Count, Item and Name included, also gets its own nodes through
                // ParseProperty.
                ParseProperty(path, helpUri, p, props);
            }

            //Process Repeated Enums
            foreach (var itemProp in itemProps)
            {
                try
                {
                    // A provider is configured only when the type has Count. The chain is copied
                    // because props keeps changing as parsing continues.
                    if (countProp != null && itemProp != null)
                    {
                        IviNetRepeatEnumType enumValProvider;
                        if (!_repeatEnums.TryGetValue(itemProp, out enumValProvider))
                        {
                            enumValProvider = new IviNetRepeatEnumType();
                        }
                        enumValProvider.SetInfo(countProp, nameProp, new List<PropertyInfo>(props), this);
                        _repeatEnums[itemProp] = enumValProvider;
                    }
                }
                catch (Exception ex)
                {
                    this.LogWarn(string.Format("Error processing repeatEnums while parsing type {0}, Error message: {1}", type.Name, ex.Message));
                }
            }

            foreach (var methodInfo in GetMethods(type))
            {
                MethodInfo m = methodInfo.info;
                if (IsMemberExclude(type, m))
                    continue;

                try
                {
                    // The key is the plain name, or a signature string for overloads, so overloads
                    // get distinct paths.
                    HierarchyPath methodPath = new HierarchyPath(path, methodInfo.name);
                    var behavior = new IviNetBehavior(m, null, IviNetSourceManager.DocProvider, "IVI.NET");
                    // A key containing "(" tells the finder to look for an overload page.
                    SetHelpLink(behavior, _docFinder.GetDocPath(m.DeclaringType, m, helpUri, IsMemberOverLoading(methodInfo.name)));
                    var behaviorWrapper = new IviNetBehaviorWrapper(behavior, props, _driver, this);
                    _hierarchy.Add(methodPath, behaviorWrapper);
                }
                catch (Exception ex)
                {
                    LogProblem(type, m, ex.Message);
                }
            }
            // Unlike properties and methods, events are read from this type only, without walking
            // its base interfaces.
            foreach (var eventInfo in type.GetEvents())
            {
                if (IsMemberExclude(type, eventInfo))
                    continue;

                try
                {
                    HierarchyPath eventPath = new HierarchyPath(path, eventInfo.Name);
                    var evt = new Event(eventInfo, IviNetSourceManager.DocProvider);
                    SetHelpLink(evt, _docFinder.GetDocPath(eventInfo.DeclaringType, eventInfo, helpUri, IsMemberOverLoading(eventInfo.Name)));
                    var eventWrapper = new IviNetEvent(evt, props, _driver, this);
                    _hierarchy.Add(eventPath, eventWrapper);
                }
                catch (Exception ex)
                {
                    LogProblem(type, eventInfo, ex.Message);
                }
            }
        }

        /// <summary>
        /// Sorts a property into one of three cases: a command branch to recurse into, an indexed
        /// property shown as accessor nodes, or a plain property shown as one node.
        /// </summary>
        private void ParseProperty(HierarchyPath path, string helpDoc, PropertyInfo p, List<PropertyInfo> props)
        {
            if (IsCommandHierarchy(p))
            {
                // The property is pushed for the recursive call and popped afterwards, so sibling
                // properties only see their parent's chain.
                props.Add(p);
                if (p.CanRead)
                {
                    try
                    {
                        ParseType(new HierarchyPath(path, p.Name), helpDoc, p.PropertyType, props);
                    }
                    catch (TargetInvocationException ex)
                    {
                        // Only the inner exception's message is logged for reflection invocation
                        // failures.
                        LogProblem(p.DeclaringType, p, ex.InnerException.Message);
                    }
                }
                else
                {
                    LogProblem(p.DeclaringType, p, "Write-only interface??");
                }
                props.RemoveAt(props.Count - 1);
            }
            else if (p.GetIndexParameters().Length != 0) //indexed property
            {
                // Indexed properties appear under their accessor names, for example "get_Foo" and
                // "set_Foo" for a property Foo.
                if (p.CanRead)
                {
                    var getMethod = p.GetGetMethod();
                    HierarchyPath getPath = new HierarchyPath(path, getMethod.Name);
                    try
                    {
                        var getIndexedPropertyGetBehavior = new IviNetIndexedPropertyGetBehavior(getMethod, null, p)
                        {
                            Synopsis = IviNetSourceManager.DocProvider.GetSummary(p)
                        };
                        SetHelpLink(getIndexedPropertyGetBehavior, _docFinder.GetDocPath(p.DeclaringType, p, helpDoc, false));
                        var getIndexBehavior = new IviNetBehaviorWrapper(getIndexedPropertyGetBehavior, props, _driver, this);
                        _hierarchy.Add(getPath, getIndexBehavior);
                    }
                    catch (Exception ex)
                    {
                        LogProblem(p.DeclaringType, getMethod, ex.Message);
                    }
                }

                if (p.CanWrite)
                {
                    var setMethod = p.GetSetMethod();
                    HierarchyPath setPath = new HierarchyPath(path, setMethod.Name);
                    try
                    {
                        var setIndexedPropertySetBehavior = new IviNetIndexedPropertySetBehavior(setMethod, null, p)
                        {
                            Synopsis = IviNetSourceManager.DocProvider.GetSummary(p)
                        };
                        SetHelpLink(setIndexedPropertySetBehavior, _docFinder.GetDocPath(p.DeclaringType, p, helpDoc, false));
                        var setIndexBehavior = new IviNetBehaviorWrapper(setIndexedPropertySetBehavior, props, _driver, this);
                        _hierarchy.Add(setPath, setIndexBehavior);
                    }
                    catch (Exception ex)
                    {
                        LogProblem(p.DeclaringType, setMethod, ex.Message);
                    }
                }
            }
            else //regular property
            {
                // A plain property becomes a single node that handles both reading and writing.
                HierarchyPath propPath = new HierarchyPath(path, p.Name);
                try
                {
                    var propertyEntity = new IviNetEntity(p, null, IviNetSourceManager.DocProvider);
                    SetHelpLink(propertyEntity, _docFinder.GetDocPath(p.DeclaringType, p, helpDoc, false));
                    var propertyEntityWrapper = new IviNetBehaviorWrapper(propertyEntity, props, _driver, this);
                    _hierarchy.Add(propPath, propertyEntityWrapper);
                }
                catch (Exception ex)
                {
                    LogProblem(p.DeclaringType, p, ex.Message);
                }
            }
        }

        /// <summary>
        /// A command branch is a read-only property of a non-basic type. It must return an
        /// interface, or a type from the declaring type's namespace.
        /// </summary>
        private static bool IsCommandHierarchy(PropertyInfo p)
        {
            if (p.CanRead && !p.CanWrite && !DataType.IsBasicType(p.PropertyType))
            {
                // p must represent an interface
                if (p.PropertyType.IsInterface)
                {
                    return true;
                }
                // some drivers don't use the interface for command hierarchy
                else if (p.DeclaringType.Namespace == p.PropertyType.Namespace && !p.DeclaringType.IsAssignableFrom(p.PropertyType))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Properties are deduplicated by name, and the first one found wins, so the type's own
        /// declaration beats those of base interfaces visited later.
        /// </summary>
        private ICollection<PropertyInfo> GetProperties(Type type)
        {
            Dictionary<string, PropertyInfo> set = new Dictionary<string, PropertyInfo>();
            GetPropertiesRecursive(type, set);
            return set.Values;
        }

        /// <summary>
        /// Some drivers include the parent interface as a property return value, so we must exclude those.
        /// </summary>
        /// <param name="t"></param>
        /// <param name="m"></param>
        /// <returns></returns>
        private bool IsMemberExclude(Type t, MemberInfo m)
        {
            if (!m.IsMemberEditBrowseable())
                return true;
            // When a concrete class is parsed, members declared on interfaces are skipped, because
            // those interfaces are parsed as their own branches.
            if (!t.IsInterface && m.DeclaringType.IsInterface)
                return true;
            string ns = m.DeclaringType.Namespace;
            // Keeps members declared in System.*, Ivi.* or the parsed type's own namespace.
            if (!ns.StartsWith("System.") && ns != t.Namespace && !ns.StartsWith("Ivi."))
                return true;

            MethodInfo theMethod = m as MethodInfo;
            if (theMethod != null)
            {
                // Accessor and event methods have special names and already appear as properties
                // and events. Methods that return their declaring type, and GetEnumerator, are
                // dropped as well.
                if ((theMethod.IsSpecialName) ||
                    (theMethod.ReturnType == m.DeclaringType) ||
                    (theMethod.Name == "GetEnumerator"))
                    return true;
            }
            PropertyInfo theProp = m as PropertyInfo;
            if ((theProp != null) && (theProp.PropertyType == m.DeclaringType))
                return true;
            return false;
        }

        private static bool CaseInsensitiveContains(string str, string text)
        {
            // Culture-aware match that ignores case.
            return str.IndexOf(text, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        private void GetPropertiesRecursive(Type type, Dictionary<string, PropertyInfo> set)
        {
            foreach (PropertyInfo p in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // Skips properties whose type is the type being examined.
                if (!set.ContainsKey(p.Name) && p.PropertyType != type)
                {
                    set.Add(p.Name, p);
                }
            }
            foreach (Type parent in type.GetInterfaces())
            {
                GetPropertiesRecursive(parent, set);
            }
        }

        /// <summary>
        /// Unlike GetProperties, this keeps every method found, including ones seen again through
        /// several base interfaces.
        /// </summary>
        private List<IviNetMethodInfo> GetMethods(Type type)
        {
            List<IviNetMethodInfo> list = new List<IviNetMethodInfo>();
            GetMethodsRecursive(type, list);
            return list;
        }

        void SetHelpLink(Resource resource, string path)
        {
            if (path != null)
            {
                resource.AddHelpLink(new HelpLink("IVI", new Uri(path).AbsoluteUri, ""));
            }
        }

        /// <summary>
        /// Collects methods by name through the interface tree, and the first method with a name
        /// wins.
        /// </summary>
        private void GetInterfaceMethodsRecursive(Type type, Dictionary<string, MethodInfo> set)
        {
            foreach (MethodInfo m in type.GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!set.ContainsKey(m.Name))
                {
                    set.Add(m.Name, m);
                }
            }

            foreach (Type parent in type.GetInterfaces())
            {
                GetInterfaceMethodsRecursive(parent, set);
            }
        }

        private void GetMethodsRecursive(Type type, List<IviNetMethodInfo> list)
        {
            MethodInfo[] methodInfos = type.GetMethods(BindingFlags.Public | BindingFlags.Instance);
            // A fresh dictionary for each level, so overload detection is separate for every type
            // in the walk.
            Dictionary<string, bool> overloadingInfo = new Dictionary<string, bool>();
            foreach (MethodInfo m in methodInfos)
            {
                string key = m.Name;
                // Overloaded methods are keyed by signature so that each overload gets its own
                // path.
                if (IsOverLoadingMethod(type, m, overloadingInfo))
                {
                    key = m.SignatureWithTypeInCmdTree();
                }
                list.Add(new IviNetMethodInfo(m, key));
            }

            foreach (Type parent in type.GetInterfaces())
            {
                GetMethodsRecursive(parent, list);
            }
        }

        /// <summary>
        /// Results are cached by name. Overloading means type.GetMethods() returns more than one
        /// method with that name: two Configure methods give a count of 2, so both are keyed by
        /// signature.
        /// </summary>
        private bool IsOverLoadingMethod(Type type, MethodInfo theMethod, Dictionary<string, bool> OverloadingInfo)
        {
            if (OverloadingInfo != null)
            {
                if (OverloadingInfo.ContainsKey(theMethod.Name))
                {
                    return OverloadingInfo[theMethod.Name];
                }
            }
            bool overloading = false;
            if ((from m in type.GetMethods()
                where m.Name == theMethod.Name
                select m).Count() > 1)
                overloading = true;
            else
                overloading = false;

            if (OverloadingInfo != null)
            {
                OverloadingInfo[theMethod.Name] = overloading;
            }

            return overloading;
        }

        private bool IsMemberOverLoading(string name)
        {
            if(string.IsNullOrEmpty(name))
                return false;
            // A name containing "(" is treated as an overload key.
            if (name.IndexOf("(") != -1)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Usually in IVI.Net liberay, some class directly derived from another interface,for example:
        /// 
        /// interface Bar1{
        ///   int Height{;}
        /// }
        /// 
        /// class Foo1:Bar1{
        ///   new Bar1 Bar1
        ///   {
        ///     get{return this}
        ///   }
        /// }
        /// 
        /// This will cause cmd expert has endless recursion to list all node infomation, we filter out this kind of structure here
        /// </summary>
        /// <param name="t"></param>
        /// <param name="typeInterface"></param>
        /// <returns></returns>
        private bool IsDirectInterface(Type t, Type typeInterface)
        {
            // Matches an interface named "I" plus the class name: for class Foo1, interface IFoo1
            // returns true.
            if(typeInterface.Name == ("I" + t.Name))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Interfaces that Init keeps as top-level branches when the driver class implements them;
        /// also returned by IVIInterfaceNames.
        /// </summary>
        private static string[] _iviInterfaceNames = { "IIviDriver", "IIviScope", "IIviDmm", "IIviFgen", "IIviDCPwr", "IIviACPwr", "IIviSwtch", "IIviPwrMeter", "IIviSpecAn", "IIviRFSigGen", "IIviCounter", "IIviDownconverter", "IIviUpconverter", "IIviDigitizer", "IIviLxiSync" };
    }
}
