/*
 * Checks discovery in two steps: ReaderDiscoveryService reports ports from TestReaders, and
 * PnpDeviceFinder turns a table of devices into serial ports.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using Garverel.Reader.Core.Discovery;
using Xunit;

namespace Garverel.Reader.Tests
{
    public class DiscoveryTests
    {
        [Fact]
        public void TheFirstPortFoundIsReported()
        {
            var found = new BlockingCollection<string>();
            var discovery = new ReaderDiscoveryService(new TestReaders(null), new[] { "any" });
            discovery.OnDeviceDiscovered += found.Add;

            discovery.Listen();

            Assert.True(found.TryTake(out var port, TimeSpan.FromSeconds(10)));
            Assert.Equal(TestReaders.Port, port);
            // No second report may arrive within 200 ms, so the port is reported once.
            Assert.False(found.TryTake(out _, TimeSpan.FromMilliseconds(200)));
        }

        [Fact]
        public void PortsComeFromTheLastBracketsOfTheMatchingDevices()
        {
            var table = Path.GetTempFileName();
            // Two devices that match the first pattern share /dev/pts/7, PID_6002 matches no
            // pattern, and the USB device matches but has no brackets in its caption.
            File.WriteAllLines(table, new[]
            {
                "FTDIBUS\\VID_0403+PID_6001\\1\tReader (left) (/dev/pts/7)",
                "FTDIBUS\\VID_0403+PID_6001\\2\tReader (/dev/pts/7)",
                "FTDIBUS\\VID_0403+PID_6002\\3\tOther (/dev/pts/8)",
                "USB\\VID_1234\\4\tNo port"
            });
            // ManagementObjectSearcher reads its devices from the file named by this variable.
            Environment.SetEnvironmentVariable("PNP_DEVICE_TABLE", table);

            var ports = new PnpDeviceFinder().FindPnpDevices(new[] { "FTDIBUS\\VID_0403+PID_6001", "USB\\VID_1234" });

            // The duplicate port appears once, and "(left)" is ignored because only the last
            // brackets are used.
            Assert.Equal(new[] { "/dev/pts/7" }, ports);
        }
    }
}
