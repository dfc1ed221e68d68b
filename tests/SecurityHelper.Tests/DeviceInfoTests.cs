/*
 * Tests DeviceInfo.GatherInfo against ipservices.py, a local script started as a separate process
 * that answers IP and location requests from a CSV table. A second test points it at a port where
 * nothing listens and expects "Unknown". FreePort picks the port, WaitForListener holds off until
 * the script accepts connections, and DeviceInfoWithServicesAt points both service URLs at that
 * port.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace SecurityHelper.Tests
{
    public class DeviceInfoTests
    {
        [Fact]
        public void GatherInfo_AsksTheServicesForIpAndLocation()
        {
            int port = FreePort();
            string table = Path.GetTempFileName();
            File.WriteAllText(table, "start,end,country,countryCode,region,regionName,city,zip,timezone\n" +
                                     "127.0.0.0,127.255.255.255,Testland,TL,TR,Test Region,Testville,12345,Etc/UTC\n");
            Process services = Process.Start(new ProcessStartInfo("ipservices.py", $"{port} \"{table}\"") { UseShellExecute = false });
            try
            {
                // Without this wait, GatherInfo could run before the script listens and take the
                // Unknown path.
                WaitForListener(port);
                DeviceInfo info = DeviceInfoWithServicesAt(port);

                info.GatherInfo();

                Assert.Equal("127.0.0.1", info.IpAddress);
                Assert.Equal("Testland", info.Location.Country);
                Assert.Equal("Testville", info.Location.City);
                // The device ID is 32 lowercase hex digits, and GetUniqueDeviceId gives back the
                // same value.
                Assert.Matches("^[0-9a-f]{32}$", info.DeviceId);
                Assert.Equal(info.DeviceId, info.GetUniqueDeviceId());
            }
            finally
            {
                // Killed in finally so the script never outlives the test.
                services.Kill();
                File.Delete(table);
            }
        }

        [Fact]
        public void GatherInfo_ServicesUnreachable_GivesUnknown()
        {
            // Nothing binds this port after FreePort releases it, so the requests are refused.
            int port = FreePort();
            DeviceInfo info = DeviceInfoWithServicesAt(port);

            info.GatherInfo();

            Assert.Equal("Unknown", info.IpAddress);
            Assert.Equal("Unknown", info.Location.Country);
        }

        private static DeviceInfo DeviceInfoWithServicesAt(int port)
        {
            return new DeviceInfo
            {
                IpServiceUrl = $"http://127.0.0.1:{port}/",
                LocationServiceUrl = $"http://127.0.0.1:{port}/json/"
            };
        }

        private static int FreePort()
        {
            // Port 0 lets the operating system choose a free port, which is released again on Stop
            // so the script can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void WaitForListener(int port)
        {
            // Attempts 0 to 49 are caught and retried 100 ms apart; at attempt 50 the filter
            // fails, and the SocketException ends the test after about 5 seconds.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    return;
                }
                catch (SocketException) when (attempt < 50)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }
}
