/*
 * Holds what this PC knows about one peer: its addresses and Wi-Fi access data, its connection and
 * UI states, its Bluetooth and command links, and the transfers that involve it. BlueToothClient
 * wraps the two possible RFCOMM links of an end and writes through whichever one is connected. The
 * transfer list is guarded by locking the list itself. IsTransfering follows the list only when
 * UpdateIconState runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Communication.Wifi.CmdChannel;
using wclBluetooth;

namespace Communication.Model
{
    public enum EmConnState
    {
        None,
        BlueTooth_Connecting,
        BlueTooth_Connected,
        BlueTooth_ConnectFailed,
        Wifi_PreConnect,
        Wifi_Connecting,
        Wifi_Connected,
        Wifi_ConnectError,
        DisConnecting,
    }

    public enum EmUserUIState
    {
        None,
        Connecting,
        ConnectConfirmation,
        ConnectConfirmed,
        Connected,
        ConnectFailed,
        ConnectCancelByMySelf,
        DisConnectRemote,
    }

    public enum EmEndType
    {
        Phone,
        Pc,
    }

    public enum EmBlueErrorCode
    {
        None,
        TimeOut,
        BrokenNeedRestart,
    }

    public enum EmWifiWay
    {
        WifiDirectPC,
        HotSpotPC,
    }

    /// <summary>
    /// The host and ports a phone names for its command and video channels.
    /// </summary>
    public class Equipment
    {
        public string SDLHostIP { get; set; }
        public int CommandPort { get; set; }
        public string SDLVideoPort { get; set; }
    }

    /// <summary>
    /// The Bluetooth link of one end: the outgoing client this PC opened, or the connection the
    /// end opened to this PC's server.
    /// </summary>
    public class BlueToothClient
    {
        public wclRfCommClient ClientSelf { get; set; }

        public wclRfCommServerClientConnection ServerConnection { get; set; }

        public bool IsConnected
        {
            get
            {
                // True when either link is connected.
                return (ClientSelf != null && ClientSelf.Connected) || (ServerConnection != null && ServerConnection.Connected);
            }
        }

        public int SendMessage(byte[] data)
        {
            // The outgoing client is preferred when both links are connected; -1 means no link
            // could take the data.
            if (ClientSelf != null && ClientSelf.Connected)
            {
                return ClientSelf.Write(data);
            }
            if (ServerConnection != null && ServerConnection.Connected)
            {
                return ServerConnection.Write(data);
            }
            return -1;
        }

        public int DisConnect()
        {
            // Both links are closed. When both exist, the server connection's code is returned;
            // when neither exists, -1 is returned.
            int error = -1;
            if (ClientSelf != null)
            {
                error = ClientSelf.Disconnect();
            }
            if (ServerConnection != null)
            {
                error = ServerConnection.Disconnect();
            }
            return error;
        }

        public string DetailInfo()
        {
            return string.Format("client:{0} server:{1}", ClientSelf != null && ClientSelf.Connected, ServerConnection != null && ServerConnection.Connected);
        }
    }

    /// <summary>
    /// One peer, phone or PC, keyed by its Bluetooth address.
    /// </summary>
    public class ShareEndUser
    {
        public ulong BlueAddr { get; set; }
        public string UserName { get; set; }
        public string UserIcon { get; set; }
        public string WifiDirectAddr { get; set; }
        public int ApType { get; set; }
        public string ApAddr { get; set; }
        public string ApPassword { get; set; }
        public EmEndType EndType { get; set; }

        /// <summary>
        /// The LE address its beacon came from.
        /// </summary>
        public long ActiveAddress { get; set; }

        public EmConnState ConntionState { get; set; }
        public EmUserUIState UserState { get; set; }
        /// <summary>
        /// Starts as the time the object was made.
        /// </summary>
        public DateTime LastActiveTime { get; set; } = DateTime.Now;
        public EmBlueErrorCode BlueErrorCode { get; set; }
        /// <summary>
        /// Get-only, so the same BlueToothClient lives as long as the end, and its links are set on
        /// it.
        /// </summary>
        public BlueToothClient BlueClient { get; } = new BlueToothClient();
        public wclGattClient GattClient { get; set; }
        public CmdChannelNetty CmdChannel { get; set; }
        public Equipment Equipment { get; } = new Equipment();
        public EmWifiWay WifiWay { get; set; }
        /// <summary>
        /// Add and remove transfers through the methods below, which lock on this list.
        /// </summary>
        public List<TransferInfo> TransmissionList { get; } = new List<TransferInfo>();

        /// <summary>
        /// True while one of its transfers waits or runs.
        /// </summary>
        public bool IsTransfering { get; private set; }

        /// <summary>
        /// The IPv4 address of WifiDirectAddr ("ip" or "ip:port"), packed as its bytes in order;
        /// 0 when there is none.
        /// </summary>
        public uint WifiAddrUInt
        {
            get
            {
                IPAddress ip;
                var host = (WifiDirectAddr ?? string.Empty).Split(':')[0];
                if (IPAddress.TryParse(host, out ip) && ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    // The bytes 192, 168, 1, 5 are packed in that order, which reads as 0x0501A8C0
                    // on a little-endian machine. An IPv6 or unparsable host gives 0.
                    return BitConverter.ToUInt32(ip.GetAddressBytes(), 0);
                }
                return 0;
            }
        }

        public void AddTrans(TransferInfo trans)
        {
            lock (TransmissionList)
            {
                TransmissionList.Add(trans);
            }
        }

        /// <summary>
        /// Finish, reject and cancel all just remove the transfer from the list; none of them
        /// changes its state.
        /// </summary>
        public void TransFinish(TransferInfo trans)
        {
            RemoveTrans(trans);
        }

        public void TransReject(TransferInfo trans)
        {
            RemoveTrans(trans);
        }

        public void TransCancel(TransferInfo trans)
        {
            RemoveTrans(trans);
        }

        private void RemoveTrans(TransferInfo trans)
        {
            lock (TransmissionList)
            {
                TransmissionList.Remove(trans);
            }
        }

        public void UpdateIconState()
        {
            lock (TransmissionList)
            {
                // WillTransmit and Transmitting count as busy. After a state change the value
                // stays as it was until this is called again.
                IsTransfering = TransmissionList.Any(t => t.TranState == EmTransState.WillTransmit || t.TranState == EmTransState.Transmitting);
            }
        }

        public override string ToString()
        {
            // Example: the name "Pad" at address 0x1A2B prints "Pad[000000001A2B]".
            return string.Format("{0}[{1:X12}]", UserName, BlueAddr);
        }
    }
}
