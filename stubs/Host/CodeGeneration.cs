// Stand-in for the host program's code generation (a host that cannot be had here): languages,
// settings, statements rendered with the CodeDom provider of their language, the context that names
// variables, and the step-generator bases, which the host runs through their one public entry.
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Keysight.CommandExpert.DataModel.Sequence;
using Keysight.CommandExpert.InstrumentAbstraction.CodeGeneration.Extensions;
using Microsoft.CSharp;
using Microsoft.VisualBasic;

namespace Keysight.CommandExpert.InstrumentAbstraction.CodeGeneration
{
    public class ProgrammingLanguage
    {
        public static readonly ProgrammingLanguage CSharp = new ProgrammingLanguage("CSharp");
        public static readonly ProgrammingLanguage VisualBasic = new ProgrammingLanguage("VisualBasic");
        public static readonly ProgrammingLanguage MATLAB = new ProgrammingLanguage("MATLAB");

        private ProgrammingLanguage(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        /// <summary>The CodeDom provider of the language, or null for one that has none.</summary>
        public CodeDomProvider CreateProvider()
        {
            if (this == CSharp)
            {
                return new CSharpCodeProvider();
            }
            return this == VisualBasic ? new VBCodeProvider() : null;
        }
    }

    public static class KnownLanguages
    {
        public static ProgrammingLanguage GetLanguage(string name)
        {
            return new[] { ProgrammingLanguage.CSharp, ProgrammingLanguage.VisualBasic, ProgrammingLanguage.MATLAB }
                .FirstOrDefault(l => l.Name == name);
        }
    }

    public class CodeGenerationSetting
    {
        public CodeGenerationSetting(ProgrammingLanguage language, string api, bool enabled)
        {
            Language = language;
            Api = api;
            Enabled = enabled;
        }

        public ProgrammingLanguage Language { get; private set; }

        public string Api { get; private set; }

        public bool Enabled { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public class CodeGeneratorDescriptionAttribute : Attribute
    {
        public string Language { get; set; }

        public string API { get; set; }

        public string Source { get; set; }

        public Type TargetType { get; set; }
    }

    public class BaseKnownDrivers
    {
    }

    public class DriverAPI
    {
        public string Name { get; private set; }

        public static explicit operator DriverAPI(string name)
        {
            return new DriverAPI { Name = name };
        }
    }

    /// <summary>A piece of generated code.</summary>
    public interface ICodeStatement
    {
        string Text { get; }
    }

    public class TextCodeStatement : ICodeStatement
    {
        public TextCodeStatement(string text)
        {
            Text = text;
        }

        public string Text { get; private set; }
    }

    /// <summary>A CodeDom statement rendered with the provider of its language (no text for none).</summary>
    public class CodeDomCodeStatement : ICodeStatement
    {
        public CodeDomCodeStatement(CodeStatement statement, ProgrammingLanguage language)
        {
            Statement = statement;
            Language = language;
        }

        public CodeStatement Statement { get; private set; }

        public ProgrammingLanguage Language { get; private set; }

        public string Text
        {
            get
            {
                if (Statement == null)
                {
                    return null;
                }
                using (var writer = new StringWriter())
                {
                    Language.CreateProvider().GenerateCodeFromStatement(Statement, writer, new CodeGeneratorOptions());
                    return writer.ToString().TrimEnd();
                }
            }
        }
    }

    /// <summary>
    /// Names the variables of the code being generated: an instrument's variable is its name, a
    /// sequence variable its id, and a new local variable is its prefix and a number, the same for
    /// the same step and member each time it is asked.
    /// </summary>
    public class CodeGenerationContext
    {
        private readonly Dictionary<Tuple<string, SequenceStep, StepParameter>, string> _variables =
            new Dictionary<Tuple<string, SequenceStep, StepParameter>, string>();

        public CodeGenerationContext(string language)
        {
            Language = language;
        }

        public string Language { get; private set; }

        public IDictionary<string, string> InstrumentAddressReplacementDic { get; } = new Dictionary<string, string>();

        public IDictionary<string, string> InstrumentOptionReplacementDic { get; } = new Dictionary<string, string>();

        public string GetConfigName(string instrumentName)
        {
            return instrumentName;
        }

        public string GetParameterName(string variableId)
        {
            return variableId;
        }

        public string GetVariableName(string prefix, SequenceStep step, StepParameter member)
        {
            var key = Tuple.Create(prefix, step, member);
            string name;
            if (!_variables.TryGetValue(key, out name))
            {
                name = prefix + (_variables.Keys.Count(k => k.Item1 == prefix) + 1);
                _variables.Add(key, name);
            }
            return name;
        }
    }

    /// <summary>The code of one step, by section.</summary>
    public class StepCode
    {
        public IList<ICodeStatement> Declarations { get; set; }

        public ICodeStatement Statement { get; set; }

        public IList<ICodeStatement> PostInvoke { get; set; }

        public IList<ICodeStatement> Finalize { get; set; }
    }
}

namespace Keysight.CommandExpert.InstrumentAbstraction.CodeGeneration.StepGenerator
{
    public abstract class ResourceStepCodeGenerator
    {
        protected abstract ICodeStatement GenerateStatement(ResourceStep step, CodeGenerationContext context);

        protected abstract IList<ICodeStatement> GenerateDeclareStatement(ResourceStep step, CodeGenerationContext context);

        protected abstract IList<ICodeStatement> GenerateFinalizeStatement(ResourceStep step, CodeGenerationContext context);

        public abstract IList<ICodeStatement> GenerateMiscStatement(SequenceStep step, CodeGenerationContext context);

        public abstract IList<ICodeStatement> GeneratePostInvokeStatement(SequenceStep step, CodeGenerationContext context);

        /// <summary>The host's entry: all the code of one step.</summary>
        public StepCode Generate(ResourceStep step, CodeGenerationContext context)
        {
            return new StepCode
            {
                Declarations = GenerateDeclareStatement(step, context),
                Statement = GenerateStatement(step, context),
                PostInvoke = GeneratePostInvokeStatement(step, context),
                Finalize = GenerateFinalizeStatement(step, context)
            };
        }

        /// <summary>The resource at the step's path in the source loaded for its instrument.</summary>
        protected static IResource GetResource(ResourceStep step)
        {
            var source = step.GetCatchedResourceIgnoreRHFlag();
            var node = source == null ? null : source.GetNode(new HierarchyPath(step.PathText));
            return node == null ? null : node.Resource;
        }
    }

    /// <summary>A generator of one kind of step: the typed methods its generators override.</summary>
    public abstract class ResourceStepCodeGenerator<TStep> : ResourceStepCodeGenerator where TStep : ResourceStep
    {
        protected abstract ICodeStatement GenerateStatement(TStep step, CodeGenerationContext context);

        protected abstract IList<ICodeStatement> GenerateDeclareStatement(TStep step, CodeGenerationContext context);

        protected abstract IList<ICodeStatement> GenerateFinalizeStatement(TStep step, CodeGenerationContext context);

        protected sealed override ICodeStatement GenerateStatement(ResourceStep step, CodeGenerationContext context)
        {
            return GenerateStatement((TStep)step, context);
        }

        protected sealed override IList<ICodeStatement> GenerateDeclareStatement(ResourceStep step, CodeGenerationContext context)
        {
            return GenerateDeclareStatement((TStep)step, context);
        }

        protected sealed override IList<ICodeStatement> GenerateFinalizeStatement(ResourceStep step, CodeGenerationContext context)
        {
            return GenerateFinalizeStatement((TStep)step, context);
        }
    }

    public abstract class ConnectStepCodeGenerator : ResourceStepCodeGenerator<ConnectStep>
    {
    }

    public abstract class DoStepCodeGenerator : ResourceStepCodeGenerator<DoStep>
    {
        protected IBehavior mBehavior;

        protected IBehavior GetBehavior(DoStep step)
        {
            return GetResource(step) as IBehavior;
        }
    }

    public abstract class GetStepCodeGenerator : ResourceStepCodeGenerator<GetStep>
    {
        protected IEntity mEntity;

        protected IEntity GetEntity(GetStep step)
        {
            return GetResource(step) as IEntity;
        }
    }

    public abstract class SetStepCodeGenerator : ResourceStepCodeGenerator<SetStep>
    {
        protected IEntity mEntity;

        protected IEntity GetEntity(SetStep step)
        {
            return GetResource(step) as IEntity;
        }
    }
}

namespace Keysight.CommandExpert.InstrumentAbstraction.CodeGeneration.Extensions
{
    public static class ResourceStepExtensions
    {
        /// <summary>The sources the host has loaded, by instrument name.</summary>
        public static IDictionary<string, ISource> LoadedSources { get; } = new Dictionary<string, ISource>();

        /// <summary>The source loaded for the step's instrument, whatever its flags, or null.</summary>
        public static ISource GetCatchedResourceIgnoreRHFlag(this ResourceStep step)
        {
            ISource source;
            return LoadedSources.TryGetValue(step.InstrumentName, out source) ? source : null;
        }
    }
}
