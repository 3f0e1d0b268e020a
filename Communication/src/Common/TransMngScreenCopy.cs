using Communication.Model;
using Communication.Wifi;
using Newtonsoft.Json.Linq;

namespace Communication.Common
{
    /// <summary>
    /// Screen sharing with a phone: the hello is CONNECT_REQUEST, and the phone's answer names
    /// the command channel to open.
    /// </summary>
    class TransMngScreenCopy : TransMngQuickPost
    {
        public override void SendHelloWhenConntected(ShareEndUser user, bool isRetry)
        {
            var job = new JObject();
            job["type"] = (int)NDataType.CONNECT_REQUEST;
            job["devicename"] = EvritraBusiness.GetDeviceName();
            job["wifiserver"] = EvritraBusiness.LocalWifiAddr;
            Send(user, job);
        }

        /// <summary>
        /// The phone's CONNECT_RESPONSE: {"host", "cmdport", "videoport"}.
        /// </summary>
        public void ParseMessage_SDLHelloResp(ShareEndUser user, JObject job)
        {
            user.Equipment.SDLHostIP = (string)job["host"];
            user.Equipment.CommandPort = (int?)job["cmdport"] ?? 0;
            user.Equipment.SDLVideoPort = (string)job["videoport"];
            WifiWraper.GetInstance().ConnectAdapter(user);
        }
    }
}
