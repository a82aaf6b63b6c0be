/*
 * Turns a GetStep into an IVI.NET driver read in generated C# or Visual Basic code, with one
 * generator per language and otherwise identical bodies. GenerateStatement resolves the step's
 * entity through the base class and produces a statement only when that entity is an Entity. It
 * hands the actual read statement to IviNetCodeGenerator. Every other phase (declare, finalize,
 * miscellaneous and post-invoke) returns null, so a get step contributes at most one statement.
 */
namespace Keysight.CommandExpert.Sources.IviNet.CodeGeneration {
    using Keysight.CommandExpert.DataModel.Sequence;
    using Keysight.CommandExpert.InstrumentAbstraction;
    using Keysight.CommandExpert.InstrumentAbstraction.CodeGeneration;
    using Keysight.CommandExpert.InstrumentAbstraction.CodeGeneration.StepGenerator;
    using System.Collections.Generic;

    [CodeGeneratorDescription(Language = "CSharp", API = "IVI.NET Drivers", Source = "IVI.NET")]
    public class GetStepCsharpCodeGenerator : GetStepCodeGenerator {

        /// <summary>
        /// Used to wrap the CodeDom statement so it renders as C#.
        /// </summary>
        readonly ProgrammingLanguage mCurrentLanguage = KnownLanguages.GetLanguage("CSharp");

        protected override ICodeStatement GenerateStatement(GetStep step, CodeGenerationContext context) {
            // Stored in the inherited field on each call; null means the step resolves to nothing
            // and no code is emitted.
            mEntity = base.GetEntity(step);

            if (mEntity == null) {
                return null;
            }

            // A resolved object of another type passes the null check above but is rejected here.
            Entity entity = mEntity as Entity;

            if (entity != null) {
                // IviNetCodeGenerator builds the read from the step, entity and context, and the
                // result is wrapped as a language-specific statement.
                return new CodeDomCodeStatement(IviNetCodeGenerator.GenerateDriverGetStatement(step, entity, context), mCurrentLanguage);
            } else {
                // no native support, cannot generate
                return null;
            }
        }

        protected override IList<ICodeStatement> GenerateDeclareStatement(GetStep step, CodeGenerationContext context) {
            return null;
        }

        protected override IList<ICodeStatement> GenerateFinalizeStatement(GetStep step, CodeGenerationContext context) {
            return null;
        }

        public override IList<ICodeStatement> GenerateMiscStatement(SequenceStep step, CodeGenerationContext context) {
            return null;
        }

        public override IList<ICodeStatement> GeneratePostInvokeStatement(SequenceStep step, CodeGenerationContext context) {
            return null;
        }
    }

    /// <summary>
    /// Visual Basic twin of the C# generator above, differing only in the language used for
    /// rendering.
    /// </summary>
    [CodeGeneratorDescription(Language = "VisualBasic", API = "IVI.NET Drivers", Source = "IVI.NET")]
    public class GetStepVBCodeGenerator : GetStepCodeGenerator {

        readonly ProgrammingLanguage mCurrentLanguage = KnownLanguages.GetLanguage("VisualBasic");

        protected override ICodeStatement GenerateStatement(GetStep step, CodeGenerationContext context) {
            mEntity = base.GetEntity(step);

            if (mEntity == null) {
                return null;
            }

            Entity entity = mEntity as Entity;
            
            if (entity != null) {
                return new CodeDomCodeStatement(IviNetCodeGenerator.GenerateDriverGetStatement(step, entity, context), mCurrentLanguage);
            } else {
                // no native support, cannot generate
                return null;
            }
        }

        protected override IList<ICodeStatement> GenerateDeclareStatement(GetStep step, CodeGenerationContext context) {
            return null;
        }

        protected override IList<ICodeStatement> GenerateFinalizeStatement(GetStep step, CodeGenerationContext context) {
            return null;
        }

        public override IList<ICodeStatement> GenerateMiscStatement(SequenceStep step, CodeGenerationContext context) {
            return null;
        }

        public override IList<ICodeStatement> GeneratePostInvokeStatement(SequenceStep step, CodeGenerationContext context) {
            return null;
        }

    }
}
