/*
 * Checks the IVI.NET source manager that TestHost registers: its name and code-generation
 * settings, the list of available drivers, and installing with progress reports. It also checks a
 * validation failure on a driver whose class cannot load, uninstalling and repairing, and looking
 * up instrument info by VISA address.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Keysight.CommandExpert.Common;
using Keysight.CommandExpert.Common.ParallelOperations;
using Keysight.CommandExpert.Common.Services;
using Keysight.CommandExpert.InstrumentAbstraction;
using Keysight.CommandExpert.Sources.IviNet;
using Xunit;

namespace IviNetSource.Tests
{
    public class ManagerTests
    {
        [Fact]
        public void InitRegistersTheManagerWithCSharpPreviewAndVBSettings()
        {
            var manager = TestHost.Manager;

            Assert.Equal("IVI.NET", manager.Name);
            Assert.Equal("CSharp", manager.PreviewCodeSetting.Language.Name);
            Assert.Equal(new[] { "CSharp", "VisualBasic" }, manager.CodeGenerationSettings.Select(s => s.Language.Name));
        }

        [Fact]
        public void AvailableListHoldsTheSimulatedDriver()
        {
            // Each call to Available must give a command set with the same Guid, so steps saved
            // with that Guid still match later.
            var cs = (IviNetCommandSet)TestHost.Available();

            Assert.Equal("SimInstruments.SimDmm", cs.Type.FullName);
            Assert.Equal(cs.Guid, ((IviNetCommandSet)TestHost.Available()).Guid);
        }

        [Fact]
        public void InstallValidatesWritesTheVersionFileAndReportsProgress()
        {
            // Uninstalls first so that the install runs in full and reports every progress step.
            if (TestHost.Installed() != null)
            {
                TestHost.Manager.UninstallCommandSet(TestHost.Installed());
            }
            var cs = (IviNetCommandSet)TestHost.Available();
            var operation = TestHost.Manager.CreateInstallOperation(cs);
            var progress = new List<int>();
            ((SupportParallelOperationsBase)operation).OperationProgress += (percent, message) => progress.Add(percent);

            operation.Install();

            // Progress arrives as 0, 30, 90 and 100 percent, and the version file is named after
            // the driver assembly's version.
            Assert.Equal(new[] { 0, 30, 90, 100 }, progress);
            Assert.True(File.Exists(Path.Combine(IviNetCommandSet.CacheDir, cs.ShortName, "version.1.2.0.0.info")));
            Assert.NotNull(TestHost.Installed());
        }

        [Fact]
        public void DriverWhoseClassCannotBeLoadedFailsValidationWithAPopup()
        {
            // The assembly path does not exist, so the driver type cannot be loaded and validation
            // must fail.
            var cs = new IviNetCommandSet(new IviSoftwareModule("Missing", "/nowhere/Missing.dll", "Missing.Driver, Missing"));
            var popups = new List<string>();
            System.Action<object, string, string> onPopup = (sender, title, detail) => popups.Add(title + "|" + detail);
            // PopupMessage is a static event; the handler is removed in finally so that later
            // tests do not collect popups into this list.
            ServiceNotification.PopupMessage += onPopup;
            try
            {
                TestHost.Manager.CreateInstallOperation(cs).Install();
            }
            finally
            {
                ServiceNotification.PopupMessage -= onPopup;
            }

            Assert.Null(cs.Type);
            var popup = Assert.Single(popups);
            Assert.Contains("Validation does not pass", popup);
            Assert.Contains("assemlby /nowhere/Missing.dll, type Missing.Driver", popup);
            // A failed validation leaves no cache folder behind.
            Assert.False(Directory.Exists(Path.Combine(IviNetCommandSet.CacheDir, "Missing")));
        }

        [Fact]
        public void UninstallRemovesTheDriverAndRepairLeavesItInstalled()
        {
            var cs = TestHost.Install();

            Assert.True(TestHost.Manager.UninstallCommandSet(cs));
            Assert.Null(TestHost.Installed());
            // After uninstalling, loading by the old Guid gives null instead of a command set.
            Assert.Null(TestHost.Manager.LoadCommandSet("driver", TestHost.Address, cs.Guid, 0, RHFlags.None));

            TestHost.Install();
            // Repairing an installed driver must leave it installed.
            TestHost.Manager.CreateRepairOperation(TestHost.Installed()).Repair();
            Assert.NotNull(TestHost.Installed());
        }

        [Fact]
        public void InstrumentInfoComesFromVisa()
        {
            var listed = TestHost.Manager.GetInstrumentInfo(TestHost.Address);
            Assert.Equal("Simulated Instruments", listed.Manufacturer);
            Assert.Equal("SimDmm 1000", listed.Model);

            // An unknown TCPIP address throws, while the GPIB address below returns info whose two
            // fields hold the template text unfilled.
            Assert.Throws<System.InvalidOperationException>(() => TestHost.Manager.GetInstrumentInfo("TCPIP0::unknown::INSTR"));

            var unsupported = TestHost.Manager.GetInstrumentInfo("GPIB0::22::INSTR");
            Assert.Equal("Manufacturer name: {0}, Model number: {1}.", unsupported.Manufacturer);
            Assert.Equal("Manufacturer name: {0}, Model number: {1}.", unsupported.Model);
        }
    }
}
