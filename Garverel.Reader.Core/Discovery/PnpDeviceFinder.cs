/*
 * Looks up the system's Plug and Play devices through WMI and turns their captions into port
 * names. For each given ID it queries Win32_PnPEntity for devices whose DeviceID starts with that
 * ID, then keeps the text inside the last pair of parentheses in each caption. Results from all
 * IDs go into one set, so a port matched by several IDs appears once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using log4net;

namespace Garverel.Reader.Core.Discovery
{
    public class PnpDeviceFinder : IPnpDeviceFinder
    {
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);


        /// <summary>
        /// Returns whatever ports were collected before an exception. Any failure, such as a device
        /// with a null Caption, is logged and ends the search over the remaining IDs.
        /// </summary>
        public IEnumerable<string> FindPnpDevices(IEnumerable<string> deviceIds)
        {
            HashSet<string> ports = new HashSet<string>();
            try
            {
                foreach (var hardwareId in deviceIds)
                {
                    // Single quotes in the ID are escaped with a backslash before it goes into the
                    // WQL string literal. The trailing % makes this a prefix match, and a null ID
                    // leaves only '%', which matches every device.
                    string ql = "SELECT * FROM Win32_PnPEntity WHERE DeviceID LIKE '" + hardwareId?.Replace("'", "\\'") + "%'";
                    using (ManagementObjectSearcher mos = new ManagementObjectSearcher("root\\CIMV2", ql))
                    {
                        foreach (var result in mos.Get().Cast<ManagementObject>())
                        {
                            string captionValue = result["Caption"].ToString();
                            int lastIndexOfOpenBracket = captionValue.LastIndexOf('(');
                            int lastIndexOfCloseBracket = captionValue.LastIndexOf(')');

                            // Example: the caption "USB Serial Port (COM3)" gives COM3. A caption
                            // without both brackets in that order is skipped.
                            if (lastIndexOfOpenBracket >= 0 && lastIndexOfCloseBracket >= 0 && lastIndexOfCloseBracket >= lastIndexOfOpenBracket)
                            {
                                string portName = captionValue.Substring(lastIndexOfOpenBracket + 1, (lastIndexOfCloseBracket - lastIndexOfOpenBracket - 1));
                                ports.Add(portName);
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Log.Error("Failed to get OS ports", exc);
            }

            return ports;
        }
    }
}
