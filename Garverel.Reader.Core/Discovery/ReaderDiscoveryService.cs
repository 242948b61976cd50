/*
 * Polls for a reader's port on a background thread and reports the first one found. Listen starts
 * a thread that asks the finder every five seconds for ports matching the configured hardware IDs.
 * Once any port turns up, it raises OnDeviceDiscovered with that port on the same thread, and the
 * thread ends. Calling Listen again starts a fresh search.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using log4net;

namespace Garverel.Reader.Core.Discovery
{
    public class ReaderDiscoveryService : IReaderDiscoveryService
    {
        private readonly IPnpDeviceFinder _pnpDeviceFinder;
        private readonly IEnumerable<string> _hardwareIds;
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private Thread _listenerThread;
        public event Action<string> OnDeviceDiscovered;

        public ReaderDiscoveryService(IPnpDeviceFinder pnpDeviceFinder, IEnumerable<string> hardwareIds)
        {
            _pnpDeviceFinder = pnpDeviceFinder;
            _hardwareIds = hardwareIds;
        }

        /// <summary>
        /// Each call creates and starts a new thread and replaces the reference held in
        /// _listenerThread.
        /// </summary>
        public void Listen()
        {
            _listenerThread = new Thread(() =>
            {
                while (true)
                {
                    var pnpDevicesFound = _pnpDeviceFinder.FindPnpDevices(_hardwareIds).ToList();
                    if (pnpDevicesFound.Count > 0)
                    {
                        // Only one port is reported per search: the first one the finder's result
                        // enumerates. Other matches are dropped.
                        var foundDevice = pnpDevicesFound.First();
                        Log.Info($"[{foundDevice}] Port discovered.");
                        OnDeviceDiscovered?.Invoke(foundDevice);
                        Log.Info("Stopping port discovery.");
                        return;
                    }
                    Thread.Sleep(5000);
                }
            });
            _listenerThread.Name = "Port_discovery_thread";
            // A background thread, so a search that finds no port does not keep the process alive.
            _listenerThread.IsBackground = true;
            _listenerThread.Start();
           
        }
    }
}
