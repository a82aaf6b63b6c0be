using Keysight.CommandExpert.DataModel.Sequence;
using Keysight.CommandExpert.InstrumentAbstraction.CodeGeneration;
using Keysight.CommandExpert.InstrumentAbstraction.CodeGeneration.StepGenerator;
using System.Collections.Generic;

namespace Keysight.CommandExpert.Sources.IviNet.CodeGeneration.Impls
{
    /// <summary>
    /// Defines a code generator that can generate code for an SET step, in C#, using IVI.NET drivers
    /// </summary>
    [CodeGeneratorDescriptionAttribute(Language = "CSharp", API = KnownDrivers.IviNetDriversApi, Source = "IVI.NET")]
    public class SetStepCsharpCodeGenerator : SetStepCodeGenerator
    {
        private readonly ProgrammingLanguage mCurrentLanguage = KnownLanguages.GetLanguage("CSharp");

        /// <summary>
        /// Build a set step instance.
        /// </summary>
        /// <param name="step"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        protected override ICodeStatement GenerateStatement(SetStep step, CodeGenerationContext context)
        {
            mEntity = GetEntity(step);
            if (mEntity == null)
            {
                return null;
            }
            if ((mEntity as InstrumentAbstraction.Entity) != null)
            {
                return new CodeDomCodeStatement(IviNetCodeGenerator.GenerateDriverSetStatement(step, mEntity as InstrumentAbstraction.Entity, context), mCurrentLanguage);
            }

            return null;
        }

        /// <summary>
        /// Declare paremeters for SET step.
        /// </summary>
        /// <param name="step"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        protected override IList<ICodeStatement> GenerateDeclareStatement(SetStep step, CodeGenerationContext context)
        {
            return null;
        }

        /// <summary>
        /// Dispose paremeters for SET step.
        /// </summary>
        /// <param name="step"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        protected override IList<ICodeStatement> GenerateFinalizeStatement(SetStep step, CodeGenerationContext context)
        {
            return null;
        }

        /// <summary>
        /// Generate extra code for this step.
        /// </summary>
        /// <param name="step"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        public override IList<ICodeStatement> GenerateMiscStatement(SequenceStep step, CodeGenerationContext context)
        {
            return null;
        }

        /// <summary>
        /// Generate some code after invoking.
        /// </summary>
        /// <param name="step"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        public override IList<ICodeStatement> GeneratePostInvokeStatement(SequenceStep step, CodeGenerationContext context)
        {
            return null;
        }
    }
}
