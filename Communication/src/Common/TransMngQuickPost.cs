/*
 * Builds the JSON messages of the file-sharing mode and sends them to one end: the hello asking
 * for the peer's info, the request offering a package, and the accept, reject or cancel answers.
 * Every message goes through Send, which uses the end's command channel when it has one and
 * Bluetooth otherwise. Reject and cancel also drop the transfer from the end's list and from
 * TransManager.Queue before answering.
 */
using Communication.BlueTooth;
using Communication.Model;
using Communication.Wifi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Communication.Common
{
    /// <summary>
    /// Sharing files: the hello asks the peer's info (GETINFO); requests and answers go over the
    /// end's command channel when it has one, else over Bluetooth.
    /// </summary>
    class TransMngQuickPost : ITransContext
    {
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        protected void Send(ShareEndUser user, JObject job)
        {
            var msg = job.ToString(Formatting.None);
            _logger.Info("send " + EvritraBusiness.StringCut(msg, 200));
            // A null user, or one without a command channel, falls through to Bluetooth.
            if (user != null && user.CmdChannel != null)
            {
                WifiWraper.GetInstance().CommandChnlSendMsg(user, msg);
                return;
            }
            BlueToothDevice.GetInstance().SendMessage(user, msg);
        }

        public virtual void SendHelloWhenConntected(ShareEndUser user, bool isRetry)
        {
            // Item1 and Item2 of the returned pair become apaddr and appwd.
            var ap = WifiWraper.GetInstance().GetNetAndPwdInfor();
            var job = new JObject();
            job["type"] = (int)NDataType.B_WLB_GETINFO_REQUEST;
            job["devicename"] = EvritraBusiness.GetDeviceName();
            job["ico"] = "1.jpg";
            job["wifiserver"] = EvritraBusiness.LocalWifiAddr;
            job["aptype"] = 0;
            job["apaddr"] = ap.Item1;
            job["appwd"] = ap.Item2;
            Send(user, job);
        }

        public void StartPackageTrans(TransferInfo trans)
        {
            var file = trans.Package as PacketFile;
            var multi = trans.Package as PacketMultiFile;
            // Only a single file gets an md5; a multi-file package sends an empty one, which
            // TransQueue.FindHasTransedFile treats as no match.
            trans.PackageMd5 = file != null ? EvritraBusiness.GetMd5FromFile(file.FileFullPath) : string.Empty;
            var job = new JObject();
            job["type"] = (int)NDataType.SERVER_CLIENT_REQUEST;
            job["uuid"] = trans.TransId;
            job["filename"] = trans.Package.Name;
            job["filesize"] = trans.Package.Size;
            // A single file counts as 1.
            job["count"] = multi != null ? multi.InnerFiles.Count : 1;
            job["action"] = (int)trans.TransAction;
            job["gesture"] = (int)trans.TransGesture;
            job["md5"] = trans.PackageMd5;
            Send(trans.EndUser, job);
        }

        private void SendResponse(TransferInfo trans, int status)
        {
            var job = new JObject();
            job["type"] = (int)NDataType.SERVER_RESPONSE;
            job["uuid"] = trans.TransId;
            job["status"] = status;
            Send(trans.EndUser, job);
        }

        public void SendAcceptPackage(TransferInfo trans)
        {
            trans.TranState = EmTransState.Transmitting;
            // Status 1 accepts, 2 rejects and 3 cancels, as the three callers here send.
            SendResponse(trans, 1);
        }

        public void SendRejectPackage(TransferInfo trans)
        {
            trans.TranState = EmTransState.Refuse;
            trans.EndUser.TransReject(trans);
            // The transfer is unregistered while its state is not Finish, so TransQueue does not
            // keep it among received files.
            TransManager.Queue.UnRegister(trans.TransId);
            SendResponse(trans, 2);
        }

        public void SendCancelPackage(TransferInfo trans)
        {
            trans.TranState = EmTransState.Cancel;
            trans.EndUser.TransCancel(trans);
            TransManager.Queue.UnRegister(trans.TransId);
            SendResponse(trans, 3);
        }

        public void OnMsgFileAccepted(TransferInfo trans)
        {
            // PickNextTrans only picks sends with this flag set.
            trans.HasAskTransQuest = true;
        }
    }
}
