/*
 * Builds and advertises this PC's Bluetooth LE beacon. BuildBeaconData splits the device name into
 * parts and must run before StartBeacon. StartBeacon turns each part into one frame and hands all
 * the frames to a new advertiser; with no parts built, the advertiser gets an empty list.
 * StopBeacon ends advertising.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Communication.Common;
using wclBluetooth;

namespace Communication.BlueTooth
{
    /// <summary>
    /// This PC's beacon: frames of 0xFF, the radio's 6-byte address little-endian, the part
    /// number (from 1), the number of parts, then that part of the UTF-8 device name. A long name
    /// is cut to MaxParts parts.
    /// </summary>
    class MultiBeacon
    {
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        public const int NamePartLength = 15;
        public const int MaxParts = 3;

        private List<byte[]> _nameParts = new List<byte[]>();
        private wclBluetoothLeAdvertiser _advertiser;

        public void BuildBeaconData()
        {
            var name = Encoding.UTF8.GetBytes(EvritraBusiness.GetDeviceName());
            _nameParts = new List<byte[]>();
            // Cuts the UTF-8 bytes into 15-byte parts and stops at MaxParts. A 40-byte name gives
            // parts of 15, 15 and 10 bytes; a 50-byte name gives three parts of 15, and its last 5
            // bytes are not sent.
            for (int offset = 0; offset < name.Length && _nameParts.Count < MaxParts; offset += NamePartLength)
            {
                _nameParts.Add(name.Skip(offset).Take(NamePartLength).ToArray());
            }
        }

        public void StartBeacon(wclBluetoothRadio radio)
        {
            if (radio == null)
            {
                return;
            }
            // Only the first six of the bytes BitConverter gives for the address go into each
            // frame.
            var address = BitConverter.GetBytes(radio.Address);
            var frames = new List<byte[]>();
            for (int i = 0; i < _nameParts.Count; i++)
            {
                var frame = new List<byte> { 0xFF };
                frame.AddRange(address.Take(6));
                // A full frame is 1 + 6 + 1 + 1 + 15 = 24 bytes.
                frame.Add((byte)(i + 1));
                frame.Add((byte)_nameParts.Count);
                frame.AddRange(_nameParts[i]);
                frames.Add(frame.ToArray());
            }
            _advertiser = new wclBluetoothLeAdvertiser();
            // The returned error code is only logged, in hex.
            int error = _advertiser.Start(radio, BlueToothDevice.COMPANY_ID, frames);
            _logger.Info(string.Format("StartBeacon {0} parts: 0x{1:X}", frames.Count, error));
        }

        public void StopBeacon()
        {
            // Clearing the advertiser makes a second call do nothing.
            if (_advertiser != null)
            {
                _advertiser.Stop();
                _advertiser = null;
            }
        }
    }
}
