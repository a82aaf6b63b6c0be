namespace Keysight.CommandExpert.Sources.IviNet
{
    using System.Collections.Generic;
    using System.Linq;
    using Keysight.CommandExpert.Common;
    using Keysight.CommandExpert.InstrumentAbstraction;

    /// <summary>Lists the IVI.NET drivers of the IVI configuration store that can be installed.</summary>
    internal class IviNetGetAvailableOperation : IGetAvailableOperation
    {
        /// <summary>Constructor.</summary>
        /// <param name="forceUpdate">Force update; the store is read anew on every call.</param>
        public IviNetGetAvailableOperation(bool forceUpdate)
        {
        }

        /// <summary>Gets every software module with an assembly-qualified class name, as a command set.</summary>
        public IList<ICommandSet> GetAvailable()
        {
            return new IviConfigurationReader().IviSoftwareModules
                .Where(module => !string.IsNullOrEmpty(module.AssemblyQualifiedClassName))
                .Select(module => (ICommandSet)new IviNetCommandSet(module))
                .ToList();
        }
    }
}
