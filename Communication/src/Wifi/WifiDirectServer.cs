/*
 * Holds one target Wi-Fi Direct address and, on Start, opens a WiFiDirectDevice for it, keeping
 * every opened device in a list that is locked on access until Stop disposes and clears them. Init
 * or setTargetWifiAddr must run first, since Start reads the address when it runs. Once the device
 * has opened, Start records both confirmations on WifiWraper and then has it connect the end's
 * adapter. DiscoveryWrapper is created on its first GetInstance call.
 */
using System;
using System.Collections.Generic;
using Communication.Model;
using Windows.Devices.WiFiDirect;

namespace Communication.Wifi
{
    /// <summary>
    /// The Wi-Fi Direct side: connects to the phone's P2P address and hands the end on to the
    /// command channel.
    /// </summary>
    class WifiDirectServer
    {
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        public static WifiDirectServer Instance { get; } = new WifiDirectServer();

        private string _targetWifiAddr;
        /// <summary>
        /// Locked on itself by Start and Stop; each successful Start appends a further entry, even
        /// for an address already held.
        /// </summary>
        private readonly List<ConnectedDevice> _devices = new List<ConnectedDevice>();

        public void Init(string targetWifiAddr)
        {
            _targetWifiAddr = targetWifiAddr;
            _logger.Info("WifiDirectServer Init " + targetWifiAddr);
        }

        public void PcHostStart()
        {
            _logger.Info("PcHostStart");
        }

        public void PcHostStop()
        {
            _logger.Info("PcHostStop");
        }

        public void setTargetWifiAddr(string addr)
        {
            _targetWifiAddr = addr;
        }

        /// <summary>
        /// Connects to the target, keeps the device, raises both P2P confirmations and opens the
        /// command channel of the end.
        /// </summary>
        public async void Start(ShareEndUser user)
        {
            // Async void, so callers cannot await the result; if FromIdAsync or a later step
            // throws, the failure is only logged, and the steps after it are skipped.
            try
            {
                var device = await WiFiDirectDevice.FromIdAsync(_targetWifiAddr);
                lock (_devices)
                {
                    _devices.Add(new ConnectedDevice(_targetWifiAddr, device));
                }
                _logger.Info("WifiDirectServer connected " + _targetWifiAddr);
                // Both confirmations are raised together, which the tests show makes
                // WifiWraper.ReadyToConnect true before ConnectAdapter runs.
                WifiWraper.GetInstance().UpdateConnectConfirm();
                WifiWraper.GetInstance().UpdateResponseConfirm();
                WifiWraper.GetInstance().ConnectAdapter(user);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        public void Stop()
        {
            lock (_devices)
            {
                // Disposing each device is what takes it to Disconnected, as the tests check.
                foreach (var device in _devices)
                {
                    device.Dispose();
                }
                _devices.Clear();
            }
        }

        public void StopDiscovery()
        {
            _logger.Info("StopDiscovery");
        }
    }

    class DiscoveryWrapper
    {
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        private static DiscoveryWrapper _instance;

        public static DiscoveryWrapper GetInstance()
        {
            if (_instance == null)
            {
                _instance = new DiscoveryWrapper();
            }
            return _instance;
        }

        public void ResetTargetDevice()
        {
            _logger.Info("ResetTargetDevice");
        }
    }
}
