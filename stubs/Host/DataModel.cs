// Stand-in for the host program's data model (a host that cannot be had here): data types and
// sequence steps as plain data classes that hold what they are given.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Keysight.CommandExpert.DataModel
{
    public enum BaseType
    {
        String
    }

    /// <summary>The type of a parameter or value.</summary>
    public abstract class DataType
    {
        public string Name { get; protected set; }

        /// <summary>True for primitives, enums, strings, decimals, dates, time spans and arrays of them.</summary>
        public static bool IsBasicType(Type type)
        {
            if (type.IsArray)
            {
                return IsBasicType(type.GetElementType());
            }

            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal)
                   || type == typeof(DateTime) || type == typeof(TimeSpan);
        }

        public virtual bool Equals(DataType other)
        {
            return base.Equals(other);
        }
    }

    public class ScalarType : DataType
    {
        public ScalarType(BaseType baseType)
        {
            Name = baseType.ToString();
        }

        public ScalarType(Type type)
        {
            Name = type.Name;
        }
    }

    /// <summary>A type whose values are taken from a list of named values.</summary>
    public class EnumType : DataType
    {
        private readonly IEnumerable<NamedValue> _namedValues;

        protected EnumType(BaseType baseType, string name, IEnumerable<NamedValue> namedValues)
        {
            Name = name;
            _namedValues = namedValues ?? new NamedValue[0];
        }

        public virtual IEnumerable<NamedValue> NamedValues
        {
            get { return _namedValues; }
        }
    }

    public class NamedValue
    {
        public NamedValue(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }

        public object Value { get; private set; }
    }
}

namespace Keysight.CommandExpert.DataModel.Sequence
{
    public class SequenceModel
    {
    }

    public abstract class SequenceStep
    {
    }

    /// <summary>A step on an instrument's resource, named by the instrument and the node's path.</summary>
    public abstract class ResourceStep : SequenceStep
    {
        public string InstrumentName { get; set; }

        public string PathText { get; set; }
    }

    public class ConnectStep : ResourceStep
    {
        public string SourceManagerName { get; set; }

        public string CommandSetId { get; set; }

        public string Address { get; set; }
    }

    public class DoStep : ResourceStep
    {
        public int SyntaxIndex { get; set; }

        public IList<StepParameter> Inputs { get; set; } = new List<StepParameter>();

        /// <summary>The output arguments in order; the return value is the last.</summary>
        public IList<StepParameter> Outputs { get; set; } = new List<StepParameter>();

        public IEnumerable<string> GenericTypeParameters { get; set; } = new string[0];
    }

    public class GetStep : ResourceStep
    {
        public StepParameter Output { get; set; }
    }

    public class SetStep : ResourceStep
    {
        public StepParameter Input { get; set; }
    }

    public class RegisterEventStep : ResourceStep
    {
        public string HierarchyName { get; set; }

        public IList<StepParameter> Outputs { get; set; } = new List<StepParameter>();
    }

    /// <summary>An argument of a step.</summary>
    public abstract class StepParameter
    {
        public StepValue Value { get; protected set; }
    }

    public class StepValue
    {
        public StepValue(object value)
        {
            Value = value;
        }

        public object Value { get; private set; }
    }

    /// <summary>An argument given as a value, or an output that is not bound to a variable.</summary>
    public class ValueParameter : StepParameter
    {
        public ValueParameter(object value)
        {
            Value = new StepValue(value);
        }
    }

    /// <summary>An argument bound to a sequence variable.</summary>
    public class VariableReference : StepParameter
    {
        public VariableReference(string variableId)
        {
            VariableId = variableId;
            Value = new StepValue(null);
        }

        public string VariableId { get; private set; }
    }

    public enum MemberType
    {
        Property,
        Method
    }

    public class BrokendownMemberInfo
    {
        public MemberType mType;
        public string mName;
        public Type mValueType;
    }

    /// <summary>An output whose members are read into variables of their own.</summary>
    public interface IBrokendownOutput
    {
        string CodeName { get; set; }

        IList<StepParameter> Members { get; }

        IList<BrokendownMemberInfo> MemberInfo { get; }
    }
}
