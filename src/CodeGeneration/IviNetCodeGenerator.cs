/*
 * Builds CodeDom statements that let generated programs drive IVI.NET instrument drivers: creating
 * the driver object, setting and reading properties, calling methods, and unpacking results into
 * variables. GenerateDriverAccessExpression turns a hierarchy path into an expression chain that
 * starts at the driver variable, and the get and set generators then append the last path segment
 * as a property. GenerateDriverInvokeStatement stores its result variable name in the CodeName of
 * a trailing broken-down output, and GenerateOutputBreakStatement reads that CodeName as the
 * object to unpack. For such a step, the invoke code must therefore be generated before the
 * post-invoke code. Unpacking recurses through nested broken-down outputs, and each member's
 * variable name becomes the target for its own members.
 */
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Linq;
using Keysight.CommandExpert.DataModel;
using Keysight.CommandExpert.DataModel.Sequence;
using Keysight.CommandExpert.InstrumentAbstraction;
using Keysight.CommandExpert.InstrumentAbstraction.CodeGeneration;
using Keysight.CommandExpert.InstrumentAbstraction.CodeGeneration.StepGenerator;

namespace Keysight.CommandExpert.Sources.IviNet.CodeGeneration
{
    /// <summary>
    /// This is a static class containing the extension methods that are used by multiple code generators for IVI.NET API.
    /// </summary>
    public static class IviNetCodeGenerator
    {
        /// <summary>
        /// Generates the expression that describes how an  IviNet driver is accessed.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="config"></param>
        /// <param name="path"></param>
        /// <returns></returns>
        public static CodeExpression GenerateDriverAccessExpression(this CodeGenerationContext context,
            string config, HierarchyPath path)
        {
            // The driver variable's name comes from the configuration name. When that name differs
            // from the first path segment, the variable is cast to that segment, so the segment is
            // used as a type name. For example, driver name "d" with path segments [A, B, C]
            // builds ((A)d).B.
            string driverName = context.GetConfigName(config);
            CodeExpression result = new CodeVariableReferenceExpression(driverName);
            if (driverName != path[0])
            {
                result = new CodeCastExpression(path[0], result);
            }

            // Only the middle segments are walked. Index 0 is used for the cast, and the last
            // segment is left for the caller, which appends path.Name. A three-segment path adds
            // one property reference; a path of one or two segments adds none.
            for (int i = 1; i < path.Count - 1; ++i)
            {
                result = new CodePropertyReferenceExpression(result, path[i]);
            }

            return result;
        }

        /// <summary>
        /// Generate the statement that load a IVI.NET commandset.
        /// </summary>
        /// <param name="step"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        public static CodeStatement GenerateDriverLoadStatement(this ConnectStep step, CodeGenerationContext context)
        {
            // Returns null, so no separate load statement is produced for a connect step.
            return null;
        }

        /// <summary>
        /// Generates the statement that initialize a IVI.NET commandset.
        /// </summary>
        /// <param name="step"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        public static CodeStatement GenerateDriverInitializeStatement(this ConnectStep step, CodeGenerationContext context)
        {
            // If the step's command set is not an installed IVI.NET command set, no statement is
            // produced.
            IviNetCommandSet commandSet = ConfigurationManager.GetInstalledCommandSet(step.CommandSetId) as IviNetCommandSet;
            if (commandSet == null)
            {
                return null;
            }

            // The step's address is parsed into a resource name and an option string. These become
            // the first and fourth constructor arguments; the two middle arguments are always
            // false.
            ConfigKey key = ConfigKey.GenerateConfigKey(step.InstrumentName, step.SourceManagerName, step.CommandSetId,
                step.Address, RHFlags.None);

            string resourceName;
            string optionString;
            IviNetSource.ParseAddress(key.Location, key.Flags, out resourceName, out optionString);

            // When the context holds a replacement for this instrument, the replacement strings
            // are emitted as variable references instead of literals, so the generated code reads
            // the address and options from variables. The option dictionary is indexed without a
            // check, so it needs an entry whenever the address dictionary has one.
            if (context.InstrumentAddressReplacementDic.ContainsKey(step.InstrumentName))
            {
                resourceName = context.InstrumentAddressReplacementDic[step.InstrumentName];
                optionString = context.InstrumentOptionReplacementDic[step.InstrumentName];

                return new CodeVariableDeclarationStatement(
                    commandSet.Type,
                    context.GetConfigName(step.InstrumentName),
                    new CodeObjectCreateExpression(commandSet.Type.Name,
                        new CodeExpression[]
                        {
                            new CodeVariableReferenceExpression(resourceName),
                            new CodePrimitiveExpression(false),
                            new CodePrimitiveExpression(false),
                            new CodeVariableReferenceExpression(optionString)
                        })
                    );
            }
            else
            {
                // Otherwise the parsed address and option string are embedded in the generated
                // code as string literals.
                return new CodeVariableDeclarationStatement(
                    commandSet.Type,
                    context.GetConfigName(step.InstrumentName),
                    new CodeObjectCreateExpression(commandSet.Type.Name,
                        new CodeExpression[]
                        {
                            new CodePrimitiveExpression(resourceName),
                            new CodePrimitiveExpression(false),
                            new CodePrimitiveExpression(false),
                            new CodePrimitiveExpression(optionString)
                        })
                    );
            }
        }

        //Remove the parameterlist of a method name. If the method name is A(int,int),then return A only;
        private static string FormatMethodNameOverloading(string oMethodName)
        {
            // IndexOf returns -1 when there is no parenthesis and 0 when the name starts with one;
            // both cases return the name unchanged. For example, "Read(int,int)" gives paren 4 and
            // returns "Read".
            int paren = oMethodName.IndexOf("(");
            if (paren > 0)
            {
                return oMethodName.Substring(0, paren);
            }

            return oMethodName;
        }
        /// <summary>
        /// Generates the statement that invoke a method of a IVI.NET .NET commandset.
        /// </summary>
        /// <param name="action"></param>
        /// <param name="accessExp"></param>
        /// <param name="behavior"></param>
        /// <param name="context"></param>
        /// <param name="repeatparacount"></param>
        /// <returns></returns>
        public static CodeStatement GenerateDriverInvokeStatement(this DoStep action, CodeExpression accessExp,
            IBehavior behavior, CodeGenerationContext context, int repeatparacount = 0)
        {
            // The direct cast throws InvalidCastException if the behavior is not an
            // IviNetBehavior.
            IviNetBehavior iviNetBehavior = (IviNetBehavior)behavior;

            CodeStatement resultStatement;
            // repeatparacount is passed to the behavior's parameter expression builder unchanged.
            CodeExpression[] parameters = iviNetBehavior.GenerateParamExpressions(action, context, repeatparacount);
            // The method name is the last path segment with any overload signature removed, so
            // overloads share one emitted name.
            string methodName = FormatMethodNameOverloading(new HierarchyPath(action.PathText).Name);
            CodeExpression resultExp = null;


            // For generic methods, each name in the step's GenericTypeParameters becomes a type
            // argument on the method reference.
            if (iviNetBehavior.IsGeneric)
            {
                CodeTypeReference[] generictypes = action.GenericTypeParameters.Select(t => new CodeTypeReference(t)).ToArray();
                resultExp = new CodeMethodInvokeExpression(new CodeMethodReferenceExpression(accessExp, methodName, generictypes), parameters);
            }
            else
                resultExp = new CodeMethodInvokeExpression(accessExp, methodName, parameters);

            // A void or unknown return type produces a bare call statement; any other return type
            // stores the call's result in a variable.
            Type returnType = iviNetBehavior.GetReturnType();
            if (returnType == null || returnType == typeof(void))
            {
                resultStatement = new CodeExpressionStatement(resultExp);
            }
            else
            {
                string retvalName;
                // If the last output is a variable reference, the result is assigned to that
                // existing parameter. Otherwise a new local, named from "retval", is declared with
                // the return type.
                if (action.Outputs.Count > 0 && action.Outputs[action.Outputs.Count - 1] is VariableReference)
                {
                    retvalName = context.GetParameterName(((VariableReference)action.Outputs[action.Outputs.Count - 1]).VariableId);

                    resultStatement = new CodeAssignStatement(
                        new CodeVariableReferenceExpression(retvalName), resultExp);
                }
                else
                {
                    retvalName = context.GetVariableName("retval", action, null);

                    resultStatement = new CodeVariableDeclarationStatement(
                        returnType, retvalName, resultExp);
                }

                // A trailing broken-down output records the result variable's name, which
                // GenerateOutputBreakStatement later uses as the object to unpack.
                if (action.Outputs.Count > 0 && action.Outputs[action.Outputs.Count - 1] is IBrokendownOutput)
                {
                    (action.Outputs[action.Outputs.Count - 1] as IBrokendownOutput).CodeName = retvalName;
                }
            }

            return resultStatement;
        }

        /// <summary>
        /// Generate the statement that retrieves the value of an attribute from a IVI.NET .NET commandset.
        /// </summary>
        /// <param name="step"></param>
        /// <param name="entity"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        public static CodeStatement GenerateDriverGetStatement(this GetStep step, Entity entity,
            CodeGenerationContext context)
        {
            // The property access is the driver access chain plus the last path segment.
            HierarchyPath path = new HierarchyPath(step.PathText);

            CodePropertyReferenceExpression propertyAccess = new CodePropertyReferenceExpression(
                GenerateDriverAccessExpression(context, step.InstrumentName, path),
                path.Name);

            // When the output is a variable reference, the property value is assigned to that
            // existing parameter. Otherwise a new local, named from "val", is declared with the
            // entity's property type.
            if (step.Output is VariableReference)
            {
                return new CodeAssignStatement(new CodeVariableReferenceExpression(
                    context.GetParameterName((step.Output as VariableReference).VariableId)),
                    propertyAccess);
            }
            else
            {
                string variableName = context.GetVariableName("val", step, null);

                return new CodeVariableDeclarationStatement(entity.PropertyInfo.PropertyType, variableName,
                        propertyAccess);
            }
        }

        /// <summary>
        /// Generate the statement that sets an attribute with a value in a IVI.NET .NET commandset.
        /// </summary>
        /// <param name="step"></param>
        /// <param name="entity"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        public static CodeStatement GenerateDriverSetStatement(this SetStep step, Entity entity,
            CodeGenerationContext context)
        {
            // The entity turns the step's input into the right-hand expression. The left-hand side
            // is the driver access chain plus the last path segment.
            CodeExpression valueExpression = entity.GenerateValueExpression(step.Input, context);
            HierarchyPath path = new HierarchyPath(step.PathText);

            return new CodeAssignStatement(
                new CodePropertyReferenceExpression(GenerateDriverAccessExpression(context, step.InstrumentName, path), path.Name),
                valueExpression);
        }

        /// <summary>
        /// Generates one or more statements that have to be put after invoking a method of a IVI.NET .NET commandset.
        /// Used when the parameter is a BrokendownOutput.
        /// </summary>
        /// <param name="step"></param>
        /// <param name="context"></param>
        /// <param name="language"></param>
        /// <returns></returns>
        public static IList<ICodeStatement> GeneratePostInvokeStatement(this DoStep step, CodeGenerationContext context, ProgrammingLanguage language)
        {
            // A null step or null outputs yield null, while a step with no broken-down outputs
            // yields an empty list.
            if (step == null)
                return null;

            if (step.Outputs == null)
                return null;

            List<ICodeStatement> resultlist = new List<ICodeStatement>();
            // Each broken-down output among the step's outputs is unpacked in output order, and
            // all their statements go into one list.
            foreach (var item in step.Outputs)
            {
                var iboutput = item as IBrokendownOutput;
                if (iboutput != null)
                {
                    resultlist.AddRange(GenerateOutputBreakStatement(step, iboutput, context, language));
                }
            }

            return resultlist;
        }

        /// <summary>
        /// Unpacks one broken-down output into one statement per member, reading each member from
        /// the variable named by CodeName. Members and MemberInfo are indexed in parallel, so
        /// MemberInfo needs at least as many entries as Members. A null output yields an empty
        /// list.
        /// </summary>
        public static List<ICodeStatement> GenerateOutputBreakStatement(this DoStep action, IBrokendownOutput ibo, CodeGenerationContext context, ProgrammingLanguage language)
        {
            List<ICodeStatement> statements = new List<ICodeStatement>();
            if (ibo == null)
                return statements;

            int cnt = ibo.Members.Count;
            for (int memindex = 0; memindex < cnt; memindex++)
            {
                CodeExpression membership;

                CodeExpression target = new CodeVariableReferenceExpression(ibo.CodeName);
                // Property members are read as property references; every other member type is
                // called as a method with no arguments.
                if (ibo.MemberInfo[memindex].mType == MemberType.Property)
                {
                    membership = new CodePropertyReferenceExpression(target, ibo.MemberInfo[memindex].mName);
                }
                else
                {
                    membership = new CodeMethodInvokeExpression(
                        target, ibo.MemberInfo[memindex].mName,
                    new CodeExpression[] { }
                    );
                }

                string varname;
                // A member that is a variable reference is assigned to its existing parameter. Any
                // other member gets a new local, named from "tmpval", with the member's value
                // type.
                if (ibo.Members[memindex] is VariableReference)
                {
                    varname = context.GetParameterName((ibo.Members[memindex] as VariableReference).VariableId);
                    statements.Add(new CodeDomCodeStatement(new CodeAssignStatement(new CodeVariableReferenceExpression(varname), membership), language));
                }
                else
                {
                    varname = context.GetVariableName("tmpval", action, ibo.Members[memindex]);
                    statements.Add(new CodeDomCodeStatement(new CodeVariableDeclarationStatement(ibo.MemberInfo[memindex].mValueType, varname, membership), language));
                }

                // A nested broken-down member takes this member's variable name as its CodeName
                // and is unpacked right after its own statement, so its reads follow the
                // declaration. For example, output R with member M, which has member F, yields tmp
                // = R.M, then tmp2 = tmp.F.
                var nestedibo = ibo.Members[memindex] as IBrokendownOutput;
                if (nestedibo != null)
                {
                    nestedibo.CodeName = varname;
                    statements.AddRange(GenerateOutputBreakStatement(action, nestedibo, context, language));
                }
            }

            return statements;
        }
    }
}
