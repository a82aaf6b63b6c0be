// Stand-in for a device (an instrument that cannot be had here): a simulated digital multimeter
// with an IVI.NET-style driver. The instrument's state lives as long as the process, per resource
// name, as a real instrument keeps its settings between driver sessions; each channel reads its
// simulated input level plus its offset.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Ivi.Driver;

namespace SimInstruments
{
    /// <summary>The simulated digital multimeter.</summary>
    public interface ISimDmm
    {
        /// <summary>The measurement channels of the multimeter.</summary>
        ISimDmmChannels Channels { get; }

        /// <summary>The number of channels the instrument has.</summary>
        int ChannelCount { get; set; }

        /// <summary>The measurement range in volts.</summary>
        double Range { get; set; }

        /// <summary>The resource name the driver was opened with.</summary>
        string ResourceName { get; }

        /// <summary>The option string the driver was opened with.</summary>
        string Options { get; }

        /// <summary>The text shown on the instrument's display.</summary>
        string DisplayText { set; }

        /// <summary>A register of the instrument, by address.</summary>
        [IndexerName("Register")]
        int this[int address] { get; set; }

        /// <summary>Raised after each measurement.</summary>
        event EventHandler<MeasurementEventArgs> MeasurementCompleted;

        /// <summary>Measures the first channel once.</summary>
        double Measure();

        /// <summary>Measures the first channel as the mean of several samples.</summary>
        double Measure(int samples);

        /// <summary>Fetches the last measurement; false when there is none.</summary>
        bool TryFetch(out double reading);

        /// <summary>Reads the last measurement converted to the given type.</summary>
        T ReadAs<T>();

        /// <summary>Calibrates the instrument at the factory.</summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        void Calibrate();
    }

    /// <summary>The names of the channels, by index.</summary>
    public interface ISimDmmChannelNames
    {
        /// <summary>The name of the channel at an index.</summary>
        [IndexerName("Name")]
        string this[int index] { get; }
    }

    /// <summary>The channels of the multimeter, a repeated capability.</summary>
    public interface ISimDmmChannels : ISimDmmChannelNames, IEnumerable<ISimDmmChannel>
    {
        /// <summary>The number of channels.</summary>
        int Count { get; }

        /// <summary>The channel with a name.</summary>
        ISimDmmChannel this[string name] { get; }
    }

    /// <summary>One measurement channel.</summary>
    public interface ISimDmmChannel : IIviRepeatedCapabilityIdentification
    {
        /// <summary>The offset in volts added to each reading.</summary>
        double Offset { get; set; }

        /// <summary>Measures the channel as the mean of several samples.</summary>
        double Measure(int samples);
    }

    /// <summary>The data of a completed measurement.</summary>
    public class MeasurementEventArgs : EventArgs
    {
        /// <summary>Creates the data of a measurement.</summary>
        public MeasurementEventArgs(double reading)
        {
            Reading = reading;
        }

        /// <summary>The reading in volts.</summary>
        public double Reading { get; private set; }
    }

    /// <summary>The driver of the simulated digital multimeter.</summary>
    public class SimDmm : ISimDmm, IIviDriver, IDisposable
    {
        private static readonly Dictionary<string, Instrument> _instruments = new Dictionary<string, Instrument>();
        private readonly Instrument _instrument;
        private readonly Operation _operation = new Operation();
        private double? _lastReading;

        /// <summary>Opens a session to the instrument.</summary>
        /// <param name="resourceName">The instrument's resource name.</param>
        /// <param name="idQuery">Whether to check the instrument's identity.</param>
        /// <param name="reset">Whether to reset the instrument.</param>
        /// <param name="options">Options such as "Simulate=1".</param>
        public SimDmm(string resourceName, bool idQuery, bool reset, string options)
        {
            // Only a simulated session does without an instrument to open.
            if (resourceName.Length == 0 && !options.Contains("Simulate=1"))
            {
                throw new ArgumentException("No instrument has an empty resource name.", "resourceName");
            }
            ResourceName = resourceName;
            Options = options;
            lock (_instruments)
            {
                if (reset || !_instruments.TryGetValue(resourceName, out _instrument))
                {
                    _instrument = new Instrument();
                    _instruments[resourceName] = _instrument;
                }
            }
        }

        /// <summary>The measurement channels of the multimeter.</summary>
        public ISimDmmChannels Channels
        {
            get { return new ChannelCollection(_instrument); }
        }

        /// <summary>The number of channels the instrument has.</summary>
        public int ChannelCount
        {
            get { return _instrument.Channels.Count; }
            set { _instrument.SetChannelCount(value); }
        }

        /// <summary>The measurement range in volts.</summary>
        public double Range { get; set; } = 10.0;

        /// <summary>The resource name the driver was opened with.</summary>
        public string ResourceName { get; private set; }

        /// <summary>The option string the driver was opened with.</summary>
        public string Options { get; private set; }

        /// <summary>The text shown on the instrument's display.</summary>
        public string DisplayText
        {
            set { _instrument.Display = value; }
        }

        /// <summary>Operation settings and status of the driver session.</summary>
        public IIviDriverOperation DriverOperation
        {
            get { return _operation; }
        }

        /// <summary>A register of the instrument, by address.</summary>
        [IndexerName("Register")]
        public int this[int address]
        {
            get { int value; return _instrument.Registers.TryGetValue(address, out value) ? value : 0; }
            set { _instrument.Registers[address] = value; }
        }

        /// <summary>Raised after each measurement.</summary>
        public event EventHandler<MeasurementEventArgs> MeasurementCompleted;

        /// <summary>Measures the first channel once.</summary>
        public double Measure()
        {
            return Measure(1);
        }

        /// <summary>Measures the first channel as the mean of several samples.</summary>
        public double Measure(int samples)
        {
            _operation.CheckOpen();
            double reading = _instrument.Channels[0].Measure(samples);
            _lastReading = reading;
            MeasurementCompleted?.Invoke(this, new MeasurementEventArgs(reading));
            return reading;
        }

        /// <summary>Fetches the last measurement; false when there is none.</summary>
        public bool TryFetch(out double reading)
        {
            reading = _lastReading ?? 0.0;
            return _lastReading.HasValue;
        }

        /// <summary>Reads the last measurement converted to the given type.</summary>
        public T ReadAs<T>()
        {
            return (T)Convert.ChangeType(_lastReading ?? 0.0, typeof(T), CultureInfo.InvariantCulture);
        }

        /// <summary>Calibrates the instrument at the factory.</summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void Calibrate()
        {
        }

        /// <summary>Closes the driver session.</summary>
        public void Close()
        {
            _operation.Closed = true;
        }

        /// <summary>Closes the driver session.</summary>
        public void Dispose()
        {
            Close();
        }

        private class Operation : IIviDriverOperation
        {
            private bool _queryInstrumentStatus;

            public bool Closed { get; set; }

            public bool QueryInstrumentStatus
            {
                get { CheckOpen(); return _queryInstrumentStatus; }
                set { CheckOpen(); _queryInstrumentStatus = value; }
            }

            public void CheckOpen()
            {
                if (Closed)
                {
                    throw new ObjectDisposedException("SimDmm", "The driver session is closed.");
                }
            }
        }

        private class Instrument
        {
            public readonly List<Channel> Channels = new List<Channel>();
            public readonly Dictionary<int, int> Registers = new Dictionary<int, int>();
            public string Display = "";

            public Instrument()
            {
                SetChannelCount(3);
            }

            public void SetChannelCount(int count)
            {
                while (Channels.Count > count)
                {
                    Channels.RemoveAt(Channels.Count - 1);
                }
                while (Channels.Count < count)
                {
                    // The simulated input of channel n is n - 0.5 volts: CH1 reads 0.5 V, CH2 1.5 V.
                    Channels.Add(new Channel("CH" + (Channels.Count + 1), Channels.Count + 0.5));
                }
            }
        }

        private class Channel : ISimDmmChannel
        {
            private readonly double _input;

            public Channel(string name, double input)
            {
                Name = name;
                _input = input;
            }

            public string Name { get; private set; }

            public double Offset { get; set; }

            public double Measure(int samples)
            {
                if (samples < 1)
                {
                    throw new ArgumentOutOfRangeException("samples");
                }
                return Enumerable.Repeat(_input + Offset, samples).Average();
            }
        }

        private class ChannelCollection : ISimDmmChannels
        {
            private readonly Instrument _instrument;

            public ChannelCollection(Instrument instrument)
            {
                _instrument = instrument;
            }

            public int Count
            {
                get { return _instrument.Channels.Count; }
            }

            public ISimDmmChannel this[string name]
            {
                get
                {
                    var channel = _instrument.Channels.FirstOrDefault(c => c.Name == name);
                    if (channel == null)
                    {
                        throw new ArgumentException("Unknown channel: " + name, "name");
                    }
                    return channel;
                }
            }

            public string this[int index]
            {
                get { return _instrument.Channels[index].Name; }
            }

            public IEnumerator<ISimDmmChannel> GetEnumerator()
            {
                return _instrument.Channels.Cast<ISimDmmChannel>().ToList().GetEnumerator();
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }
    }
}
