/*
 * Collects a description of the local machine for COM callers. GatherInfo fills the machine name
 * and OS text, asks one web service for the public IP and a second for that IP's location, then
 * sets DeviceId from GetUniqueDeviceId. The device ID joins processor, disk and baseboard
 * identifiers read through WMI, or machine name, user name and OS text when a query throws, and
 * hashes that string with MD5. IpGeoLocation receives the location service's JSON through
 * Newtonsoft key mappings. Every property except the two service URLs stays unset until GatherInfo
 * runs.
 */
using System;
using System.Management;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace SecurityHelper
{
    /// <summary>
    /// Exposed to COM under this ProgId with an AutoDual interface, so all public members,
    /// including the service URL properties, are reachable from late-bound clients.
    /// </summary>
    [ProgId("FoxServer.DeviceInfo")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class DeviceInfo
    {
        public string Email { get; set; }
        public string DeviceId { get; set; }
        public string ComputerName { get; set; }
        public string IpAddress { get; set; }
        public string OsInfo { get; set; }
        /// <summary>
        /// Null until GatherInfo runs; after a failed lookup it holds an instance with only Country
        /// set to "Unknown".
        /// </summary>
        public IpGeoLocation Location { get; set; }

        /// <summary>
        /// Address of the service that answers the public IP address
        /// </summary>
        public string IpServiceUrl { get; set; } = "https://api.ipify.org";

        /// <summary>
        /// Address of the location service; the IP address is appended to it
        /// </summary>
        public string LocationServiceUrl { get; set; } = "http://ip-api.com/json/";

        /// <summary>
        /// A network failure does not stop DeviceId from being computed, because the web calls have
        /// their own try block.
        /// </summary>
        public void GatherInfo()
        {
            ComputerName = Environment.MachineName;
            OsInfo = Environment.OSVersion.ToString();

            // Get public IP (force TLS 1.2)
            try
            {
                // This changes the process-wide ServicePointManager setting, so later requests
                // elsewhere in the process also use it.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                using (var wc = new WebClient())
                {
                    IpAddress = wc.DownloadString(IpServiceUrl);
                    // The IP text is appended to the location URL exactly as downloaded, without
                    // trimming.
                    string ipLocationJson = wc.DownloadString($"{LocationServiceUrl}{IpAddress}");
                    Location = JsonConvert.DeserializeObject<IpGeoLocation>(ipLocationJson);
                }
            }
            catch (Exception)
            {
                // Reached if either download or the JSON parse fails, and it replaces any IP
                // address already read.
                IpAddress = "Unknown";
                Location = new IpGeoLocation
                {
                    Country = "Unknown"
                };
            }

            // Generate Unique Device ID
            DeviceId = GetUniqueDeviceId();
        }

        public string GetUniqueDeviceId()
        {
            var idBuilder = new StringBuilder();
            try
            {
                // CPU
                var searcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor");
                foreach (ManagementObject obj in searcher.Get())
                {
                    // A machine with several processors appends each ID in query order; a null
                    // value adds nothing.
                    idBuilder.Append(obj["ProcessorId"]?.ToString() ?? "");
                }

                // Disk
                searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_DiskDrive");
                foreach (ManagementObject obj in searcher.Get())
                {
                    idBuilder.Append(obj["SerialNumber"]?.ToString() ?? "");
                }

                // Motherboard
                searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard");
                foreach (ManagementObject obj in searcher.Get())
                {
                    idBuilder.Append(obj["SerialNumber"]?.ToString() ?? "");
                }
            }
            catch
            {
                // Fallback approach
                idBuilder.Append(Environment.MachineName);
                idBuilder.Append(Environment.UserName);
                idBuilder.Append(Environment.OSVersion);
            }

            // Compute MD5 
            using (var md5 = MD5.Create())
            {
                // If a WMI query throws partway, the hashed string holds the parts already
                // appended, followed by the fallback values.
                var hashBytes = md5.ComputeHash(Encoding.UTF8.GetBytes(idBuilder.ToString()));
                // BitConverter gives 16 bytes as text like "0A-1B-…"; removing the dashes and
                // lowercasing yields 32 hex characters.
                return BitConverter.ToString(hashBytes).Replace("-", "").ToLower();  // 32 characters
            }
        }
    }

    public class IpGeoLocation
    {
        /// <summary>
        /// Each attribute maps a JSON key to a property; a key missing from the response leaves its
        /// property null.
        /// </summary>
        [JsonProperty("country")]
        public string Country { get; set; }

        [JsonProperty("countryCode")]
        public string CountryCode { get; set; }

        [JsonProperty("region")]
        public string Region { get; set; }

        [JsonProperty("regionName")]
        public string RegionName { get; set; }

        [JsonProperty("city")]
        public string City { get; set; }

        [JsonProperty("zip")]
        public string Zip { get; set; }

        [JsonProperty("timeZone")]
        public string TimeZone { get; set; }
    }
}
