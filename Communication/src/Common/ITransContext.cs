using Communication.Model;

namespace Communication.Common
{
    /// <summary>
    /// What one application mode says to a peer: its hello, file requests and the answers to them.
    /// </summary>
    interface ITransContext
    {
        void StartPackageTrans(TransferInfo trans);
        void SendHelloWhenConntected(ShareEndUser user, bool isRetry);
        void SendAcceptPackage(TransferInfo trans);
        void SendRejectPackage(TransferInfo trans);
        void SendCancelPackage(TransferInfo trans);
        void OnMsgFileAccepted(TransferInfo trans);
    }
}
