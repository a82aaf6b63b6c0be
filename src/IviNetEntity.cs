namespace Keysight.CommandExpert.Sources.IviNet
{
    using System;
    using System.Reflection;
    using Keysight.CommandExpert.InstrumentAbstraction;

    /// <summary>
    /// A command node over one driver property. The property is read and written on the object
    /// that GetObject returns, which the wrapper resolves through the property chain.
    /// </summary>
    internal class IviNetEntity : Entity
    {
        public IviNetEntity(PropertyInfo info, object target, XmlDocumentationProvider docProvider)
        {
            Id = info.Name;
            PropertyInfo = info;
            GetObject = () => target;
            if (docProvider != null)
            {
                Synopsis = docProvider.GetSummary(info);
            }
        }

        /// <summary>Gets whether the property has a public getter.</summary>
        public bool ReadAccess
        {
            get { return PropertyInfo.GetGetMethod() != null; }
        }

        /// <summary>Gets whether the property has a public setter.</summary>
        public bool WriteAccess
        {
            get { return PropertyInfo.GetSetMethod() != null; }
        }

        /// <summary>Gets or sets the function that returns the object owning the property.</summary>
        public Func<object> GetObject { get; set; }

        public override object Get()
        {
            return PropertyInfo.GetValue(GetObject(), null);
        }

        public override void Set(object value)
        {
            PropertyInfo.SetValue(GetObject(), IviNetHelper.ConvertValue(value, PropertyInfo.PropertyType), null);
        }
    }
}
