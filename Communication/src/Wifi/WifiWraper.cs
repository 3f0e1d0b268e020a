/*
 * Runs the PC side of Wi-Fi sharing through one shared instance that is created on first use. It
 * starts and stops the Wi-Fi Direct service and the file server, opens command channels for each
 * user, and passes file-server callbacks to TransManager by transfer id. Run flags make a start
 * skip a service that is already running and a stop skip one that is already stopped. Network
 * events set isNetChanged while Wi-Fi Direct runs, and starting the file server or stopping Wi-Fi
 * clears it. Static helpers read the connected network, the hotspot SSID and password from the
 * registry, and the WLAN radio state.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using wclWiFi;
using Communication.Common;
using Communication.Model;
using Communication;
using Microsoft.Win32;
using System.Windows;

namespace Communication.Wifi
{
    public class WifiWraper
    {
        private static WifiWraper _instance;

        private string ssid = null;
        private string pwd = null;
        private bool isNetChanged = false;

        /// <summary>
        /// Counters for the two confirmations that ConnectAdapter needs in phone-as-owner mode.
        /// Interlocked raises them, ReadyToConnect reads them, and RestUpdateConfirm zeroes them.
        /// </summary>
        int p2pConfirm = 0;
        int responseConfirm = 0;

        /// <summary>
        /// Sets both counters back to zero, so ReadyToConnect is false again until each
        /// confirmation arrives once more.
        /// </summary>
        public void RestUpdateConfirm() {
            p2pConfirm = 0;
            responseConfirm = 0;
        }

        public void UpdateConnectConfirm() {
            Interlocked.Increment(ref p2pConfirm);
        }


        public void UpdateResponseConfirm() {
            Interlocked.Increment(ref responseConfirm);
        }

        /// <summary>
        /// True only when each counter has been raised at least once. For example, counts of 2 and
        /// 0 give false, and 1 and 1 give true.
        /// </summary>
        public bool ReadyToConnect() {
            return p2pConfirm >= 1 && responseConfirm >= 1;
        
        }


        /// <summary>
        /// instance
        /// </summary>
        /// <returns></returns>
        public static WifiWraper GetInstance()
        {
            // Creates the instance on the first call, and every later call returns that same
            // object. SetSSID_Pwd also reaches the cached SSID through it.
            if (_instance == null)
            {
                _instance = new WifiWraper();
            }
            return _instance;
        }


 

        // hold conn
        WiFiSoftAP wiFiSoftAPHost = null;
        TempTargeServer tempTargedServer = null;

        /// <summary>
        /// The hotspot host read by GetNetAndPwdInfor when bSoftAP is set, and stopped by CloseAll
        /// when it is not null.
        /// </summary>
        WiFiSoftAP wifiSoftAPHost = null;
        private bool bSoftAP = false;
        private CNettyFileServer wifiNettyFileServer = null;
        /// <summary>
        /// Guarded by _ServerLock inside StartFileTransServer and StopFileTransServer, so they stop
        /// the file server from being started twice or stopped when not running.
        /// </summary>
        private bool bRunFileServer = false;
        /// <summary>
        /// True while the Wi-Fi Direct service counts as running. The network handlers set
        /// isNetChanged only while it is true.
        /// </summary>
        private bool bRunWifiDirectServer = false;
        /// <summary>
        /// Cached AP client connections, keyed by the peer's Wi-Fi Direct address through
        /// Conn_Query. SendFileWithWifiNetty adds entries here.
        /// </summary>
        private List<WifiConnState> lsConn = new List<WifiConnState>();



        #region api
        /// <summary>
        /// Holds -1 until the file server reports its listening port through OnPort.
        /// </summary>
        private int nettyFilePort = -1;
        public int FileServerPort { get
            {
                return nettyFilePort;
            } }
     

        public event Action<int> OnDataTransformed;

        /// <summary>
        /// 接收到的请求数据
        /// </summary>
        public event Action<ShareEndUser, string> OnRevCommandData;
        /// <summary>
        /// 传输过程发生的状态变化
        /// </summary>
        public event Action<TransferInfo> OnProcessChanged;


        /// <summary>
        /// Initialize
        /// </summary>
        public void Initialize()
        {
            // Each call adds another subscription to both system events, so calling this more than
            // once makes each handler run more than once per change.
            NetworkChange.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;
            NetworkChange.NetworkAvailabilityChanged += NetworkChange_NetworkAvailabilityChanged;
        }

        private void NetworkChange_NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            // A change in availability marks the network as changed only while Wi-Fi Direct is
            // running, but it is logged in every case.
            if (bRunWifiDirectServer) {
                isNetChanged = true;
            }
            _logger.Info(string.Format("监测到网络变化 {0} chng:{1}", e, isNetChanged));
        }

        /// <summary>
        /// 监测主机的网络地址变化
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
        {
            if (bRunWifiDirectServer)
            {
                // While Wi-Fi Direct runs, an address change that leaves no network available
                // marks the network as changed.
                if (!NetworkInterface.GetIsNetworkAvailable()) {
                    _logger.Info("网络不可用");
                    isNetChanged = true;
                }
                else
                {
                    var str = string.Empty;
                    if (oldnetwork == string.Empty)
                    {
                        oldnetwork = str;
                    }
                    if (oldnetwork != str)
                    {
                        _logger.Info("网络变化  $" + oldnetwork + " -> $" + str);
                        oldnetwork = str;
                        isNetChanged = true;
                    }
                }
            }

            _logger.Info(string.Format("Detect net is changed: {0} chng:{1}", e, isNetChanged));
            // Logs every adapter's name, status, type, description and MAC address on each address
            // change, whether or not the flag was set.
            NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface adapter in adapters)
            {
                _logger.Info(string.Format("Network:{0} {1} type:{2} description:{3} addr: {4}",
                    adapter.Name, adapter.OperationalStatus, adapter.NetworkInterfaceType, adapter.Description, adapter.GetPhysicalAddress()));
            }
        }

        /// <summary>
        /// Returns true at the first adapter whose description contains the Wi-Fi Direct virtual
        /// adapter text and whose status is Up. Adapters after that one are not logged.
        /// </summary>
        public bool isWifiP2pConnected() {
            NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface adapter in adapters)
            {
                _logger.Info(string.Format("Network:{0} {1} type:{2} description:{3} addr: {4}",
                    adapter.Name, adapter.OperationalStatus, adapter.NetworkInterfaceType, adapter.Description, adapter.GetPhysicalAddress()));

                if (adapter.Description.Contains("Microsoft Wi-Fi Direct Virtual Adapter") &&
                    adapter.OperationalStatus == OperationalStatus.Up)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 当前网络名称
        /// </summary>
        /// <returns></returns>
        private string GetCurrNetWorkName()
        {
            // Uses the first connected network that GetCurrConnSSID reports, and gives an empty
            // string when there is none.
            var wifiInfo = GetCurrConnSSID();
            if (wifiInfo != null)
            {

                return wifiInfo.SSID;
            }

            return string.Empty;
        }


        private string oldnetwork = string.Empty;

        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();




        private object _ServerLock = new object();

        /// <summary>
        /// Read-only view of the flag set by the network handlers. It is cleared when the file
        /// server starts or Wi-Fi Direct stops.
        /// </summary>
        public bool IsNetChanged {
            get { return isNetChanged;  }
        }


        /// <summary>
        /// 启动文件传输接收
        /// </summary>
        public void StartFileTransServer()
        {
            _logger.Info("StartFileServer ");
            // The lock stops two callers from both subscribing the handlers and starting the
            // server. The handlers are attached to the shared server on the first start only.
            lock (_ServerLock)
            {
                if (!bRunFileServer)
                {
                    // The handlers are subscribed only while the reference is still null.
                    // StopFileTransServer keeps the reference, so a restart reuses the handlers
                    // that are already attached and does not add them twice.
                    if (wifiNettyFileServer == null)
                    {
                        wifiNettyFileServer = CNettyFileServer.GetInstance();
                        wifiNettyFileServer.OnTransRequest += WifiNettyFileServer_OnTransRequest;
                        wifiNettyFileServer.OnChannelChange += WifiNettyFileServer_OnChannelChange;
                        wifiNettyFileServer.OnProcessChange += WifiFileServer_OnProcessChange;
                        wifiNettyFileServer.OnClientSendProcessChange += WifiNettyFileServer_OnClientSendProcessChange;
                        wifiNettyFileServer.OnClientSendProcessResult += WifiNettyFileServer_OnClientSendProcessResult;
                        wifiNettyFileServer.OnResult += WifiFileServer_OnResult;
                        wifiNettyFileServer.OnPort += WifiNettyFileServer_OnPort;
                    }
                    // The run flag is set only after StartFileServer returns. If that call throws,
                    // the flag stays false and the next call tries again.
                    wifiNettyFileServer.StartFileServer();
                    bRunFileServer = true;

                    //迭代7.4.0 bug修复：WLAN无线环境下，共享到手机，文件传输完成后提示失败
                    isNetChanged = false;
                    _logger.Info("base network " + oldnetwork);
                }
            }
        }


        // netty wifi command chnl
        internal  async void ConnectAdapter_CmdServer(ShareEndUser user)
        {
            // Uses the host IP and command port stored on the user's equipment as they are, with
            // no defaults. Unlike ConnectAdapter, this does not change ConntionState.
            var ip = user.Equipment.SDLHostIP;
            var port = user.Equipment.CommandPort;

            if (TransManager.IsLogDetail)
                _logger.Debug(string.Format("ConnectAdapter ip:{0} port:{1}", ip, port));

            //net 中继标记连接状态
            user.CmdChannel = new CmdChannel.CmdChannelNetty(user);
            user.CmdChannel.OnReviceTextData += CmdChannel_OnReviceTextData;
            var ret = await user.CmdChannel.ConnectAsync(ip, port);

            _logger.Info($"Only协议断开重连.{ret} {user.ConntionState}");
            // The user may cancel while ConnectAsync is pending. The new channel is then stopped,
            // and the result is ignored.
            if (user.UserState == EmUserUIState.ConnectCancelByMySelf)
            {
                _logger.Info("如果中途取消退出协商线程");
                if (user.CmdChannel != null)
                    user.CmdChannel.Stop();
                return;
            }
            _logger.Info($"其他的状态 {user.UserState} {user.ConntionState}");
            // The method is async void, so the caller cannot await it. A failed connect is only
            // logged here.
            if (!ret)
            {
                _logger.Error("Only协议断开重连失败!!!! - 重试??");
            }
        }

        // netty wifi command chnl
        internal async void ConnectAdapter(ShareEndUser user)
        {
            var ip = user.Equipment.SDLHostIP;
            var port = user.Equipment.CommandPort;

            // In phone-as-owner mode, three checks must pass before connecting: the Wi-Fi Direct
            // adapter is up, the user is not already connecting or connected, and both confirm
            // counters are set.
            if (EvritraBusiness.PhoneAsP2POwner) {
                if (!isWifiP2pConnected())
                {
                    _logger.Info(string.Format("isWifiP2pConnected is not ready.{0}",user));
                    return;
                }

                if (user != null) {
                    if (user.ConntionState == EmConnState.Wifi_Connecting ||
                        user.ConntionState == EmConnState.Wifi_Connected)
                    {
                        _logger.Info(string.Format("ConnectAdapter is connecting.{0}", user));
                        return;
                    }
                }
                if (!WifiWraper.GetInstance().ReadyToConnect()) {
                    _logger.Info(string.Format("P2P Confirm not ready, Skipping it.{0}", user));
                    return;
                }

                //P2P模式下，当手机建立连接时会立即收到一次设备上线推送，但此时由于DHCP分配的IP地址尚未生效，因此连接尝试会失败，导致无法注册心跳计时器，最终触发超时下线。
                if (ip == null || ip.Length == 0) {
                    ip = "192.168.49.1";
                    user.Equipment.SDLHostIP = ip;
                    _logger.Info("ConnectAdapter use default ip:" + ip);
                }
                if (port == 0)
                {
                    port = 8989;
                    user.Equipment.CommandPort = port;
                    user.Equipment.SDLVideoPort = "5555";
                    _logger.Info(string.Format("ConnectAdapter use default port:{0}", port));
                }

            }

            if (TransManager.IsLogDetail)
                _logger.Debug(string.Format("ConnectAdapter ip:{0} port:{1}", ip, port));

            // The state is set before the await. A second call in phone-as-owner mode that arrives
            // during the connect then sees Wi-Fi connecting and returns early.
            user.ConntionState = EmConnState.Wifi_Connecting;
         
            //net 中继标记连接状态
            user.CmdChannel = new CmdChannel.CmdChannelNetty(user);
            user.CmdChannel.OnReviceTextData += CmdChannel_OnReviceTextData;
            // The channel is created again on every attempt, and its text handler is subscribed
            // each time.
            var ret = await user.CmdChannel.ConnectAsync(ip, port);
            // A cancel made while the connect is pending wins over the result. The channel is
            // stopped, and no status change is fired.
            if (user.UserState == EmUserUIState.ConnectCancelByMySelf)
            {
                _logger.Info("如果中途取消退出协商线程");
                if (user.CmdChannel != null)
                    user.CmdChannel.Stop();
                return;
            }

            // On success the user is marked Wi-Fi connected, listeners receive Connected, and
            // Wi-Fi Direct discovery stops.
            if (ret)
            {
                //连接成功  desire 在这做增加 连接 和 连接后逻辑
                user.ConntionState = EmConnState.Wifi_Connected;
                CommunicationLayer.Instance.FireConnectStatusChanged(user, EmUserUIState.Connected);
                //如果wifi连接完成 主机或者手机 需要结束发现wifiDirect服务
                WifiDirectServer.Instance.StopDiscovery();
            }
            else
            {

                //连接 主机 失败 的处理
                user.WifiWay = EmWifiWay.WifiDirectPC;  //默认第一次连接小贝是进行 wifidirect
                user.WifiWay = EmWifiWay.HotSpotPC;  //切换为 小贝建立热点 让手机自动连接小贝 wifidirect 只是做 小贝信令端口协商

                user.ConntionState = EmConnState.BlueTooth_ConnectFailed;
                _logger.Debug("连接不成功 不再建议 AP 连接");
                // A failure marks the connection state as failed and tells listeners
                // ConnectFailed.
                CommunicationLayer.Instance.FireConnectStatusChanged(user, EmUserUIState.ConnectFailed);
            }
        }

        /// <summary>
        /// Passes each text message from a user's command channel to OnRevCommandData, with the
        /// sending user.
        /// </summary>
        private void CmdChannel_OnReviceTextData(ShareEndUser user, string data)
        {
            OnRevCommandData?.Invoke(user, data);
        }

        private void WifiNettyFileServer_OnClientSendProcessResult(ulong blueaddr, string sguid, int index, int total, long result)
        {
            _logger.Info(string.Format("send over  {0} {1} [{2}/{3}]", sguid, result, index, total));
            // Result 1 ends the send as a network failure, and result 2 ends it as a file error.
            // Any other result counts as delivery and is checked against the file index.
            if (result == 1)
            {
                var transid = ConvertToInnerGuid(blueaddr, sguid, EmTransDir.Send);
                TransManager.Instance.DoSenderFailed(transid, EmTransState.Other);   //Send 网络错误
                return;
            }

            if (result == 2)
            {
                var transid = ConvertToInnerGuid(blueaddr, sguid, EmTransDir.Send);
                TransManager.Instance.DoSenderFailed(transid, EmTransState.FileError);   //Send 文件错误
                return;
            }

            // Only the last file finishes the send. With total 3, index 2 calls DoSenderFinished,
            // while index 0 or 1 does nothing.
            if (index + 1 == total)
            {
                //最后一条- 文件送达
                var transid = ConvertToInnerGuid(blueaddr, sguid, EmTransDir.Send);
                TransManager.Instance.DoSenderFinished(transid);
            }
        }

        /// <summary>
        /// Stops the user's command channel if there is one, and clears the reference either way,
        /// so CommandChnlSendMsg then warns and does not send.
        /// </summary>
        internal void CommandChnlDisConnect(ShareEndUser device)
        {
            device.CmdChannel?.Stop();
            device.CmdChannel = null;
            _logger.Info("关闭Command 通道");

        }

        private void WifiNettyFileServer_OnClientSendProcessChange(ulong blueaddr, string sguid, long fileallbyte, long size, int index, int total)
        {
            // Progress for a transfer id that is not in the queue is dropped.
            var transid = ConvertToInnerGuid(blueaddr, sguid, EmTransDir.Send);
            var info = TransManager.Queue.Find(transid);
            if (info != null)
            {
                info._SocketSendClient_OnProcessChange(fileallbyte, size, index, total);
            }
        }

        /// <summary>
        /// Stores the port that the file server reports. FileServerPort returns it.
        /// </summary>
        private void WifiNettyFileServer_OnPort(int port)
        {
            nettyFilePort = port;
        }

        /// <summary>
        /// Starts Wi-Fi Direct and the file server, each only if it is not running yet. A Direct
        /// start that fails or times out clears bRunWifiDirectServer, so the next call tries again.
        /// </summary>
        public  async Task StartWifiMantual(bool startSelfFileServer = true, string targetWifiAddr="") {
            var startwifidirect = false;
            var startfileserver = false;

            if (!bRunWifiDirectServer)
            {
                _logger.Info("启动Wifi 相关 服务, targetWifiAddr:" + targetWifiAddr);
                //启动wifiap
                if (EvritraBusiness.OccupyByOther)
                {
                    string who = null;
                    if (string.IsNullOrEmpty(EvritraBusiness.GetWokingWifiDirectMacID(ref who))) {
                        _logger.Info("wifi 设备占用已经解除");
                        EvritraBusiness.OccupyByOther = false;
                    } else {
                        _logger.Info("wifi 设备被占用暂不启动它");
                    }
                }
                if (!EvritraBusiness.OccupyByOther)
                {
                    // The flag is set while the start runs and is then replaced by the outcome at
                    // the end of this block. A start that fails or times out leaves it false.
                    bRunWifiDirectServer = true;
                    _logger.Info("启动Wifi direct 服务--开始");
                    try
                    {
                        // Wait blocks the calling thread for up to ten seconds. On a timeout the
                        // init keeps running in the background and startwifidirect can change after
                        // it is logged.
                        Task.Run(() =>
                         {
                             try
                             {
                                 // Init gets the target address. In compatibility mode the PC host
                                 // also starts, and StopWifiServer stops it again.
                                 WifiDirectServer.Instance.Init(targetWifiAddr);
                                 if (EvritraBusiness.CompatOldPhoneP2p) {
                                     WifiDirectServer.Instance.PcHostStart();
                                 }
                                 
                                 _logger.Info("启动Wifi direct 服务--完毕");
                                 startwifidirect = true;
                             }
                             catch (Exception ex)
                             {
                                 _logger.Error(ex);
                             }
                         }).Wait(TimeSpan.FromSeconds(10));// @trick wait at most 10 seconds
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "wifi direct 启动失败 ");
                    }
                    bRunWifiDirectServer = startwifidirect;
                }
            }

            try
            {
                if (!bRunFileServer)
                {
                    // Runs StartFileTransServer on a pool thread and awaits it. An exception skips
                    // setting the flag here and is logged below.
                    await Task.Run(() =>
                    {
                        _logger.Info("启动 文件传输server");
                        StartFileTransServer();
                        _logger.Info("启动 文件传输server 完成");
                        startfileserver = true;
                    });
                    bRunFileServer = true;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }

            // The log shows only the services that this call started. Services that were already
            // running show as blanks.
            _logger.Info("启动相关服务完成: " + (startwifidirect ? "[启动Wifi直连] " : " ") + (startfileserver ? "[启动文件服务] " : " "));
        }

        /// <summary>
        /// Only stops the server. The handlers stay subscribed to the shared instance, and a later
        /// start uses them again.
        /// </summary>
        public void StopFileTransServer()
        {
            _logger.Info("StopnettyFileServer");
            lock (_ServerLock)
            {
                // Does nothing when the server is not running. The handlers stay subscribed for a
                // later start.
                if (bRunFileServer)
                {
                    wifiNettyFileServer.StopServer();
                    bRunFileServer = false;
                }
            }
        }

        public void StopWifiServer()
        {
            _logger.Info(string.Format("停止 wifi Server {0}", bRunWifiDirectServer));
            // Stops only when Wi-Fi Direct counts as running. In compatibility mode it also stops
            // the PC host that StartWifiMantual started, then clears both flags.
            if (bRunWifiDirectServer)
            {
                _logger.Info("停止 wifi Server begin");
                WifiDirectServer.Instance.Stop();
                if (EvritraBusiness.CompatOldPhoneP2p)
                {
                    WifiDirectServer.Instance.PcHostStop();
                }
                _logger.Info("停止 wifi Server");
                bRunWifiDirectServer = false;
                isNetChanged = false;
            }
        }

        public void ConnectToWifiDirectServer(TransferInfo trInfo)
        {
            _logger.Info("连接到wifi direct server");
        }

        private void WifiNettyFileServer_OnTransRequest(ulong device, string uuid, string filename)
        {
            // For a multi-file package, the incoming file name becomes the current file. For other
            // package types a found transfer is left unchanged, and an unknown id is only logged
            // as a warning.
            var info = TransManager.Queue.Find(uuid);
            if (info != null && info.Package is PacketMultiFile)
            {
                _logger.Info("WifiNettyFileServer_OnTransRequest 当前传输 " + filename + " ");
                (info.Package as PacketMultiFile).CurrentFileFullPath = filename;
                return;
            }

            if (info == null)
            {
                _logger.Warn("传输文件没有找到 " + filename + " " + uuid);
            }
        }

        private void WifiNettyFileServer_OnChannelChange(ulong BlueAddr, int flag, string info)
        {
            _logger.Info("WifiNettyFileServer_OnChannelChange " + BlueAddr.ToString("X") + " ");
            // Flag 1 reports a client connect. Any other flag value is treated as a disconnect.
            if (flag == 1)
            {
                TransManager.Instance.OnWifiClientConnect(BlueAddr, flag, info);
                return;
            }
            TransManager.Instance.OnWifiClientDisConnect(BlueAddr, flag, info);
        }

        /// <summary>
        /// Returns the transfer id unchanged. The address and direction arguments do not affect the
        /// result.
        /// </summary>
        private string ConvertToInnerGuid(ulong blueaddr, string sguid, EmTransDir dir)
        {
            return sguid;
        }

        private void WifiFileServer_OnResult(ulong blueaddr, int ret, string sguid, int index, int total)
        {
            // Passes each receive result, with its index and total, to TransManager under the
            // unchanged transfer id.
            _logger.Debug(string.Format("WifiFileServer_OnResult {0}---uuid:{1} {2}/{3}", ret, sguid, index, total));
            var transid = ConvertToInnerGuid(blueaddr, sguid, EmTransDir.Revice);
            TransManager.Instance.NotifyReviceFileResult(transid, ret, index, total);
        }

        private void WifiFileServer_OnProcessChange(ulong blueaddr, string sguid, string filename, long all, long count, int index, int total)
        {
            // Passes receive progress to TransManager: the file name, the total and received byte
            // counts, and the file index.
            var transid = ConvertToInnerGuid(blueaddr, sguid, EmTransDir.Revice);
            TransManager.Instance.NotifyReviceFileDataChanged(transid, filename, all, count, index, total);
        }

        /// <summary>
        /// Stops the Wi-Fi services and the file server, so a later start runs them again.
        /// </summary>
        public void CloseAll()
        {
            GetInstance().StopWifiServer();
            // The file server is stopped only if it was obtained by an earlier start.
            if (wifiNettyFileServer != null)
            {
                StopFileTransServer();
            }
            if (wifiSoftAPHost != null)
            {
                wifiSoftAPHost.apStop_WiFi();
            }
        }

        [Obsolete]
        public async void SendFileWithWifi(TransferInfo trInfo)
        {
        }

        /// <summary>
        /// Returns the first cached connection whose address matches, or null.
        /// </summary>
        private WifiConnState Conn_Query(string wifiDirectAddr)
        {
            return lsConn.FirstOrDefault(t => t.WifiAddress == wifiDirectAddr);
        }

        public void SendFileWithWifiNetty(TransferInfo trInfo)
        {
            _logger.Info(string.Format("send file to  ap server {0}", trInfo));
            // The transfer is marked Transmitting before any connection exists. For a phone,
            // SendFileToPhoneWhole runs without being awaited and may set it back to WillTransmit.
            trInfo.TranState = EmTransState.Transmitting;
            if (trInfo.EndUser.EndType == EmEndType.Phone)
            {
                _logger.Info("发送文件..<" + trInfo.Package.Name + ">");
                SendFileToPhoneWhole(trInfo.EndUser, trInfo);
                return;
            }

            if (wifiNettyFileServer.GetClientChannel(trInfo.EndUser.BlueAddr) != null)
            {
                _logger.Info("SendFileWithWifi_AP send cancel");
            }

            // A peer with no cached connection gets an AP client that makes one attempt plus up to
            // three retries, two seconds apart. This blocks the thread for up to about six
            // seconds.
            var connState = Conn_Query(trInfo.EndUser.WifiDirectAddr);
            if (connState == null)
            {
                _logger.Info("Conn_Query");
                var apAddr = trInfo.EndUser.ApAddr;
                var apPassword = trInfo.EndUser.ApPassword;
                var apClient = new CWiFiSoftApClient();
                _logger.Info("开始连接到远程Ap with " + apAddr);
                apClient.OpenWifiSoftApClient(apAddr, apPassword);
                int retry = 0;
                while (!apClient.bSoftClientCon && retry++ < 3)
                {
                    Thread.Sleep(2000);
                    apClient.OpenWifiSoftApClient(apAddr, apPassword);
                    _logger.Info("Retry conn with " + apAddr);
                }
                // The connection is cached whether or not it succeeded. A later call for the same
                // address reuses it and does not retry.
                connState = new WifiConnState();
                connState.ApClient = apClient;
                connState.WifiAddress = trInfo.EndUser.WifiDirectAddr;
                lsConn.Add(connState);
            }
            _logger.Info(string.Format("连接状态: {0} ", connState.ApClient.bSoftClientCon));
        }

        private void ClientWifi_OnClientConnected(wclWiFiDirectDevice obj)
        {
            _logger.Info("ClientWifi_OnClientConnected");
        }

        internal async Task SendFileNettyCanel(TransferInfo trans)
        {
            // Closes the user's file channel and waits at most 800 milliseconds for the close.
            // Without a channel it does nothing.
            var channel = wifiNettyFileServer.GetClientChannel(trans.EndUser.BlueAddr);
            if (channel != null)
            {
                _logger.Info("SendCanelCommand send cancel");
                channel.CloseAsync().Wait(800);
                _logger.Info("SendCanelCommand send cancel over");
            }
        }

        /// <summary>
        /// Sends over the user's command channel. Without one, the message is dropped and a warning
        /// is logged.
        /// </summary>
        internal void CommandChnlSendMsg(ShareEndUser enduser, string msgtranInfo)
        {
            if (enduser.CmdChannel != null)
            {
                enduser.CmdChannel.SendText(msgtranInfo);
                return;
            }
            _logger.Warn("Netty文件连接没有存在.. 等待? [SendMsg]");
        }

        /// <summary>
        /// Unlike CommandChnlSendMsg, this sends over the file server's client channel, which is
        /// looked up by the user's address.
        /// </summary>
        internal void SendMessage(ShareEndUser enduser, string msgtranInfo)
        {
            var channel = CNettyFileServer.GetInstance().GetClientChannel(enduser.BlueAddr);
            if (channel != null)
            {
                channel.SendText(msgtranInfo);
            }
            else
            {
                _logger.Warn("Netty文件连接没有存在.. 等待?[SendMessage]");
            }
        }

        internal async void SendFileToPhoneWhole(ShareEndUser btep, TransferInfo trInfo)
        {
            var package = trInfo.Package;
            try
            {
                if (package is PacketFile)
                {
                    var file = (PacketFile)package;
                    _logger.Info("wifiSendfile wifi 传输文件 " + file.FileFullPath);
                    var channel = CNettyFileServer.GetInstance().GetClientChannel(btep.BlueAddr);
                    // With no client channel, the transfer is set back to WillTransmit and nothing
                    // is sent, so a later attempt can pick it up.
                    if (channel == null)
                    {
                        trInfo.TranState = EmTransState.WillTransmit;
                        _logger.Warn("Netty文件连接没有存在.. 等待?[SendFile]");
                        return;
                    }

                    // A single file is sent as index 0 of a total of 1. A non-zero return means
                    // the send failed.
                    if (await channel.SendFile(trInfo.TransId, file.FileFullPath, 0, 1, 0) != 0)
                    {
                        _logger.Info(string.Format("文件发送失败 取消网络 {0}", trInfo.TranState));
                        // After a failure that is not a cancel, it waits 100 milliseconds, then
                        // tells TransManager to cancel. The state read after the wait is put back
                        // after that call.
                        if (trInfo.TranState != EmTransState.Cancel)
                        {
                            await Task.Delay(100);
                            _logger.Info(string.Format("文件发送失败 取消网络2 {0}", trInfo.TranState));
                            var state = trInfo.TranState;
                            TransManager.Instance.SendReviceCanelTrans(trInfo);
                            trInfo.TranState = state;
                            return;
                        }
                    }
                }
                else if (package is PacketMultiFile)
                {
                    _logger.Info("PacketMultiFile  ");
                    if (CNettyFileServer.GetInstance().GetClientChannel(btep.BlueAddr) == null)
                    {
                        trInfo.TranState = EmTransState.WillTransmit;
                        _logger.Warn(string.Format("多文件传输连接没有 存在 等待? {0}", trInfo));
                        return;
                    }

                    var mufile = (PacketMultiFile)package;
                    // The file index only goes up after a file is sent. If the channel has gone,
                    // that file is skipped, and the next file reuses the same index.
                    int i = 0;
                    foreach (PacketFile innerFile in mufile.InnerFiles)
                    {
                        var channel = CNettyFileServer.GetInstance().GetClientChannel(btep.BlueAddr);
                        if (channel != null)
                        {
                            _logger.Warn(string.Format("开始发送第{0} 个文件", i));
                            mufile.CurrentFileFullPath = innerFile.FileFullPath;
                            if (await channel.SendFile(trInfo.TransId, innerFile.FileFullPath, i, mufile.InnerFiles.Count, 0) != 0)
                            {
                                _logger.Info(string.Format("文件发送失败  取消网络 {0}", trInfo.TranState));
                                // A failure while the transfer is cancelled just stops the loop.
                                // Any other failure sends the cancel and keeps the state, as in
                                // the single-file case.
                                if (trInfo.TranState == EmTransState.Cancel)
                                {
                                    break;
                                }
                                await Task.Delay(100);
                                _logger.Info(string.Format("文件发送失败  取消网络2 {0}", trInfo.TranState));
                                var state = trInfo.TranState;
                                TransManager.Instance.SendReviceCanelTrans(trInfo);
                                trInfo.TranState = state;
                                return;
                            }
                            i++;
                            // Blocks the thread for 100 milliseconds between files.
                            Thread.Sleep(100);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Tries a TCP connect on a pool thread and gives true if it succeeds. An unparsable IP or
        /// port, or a refused or failed connect, is logged and gives false.
        /// </summary>
        internal Task<bool> AsynTestPing(string strIP, string strServerPort)
        {
            return Task.Run(() =>
            {
                try
                {
                    var client = new TcpClient();
                    client.Connect(IPAddress.Parse(strIP), Convert.ToInt32(strServerPort));
                    client.Close();
                    _logger.Info("Connect Server success");
                    return true;
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                }
                return false;
            });
        }

        public static int GetCurrConnFreq()
        {
            // Only the first connected network is used. The method returns 0 when no network is
            // connected.
            foreach (var channel in NativeWifi.GetConnectedNetworkFreq())
            {
                // Works out the frequency in MHz from the channel number using the first
                // connected network. 2.4 GHz channel 1 gives 2412 and 14 gives 2484; 5 GHz
                // channel 36 gives 5180 and channel 149 gives 5745.
                if (channel == 14) return 2484;
                return channel < 14 ? channel * 5 + 2407 : (channel - 36) * 5 + 5180;
            }
            return 0;
        }

        public static WifiInfo GetCurrConnSSID()
        {
            // Gives the SSID and BSSID of the first connected network, or null when there is none.
            foreach (var attributes in NativeWifi.GetConnectedNetworkSsids())
            {
                var info = new WifiInfo();
                info.SSID = attributes.dot11Ssid.ToString();
                info.BSSID = attributes.dot11Bssid.ToString();
                return info;
            }
            return null;
        }

        /// <summary>
        /// Cached after the first non-empty SSID until SetSSID_Pwd changes the hotspot settings. An
        /// empty result is fetched again on every call.
        /// </summary>
        public string GetSSID(ref string pwd)
        {
            if (string.IsNullOrEmpty(ssid))
            {
                var info = GetNetAndPwdInfor();
                ssid = info.Item1;
                this.pwd = info.Item2;
            }
            // The out password always comes from the cache that was filled together with the SSID.
            pwd = this.pwd;
            return ssid;
        }

        public Tuple<string, string> GetNetAndPwdInfor()
        {
            string netName = "";
            string password = "";
            try
            {
                // When bSoftAP is set, the name and password come from the hotspot host. Otherwise
                // they come from the hotspot settings value in the registry. Errors are logged and
                // give empty strings.
                if (bSoftAP)
                {
                    if (wifiSoftAPHost != null)
                    {
                        netName = wifiSoftAPHost.strSSID;
                        password = wifiSoftAPHost.strPWD;
                    }
                }
                else
                {
                    var settings = (byte[])Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\icssvc\\Settings").GetValue("PrivateConnectionSettings");
                    // Values shorter than 200 bytes are not parsed, and both strings stay empty.
                    // The name is UTF-16 at offset 4, capped at 64 bytes. The password is at
                    // offset 70, capped at 126 bytes.
                    if (settings.Length >= 200)
                    {
                        int count = _find_str_count(settings, 4);
                        netName = Encoding.Unicode.GetString(settings, 4, Math.Min(count, 64));
                        netName = netName.Replace("\0", "");
                        count = _find_str_count(settings, 70);
                        password = Encoding.Unicode.GetString(settings, 70, Math.Min(count, 126));
                        password = password.Replace("\0", "");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            return new Tuple<string, string>(netName, password);
        }

        public static bool SetSSID_Pwd(string ssid, string pwd)
        {
            // Allows 1 to 32 characters for the SSID and 1 to 63 for the password. In UTF-16 the
            // largest values fill exactly the 64-byte and 126-byte fields below.
            if (ssid.Length < 1 || ssid.Length > 32 || pwd.Length < 1 || pwd.Length > 63)
            {
                return false;
            }

            // Zero-filled buffers of fixed size overwrite the whole field, so any leftover bytes
            // from a longer old value are cleared. They sit at offsets 4 and 70, where
            // GetNetAndPwdInfor reads them.
            byte[] ssidBytes = new byte[64];
            Encoding.Unicode.GetBytes(ssid).CopyTo(ssidBytes, 0);
            byte[] pwdBytes = new byte[126];
            Encoding.Unicode.GetBytes(pwd).CopyTo(pwdBytes, 0);

            RegistryKey key = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\icssvc\\Settings", true);
            var settings = (byte[])key.GetValue("PrivateConnectionSettings");
            ssidBytes.CopyTo(settings, 4);
            pwdBytes.CopyTo(settings, 70);
            key.SetValue("PrivateConnectionSettings", settings);
            // Clearing the cached SSID makes the next GetSSID call read both the name and the
            // password again.
            GetInstance().ssid = null;
            return true;
        }

        /// <summary>
        /// Counts bytes from offset v up to the first aligned pair of zero bytes, stepping two
        /// bytes at a time. For example, A,0,B,0,0,0 starting at 4 stops at 8 and returns 4.
        /// </summary>
        private int _find_str_count(byte[] bs, int v)
        {
            int pos = v;
            for (; pos < bs.Length - 1; pos += 2)
            {
                if (bs[pos] == 0 && bs[pos + 1] == 0)
                {
                    break;
                }
            }
            return pos - v;
        }

        /// <summary>
        /// Looks only at the first WLAN interface. It returns true if the first radio's software
        /// state is on, or if the interface is connected. Any failure or a missing interface gives
        /// false.
        /// </summary>
        public static bool GetWlanState()
        {
            bool isOn = false;
            wclWiFiClient client = new wclWiFiClient();
            // An open failure returns at once; an enumeration failure closes the client first.
            if (client.Open() != 0)
            {
                return isOn;
            }

            wclWiFiInterfaceData[] interfaces = null;
            if (client.EnumInterfaces(out interfaces) != 0)
            {
                client.Close();
                return isOn;
            }

            if (interfaces.Length > 0)
            {
                wclWiFiInterface wifiInterface = new wclWiFiInterface(interfaces[0].Id);
                try
                {
                    wclWiFiInterfaceState state;
                    if (wifiInterface.Open() == 0 && wifiInterface.GetState(out state) == 0)
                    {
                        wclWiFiPhyRadioState[] radioStates;
                        wifiInterface.GetRadioState(out radioStates);
                        if (radioStates.Length != 0 && radioStates[0].SoftwareState == wclWiFiRadioState.rsOn)
                        {
                            isOn = true;
                        }
                        if (state == wclWiFiInterfaceState.isConnected)
                        {
                            isOn = true;
                        }
                    }
                }
                finally
                {
                    wifiInterface.Close();
                }
            }

            client.Close();
            return isOn;
        }

        /// <summary>
        /// Works on the first WLAN interface only. The client is closed whether or not it opened.
        /// </summary>
        public static void ChangeWlanState(bool On = true)
        {
            wclWiFiClient client = new wclWiFiClient();
            if (client.Open() == 0)
            {
                wclWiFiInterfaceData[] interfaces = null;
                if (client.EnumInterfaces(out interfaces) == 0 && interfaces != null)
                {
                    if (interfaces.Length > 0)
                    {
                        ClientSwitchState(interfaces[0].Id, On);
                    }
                }
            }
            client.Close();
        }

        private static void ClientSwitchState(Guid Id, bool On)
        {
            wclWiFiInterface wifiInterface = new wclWiFiInterface(Id);
            if (wifiInterface.Open() == 0)
            {
                try
                {
                    wclWiFiInterfaceState state;
                    if (wifiInterface.GetState(out state) == 0)
                    {
                        // Turning on acts only when the interface is disconnected, and turning off
                        // only when it is connected. Any other state, or a failed state read,
                        // leaves the interface as it is.
                        if (On)
                        {
                            if (state == wclWiFiInterfaceState.isDisconnected)
                            {
                                wifiInterface.TurnOn();
                            }
                        }
                        else if (state == wclWiFiInterfaceState.isConnected)
                        {
                            wifiInterface.TurnOff();
                        }
                    }
                }
                finally
                {
                    wifiInterface.Close();
                }
            }
        }
        #endregion

        /// <summary>
        /// The SSID and BSSID of a connected network, filled in by GetCurrConnSSID.
        /// </summary>
        public class WifiInfo
        {
            public string SSID { get; set; }
            public string BSSID { get; set; }
        }
    }
}
