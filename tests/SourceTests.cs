/*
 * Drives an IVI.NET driver source, loaded through TestHost, against a simulated multimeter driver.
 * The tests check the hierarchy and its synopses, calls to methods, properties and
 * repeated-capability items, the connection lifecycle, path rewriting, event lookup and address
 * parsing. Each test gets its own loaded source and disposes it afterwards. Tests that change
 * driver settings (channel count, a channel offset) set them back before they end, so later tests
 * see the starting values.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using Keysight.CommandExpert.DataModel;
using Keysight.CommandExpert.InstrumentAbstraction;
using Keysight.CommandExpert.Sources.IviNet;
using Xunit;

namespace IviNetSource.Tests
{
    public class SourceTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test loads a fresh source with
        /// default flags, and Dispose releases it.
        /// </summary>
        private readonly ISource _source = TestHost.Load();

        public void Dispose()
        {
            _source.Dispose();
        }

        [Fact]
        public void TreeHasTheClassAndItsInterfacesWithSynopsesAndOverloadsBySignature()
        {
            // The empty path gives the root, whose children are the driver class followed by the
            // interfaces it implements.
            var root = _source.Node("");
            Assert.Equal(new[] { "SimDmm", "IIviDriver", "ISimDmm" }, root.Children.Select(c => c.Path.ToString()));
            Assert.Equal("The simulated digital multimeter.", _source.Node("ISimDmm").Resource.Synopsis);
            Assert.Equal("The measurement range in volts.", _source.Node("ISimDmm/Range").Resource.Synopsis);
            Assert.Null(_source.Node("ISimDmm/Calibrate"));
            // The overloaded Measure has no node under its bare name; it is reached only by a path
            // that carries its parameter list, as the next two lines show.
            Assert.Null(_source.Node("ISimDmm/Measure"));
            Assert.Equal("Measures the first channel as the mean of several samples.", _source.Node("ISimDmm/Measure(Int32)").Resource.Synopsis);
            Assert.NotNull(_source.Node("ISimDmm/Measure()"));
        }

        [Fact]
        public void MethodsRunOnTheRepeatedCapabilityWithOutAndGenericResults()
        {
            // Syntax 0 of the item method takes the channel name "CH2" and then a sample count
            // given as the string "4", which the source converts before the call.
            Assert.Equal(new object[] { 1.5 }, _source.Invoke("ISimDmm/Channels/Item/Measure", 0, "CH2", "4"));
            // TryFetch's out value and its bool result come back together in one array; measuring
            // through the channel item above leaves the fetch unsuccessful.
            Assert.Equal(new object[] { 0.0, false }, _source.Invoke("ISimDmm/TryFetch", 0));

            Assert.Equal(new object[] { 0.5 }, _source.Invoke("ISimDmm/Measure(Int32)", 0, 3));
            // After the interface-level Measure(Int32), TryFetch reports the same 0.5 with
            // success.
            Assert.Equal(new object[] { 0.5, true }, _source.Invoke("ISimDmm/TryFetch", 0));

            var generic = (IBehavior)_source.Node("ISimDmm/ReadAs").Resource;
            Assert.True(generic.IsGeneric);
            Assert.Equal("T", generic.GenericArguments.Single().Name);
            // Setting the generic arguments closes the method, so the syntax's return type changes
            // from T to string before the call.
            generic.GenericParameters = new[] { typeof(string) };
            Assert.Equal(typeof(string), generic.Syntaxes[0].ReturnValues.Single().Type);
            Assert.Equal(new object[] { "0.5" }, generic.Invoke(0));
        }

        [Fact]
        public void PropertiesAndIndexedPropertiesReadAndWriteTheLiveDriver()
        {
            var range = (IBehavior)_source.Node("ISimDmm/Range").Resource;
            // Property syntaxes are ordered Get then Set, so invoking syntax 1 writes and syntax 0
            // reads.
            Assert.Equal(new[] { "Get", "Set" }, range.Syntaxes.Select(s => s.Name));
            // The value "2.5" is passed as a string and read back as the double 2.5.
            range.Invoke(1, "2.5");
            Assert.Equal(new object[] { 2.5 }, range.Invoke(0));
            // Syntax 0 of DisplayText takes a value and returns an empty result array.
            Assert.Empty(_source.Invoke("ISimDmm/DisplayText", 0, "READY"));

            // Offset is stored per channel: writing 0.25 to CH3 leaves CH1 at 0.0.
            _source.Invoke("ISimDmm/Channels/Item/Offset", 1, "CH3", 0.25);
            Assert.Equal(new object[] { 0.25 }, _source.Invoke("ISimDmm/Channels/Item/Offset", 0, "CH3"));
            Assert.Equal(new object[] { 0.0 }, _source.Invoke("ISimDmm/Channels/Item/Offset", 0, "CH1"));

            // The indexed Register property is reached through its accessor names; the index is
            // accepted both as the string "7" and as the int 7.
            _source.Invoke("ISimDmm/set_Register", 0, "7", "42");
            Assert.Equal(new object[] { 42 }, _source.Invoke("ISimDmm/get_Register", 0, 7));
            _source.Invoke("ISimDmm/Channels/Item/Offset", 1, "CH3", 0.0);
        }

        [Fact]
        public void RepeatedCapabilityNamesAreCachedUntilReconnect()
        {
            var behavior = (IBehavior)_source.Node("ISimDmm/Channels/Item/Measure").Resource;
            // The channel-name parameter is typed as an EnumType whose named values are the
            // repeated-capability names read from the driver.
            var names = behavior.Syntaxes[0].Parameters.First().Types.OfType<EnumType>().Single();
            Assert.Equal(new[] { "CH1", "CH2", "CH3" }, names.NamedValues.Select(v => v.Name));

            _source.Invoke("ISimDmm/ChannelCount", 1, 4);
            try
            {
                // Still three names after raising the count to 4, because the list was read once
                // and kept.
                Assert.Equal(3, names.NamedValues.Count());
                // Reconnecting refreshes the cache, and the same EnumType object then lists CH4.
                _source.Reconnect();
                Assert.Equal(new[] { "CH1", "CH2", "CH3", "CH4" }, names.NamedValues.Select(v => v.Name));
            }
            finally
            {
                // Runs even when an assertion fails, restoring the three channels that other tests
                // expect.
                _source.Invoke("ISimDmm/ChannelCount", 1, 3);
            }
        }

        [Fact]
        public void ConnectDisconnectAndReconnect()
        {
            Assert.True(_source.IsConnected);
            _source.Disconnect();
            Assert.False(_source.IsConnected);
            // With no live driver the invoke fails, and the error surfaces wrapped in a reflection
            // TargetInvocationException.
            Assert.Throws<System.Reflection.TargetInvocationException>(() => _source.Invoke("ISimDmm/Measure()", 0));
            _source.Connect();
            Assert.True(_source.IsConnected);
            _source.Reconnect();
            Assert.True(_source.IsConnected);
            Assert.Equal(new object[] { 0.5 }, _source.Invoke("ISimDmm/Measure()", 0));
            // Loaded without flags and with no options in the address, the driver reports an empty
            // options string.
            Assert.Equal(new object[] { "" }, _source.Invoke("ISimDmm/Options", 0));
        }

        [Fact]
        public void SimulatedLoadPassesSimulateToTheDriver()
        {
            using (var simulated = TestHost.Load(RHFlags.Simulate))
            {
                // The Simulate flag reaches the driver as the option string "Simulate=1", while
                // the resource name stays the plain address.
                Assert.Equal(new object[] { "Simulate=1" }, simulated.Invoke("ISimDmm/Options", 0));
                Assert.Equal(new object[] { TestHost.Address }, simulated.Invoke("ISimDmm/ResourceName", 0));
            }
        }

        [Fact]
        public void LoadThatFailsOnAnStaThreadResetsTheWaitCursor()
        {
            Exception error = null;
            var thread = new Thread(() =>
            {
                try
                {
                    // The address ",Cache=false" parses to an empty resource name, so the load
                    // throws.
                    TestHost.Manager.LoadCommandSet("driver", ",Cache=false", TestHost.Install().Guid, 0, RHFlags.None);
                }
                catch (Exception ex)
                {
                    error = ex;
                }
            });
            // The load runs on an STA thread because the WPF Mouse cursor it sets needs one.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();

            Assert.NotNull(error);
            // After the failed load the wait cursor has been cleared rather than left in place.
            Assert.Null(Mouse.OverrideCursor);
        }

        [Fact]
        public void OldRepeatedCapabilityPathIsRewrittenToTheItemPath()
        {
            var path = new HierarchyPath("ISimDmm/Channels/CH1/Measure");
            // A path that names a concrete channel such as CH1 is rewritten in place to the Item
            // path, and the method returns true.
            Assert.True(_source.IsOldRepeatedCapbilityPath(_source.DefaultHierarchy, path));
            Assert.Equal("ISimDmm/Channels/Item/Measure", path.ToString());

            // A path whose segment is not a repeated capability returns false.
            Assert.False(_source.IsOldRepeatedCapbilityPath(_source.DefaultHierarchy, new HierarchyPath("ISimDmm/Nothing/CH1/Measure")));
        }

        [Fact]
        public void EventNodeIsFoundAsAnEvent()
        {
            var path = new HierarchyPath("ISimDmm/MeasurementCompleted");
            var node = _source.FindResource<IEvent>(_source.DefaultHierarchy, path);
            Assert.Equal("Raised after each measurement.", node.Resource.Synopsis);
            // The typed lookup returns null when the node's resource is not of the requested kind.
            Assert.Null(_source.FindResource<IBehavior>(_source.DefaultHierarchy, path));
        }

        [Theory]
        [InlineData("DEV,Cache=false", RHFlags.None, "DEV", "Cache=false")]
        [InlineData("DEV,Cache=false", RHFlags.Simulate, "DEV", "Simulate=1,Cache=false")]
        [InlineData("DEV,Simulate=1", RHFlags.Simulate, "DEV", "Simulate=1")]
        [InlineData(",Cache=false", RHFlags.None, "", "Cache=false")]
        [InlineData("DEV,", RHFlags.Simulate, "DEV,", "Simulate=1")]
        [InlineData("DEV", RHFlags.None, "DEV", "")]
        public void AddressSplitsIntoResourceAndOptions(string addr, RHFlags flags, string address, string options)
        {
            string a, o;
            Keysight.CommandExpert.Sources.IviNet.IviNetSource.ParseAddress(addr, flags, out a, out o);
            Assert.Equal(address, a);
            Assert.Equal(options, o);
        }
    }
}
