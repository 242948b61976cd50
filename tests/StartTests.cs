/*
 * Start copies the built program into a fresh temp folder, gives each setting whose key ends in
 * "-endpoint" a free local port, applies the test's change to appSettings, saves the config, and
 * runs the program with dotnet. PNP_DEVICE_TABLE points at a file that is never written. The tests
 * check that a missing setting stops the start with an error naming it, how a message window is
 * parsed, and that SIGTERM ends the program with exit code 0.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Garverel.Reader.Core.Extensions;
using Xunit;

namespace Garverel.Reader.Tests
{
    /// <summary>
    /// Runs the built program, with its App.config changed, and no reader present.
    /// </summary>
    public class StartTests
    {
        private static Process Start(Action<XElement> changeSettings)
        {
            // Finds the program's output folder by swapping the tests' bin folder for the
            // program's in the same path.
            var program = AppContext.BaseDirectory.Replace("/tests/bin/", "/Garverel.Reader.Core/bin/");
            var folder = Directory.CreateTempSubdirectory().FullName;
            foreach (var file in Directory.GetFiles(program))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }
            var config = XDocument.Load(Path.Combine(folder, "Garverel.Reader.Core.dll.config"));
            var settings = config.Root.Element("appSettings");
            // Free ports keep the program's endpoints apart from other runs on the machine.
            foreach (var endpoint in settings.Elements().Where(e => e.Attribute("key").Value.EndsWith("-endpoint")))
            {
                endpoint.SetAttributeValue("value", $"tcp://127.0.0.1:{Wait.FreePort()}");
            }
            changeSettings(settings);
            config.Save(Path.Combine(folder, "Garverel.Reader.Core.dll.config"));

            var start = new ProcessStartInfo("dotnet", "Garverel.Reader.Core.dll")
            {
                WorkingDirectory = folder,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // The file is never created, so the device search finds nothing.
            start.Environment["PNP_DEVICE_TABLE"] = Path.Combine(folder, "no-devices.tsv");
            return Process.Start(start);
        }

        [Theory]
        [InlineData("garverel-reader-ids")]
        [InlineData("service-endpoint")]
        [InlineData("remoting:key")]
        public async Task AMissingSettingStopsTheStartNamingIt(string key)
        {
            // The named setting is removed before the program starts.
            using (var process = Start(settings => settings.Elements().Single(e => e.Attribute("key").Value == key).Remove()))
            {
                // Reading begins before WaitForExit, so a full stderr pipe cannot stall the
                // program.
                var error = process.StandardError.ReadToEndAsync();

                Assert.True(process.WaitForExit(30000));
                Assert.NotEqual(0, process.ExitCode);
                // The key has to appear in double quotes in the error output.
                Assert.Contains($"\"{key}\"", await error);
            }
        }

        [Fact]
        public void AMessageWindowIsATimeSpanOrABareNumberOfMilliseconds()
        {
            // A bare number counts as milliseconds: 500 gives 500 ms.
            var settings = new NameValueCollection { ["remoting:message-window"] = "500" };
            Assert.Equal(TimeSpan.FromMilliseconds(500), settings.GetTimeSpan("remoting:message-window"));

            // A TimeSpan string: one minute thirty seconds is 90 seconds.
            settings["remoting:message-window"] = "00:01:30";
            Assert.Equal(TimeSpan.FromSeconds(90), settings.GetTimeSpan("remoting:message-window"));
        }

        [Fact]
        public async Task TheServiceRunsUntilSigterm()
        {
            using (var process = Start(settings => { }))
            {
                // Stdout is drained for the same reason as stderr, though only stderr is checked.
                _ = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                // Exiting within three seconds means the start failed; its stderr becomes the
                // failure message.
                if (process.WaitForExit(3000))
                {
                    Assert.Fail(await error);
                }

                // Sends SIGTERM through the kill command.
                Process.Start("kill", $"-TERM {process.Id}").WaitForExit();

                // The program has to stop within 15 seconds and report success.
                Assert.True(process.WaitForExit(15000));
                Assert.Equal(0, process.ExitCode);
            }
        }
    }
}
