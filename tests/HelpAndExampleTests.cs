/*
 * Checks that each node's help link resolves to an existing file under the driver's cache folder,
 * preferring CHM pages and otherwise NDoc3 pages. It also checks that cached CHM pages use
 * relative links, and it runs the example console program through a scripted session, checking its
 * output.
 */
using System;
using System.Diagnostics;
using System.IO;
using Keysight.CommandExpert.InstrumentAbstraction;
using Keysight.CommandExpert.Sources.IviNet;
using Xunit;

namespace IviNetSource.Tests
{
    public class HelpAndExampleTests
    {
        /// <summary>
        /// Requires exactly one help link and that its file exists, then returns the path relative
        /// to the driver's cache folder; the +1 skips the path separator.
        /// </summary>
        private static string HelpFile(ISource source, string path)
        {
            var link = Assert.Single(source.Node(path).Resource.HelpLinkValues);
            var file = new Uri(link.Uri).LocalPath;
            Assert.True(File.Exists(file), file);
            return file.Substring(Path.Combine(IviNetCommandSet.CacheDir, TestHost.DriverName).Length + 1);
        }

        [Fact]
        public void NodesLinkToTheChmPagesAndOtherwiseToTheNDocPages()
        {
            using (var source = TestHost.Load())
            {
                Assert.Equal("chm/html/index.html", HelpFile(source, ""));
                Assert.Equal("chm/html/SimInstruments.ISimDmm.html", HelpFile(source, "ISimDmm"));
                Assert.Equal("chm/html/SimInstruments.ISimDmm.Range.html", HelpFile(source, "ISimDmm/Range"));
                // Options gets a CHM page of its own, not a page named after the member.
                Assert.Equal("chm/html/options.html", HelpFile(source, "ISimDmm/Options"));
                // From here on, nodes without a CHM page fall back to NDoc3 pages: the overloaded
                // Measure(Int32) uses the ~Overloads page and the generic ReadAs the $$1 page.
                Assert.Equal("ndoc3/SimInstruments.ISimDmmChannels.html", HelpFile(source, "ISimDmm/Channels"));
                Assert.Equal("ndoc3/SimInstruments.ISimDmm.TryFetch.html", HelpFile(source, "ISimDmm/TryFetch"));
                Assert.Equal("ndoc3/SimInstruments.ISimDmm.Measure~Overloads.html", HelpFile(source, "ISimDmm/Measure(Int32)"));
                Assert.Equal("ndoc3/SimInstruments.ISimDmm.ReadAs$$1.html", HelpFile(source, "ISimDmm/ReadAs"));
                Assert.Equal("ndoc3/Ivi.Driver.IIviDriver.Close.html", HelpFile(source, "IIviDriver/Close"));
            }
        }

        [Fact]
        public void DecompiledPagesHaveTheirRootRelativeLinksMadeRelative()
        {
            TestHost.Install();
            var page = File.ReadAllText(Path.Combine(IviNetCommandSet.CacheDir, TestHost.DriverName, "chm", "html", "SimInstruments.ISimDmm.html"));

            // A link to a sibling page must take the relative ../html/ form, with no quoted
            // root-relative "/html/" left in the page.
            Assert.Contains("href=\"../html/SimInstruments.ISimDmm.Range.html\"", page);
            Assert.DoesNotContain("\"/html/", page);
        }

        [Fact]
        public void ExampleInstallsLoadsAndInvokes()
        {
            var root = TestHost.RepoRoot;
            // Runs the built example under mono from the repository root, with standard input
            // redirected so that commands can be scripted.
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(root, "example", "bin", "Debug", "net48", "IviNetExample.exe") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = root
            };

            using (var process = Process.Start(info))
            {
                // Standard error is read asynchronously and discarded, so a full error pipe cannot
                // block the child while standard output is read to its end.
                process.ErrorDataReceived += (sender, e) => { };
                process.BeginErrorReadLine();
                process.StandardInput.WriteLine("install SimDmm");
                process.StandardInput.WriteLine("load SimDmm " + TestHost.Address);
                // Syntax 0 with channel CH2 and 4 samples: CH2's simulated input is 1.5 V, and
                // with no offset set in this new process the mean is 1.5.
                process.StandardInput.WriteLine("invoke ISimDmm/Channels/Item/Measure 0 CH2 4");
                // An unknown path must print an error and leave the session running, so that the
                // later quit still ends it.
                process.StandardInput.WriteLine("invoke ISimDmm/Nothing 0");
                process.StandardInput.WriteLine("quit");
                var output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000));

                Assert.Contains("100% Install successfully", output);
                Assert.Contains("ISimDmm/Channels/Item/Measure [command]", output);
                Assert.Contains("> invoke ISimDmm/Channels/Item/Measure 0 CH2 4\nresult: 1.5\n", output.Replace("\r", ""));
                Assert.Contains("error: ArgumentException: no command at ISimDmm/Nothing", output);
            }
        }
    }
}
