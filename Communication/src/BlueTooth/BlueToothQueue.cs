using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Communication.Common;
using Communication.Model;
using wclBluetooth;

namespace Communication.BlueTooth
{
    /// <summary>
    /// The parts of a name carried by several beacon frames.
    /// </summary>
    class PartName
    {
        public ulong blueaddr;
        public string RemoteName;
        public readonly SortedDictionary<int, byte[]> Parts = new SortedDictionary<int, byte[]>();
    }

    /// <summary>
    /// The ends, keyed by Bluetooth address: found by scanning, or connected to this PC's server.
    /// A found end that is not connected and not seen for 5 seconds is dropped.
    /// </summary>
    class BlueToothQueue
    {
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        private static BlueToothQueue _instance;

        private const int StaleSeconds = 5;

        private readonly Dictionary<ulong, ShareEndUser> _ends = new Dictionary<ulong, ShareEndUser>();
        private readonly Dictionary<ulong, ulong> _apAddrs = new Dictionary<ulong, ulong>();
        private readonly Dictionary<ulong, PartName> _partNames = new Dictionary<ulong, PartName>();
        private readonly Timer _staleTimer;

        public event Action<ShareEndUser, bool> OnSearchedEndPoint;

        public static BlueToothQueue GetInstance()
        {
            if (_instance == null)
            {
                _instance = new BlueToothQueue();
            }
            return _instance;
        }

        private BlueToothQueue()
        {
            _staleTimer = new Timer(state => DropStale(), null, 1000, 1000);
        }

        public ShareEndUser Find(ulong addr)
        {
            lock (_ends)
            {
                ShareEndUser end;
                _ends.TryGetValue(addr, out end);
                return end;
            }
        }

        private ShareEndUser GetOrAdd(ulong addr, out bool added)
        {
            lock (_ends)
            {
                ShareEndUser end;
                added = !_ends.TryGetValue(addr, out end);
                if (added)
                {
                    end = new ShareEndUser { BlueAddr = addr };
                    _ends[addr] = end;
                }
                end.LastActiveTime = DateTime.Now;
                return end;
            }
        }

        /// <summary>
        /// An end connected to this PC's server.
        /// </summary>
        public void RegisterRemoteClient(wclRfCommServerClientConnection client, string remoteName)
        {
            bool added;
            var end = GetOrAdd((ulong)client.Address, out added);
            end.BlueClient.ServerConnection = client;
            if (!string.IsNullOrEmpty(remoteName))
            {
                end.UserName = remoteName;
            }
            _logger.Info("RegisterRemoteClient " + end);
        }

        public void UnRegisterRemoteClient(wclRfCommServerClientConnection client)
        {
            var end = Find((ulong)client.Address);
            if (end != null && end.BlueClient.ServerConnection == client)
            {
                end.BlueClient.ServerConnection = null;
            }
        }

        /// <summary>
        /// An end found by scanning, created or updated.
        /// </summary>
        public void RegisterLocateClient(wclRfCommClient client, ulong blueaddr, long leAddress, ulong apaddr, string remoteName, string pcBlueName, EmEndType endType)
        {
            bool added;
            var end = GetOrAdd(blueaddr, out added);
            end.ActiveAddress = leAddress;
            end.UserName = remoteName;
            end.EndType = endType;
            if (client != null)
            {
                end.BlueClient.ClientSelf = client;
            }
            if (apaddr != 0)
            {
                lock (_ends)
                {
                    _apAddrs[apaddr] = blueaddr;
                }
            }
            if (added)
            {
                OnSearchedEndPoint?.Invoke(end, true);
            }
        }

        /// <summary>
        /// The end loses the outgoing link it had through client.
        /// </summary>
        public void UnRegisterLocateClient(wclRfCommClient client)
        {
            var end = Find((ulong)client.Address);
            if (end != null && end.BlueClient.ClientSelf == client)
            {
                end.BlueClient.ClientSelf = null;
            }
        }

        /// <summary>
        /// Non-zero when an end with that Bluetooth or access-point address is known; its
        /// last-seen time is refreshed.
        /// </summary>
        public int CheckExistBeacon(ulong addr, long leAddress, ulong apaddr, sbyte rssi)
        {
            lock (_ends)
            {
                ulong known;
                var end = Find(addr);
                if (end == null && apaddr != 0 && _apAddrs.TryGetValue(apaddr, out known))
                {
                    end = Find(known);
                }
                if (end == null)
                {
                    return 0;
                }
                end.LastActiveTime = DateTime.Now;
                return 1;
            }
        }

        /// <summary>
        /// Keeps part index of count parts of the name sent under key (the text from offset to the
        /// first zero byte) and the Bluetooth address when the part carries one. Null until all
        /// parts are in; then the address and the parts' text joined in order.
        /// </summary>
        public PartName CollectionPartName(ulong key, ulong addr, int count, int index, byte[] data, int offset)
        {
            lock (_partNames)
            {
                PartName name;
                if (!_partNames.TryGetValue(key, out name))
                {
                    name = new PartName();
                    _partNames[key] = name;
                }
                if (addr != 0)
                {
                    name.blueaddr = addr;
                }
                name.Parts[index] = data.Skip(offset).Take(EvritraBusiness.GetZeroByteLength(data, offset)).ToArray();
                if (name.blueaddr == 0 || Enumerable.Range(1, count).Any(i => !name.Parts.ContainsKey(i)))
                {
                    return null;
                }
                name.RemoteName = Encoding.UTF8.GetString(Enumerable.Range(1, count).SelectMany(i => name.Parts[i]).ToArray());
                return name;
            }
        }

        private void DropStale()
        {
            List<ShareEndUser> stale;
            lock (_ends)
            {
                stale = _ends.Values.Where(e => !e.BlueClient.IsConnected && (DateTime.Now - e.LastActiveTime).TotalSeconds > StaleSeconds).ToList();
                foreach (var end in stale)
                {
                    _ends.Remove(end.BlueAddr);
                }
            }
            foreach (var end in stale)
            {
                _logger.Info("lost " + end);
                OnSearchedEndPoint?.Invoke(end, false);
            }
        }
    }
}
