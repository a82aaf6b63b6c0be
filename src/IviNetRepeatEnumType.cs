namespace Keysight.CommandExpert.Sources.IviNet
{
	using System;
	using System.Collections.Generic;
	using System.Reflection;
	using Ivi.Driver;
	using Keysight.CommandExpert.DataModel;

	/// <summary>Class to define repeat enum type for IviNet.</summary>
	internal class IviNetRepeatEnumType : EnumType
	{
		private PropertyInfo _countProp;
		private PropertyInfo _namesProp;
		private IEnumerable<PropertyInfo> _props;
		private IviNetSource _parent;

		private object _hash = new object();
		private List<object> _repeatParams = new List<object>();

		/// <summary>Initializes a new instance of the IviNetRepeatEnumType class.</summary>
		internal IviNetRepeatEnumType() : base(BaseType.String, "IviReapeatEnum", null)
		{
		}

		internal void SetInfo(PropertyInfo countProp, PropertyInfo namesProp, IEnumerable<PropertyInfo> props, IviNetSource parent)
		{
			_countProp = countProp;
			_namesProp = namesProp;
			_props = props;
			_parent = parent;
		}

		/// <summary>Gets named value list of the datatype.</summary>
		public override IEnumerable<NamedValue> NamedValues
		{
			get
			{
				List<NamedValue> cached;
				if (_parent != null && _parent.TryGetEnumCache(this, out cached))
				{
					return cached;
				}

				var list = new List<NamedValue>();
				if (_parent == null)
				{
					return list;
				}

				try
				{
					var source = _parent.GetRepeatedCollectionObject(_props) as System.Collections.IEnumerable;
					if (source == null)
					{
						return list;
					}

					foreach (var val in source)
					{
						var obj = val as IIviRepeatedCapabilityIdentification;
						if (obj != null)
						{
							list.Add(new NamedValue(obj.Name, obj.Name));
						}
					}
					_parent.CacheEnumValues(this, list);
				}
				catch
				{
				}

				return list;
			}
		}

		/// <summary>Determines whether the specified other is equal to the current instance.</summary>
		/// <param name="other">An object to compare with this instance.</param>
		/// <returns>True if the specified other is equal to the current instance; otherwise, false.</returns>
		public override bool Equals(DataType other)
		{
			return object.ReferenceEquals(this, other);
		}

		/// <summary>Determines whether the specified obj is equal to the current instance.</summary>
		/// <param name="obj">The object to compare with the current instance.</param>
		/// <returns>true if obj is equal to the current instance; otherwise, false.</returns>
		public override bool Equals(object obj)
		{
			return object.ReferenceEquals(this, obj);
		}

		/// <summary>Gets hash code of this type.</summary>
		/// <returns>HashCode.</returns>
		public override int GetHashCode()
		{
			return _hash.GetHashCode();
		}
	}
}
