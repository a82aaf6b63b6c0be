using Keysight.CommandExpert.InstrumentAbstraction.CodeGeneration;
using System.Collections.Generic;

namespace Keysight.CommandExpert.Sources.IviNet.CodeGeneration
{
    /// <summary>
    /// This is a class that contains a set of driver API.
    /// </summary>
    public class KnownDrivers : BaseKnownDrivers
    {
        public const string IviNetDriversApi = "IVI.NET Drivers";

        private static readonly IDictionary<string, DriverAPI> mDrivers;

        static KnownDrivers()
        {
            mDrivers = new Dictionary<string, DriverAPI>();
            mDrivers["NoDriver"] = (DriverAPI)"NoDriver";

            mDrivers[IviNetDriversApi] = (DriverAPI)IviNetDriversApi;
        }
    }
}
