// Stand-in for the IVI Foundation's shared components (assembly Ivi.Driver): only the members that
// the plug-in and the simulated driver use.
namespace Ivi.Driver
{
    /// <summary>The interface every IVI.NET instrument driver implements.</summary>
    public interface IIviDriver
    {
        /// <summary>Operation settings and status of the driver session.</summary>
        IIviDriverOperation DriverOperation { get; }

        /// <summary>Closes the driver session and releases the instrument.</summary>
        void Close();
    }

    /// <summary>Operation settings and status of a driver session.</summary>
    public interface IIviDriverOperation
    {
        /// <summary>Whether the driver queries the instrument status after each operation.</summary>
        bool QueryInstrumentStatus { get; set; }
    }

    /// <summary>Identifies one instance of a repeated capability.</summary>
    public interface IIviRepeatedCapabilityIdentification
    {
        /// <summary>The physical or virtual name of the repeated capability instance.</summary>
        string Name { get; }
    }

    /// <summary>Entry point of the IVI.NET shared components.</summary>
    public static class IviDriver
    {
    }
}
