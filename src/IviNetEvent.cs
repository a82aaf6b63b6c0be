namespace Keysight.CommandExpert.Sources.IviNet
{
    using System.CodeDom;
    using System.Collections.Generic;
    using System.Reflection;
    using Keysight.CommandExpert.DataModel.Sequence;
    using Keysight.CommandExpert.InstrumentAbstraction;
    using Keysight.CommandExpert.InstrumentAbstraction.CodeGeneration;

    /// <summary>A command node over one driver event, reached through a chain of properties.</summary>
    internal class IviNetEvent : IEvent
    {
        private Event _event;
        private List<PropertyInfo> _props;

        public IviNetEvent(Event evt, IEnumerable<PropertyInfo> props, object target, IviNetSource parent)
        {
            _event = evt;
            // Copied, since the parser keeps changing the list it passes.
            _props = new List<PropertyInfo>(props);
        }

        public ICollection<HelpLink> HelpLinkValues
        {
            get { return _event.HelpLinkValues; }
        }

        public string Synopsis
        {
            get { return _event.Synopsis; }
        }

        public string Id
        {
            get { return _event.Id; }
        }

        /// <summary>
        /// Generate the expression of the event on the driver variable.
        /// e.g. ((IFoo)(driver)).Trigger.Completed
        /// </summary>
        public CodeExpression GenerateEventReferenceExpression(RegisterEventStep step, HierarchyPath path, CodeGenerationContext context)
        {
            var varName = context.GetConfigName(step.InstrumentName);
            CodeExpression expression = new CodeVariableReferenceExpression(varName);
            if (varName != path[0])
            {
                expression = new CodeCastExpression(path[0], expression);
            }

            foreach (var prop in _props)
            {
                expression = new CodePropertyReferenceExpression(expression, prop.Name);
            }

            return new CodeEventReferenceExpression(expression, path.Name);
        }
    }
}
