using System;
using System.Collections.Generic;
using System.Net;
using Communication.Model;

namespace Communication.Common
{
    /// <summary>
    /// Tells the screen of connect-status changes and of settings sent by a peer.
    /// </summary>
    class CommunicationLayer
    {
        public static CommunicationLayer Instance { get; } = new CommunicationLayer();

        public event Action<ShareEndUser, EmUserUIState> OnConnectStatusChanged;
        public event Action<Dictionary<string, string>> OnSettingConfigChanged;

        public void FireConnectStatusChanged(ShareEndUser user, EmUserUIState state)
        {
            if (user != null)
            {
                user.UserState = state;
            }
            OnConnectStatusChanged?.Invoke(user, state);
        }

        public void FireOnSettingConfigChanged(Dictionary<string, string> settings)
        {
            OnSettingConfigChanged?.Invoke(settings);
        }

        /// <summary>
        /// The dotted IPv4 text of an address packed as ShareEndUser.WifiAddrUInt.
        /// </summary>
        public static string ConvertToRealAddr(uint addr)
        {
            return new IPAddress(BitConverter.GetBytes(addr)).ToString();
        }
    }
}
