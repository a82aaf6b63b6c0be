/*
 * Exposes driver methods and properties as commands that can be run and turned into code.
 * IviNetBehavior describes one method with a single syntax: its non-out parameters are the inputs,
 * and its out values, then its return value, are the results. IviNetBehaviorWrapper wraps either a
 * behavior or an IviNetEntity together with the property chain that leads from the driver to it.
 * It puts one "RCIdentifier" input for each indexed property in the chain in front of every
 * syntax. It replaces the wrapped resource's GetObject so the target is looked up through the
 * parent source, using the leading arguments of the latest Invoke. For code generation, the
 * wrapper builds the access expression through the same chain and then emits the method call or
 * the property get or set.
 */
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using Keysight.CommandExpert.DataModel;
using Keysight.CommandExpert.DataModel.Sequence;
using Keysight.CommandExpert.InstrumentAbstraction;
using Keysight.CommandExpert.InstrumentAbstraction.CodeGeneration;
using Keysight.CommandExpert.Sources.IviNet.CodeGeneration;

namespace Keysight.CommandExpert.Sources.IviNet
{
    /// <summary>
    /// A command node over one driver method. The method runs on the object that GetObject
    /// returns, which the wrapper resolves through the property chain. Its one syntax takes the
    /// method's parameters, and returns its out values followed by its return value.
    /// </summary>
    public class IviNetBehavior : Resource, IBehavior
    {
        /// <summary>
        /// _definition stays the method as given, which may be an open generic definition; _method
        /// is the one that is described, invoked and generated, and is the closed version once
        /// GenericParameters is set.
        /// </summary>
        private MethodInfo _definition;
        private MethodInfo _method;
        private IReadOnlyCollection<Type> _genericParameters;

        /// <summary>
        /// Leaves Synopsis unset because no documentation provider is given; the indexed property
        /// get and set behaviors below use this form.
        /// </summary>
        public IviNetBehavior(MethodInfo info, object target)
            : this(info, target, null, null)
        {
        }

        public IviNetBehavior(MethodInfo info, object target, XmlDocumentationProvider docProvider, string api)
            : base(info.Name)
        {
            _definition = info;
            _method = info;
            // The target is captured once here; a wrapper replaces this delegate so the target is
            // resolved again on each call.
            GetObject = () => target;
            if (docProvider != null)
            {
                Synopsis = docProvider.GetSummary(info);
            }
        }

        /// <summary>Gets or sets the function that returns the object the method runs on.</summary>
        public Func<object> GetObject { get; set; }

        /// <summary>Gets the syntax of the method as it stands, closed or not.</summary>
        public IList<IBehaviorDescription> Syntaxes
        {
            // Rebuilt from _method on every get, so after GenericParameters closes the method the
            // descriptions show the concrete types.
            get
            {
                var parameters = new List<IParameterDescription>();
                var returnValues = new List<ReturnDescription>();
                foreach (var p in _method.GetParameters())
                {
                    // By-ref types such as Int32& are unwrapped to their element type so
                    // descriptions show the plain type.
                    var type = p.ParameterType.IsByRef ? p.ParameterType.GetElementType() : p.ParameterType;
                    // Only true out parameters become results, in parameter order; a ref parameter
                    // that is not out stays an input.
                    if (p.IsOut)
                    {
                        returnValues.Add(ReturnDescriptionFactory.Create(p.Name, type, type.IsArray, p.Name));
                    }
                    else
                    {
                        parameters.Add(ParameterDescriptionFactory.Create(p.Name, p.IsOptional, type.IsArray, p.Name, type));
                    }
                }

                if (_method.ReturnType != typeof(void))
                {
                    // The return value comes after the out values. For example, double Read(string
                    // a, out int b) gives inputs [a] and results [b, ReturnValue].
                    returnValues.Add(ReturnDescriptionFactory.Create("ReturnValue", _method.ReturnType, _method.ReturnType.IsArray, "The return value."));
                }

                return new List<IBehaviorDescription> { new BehaviorDescription(parameters, returnValues, _method.Name, Synopsis) };
            }
        }

        public bool IsGeneric
        {
            // Read from _definition, so this stays true after the method has been closed.
            get { return _definition.IsGenericMethodDefinition; }
        }

        public IReadOnlyCollection<Type> GenericArguments
        {
            // For an open definition these are the type parameters themselves, which callers can
            // use to choose the types for GenericParameters.
            get { return _definition.GetGenericArguments(); }
        }

        /// <summary>Gets or sets the types that close a generic method.</summary>
        public IReadOnlyCollection<Type> GenericParameters
        {
            get { return _genericParameters; }
            set
            {
                _genericParameters = value;
                // Null goes back to the open definition. MakeGenericMethod throws if the type
                // count or constraints do not fit, and in that case _genericParameters has already
                // been set.
                _method = value == null ? _definition : _definition.MakeGenericMethod(value.ToArray());
            }
        }

        /// <summary>
        /// Runs the method with the given input arguments, converted from text where needed, and
        /// returns its out values followed by its return value.
        /// </summary>
        public object[] Invoke(int syntax, params object[] parameters)
        {
            // The syntax index is not read because there is only one syntax. Out slots stay null,
            // and the input values are taken in order, one for each non-out parameter, so a
            // shorter array throws IndexOutOfRangeException.
            var infos = _method.GetParameters();
            var args = new object[infos.Length];
            int input = 0;
            for (int i = 0; i < infos.Length; i++)
            {
                if (!infos[i].IsOut)
                {
                    // The declared type is passed as it is, by-ref included, so the conversion
                    // sees types such as Int32&.
                    args[i] = IviNetHelper.ConvertValue(parameters[input++], infos[i].ParameterType);
                }
            }

            // GetObject is called at this point, so a wrapper's delegate sees the
            // repeated-capability values stored just before. Reflection writes out values back
            // into args.
            var ret = _method.Invoke(GetObject(), args);
            var results = new List<object>();
            // Out values are collected in parameter order so the results line up with the
            // ReturnValues built in Syntaxes.
            for (int i = 0; i < infos.Length; i++)
            {
                if (infos[i].IsOut)
                {
                    results.Add(args[i]);
                }
            }

            if (_method.ReturnType != typeof(void))
            {
                results.Add(ret);
            }

            return results.ToArray();
        }

        public Type GetReturnType()
        {
            // Reflects the closed method, so a generic return type is concrete once
            // GenericParameters is set.
            return _method.ReturnType;
        }

        /// <summary>
        /// Generate the argument expressions: the step's inputs after the repeated-capability ones,
        /// and the variables that receive the out values.
        /// </summary>
        public CodeExpression[] GenerateParamExpressions(DoStep step, CodeGenerationContext context, int repeatParamCount)
        {
            var expressions = new List<CodeExpression>();
            // Starts after the repeated-capability inputs, which GenerateDriverAccessExpression
            // uses for the indexers. For example, with repeatParamCount 1 and M(string a, out int
            // b, double c), Inputs[1] feeds a, b gets a variable, and Inputs[2] feeds c.
            int input = repeatParamCount;
            int output = 0;
            foreach (var p in _method.GetParameters())
            {
                if (p.IsOut)
                {
                    // Uses the same output counter as GenerateOutVariableStatements, so the
                    // argument names the variable declared there.
                    expressions.Add(new CodeDirectionExpression(FieldDirection.Out,
                        new CodeVariableReferenceExpression(GetOutVariableName(step, context, p, output++))));
                    continue;
                }

                // An input bound to a sequence variable refers to that variable's generated name
                // instead of a literal.
                var v = step.Inputs[input] as VariableReference;
                if (v != null)
                {
                    expressions.Add(new CodeVariableReferenceExpression(context.GetParameterName(v.VariableId)));
                }
                else
                {
                    var type = p.ParameterType.IsByRef ? p.ParameterType.GetElementType() : p.ParameterType;
                    // Literal inputs are converted to the unwrapped parameter type before they are
                    // emitted.
                    var value = IviNetHelper.ConvertValue(step.Inputs[input].Value.Value, type);
                    // An enum value becomes a field reference such as EnumType.Member built from
                    // its ToString; any other value becomes a primitive literal.
                    expressions.Add(type.IsEnum
                        ? (CodeExpression)new CodeFieldReferenceExpression(new CodeTypeReferenceExpression(type), value.ToString())
                        : new CodePrimitiveExpression(value));
                }
                // Advances only for non-out parameters, matching how Invoke takes its inputs.
                input++;
            }

            return expressions.ToArray();
        }

        /// <summary>Generate the declarations of the out variables that no sequence variable receives.</summary>
        public CodeStatement[] GenerateOutVariableStatements(DoStep step, CodeGenerationContext context)
        {
            var statements = new List<CodeStatement>();
            int output = 0;
            foreach (var p in _method.GetParameters())
            {
                if (p.IsOut)
                {
                    // A declaration is needed only when the step has no variable reference at this
                    // output index, since a bound variable already exists.
                    if (!(output < step.Outputs.Count && step.Outputs[output] is VariableReference))
                    {
                        // Out parameter types are by-ref, so the declaration uses the element
                        // type.
                        statements.Add(new CodeVariableDeclarationStatement(p.ParameterType.GetElementType(), GetOutVariableName(step, context, p, output)));
                    }
                    output++;
                }
            }

            return statements.ToArray();
        }

        /// <summary>
        /// The name comes from the bound sequence variable if there is one. Otherwise the context
        /// makes one from the parameter name, and the output is null when the step has fewer
        /// outputs than the method has out parameters.
        /// </summary>
        private static string GetOutVariableName(DoStep step, CodeGenerationContext context, ParameterInfo p, int output)
        {
            var o = output < step.Outputs.Count ? step.Outputs[output] : null;
            var v = o as VariableReference;
            return v != null ? context.GetParameterName(v.VariableId) : context.GetVariableName(p.Name, step, o);
        }
    }

    /// <summary>
    /// define IviNet resource is a indexed property setter.
    /// </summary>
    public class IviNetIndexedPropertySetBehavior : IviNetBehavior
    {
        /// <summary>
        /// Keeps the indexed property whose accessor method this behavior wraps. The base
        /// constructor is given no documentation provider.
        /// </summary>
        public IviNetIndexedPropertySetBehavior(MethodInfo info, object target, PropertyInfo prop)
            : base(info, target)
        {
            PropertyInfo = prop;
        }

        /// <summary>
        /// Set once in the constructor and not changeable from outside.
        /// </summary>
        public PropertyInfo PropertyInfo { get; private set; }

    }

    /// <summary>
    /// define IviNet resource is a indexed property getter.
    /// </summary>
    public class IviNetIndexedPropertyGetBehavior : IviNetBehavior
    {
        /// <summary>
        /// Keeps the indexed property whose getter method this behavior wraps, the counterpart of
        /// the setter class above.
        /// </summary>
        public IviNetIndexedPropertyGetBehavior(MethodInfo info, object target, PropertyInfo prop)
            : base(info, target)
        {
            PropertyInfo = prop;
        }

        public PropertyInfo PropertyInfo { get; private set; }
    }

    /// <summary>
    /// A class acting as a extra layer around IviNet resource instance,
    /// help resolving the part of 'between' when User browses 'CHannel[x]:Range'.
    /// </summary>
    internal class IviNetBehaviorWrapper : IBehavior, IResource
    {
        /// <summary>
        /// Source that resolves the target object from the property chain and repeated-capability
        /// values.
        /// </summary>
        private IviNetSource _parent;
        /// <summary>
        /// a collection of a indexed property and its indices.
        /// indexed property: Chn[x], Range[rng].
        /// indices: x is a indices, rng and x are not.
        /// </summary>
        private List<PropertyInfo> _props = new List<PropertyInfo>();
        /// <summary>
        /// Number of indexed properties in _props, which is also the number of leading RCIdentifier
        /// inputs in every syntax.
        /// </summary>
        private int _repeatParamCount;
        /// <summary>
        /// Replaced by every Invoke and read by GetObject, so resolving the target depends on the
        /// latest call.
        /// </summary>
        private List<object> _repeatParams;
        private IResource _resource;
        private List<IBehaviorDescription> _syntaxes = new List<IBehaviorDescription>();
        /// <summary>
        /// Shared string type that every RCIdentifier accepts next to the source's repeat enum
        /// type.
        /// </summary>
        private static readonly ScalarType _string = new ScalarType(BaseType.String);
        private object _target;

        /// <summary>
        /// Builds the syntaxes from the behavior first, then routes the behavior's target lookup
        /// through this wrapper.
        /// </summary>
        internal IviNetBehaviorWrapper(IviNetBehavior behavior, IEnumerable<PropertyInfo> props, object target, IviNetSource parent)
        {
            _resource = behavior;
            _props.AddRange(props);
            _target = target;
            _parent = parent;

            InitFromBehavior();

            behavior.GetObject = GetObject;
        }

        internal IviNetBehaviorWrapper(IviNetEntity entity, IEnumerable<PropertyInfo> props, object target, IviNetSource parent)
        {
            _props = new List<PropertyInfo>();
            _syntaxes = new List<IBehaviorDescription>();
            _resource = entity;
            _props.AddRange(props);
            _target = target;

            _parent = parent;

            // One RCIdentifier for each indexed property, in chain order; non-indexed properties
            // add no input.
            var rcParams = props.Where(p => p.GetIndexParameters().Length > 0).Select<PropertyInfo, IParameterDescription>(p => GenerateParamDescription(parent, p)).ToList();
            _repeatParamCount = rcParams.Count;

            var type = entity.PropertyInfo.PropertyType;
            // Get syntax: only the RCIdentifiers as inputs, with the property value as its one
            // result.
            if (entity.ReadAccess)
            {
                var retValue = ReturnDescriptionFactory.Create("ReturnValue", type, false, "The value of this property.");
                var bd = new BehaviorDescription(rcParams, new[] { retValue }, "Get", entity.Synopsis);
                _syntaxes.Add(bd);
            }

            // Set syntax: the RCIdentifiers followed by "value". A read-only or write-only
            // property has a single syntax at index 0, which is why callers match on the syntax
            // name and not on its index.
            if (entity.WriteAccess)
            {
                var parameters = new List<IParameterDescription>();
                parameters.AddRange(rcParams);
                parameters.Add(ParameterDescriptionFactory.Create("value", false, false, entity.Synopsis, type));
                var bd = new BehaviorDescription(parameters, new ReturnDescription[0], "Set", entity.Synopsis);
                _syntaxes.Add(bd);
            }

            entity.GetObject = GetObject;
        }

        public object[] Invoke(int syntax, params object[] parameters)
        {
            List<object> actualParams;
            // The repeated-capability values must be stored before the inner call, because the
            // resource's GetObject comes back here and reads them.
            SplitParameters(parameters, out _repeatParams, out actualParams);

            var b = _resource as IBehavior;
            var e = _resource as IEntity;
            if (b != null)
            {
                // The wrapped behavior gets only its own arguments; the RCIdentifiers have already
                // been taken off.
                return b.Invoke(syntax, actualParams.ToArray()); // NOSONAR
            }
            else if (e != null)
            {
                // Chosen by syntax name, since the index of Get or Set depends on which accessors
                // the property has.
                if (_syntaxes[syntax].Name == "Get")
                {
                    return new object[] { e.Get() };
                }
                else
                {
                    // The value is the first argument after the RCIdentifiers.
                    e.Set(actualParams[0]);
                    return new object[0];
                }
            }
            else
            {
                // Null only when the resource is neither a behavior nor an entity.
                return null;
            }
        }

        public CodeStatement GenerateDriverInvokeStatement(DoStep action, CodeGenerationContext context)
        {
            CodeStatement ret = null;
            // The path's first element names the driver type and its Name is the member being
            // accessed.
            var path = new HierarchyPath(action.PathText);
            var expression = GenerateDriverAccessExpression(action, path, context);

            var b = _resource as IviNetBehavior;
            var e = _resource as IviNetEntity;
            if (b != null)
            {
                // The repeat count is passed so the argument expressions skip the inputs used by
                // the indexers.
                ret = IviNetCodeGenerator.GenerateDriverInvokeStatement(action, expression, b, context, _repeatParamCount);
            }
            else if (e != null)
            {
                if (_syntaxes[action.SyntaxIndex].Name == "Get")
                {
                    var accessor = new CodePropertyReferenceExpression(expression, path.Name);
                    string name;
                    // If the first output is bound to a sequence variable, the property value is
                    // assigned to it; otherwise a new variable named from "val" is declared with
                    // the property's type.
                    if (action.Outputs[0] is VariableReference)
                    {
                        name = context.GetParameterName(((VariableReference)action.Outputs[0]).VariableId);
                        ret = new CodeAssignStatement(new CodeVariableReferenceExpression(name), accessor);
                    }
                    else
                    {
                        name = context.GetVariableName("val", action, null);
                        ret = new CodeVariableDeclarationStatement(e.PropertyInfo.PropertyType, name, accessor);
                    }

                    // A broken-down last output is given the variable name so later generated code
                    // can refer to it.
                    if (action.Outputs.Count > 0 && action.Outputs[action.Outputs.Count - 1] is IBrokendownOutput)
                    {
                        (action.Outputs[action.Outputs.Count - 1] as IBrokendownOutput).CodeName = name;
                    }
                }
                else
                {
                    // The value is the last input, which follows the RCIdentifiers.
                    var param = e.GenerateValueExpression(action.Inputs.Last(), context);
                    ret = new CodeAssignStatement(new CodePropertyReferenceExpression(expression, path.Name), param);
                }
            }

            return ret;
        }

        /// <summary>
        /// Generate IviNet resource element access expression.
        /// e.g. Tester.Channels[1].Properties[2]
        /// </summary>
        private CodeExpression GenerateDriverAccessExpression(DoStep action, HierarchyPath path, CodeGenerationContext context)
        {
            var varName = context.GetConfigName(action.InstrumentName);
            CodeExpression expression = new CodeVariableReferenceExpression(varName);
            // The configuration variable is cast to the driver type when its name differs from the
            // path's root element.
            if (varName != path[0])
            {
                expression = new CodeCastExpression(path[0], expression);
            }

            // Walks action.Inputs through the indexed properties in the same order as the
            // RCIdentifiers in the syntaxes.
            int index = 0;

            for (int i = 0; i < _props.Count; i++)
            {
                // In C#, an indexed "Item" property is emitted as a direct indexer, for example
                // cfg.Channels[2] and not cfg.Channels.Item[2]. Other languages take the general
                // branch below.
                if (_props[i].Name == "Item" && _props[i].GetIndexParameters().Length > 0
                    && context.Language == "CSharp")
                {
                    var v = action.Inputs[index] as VariableReference;
                    if (v != null)
                    {
                        expression = new CodeIndexerExpression(expression,
                                                new CodeVariableReferenceExpression(
                                                    context.GetParameterName(v.VariableId)));
                    }
                    else
                    {
                        // The literal is the raw input value, not converted to the index parameter
                        // type.
                        expression = new CodeIndexerExpression(expression,
                                                new CodePrimitiveExpression(action.Inputs[index].Value.Value));
                    }

                    index++;
                }
                else
                {
                    expression = new CodePropertyReferenceExpression(expression, _props[i].Name);
                    // Any other indexed property becomes a named property followed by an indexer,
                    // such as .Channel[x].
                    if (_props[i].GetIndexParameters().Length > 0)
                    {
                        var v = action.Inputs[index] as VariableReference;
                        if (v != null)
                        {
                            expression = new CodeIndexerExpression(expression,
                                                    new CodeVariableReferenceExpression(
                                                        context.GetParameterName(v.VariableId)));
                        }
                        else
                        {
                            expression = new CodeIndexerExpression(expression,
                                                    new CodePrimitiveExpression(action.Inputs[index].Value.Value));
                        }

                        index++;
                    }
                }
            }

            return expression;
        }

        public CodeStatement[] GenerateOutVariableStatements(DoStep action, CodeGenerationContext context)
        {
            var b = _resource as IviNetBehavior;
            // Entities have no out variables, so null is returned for them as well as for a
            // missing action.
            if (b == null || action == null)
            {
                return null;
            }

            return b.GenerateOutVariableStatements(action, context);
        }

        public IList<IBehaviorDescription> Syntaxes
        {
            get { return _syntaxes; }
        }

        public ICollection<HelpLink> HelpLinkValues
        {
            get { return _resource.HelpLinkValues; }
        }

        /// <summary>
        /// Return the minimize description of the instance.
        /// </summary>
        /// <returns>The minimize description of this instance.</returns>
        public string Synopsis
        {
            get { return _resource.Synopsis; }
        }

        public string Id
        {
            get { return _resource.Id; }
        }

        /// <summary>
        /// The first _repeatParamCount values go to the repeated-capability list and the rest to
        /// the resource. For example, a count of 2 splits [a, b, c] into [a, b] and [c]. With fewer
        /// values than the count, the resource gets none.
        /// </summary>
        private void SplitParameters(object[] parameters, out List<object> repeatParameters, out List<object> actualParameters)
        {
            repeatParameters = new List<object>();
            actualParameters = new List<object>();

            for (int i = 0; i < parameters.Length; i++)
            {
                if (i < _repeatParamCount)
                {
                    repeatParameters.Add(parameters[i]);
                }
                else
                {
                    actualParameters.Add(parameters[i]);
                }
            }
        }

        /// <summary>
        /// Each RCIdentifier accepts either a string or the repeat enum type the source gives for
        /// that property; only the property varies.
        /// </summary>
        private ParameterDescription GenerateParamDescription(IviNetSource parent, PropertyInfo prop)
        {
            var types = new List<DataType>();
            types.Add(_string);
            var enumType = parent.GetRepeatEnumType(prop);
            types.Add(enumType);
            return new ParameterDescription("RCIdentifier", types, false, false, "The repeated capability identifier.", false, null);
        }

        private object GetObject()
        {
            return _parent.GetObject(_props, _repeatParams);
        }

        public bool IsGeneric
        {
            // Entities are never generic.
            get { return _resource is IviNetBehavior && ((IviNetBehavior)_resource).IsGeneric; }
        }

        public IReadOnlyCollection<Type> GenericArguments
        {
            get { return _resource is IviNetBehavior ? ((IviNetBehavior)_resource).GenericArguments : null; }
        }

        public IReadOnlyCollection<Type> GenericParameters
        {
            get
            {
                return _resource is IviNetBehavior ? ((IviNetBehavior)_resource).GenericParameters : null;
            }
            set
            {
                // Closing the method changes the parameter and return types, so the syntaxes are
                // rebuilt. A set on an entity is ignored.
                if (_resource is IviNetBehavior)
                {
                    ((IviNetBehavior)_resource).GenericParameters = value;
                    InitFromBehavior();
                }
            }
        }

        /// <summary>
        /// Rebuilds _syntaxes from the behavior's current syntaxes, putting the RCIdentifier inputs
        /// in front of each one.
        /// </summary>
        private void InitFromBehavior()
        {
            var behavior = _resource as IviNetBehavior;
            if (behavior != null && behavior.Syntaxes != null)
            {
                _syntaxes.Clear();

                foreach (var syntax in behavior.Syntaxes)
                {
                    if (syntax != null)
                    {
                        var newParams = new List<IParameterDescription>();
                        foreach (var prop in _props)
                        {
                            if (prop.GetIndexParameters().Length > 0)
                            {
                                newParams.Add(GenerateParamDescription(_parent, prop));
                            }
                        }

                        // The same count is recomputed for each syntax, since every syntax shares
                        // the same chain.
                        _repeatParamCount = newParams.Count;

                        newParams.AddRange(syntax.Parameters);
                        _syntaxes.Add(new BehaviorDescription(newParams, syntax.ReturnValues, syntax.Name, syntax.Synopsis));
                    }
                }
            }
        }
    }
}
