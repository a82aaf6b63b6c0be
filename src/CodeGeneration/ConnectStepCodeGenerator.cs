/*
 * Turns a connect step into the IVI.NET driver code that the generated C# or Visual Basic program
 * uses to load, open and close one instrument. Each class is registered through its
 * CodeGeneratorDescription attribute and fills in the declare, open and finalize hooks of
 * ConnectStepCodeGenerator. The driver load and initialize trees come from IviNetCodeGenerator, so
 * both languages emit the same CodeDOM. Each tree is wrapped in a CodeDomCodeStatement tied to the
 * class's language. The two classes differ only in that language.
 */
using System.Collections.Generic;
using System.CodeDom;
using Keysight.CommandExpert.InstrumentAbstraction.CodeGeneration;
using Keysight.CommandExpert.InstrumentAbstraction.CodeGeneration.StepGenerator;
using Keysight.CommandExpert.DataModel.Sequence;

namespace Keysight.CommandExpert.Sources.IviNet.CodeGeneration
{
    #region CSharpCodeGenerator

    [CodeGeneratorDescription(Language = "CSharp", API = "IVI.NET Drivers", Source = "IVI.NET")]
    public class ConnectStepCsharpCodeGenerator : ConnectStepCodeGenerator
    {
        /// <summary>
        /// Looked up once per instance and passed to every CodeDomCodeStatement this class creates,
        /// so all output of this generator renders as C#.
        /// </summary>
        private readonly ProgrammingLanguage
            mCurrentLanguage = KnownLanguages.GetLanguage("CSharp");

        /// <summary>
        /// The open statement is built by the shared IviNetCodeGenerator; only the wrapping
        /// language is chosen here.
        /// </summary>
        protected override ICodeStatement GenerateStatement(ConnectStep step, CodeGenerationContext context)
        {
            return new CodeDomCodeStatement(IviNetCodeGenerator.GenerateDriverInitializeStatement(step, context), mCurrentLanguage);
        }

        /// <summary>
        /// Declarations come back as a read-only list holding exactly one driver load statement.
        /// </summary>
        protected override IList<ICodeStatement> GenerateDeclareStatement(ConnectStep step, CodeGenerationContext context)
        {
            return new List<ICodeStatement>()
            {
                new CodeDomCodeStatement(IviNetCodeGenerator.GenerateDriverLoadStatement(step, context), mCurrentLanguage)
            }.AsReadOnly();
        }

        /// <summary>
        /// Emits one argument-less Close call on the variable named by
        /// context.GetConfigName(step.InstrumentName), returned as a read-only one-item list.
        /// </summary>
        protected override IList<ICodeStatement> GenerateFinalizeStatement(ConnectStep step, CodeGenerationContext context)
        {
            List<ICodeStatement> statements = new List<ICodeStatement>();
            statements.Add(new CodeDomCodeStatement(
                new CodeExpressionStatement(
                    new CodeMethodInvokeExpression(
                        new CodeVariableReferenceExpression(context.GetConfigName(step.InstrumentName)),
                        "Close")),
                        mCurrentLanguage));
            return statements.AsReadOnly();
        }

        /// <summary>
        /// Both the misc and post-invoke hooks return null rather than an empty list.
        /// </summary>
        public override IList<ICodeStatement> GenerateMiscStatement(SequenceStep step, CodeGenerationContext context)
        {
            return null;
        }

        public override IList<ICodeStatement> GeneratePostInvokeStatement(SequenceStep step, CodeGenerationContext context)
        {
            return null;
        }
    }
    #endregion

    #region VisualBasicCodeGenerator

    /// <summary>
    /// Same generator as the C# class above, except that every statement it emits is rendered as
    /// Visual Basic.
    /// </summary>
    [CodeGeneratorDescription(Language = "VisualBasic", API = "IVI.NET Drivers", Source = "IVI.NET")]
    public class ConnectStepVBCodeGenerator : ConnectStepCodeGenerator
    {
        private readonly ProgrammingLanguage
            mCurrentLanguage = KnownLanguages.GetLanguage("VisualBasic");

        protected override ICodeStatement GenerateStatement(ConnectStep step, CodeGenerationContext context)
        {
            return new CodeDomCodeStatement(IviNetCodeGenerator.GenerateDriverInitializeStatement(step, context), mCurrentLanguage);
        }

        protected override IList<ICodeStatement> GenerateDeclareStatement(ConnectStep step, CodeGenerationContext context)
        {
            return new List<ICodeStatement>()
            {
                new CodeDomCodeStatement(IviNetCodeGenerator.GenerateDriverLoadStatement(step, context), mCurrentLanguage)
            }.AsReadOnly();
        }

        /// <summary>
        /// Builds the same CodeDOM Close call as the C# version; only the language attached to the
        /// statement differs.
        /// </summary>
        protected override IList<ICodeStatement> GenerateFinalizeStatement(ConnectStep step, CodeGenerationContext context)
        {
            List<ICodeStatement> statements = new List<ICodeStatement>();
            statements.Add(new CodeDomCodeStatement(
                new CodeExpressionStatement(
                    new CodeMethodInvokeExpression(
                        new CodeVariableReferenceExpression(context.GetConfigName(step.InstrumentName)),
                        "Close")),
                        mCurrentLanguage));
            return statements.AsReadOnly();
        }

        public override IList<ICodeStatement> GenerateMiscStatement(SequenceStep step, CodeGenerationContext context)
        {
            return null;
        }

        public override IList<ICodeStatement> GeneratePostInvokeStatement(SequenceStep step, CodeGenerationContext context)
        {
            return null;
        }
    }
    #endregion
}
