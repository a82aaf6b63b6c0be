// The example: does the host program's part and no more. It calls IviNetSourceManager.Init(), then
// reads one command a line from stdin and makes the matching call of the plug-in, printing what
// comes back. "help" lists the commands.
using System;
using System.Collections.Generic;
using System.Linq;
using Keysight.CommandExpert.Common.Services;
using Keysight.CommandExpert.DataModel;
using Keysight.CommandExpert.DataModel.Sequence;
using Keysight.CommandExpert.InstrumentAbstraction;
using Keysight.CommandExpert.InstrumentAbstraction.CodeGeneration;
using Keysight.CommandExpert.InstrumentAbstraction.CodeGeneration.Extensions;
using Keysight.CommandExpert.InstrumentAbstraction.CodeGeneration.StepGenerator;
using Keysight.CommandExpert.Common.ParallelOperations;
using Keysight.CommandExpert.Sources.IviNet;

namespace IviNetExample
{
    internal static class Program
    {
        /// <summary>
        /// Instrument name used in three places that must agree: LoadCommandSet, the key in
        /// ResourceStepExtensions.LoadedSources, and the InstrumentName of every generated step.
        /// The code generators find the loaded source for a step by looking this name up in
        /// LoadedSources.
        /// </summary>
        private const string Instrument = "driver";

        private const string Help = @"commands:
  available | installed | install NAME | repair NAME | uninstall NAME
  load NAME ADDRESS [simulate]          load a driver and print its tree
  invoke PATH SYNTAX [ARGS...]          repeated-capability names first
  generic PATH TYPE...                  close a generic method with full type names (System.Double)
  names PATH                            the repeated-capability names of a node
  connect | disconnect | reconnect | status
  upgrade OLDPATH                       rewrite an old repeated-capability path
  info RESOURCE                         the instrument's identity through VISA
  code CSharp|VisualBasic STEP[; STEP...]   STEP: connect | do PATH SYNTAX [ARGS...] | event PATH
  quit";

        /// <summary>
        /// State shared by all commands. _source is null until a load succeeds, so driver commands
        /// issued before then throw NullReferenceException, which Main catches and prints.
        /// </summary>
        private static ISourceManager _manager;
        private static ISource _source;
        /// <summary>
        /// _commandSet and _address are the last load's driver and address; CreateStep reads them
        /// back for a connect step.
        /// </summary>
        private static ICommandSet _commandSet;
        private static string _address;

        private static void Main()
        {
            // First below throws when no manager named IVI.NET is registered, and that happens
            // outside the try, so the program stops.
            IviNetSourceManager.Init();
            _manager = ConfigurationManager.SourceManagers.First(m => m.Name == "IVI.NET");
            ServiceNotification.PopupMessage += (sender, title, detail) => Console.WriteLine("popup: {0}: {1}", title, detail);
            Console.WriteLine("{0} source manager ready; type help for the commands.", _manager.Name);

            string line;
            // The loop ends when input runs out (ReadLine gives null) or when a line trimmed of
            // spaces is exactly "quit".
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                // Splits only on spaces and drops empty entries, so "load  X" means the same as
                // "load X". Tabs are not separators.
                var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                {
                    continue;
                }

                // Echoes the command so that output from piped input shows which line produced it.
                Console.WriteLine("> " + line);
                try
                {
                    // Passes the whole line as well, because "code" reparses its steps by ';'
                    // rather than by word.
                    Run(words[0], words.Skip(1).ToArray(), line);
                }
                catch (Exception e)
                {
                    // Reports the innermost cause instead of an outer wrapper exception. A missing
                    // argument, such as "load" with no name, gives IndexOutOfRangeException here.
                    while (e.InnerException != null)
                    {
                        e = e.InnerException;
                    }
                    Console.WriteLine("error: {0}: {1}", e.GetType().Name, e.Message);
                }
            }

            // Releases the driver that the last successful load left open.
            if (_source != null)
            {
                _source.Dispose();
            }
        }

        /// <summary>
        /// args excludes the command word. Any unknown word, "help" included, falls to default and
        /// prints Help.
        /// </summary>
        private static void Run(string command, string[] args, string line)
        {
            switch (command)
            {
                case "available":
                    PrintCommandSets(_manager.CreateGetAvailableOperation(true).GetAvailable());
                    break;
                case "installed":
                    PrintCommandSets(_manager.GetInstalledCommandSets(true));
                    break;
                case "install":
                case "repair":
                    // Both install and repair look the name up among the available drivers and
                    // build the same install operation. It is cast to
                    // SupportParallelOperationsBase for progress events, and for repair to
                    // IRepairOperation; either cast throws InvalidCastException when the operation
                    // is not that type.
                    var operation = _manager.CreateInstallOperation(Find(_manager.CreateGetAvailableOperation(true).GetAvailable(), args[0]));
                    ((SupportParallelOperationsBase)operation).OperationProgress += (percent, message) => Console.WriteLine("{0,3}% {1}", percent, message);
                    if (command == "install")
                    {
                        operation.Install();
                    }
                    else
                    {
                        ((IRepairOperation)operation).Repair();
                    }
                    break;
                case "uninstall":
                    // Uninstall looks the name up among the installed drivers, not the available
                    // ones, and prints what UninstallCommandSet returns.
                    Console.WriteLine("uninstalled: {0}", _manager.UninstallCommandSet(Find(_manager.GetInstalledCommandSets(true), args[0])));
                    break;
                case "load":
                    Load(args);
                    break;
                case "invoke":
                    // args[1] is the syntax index shown by load. The remaining words are passed as
                    // strings, and any conversion is left to the behavior. For example, "invoke
                    // A/B 0 1.5" passes the string "1.5" to syntax 0. Null results print as
                    // "null".
                    var results = GetBehavior(args[0]).Invoke(int.Parse(args[1]), args.Skip(2).ToArray<object>());
                    Console.WriteLine("result: {0}", string.Join(", ", results.Select(r => r == null ? "null" : r.ToString())));
                    break;
                case "generic":
                    // Type.GetType finds a type by its namespace-qualified name only in mscorlib
                    // or the calling assembly; types elsewhere need the assembly-qualified name.
                    // The node is reprinted so the closed signature shows.
                    GetBehavior(args[0]).GenericParameters = args.Skip(1).Select(FindType).ToList();
                    PrintNode(_source.GetNode(new HierarchyPath(args[0])));
                    break;
                case "names":
                    // Takes the first syntax's parameter named RCIdentifier and lists the values
                    // of its first EnumType. First throws when either is absent.
                    var rc = GetBehavior(args[0]).Syntaxes[0].Parameters.First(p => p.Name == "RCIdentifier");
                    Console.WriteLine("names: {0}", string.Join(", ", rc.Types.OfType<EnumType>().First().NamedValues.Select(v => v.Name)));
                    break;
                case "connect":
                    _source.Connect();
                    // Each connection command falls through to status, so the resulting state is
                    // always printed.
                    goto case "status";
                case "disconnect":
                    _source.Disconnect();
                    goto case "status";
                case "reconnect":
                    _source.Reconnect();
                    goto case "status";
                case "status":
                    Console.WriteLine("connected: {0}", _source.IsConnected);
                    break;
                case "upgrade":
                    var path = new HierarchyPath(args[0]);
                    // Arguments are evaluated left to right, so path is formatted after
                    // IsOldRepeatedCapbilityPath has run and shows any change that call made to
                    // the object.
                    Console.WriteLine("old path: {0}, path: {1}", _source.IsOldRepeatedCapbilityPath(_source.DefaultHierarchy, path), path);
                    break;
                case "info":
                    var info = _manager.GetInstrumentInfo(args[0]);
                    Console.WriteLine(info == null ? "no instrument" : string.Format("manufacturer: {0}, model: {1}", info.Manufacturer, info.Model));
                    break;
                case "code":
                    // The step text is everything after the first occurrence of the language word.
                    // For example, "code CSharp connect; do A/B 0" gives " connect; do A/B 0".
                    GenerateCode(args[0], line.Substring(line.IndexOf(args[0]) + args[0].Length));
                    break;
                default:
                    Console.WriteLine(Help);
                    break;
            }
        }

        /// <summary>
        /// Matches the exact name and throws ArgumentException rather than returning null.
        /// </summary>
        private static ICommandSet Find(IEnumerable<ICommandSet> commandSets, string name)
        {
            var found = commandSets.FirstOrDefault(cs => cs.Name == name);
            if (found == null)
            {
                throw new ArgumentException("no driver named " + name);
            }
            return found;
        }

        private static Type FindType(string name)
        {
            var type = Type.GetType(name);
            if (type == null)
            {
                throw new ArgumentException("no type named " + name);
            }
            return type;
        }

        private static void PrintCommandSets(IEnumerable<ICommandSet> commandSets)
        {
            foreach (var cs in commandSets)
            {
                Console.WriteLine("{0}  {1}", cs.Name, cs.Guid);
            }
        }

        /// <summary>
        /// Disposes the previous driver first, so at most one stays loaded. The name is looked up
        /// among installed drivers.
        /// </summary>
        private static void Load(string[] args)
        {
            if (_source != null)
            {
                _source.Dispose();
            }

            _commandSet = Find(_manager.GetInstalledCommandSets(false), args[0]);
            _address = args[1];
            var flags = args.Length > 2 && args[2] == "simulate" ? RHFlags.Simulate : RHFlags.None;
            _source = _manager.LoadCommandSet(Instrument, _address, _commandSet.Guid, 0, flags);
            // After a failed load, _source stays null, so driver commands fail until the next
            // successful load.
            if (_source == null)
            {
                Console.WriteLine("not loaded");
                return;
            }

            // Registers the source under Instrument so code generators can find it by a step's
            // InstrumentName.
            ResourceStepExtensions.LoadedSources[Instrument] = _source;
            PrintNode(_source.GetNode(new HierarchyPath()));
        }

        /// <summary>
        /// Depth-first walk of the whole tree. A node with no resource prints nothing, but its
        /// children are still visited. The root, whose path is empty, prints as "/".
        /// </summary>
        private static void PrintNode(IHierarchyNode node)
        {
            if (node.Resource != null)
            {
                var kind = node.Resource is IBehavior ? "command" : node.Resource is IEvent ? "event" : "branch";
                Console.WriteLine("{0} [{1}] {2}", node.Path.Count == 0 ? "/" : node.Path.ToString(), kind, node.Resource.Synopsis);
                foreach (var link in node.Resource.HelpLinkValues)
                {
                    Console.WriteLine("    help: {0}", link.Uri);
                }

                var behavior = node.Resource as IBehavior;
                if (behavior != null)
                {
                    // These indices are the SYNTAX numbers that invoke and "do" expect.
                    for (int i = 0; i < behavior.Syntaxes.Count; i++)
                    {
                        var syntax = behavior.Syntaxes[i];
                        Console.WriteLine("    syntax {0}: {1}({2}) -> ({3})", i, syntax.Name,
                            string.Join(", ", syntax.Parameters.Select(p => p.Name + ": " + string.Join("|", p.Types.Select(t => t.Name)))),
                            string.Join(", ", syntax.ReturnValues.Select(r => r.Name + ": " + r.Type.Name)));
                    }
                }
            }

            foreach (var child in node.Children)
            {
                PrintNode(child);
            }
        }

        /// <summary>
        /// Throws ArgumentException when the path has no node, or when its node is an entity, event
        /// or branch rather than a command.
        /// </summary>
        private static IBehavior GetBehavior(string path)
        {
            var node = _source.GetNode(new HierarchyPath(path));
            if (node == null || !(node.Resource is IBehavior))
            {
                throw new ArgumentException("no command at " + path);
            }
            return (IBehavior)node.Resource;
        }

        private static void GenerateCode(string language, string steps)
        {
            // One context serves every step of the command, so local variable numbers run on
            // across steps instead of restarting.
            var context = new CodeGenerationContext(language);
            foreach (var text in steps.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var words = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                var step = CreateStep(words);
                // Finds a concrete type in the plug-in assembly whose direct base class is named
                // after the step type plus "CodeGenerator" (DoStep gives DoStepCodeGenerator). It
                // instantiates each match and keeps the first whose CodeGeneratorDescription
                // Language equals the argument. A match without the attribute throws
                // NullReferenceException; no matching language throws InvalidOperationException.
                var generator = typeof(IviNetSourceManager).Assembly.GetTypes()
                    .Where(t => !t.IsAbstract && t.BaseType.Name == step.GetType().Name + "CodeGenerator")
                    .Select(t => (ResourceStepCodeGenerator)Activator.CreateInstance(t))
                    .First(g => ((CodeGeneratorDescriptionAttribute)Attribute.GetCustomAttribute(g.GetType(), typeof(CodeGeneratorDescriptionAttribute))).Language == language);
                var code = generator.Generate(step, context);
                Console.WriteLine("[{0}]", text.Trim());
                Print("declare", code.Declarations);
                // The single statement is wrapped in an array so that the one Print helper handles
                // every section.
                Print("statement", new[] { code.Statement });
                Print("post-invoke", code.PostInvoke);
                Print("finalize", code.Finalize);
            }
        }

        /// <summary>
        /// words[0] chooses the step kind. A connect step uses the last load's command set and
        /// address, so it throws NullReferenceException if nothing was loaded.
        /// </summary>
        private static ResourceStep CreateStep(string[] words)
        {
            switch (words[0])
            {
                case "connect":
                    return new ConnectStep { InstrumentName = Instrument, SourceManagerName = _manager.Name, CommandSetId = _commandSet.Guid, Address = _address };
                case "do":
                    var behavior = GetBehavior(words[1]);
                    // words[2] is parsed twice, once to pick the syntax and once for SyntaxIndex,
                    // and the two must agree.
                    var syntax = behavior.Syntaxes[int.Parse(words[2])];
                    // Each word after the index becomes a text input. Outputs get one empty
                    // ValueParameter per return value of the syntax. Generic types come from an
                    // earlier "generic" command, or are empty.
                    return new DoStep
                    {
                        InstrumentName = Instrument,
                        PathText = words[1],
                        SyntaxIndex = int.Parse(words[2]),
                        Inputs = words.Skip(3).Select(w => (StepParameter)new ValueParameter(w)).ToList(),
                        Outputs = syntax.ReturnValues.Select(r => (StepParameter)new ValueParameter(null)).ToList(),
                        GenericTypeParameters = (behavior.GenericParameters ?? new Type[0]).Select(t => t.FullName).ToList()
                    };
                case "event":
                    // An event step gets one empty output, with the hierarchy taken from the
                    // loaded source.
                    return new RegisterEventStep
                    {
                        InstrumentName = Instrument,
                        PathText = words[1],
                        HierarchyName = _source.DefaultHierarchy,
                        Outputs = { new ValueParameter(null) }
                    };
                default:
                    throw new ArgumentException("unknown step " + words[0]);
            }
        }

        private static void Print(string section, IEnumerable<ICodeStatement> statements)
        {
            // A null section counts as empty, and null statements or statements with no text are
            // skipped, so empty sections print nothing.
            foreach (var statement in (statements ?? new ICodeStatement[0]).Where(s => s != null && !string.IsNullOrEmpty(s.Text)))
            {
                Console.WriteLine("{0}:\n{1}", section, statement.Text);
            }
        }
    }
}
