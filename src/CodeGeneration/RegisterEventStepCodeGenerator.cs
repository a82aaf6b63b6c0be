/*
 * Emits text that subscribes an inline handler to an IVI.NET driver event in generated C# or
 * Visual Basic code. The abstract base narrows the ResourceStep entry points to RegisterEventStep,
 * looks up the step's event in its cached resource, and offers helpers that render the event
 * reference and a handler body through a CodeDomProvider. The body assigns each broken-down output
 * member's variable from the matching property of the event arguments. Each language subclass
 * stitches these pieces into its own subscription syntax (a lambda with += in C#, AddHandler with
 * Sub in Visual Basic) and returns it as a plain text statement, not a CodeDom one.
 */
using Keysight.CommandExpert.DataModel.Sequence;
using Keysight.CommandExpert.InstrumentAbstraction;
using Keysight.CommandExpert.InstrumentAbstraction.CodeGeneration;
using Keysight.CommandExpert.InstrumentAbstraction.CodeGeneration.Extensions;
using Keysight.CommandExpert.InstrumentAbstraction.CodeGeneration.StepGenerator;
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.CSharp;
using Microsoft.VisualBasic;

namespace Keysight.CommandExpert.Sources.IviNet.CodeGeneration {

    [CodeGeneratorDescription(TargetType = typeof(RegisterEventStep))]
    public abstract class RegisterEventStepCodeGenerator : ResourceStepCodeGenerator {

        /// <summary>
        /// Names of the handler's sender and event-args parameters; the body refers to the args
        /// through parameterArgs, so the two must match.
        /// </summary>
        protected readonly string parameterSender = "s";
        protected readonly string parameterArgs = "e";
        /// <summary>
        /// Four spaces, put in front of each line by IndentsAllLines.
        /// </summary>
        protected readonly string _indent = new string(' ', 4);
        /// <summary>
        /// Set by GenerateEventReferenceText as a side effect; holds the event last looked up.
        /// </summary>
        protected IEvent mEvent;

        protected abstract ICodeStatement GenerateStatement(RegisterEventStep step, CodeGenerationContext context);
        protected abstract IList<ICodeStatement> GenerateDeclareStatement(RegisterEventStep step, CodeGenerationContext context);
        protected abstract IList<ICodeStatement> GenerateFinalizeStatement(RegisterEventStep step, CodeGenerationContext context);

        protected sealed override ICodeStatement GenerateStatement(ResourceStep step, CodeGenerationContext context) {
            // The 'as' cast passes null to the typed overload when the step is some other
            // ResourceStep.
            return GenerateStatement(step as RegisterEventStep, context);
        }

        protected override IList<ICodeStatement> GenerateDeclareStatement(ResourceStep step, CodeGenerationContext context) {
            return GenerateDeclareStatement(step as RegisterEventStep, context);
        }

        protected override IList<ICodeStatement> GenerateFinalizeStatement(ResourceStep step, CodeGenerationContext context) {
            return GenerateFinalizeStatement(step as RegisterEventStep, context);
        }

        protected IEvent GetEvent(RegisterEventStep step) {
            // A missing source or an unmatched hierarchy name and path both give null rather than
            // throwing.
            ISource source = step.GetCatchedResourceIgnoreRHFlag();
            if (source == null) {
                return null;
            }

            IHierarchyNode node = source.FindResource<IEvent>(step.HierarchyName, new HierarchyPath(step.PathText));
            if (node == null) {
                return null;
            }

            return (IEvent)node.Resource;
        }

        protected string GenerateEventHandlerBodyText(RegisterEventStep step, string eventArgsName, CodeDomProvider provider, CodeGenerationContext context) {
            StringBuilder sb = new StringBuilder();

            // Only the first output is examined; if it is not an IBrokendownOutput, the body is
            // empty and the result is just the indent.
            IBrokendownOutput bo = step.Outputs[0] as IBrokendownOutput;
            if (bo != null) {
                CodeVariableReferenceExpression left = new CodeVariableReferenceExpression(eventArgsName);
                // Members and MemberInfo are read at the same index, so MemberInfo[i].mName names
                // the args property feeding member i; e.g. if it is Value, C# output is like 'x =
                // e.Value;' with x being the name the context gives that variable.
                for (int i = 0; i < bo.Members.Count; i++) {
                    VariableReference vr = bo.Members[i] as VariableReference;
                    if (vr != null) {
                        CodeAssignStatement statement = new CodeAssignStatement(new CodeVariableReferenceExpression(context.GetParameterName(vr.VariableId)),
                                                                                new CodePropertyReferenceExpression(left, bo.MemberInfo[i].mName));
                        using (var writer = new System.IO.StringWriter()) {
                            provider.GenerateCodeFromStatement(statement, writer, null);

                            // The trailing newline is trimmed only after the last member, so the
                            // caller's closing line follows without a blank line; if the last
                            // member is skipped, the previous member's newline stays.
                            if (i == bo.Members.Count - 1) {
                                sb.Append(writer.ToString().TrimEnd(Environment.NewLine.ToCharArray()));
                            } else {
                                sb.Append(writer.ToString());
                            }
                        }
                    }
                }
            }
            return IndentsAllLines(sb.ToString());
        }

        protected string GenerateEventReferenceText(RegisterEventStep step, CodeDomProvider provider, CodeGenerationContext context) {
            this.mEvent = GetEvent(step);
            // Non-IVI.NET events give null, which string.Format in the subclasses turns into an
            // empty reference.
            if (!(this.mEvent is IviNetEvent)) {
                return null;
            }

            HierarchyPath path = new HierarchyPath(step.PathText);
            CodeExpression codeExpression = ((IviNetEvent)this.mEvent).GenerateEventReferenceExpression(step, path, context);
            using (var writer = new StringWriter()) {
                // Renders the expression alone in the provider's language, with no statement
                // terminator.
                provider.GenerateCodeFromExpression(codeExpression, writer, null);
                return writer.ToString();
            }
        }

        protected string IndentsAllLines(string str) {
            // Prefixes the first line and each line after a newline; e.g. lines 'a' and 'b' become
            // '    a' and '    b', and an empty string becomes four spaces.
            return _indent + str.Replace(Environment.NewLine, Environment.NewLine + _indent);
        }

    }

    [CodeGeneratorDescription(Language = "CSharp", API = "IVI.NET Drivers", Source = "IVI.NET")]
    public class RegisterEventStepCsharpCodeGenerator : RegisterEventStepCodeGenerator {

        readonly ProgrammingLanguage mCurrentLanguage = KnownLanguages.GetLanguage("CSharp");

        protected override ICodeStatement GenerateStatement(RegisterEventStep step, CodeGenerationContext context) {
            StringBuilder sb = new StringBuilder();
            CSharpCodeProvider csProvider = new CSharpCodeProvider();
            // Produces e.g. 'ref += (s, e) =>' followed by a braced body and '};', so the handler
            // reads the args through e.
            sb.Append(string.Format("{0} += ({1}, {2}) =>", GenerateEventReferenceText(step, csProvider, context), parameterSender, parameterArgs));
            sb.Append(Environment.NewLine + "{" + Environment.NewLine);
            sb.Append(GenerateEventHandlerBodyText(step, parameterArgs, csProvider, context));
            sb.Append(Environment.NewLine + "};");
            // The whole block, already-indented body included, is indented again, so body lines
            // sit two levels deep in the returned raw text.
            return new TextCodeStatement(IndentsAllLines(sb.ToString()));
        }

        protected override IList<ICodeStatement> GenerateDeclareStatement(RegisterEventStep step, CodeGenerationContext context) {
            return null;
        }

        protected override IList<ICodeStatement> GenerateFinalizeStatement(RegisterEventStep step, CodeGenerationContext context) {
            return null;
        }

        public override IList<ICodeStatement> GenerateMiscStatement(SequenceStep sequenceStep, CodeGenerationContext context) {
            return null;
        }

        public override IList<ICodeStatement> GeneratePostInvokeStatement(SequenceStep step, CodeGenerationContext context) {
            return null;
        }
    }

    [CodeGeneratorDescription(Language = "VisualBasic", API = "IVI.NET Drivers", Source = "IVI.NET")]
    public class RegisterEventStepVBCodeGenerator : RegisterEventStepCodeGenerator {

        readonly ProgrammingLanguage mCurrentLanguage = KnownLanguages.GetLanguage("VisualBasic");

        protected override ICodeStatement GenerateStatement(RegisterEventStep step, CodeGenerationContext context) {
            StringBuilder sb = new StringBuilder();
            VBCodeProvider vbProvider = new VBCodeProvider();
            // Visual Basic form: 'AddHandler ref, Sub(s, e)' followed by the body and 'End Sub'.
            sb.Append(string.Format("AddHandler {0}, Sub({1}, {2})",GenerateEventReferenceText(step, vbProvider, context), parameterSender, parameterArgs));
            sb.Append(Environment.NewLine);
            sb.Append(GenerateEventHandlerBodyText(step, parameterArgs, vbProvider, context));
            sb.Append(Environment.NewLine + "End Sub");
            // Indented like the C# form, leaving body lines two levels deep.
            return new TextCodeStatement(IndentsAllLines(sb.ToString()));
        }

        protected override IList<ICodeStatement> GenerateDeclareStatement(RegisterEventStep step, CodeGenerationContext context) {
            return null;
        }

        protected override IList<ICodeStatement> GenerateFinalizeStatement(RegisterEventStep step, CodeGenerationContext context) {
            return null;
        }

        public override IList<ICodeStatement> GenerateMiscStatement(SequenceStep sequenceStep, CodeGenerationContext context) {
            return null;
        }

        public override IList<ICodeStatement> GeneratePostInvokeStatement(SequenceStep step, CodeGenerationContext context) {
            return null;
        }

    }
}
