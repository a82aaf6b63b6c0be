/*
 * Turns a DoStep into IVI.NET driver calls in generated C# or Visual Basic code, with one
 * generator class per language whose bodies match except for the language used to render the
 * CodeDom statements. Each entry point first resolves the step's behavior through the base class
 * and yields null when there is none. When the behavior is an IviNetBehaviorWrapper, the wrapper
 * builds both the invoke statement and any out-variable declarations. Any other behavior is
 * invoked through a driver access expression that IviNetCodeGenerator builds from the instrument
 * name and step path. Post-invoke code is left to IviNetCodeGenerator, and the finalize and
 * miscellaneous phases produce nothing.
 */
namespace Keysight.CommandExpert.Sources.IviNet.CodeGeneration {
    using Keysight.CommandExpert.DataModel.Sequence;
    using Keysight.CommandExpert.InstrumentAbstraction;
    using Keysight.CommandExpert.InstrumentAbstraction.CodeGeneration;
    using Keysight.CommandExpert.InstrumentAbstraction.CodeGeneration.StepGenerator;
    using System.CodeDom;
    using System.Collections;
    using System.Collections.Generic;

    [CodeGeneratorDescription(Language = "CSharp", API = "IVI.NET Drivers", Source = "IVI.NET")]
    public class DoStepCsharpCodeGenerator : DoStepCodeGenerator {

        /// <summary>
        /// Resolved once per instance; every CodeDom statement this class returns is wrapped with
        /// it, so the statements render as C#.
        /// </summary>
        readonly ProgrammingLanguage mCurrentLanguage = KnownLanguages.GetLanguage("CSharp");

        protected override ICodeStatement GenerateStatement(DoStep step, CodeGenerationContext context) {
            // Reassigned on every call rather than reused, so the statement reflects the step
            // passed in now; a null behavior means the step produces no statement.
            mBehavior = base.GetBehavior(step);

            if (mBehavior == null) {
                return null;
            }

            CodeStatement statement;
            // A wrapper builds its own invocation, so no driver access expression is built in this
            // branch.
            if (mBehavior is IviNetBehaviorWrapper) {
                statement = ((IviNetBehaviorWrapper)mBehavior).GenerateDriverInvokeStatement(step, context);
            } else {
                // The access expression comes from the instrument name and the step's path text,
                // and is then handed with the behavior to IviNetCodeGenerator to form the call.
                CodeExpression expression = IviNetCodeGenerator.GenerateDriverAccessExpression(context, step.InstrumentName, new HierarchyPath(step.PathText));
                statement = IviNetCodeGenerator.GenerateDriverInvokeStatement(step, expression, mBehavior, context);
            }

            return new CodeDomCodeStatement(statement, mCurrentLanguage);
        }

        protected override IList<ICodeStatement> GenerateDeclareStatement(DoStep step, CodeGenerationContext context) {
            mBehavior = base.GetBehavior(step);

            if (mBehavior == null) {
                return null;
            }

            // Non-wrapper behaviors and wrappers with no out statements both give an empty list,
            // unlike the null returned when no behavior resolves.
            List<ICodeStatement> retList = new List<ICodeStatement>();
            if (mBehavior is IviNetBehaviorWrapper) {
                // Each out statement is wrapped one-for-one, keeping the wrapper's order.
                CodeStatement[] outStatements = ((IviNetBehaviorWrapper)mBehavior).GenerateOutVariableStatements(step, context);
                if (outStatements != null && outStatements.Length > 0) {
                    foreach (var item in outStatements) {
                        retList.Add(new CodeDomCodeStatement(item, mCurrentLanguage));
                    }
                }
            }

            return retList.AsReadOnly();
        }

        protected override IList<ICodeStatement> GenerateFinalizeStatement(DoStep step, CodeGenerationContext context) {
            // No cleanup statements are produced for a do step.
            return null;
        }

        public override IList<ICodeStatement> GenerateMiscStatement(SequenceStep sequenceStep, CodeGenerationContext context) {
            return null;
        }

        public override IList<ICodeStatement> GeneratePostInvokeStatement(SequenceStep step, CodeGenerationContext context) {
            // Any step that is not a DoStep yields null instead of throwing.
            DoStep doStep = step as DoStep;
            if (doStep == null) {
                return null;
            }

            return IviNetCodeGenerator.GeneratePostInvokeStatement(doStep, context, mCurrentLanguage);
        }
    }

    /// <summary>
    /// Visual Basic counterpart of the class above; only the language used to render statements
    /// differs.
    /// </summary>
    [CodeGeneratorDescription(Language = "VisualBasic", API = "IVI.NET Drivers", Source = "IVI.NET")]
    public class DoStepVBCodeGenerator : DoStepCodeGenerator {

        readonly ProgrammingLanguage mCurrentLanguage = KnownLanguages.GetLanguage("VisualBasic");

        protected override ICodeStatement GenerateStatement(DoStep step, CodeGenerationContext context) {
            // Same resolution as the C# generator: a null behavior means no statement.
            mBehavior = base.GetBehavior(step);

            if (mBehavior == null) {
                return null;
            }

            CodeStatement statement;
            if (mBehavior is IviNetBehaviorWrapper) {
                statement = ((IviNetBehaviorWrapper)mBehavior).GenerateDriverInvokeStatement(step, context);
            } else {
                CodeExpression expression = IviNetCodeGenerator.GenerateDriverAccessExpression(context, step.InstrumentName, new HierarchyPath(step.PathText));
                statement = IviNetCodeGenerator.GenerateDriverInvokeStatement(step, expression, mBehavior, context);
            }

            return new CodeDomCodeStatement(statement, mCurrentLanguage);
        }

        protected override IList<ICodeStatement> GenerateDeclareStatement(DoStep step, CodeGenerationContext context) {
            mBehavior = base.GetBehavior(step);

            if (mBehavior == null) {
                return null;
            }

            List<ICodeStatement> retList = new List<ICodeStatement>();

            if (mBehavior is IviNetBehaviorWrapper) {
                CodeStatement[] outStatements = ((IviNetBehaviorWrapper)mBehavior).GenerateOutVariableStatements(step, context);
                if (outStatements != null && outStatements.Length > 0) {
                    foreach (var item in outStatements) {
                        retList.Add(new CodeDomCodeStatement(item, mCurrentLanguage));
                    }
                }
            }
            
            return retList.AsReadOnly();
        }

        protected override IList<ICodeStatement> GenerateFinalizeStatement(DoStep step, CodeGenerationContext context) {
            return null;
        }

        public override IList<ICodeStatement> GenerateMiscStatement(SequenceStep sequenceStep, CodeGenerationContext context) {
            return null;
        }

        public override IList<ICodeStatement> GeneratePostInvokeStatement(SequenceStep step, CodeGenerationContext context) {
            DoStep doStep = step as DoStep;
            if (doStep == null) {
                return null;
            }

            return IviNetCodeGenerator.GeneratePostInvokeStatement(doStep, context, mCurrentLanguage);
        }
    }
}
