/*
 * Coordinates file transfers and connection control between this host and a peer device over
 * Bluetooth and a Wi-Fi command channel. Every incoming JSON text message from either channel
 * reaches TransManager_OnSeriveOrClientReviceData, which reads the integer "type" field and routes
 * the message to a parse helper; that helper fills or looks up a TransferInfo in the shared
 * TransQueue by its id and moves its state forward. Outgoing transfers start in StartTransPack,
 * which registers a TransferInfo and hands it to the mode-specific transContext. Finish, failure,
 * reject and cancel all find the transfer by id, set its final state, notify its end user and
 * unregister it. Initialize must run before any callback arrives, because it subscribes the
 * handlers and chooses transContext; the disconnect paths send a disconnect message, wait briefly,
 * then stop every channel and clear the queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Communication.Model;
using Newtonsoft.Json.Linq;
using System.Threading;
using Communication.Wifi;
using System.IO;
using Communication.BlueTooth;
using System.Threading.Tasks;
using System.Diagnostics;

using NLog;
using Communication.Transfer;
using Newtonsoft.Json;

namespace Communication.Common
{
    /// <summary>
    /// 传输控制
    /// </summary>
    class TransManager
    {
        /// <summary>
        /// One logger shared by every instance and static member of the class.
        /// </summary>
        static Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// When true, raw message text is written to the log; Initialize sets it from the
        /// "logdetail" local config value, and only the exact value "1" turns it on.
        /// </summary>
        public static bool IsLogDetail = false;

        /// <summary>
        /// The single instance; both Instance and Queue create it on first access, so whichever is
        /// touched first builds it.
        /// </summary>
        static TransManager _instance = null;

        /// <summary>
        /// Mode-specific strategy chosen in Initialize from the application mode; if the mode is
        /// neither QuickPost nor ScreenCopy it stays null.
        /// </summary>
        ITransContext transContext;

        /// <summary>
        /// P2P address taken from the most recent accepted connect response that carried "p2pAddr".
        /// </summary>
        public string lastTargetDevice;

        /// <summary>
        /// Holds every live transfer keyed by its id; entries leave only through UnRegister or
        /// ClearAll, so a finished, failed, rejected or canceled transfer must be unregistered or
        /// it stays counted.
        /// </summary>
        TransQueue _queue = new TransQueue();/// 注意内存中引用计数的释放问题
        /// <summary>
        /// Static shortcut to the instance's queue; it creates the singleton if needed, so it is
        /// usable before Instance has been read.
        /// </summary>
        public static TransQueue Queue
        {
            get
            {
                if ( _instance == null)
                {
                    _instance = new TransManager();
                }
                return _instance._queue;
            }
        }

        /// <summary>
        /// Private so that the only way to get a TransManager is through Instance or Queue.
        /// </summary>
        private TransManager()
        {
        }

        /// <summary>
        /// Lazily creates and returns the shared TransManager.
        /// </summary>
        public static TransManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new TransManager();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Raised after an incoming transfer request has been built and registered, so the handler
        /// receives a TransferInfo that can already be found by id and already has its save path.
        /// </summary>
        public event Action<TransferInfo> RevicedTransRequest;
        /// <summary>
        /// Raised after the peer canceled a transfer and it has been removed from the queue.
        /// </summary>
        public event Action<TransferInfo> RevicedTransCancel;
        /// <summary>
        /// 模块初始化
        /// </summary>
        public void Initialize()
        {
            // Each call subscribes the handlers again, so calling Initialize twice would make
            // every message and connection event run twice.
            _logger.Info("transmanager init");  
            // Server-side and client-side Bluetooth data both go to the same dispatcher, since the
            // message format is identical in both roles.
            BlueToothDevice.GetInstance().OnSeriveReviceData += TransManager_OnSeriveOrClientReviceData;
            BlueToothDevice.GetInstance().OnFileReviceData += TransManager_OnFileReviceData;
            BlueToothDevice.GetInstance().OnClientReviceData += TransManager_OnSeriveOrClientReviceData;
            BlueToothDevice.GetInstance().OnClientConnected += TransManager_OnClientConnected;
            BlueToothQueue.GetInstance().OnSearchedEndPoint += TransManager_OnSearchedEndPoint;
            // Messages from the Wi-Fi command channel take the same route after optional logging
            // in TransManager_OnRevCommandData.
            WifiWraper.GetInstance().OnRevCommandData += TransManager_OnRevCommandData;
            // The strategy object decides how hello, accept, reject, cancel and package start are
            // sent for the current mode.
            if (EvritraBusiness.AppModel == EMApplicationMode.QuickPost)//暂时用着两个
            {
                transContext = new TransMngQuickPost();
            }
            else if (EvritraBusiness.AppModel == EMApplicationMode.ScreenCopy)
            {
                transContext = new TransMngScreenCopy();
            }

            String detail = string.Empty;
            // Config lookup only changes the flag when the key exists; a missing key leaves the
            // default false.
            if (EvritraBusiness.LocalConfigTryGet("logdetail", ref detail))
            {
                IsLogDetail = (detail == "1");
            }
        }

        /// <summary>
        /// Empty until SessionCreateNew runs; delayed callbacks capture this value and compare it
        /// later to tell whether a newer session has started since they were scheduled.
        /// </summary>
        string sessionId = string.Empty;

        /// <summary>
        /// 新建一个会话, 每个会话有唯一号, 用于异步回调时判断会话是否已经从重新
        /// </summary>
        internal void SessionCreateNew()
        {
            // A fresh short id per session; ReConnecting calls this before it resets the device,
            // so error callbacks from the old connection are ignored.
            sessionId = EvritraBusiness.GenerateShortUuid();
            _logger.Info("Create session id " + sessionId);
        }

        /// <summary>
        /// 获取当前会话号
        /// </summary>
        public string SessionId { get { return sessionId; } }

        //蓝牙搜索到设备
        void TransManager_OnSearchedEndPoint(ShareEndUser user, bool add)
        {
            // Only removal matters here: when a device disappears from the Bluetooth search, all
            // of its transfers are dropped from the queue.
            if (!add)
            {
                RemoveUser(user);
            }
        }

        /// <summary>
        /// File data events from Bluetooth are subscribed but need no handling here.
        /// </summary>
        void TransManager_OnFileReviceData(ShareEndUser btep, string thumbfile)
        {
        }

        /// <summary>
        /// 注意rfcomm回调不能阻塞, 否则会导致传输锁死,引起211错误码
        /// </summary>
        internal void TransManager_OnClientConnected(ShareEndUser btep,int connCode)
        {
            // Exceptions are logged and swallowed so that nothing thrown here escapes back into
            // the Bluetooth connect callback.
            try
            {
                // Zero means the Bluetooth link came up; any other code is reported to the UI as a
                // failed connection.
                if (connCode == 0)
                {
                    CommunicationLayer.Instance.FireConnectStatusChanged(btep, EmUserUIState.ConnectConfirmation);
                    // Once connected, the hello goes out straight away, and TempIsRetry tells the
                    // strategy whether this is a first attempt or a reconnect.
                    transContext.SendHelloWhenConntected(btep, EvritraBusiness.TempIsRetry);
                }
                else
                {
                    CommunicationLayer.Instance.FireConnectStatusChanged(btep, EmUserUIState.ConnectFailed);
                }
            }
            catch (Exception ee)
            {
                _logger.Error(ee);
            }
        }
        #region 发送端数据接收处理函数

        /// <summary>
        /// Starts sending one package to one user; the same package already waiting or transmitting
        /// for that user is ignored, so repeated clicks do not queue duplicates.
        /// </summary>
        internal void StartTransPack(PackageBase package, ShareEndUser enduser)
        {
            //if transing ignore
            _logger.Info("[发送端]准备数据发送..." + package.Name);
            // 是否在传输队列中
            if (enduser != null && enduser.TransmissionList != null && enduser.TransmissionList.Any(t => t.Package == package && (t.TranState == EmTransState.WillTransmit || t.TranState == EmTransState.Transmitting)))
            {
                _logger.Info("传输的数据已经存在, 不需要再次传输");
                return;
            }

            // A new record starts as WillTransmit with the current time as its start time.
            TransferInfo trInfo = new TransferInfo();
            trInfo.EndUser = enduser;
            trInfo.Package = package;

            trInfo.TranState = EmTransState.WillTransmit;
            trInfo.StartTime = DateTime.Now;
            // The record is attached to the user before it is registered, so both the per-user
            // list and the shared queue see it.
            enduser.AddTrans(trInfo);
            // Registered under the user name and the package name; the log line right after shows
            // transmitting versus total count.
            Queue.Register(trInfo.EndUser.UserName, trInfo.Package.Name, trInfo);
            _logger.Info(string.Format("当前传输的数量 {0} / {1}", Queue.TransingNum,Queue.Count));
            // The strategy begins the actual protocol exchange for this transfer.
            transContext.StartPackageTrans(trInfo);
        }

        /// <summary>
        /// Resends the hello through the strategy; ReConnecting uses this when the Bluetooth link
        /// is still up.
        /// </summary>
        internal void SendHello(ShareEndUser device)
        {
            transContext.SendHelloWhenConntected(device, EvritraBusiness.TempIsRetry);
        }

        private void RemoveUser(ShareEndUser user)
        {
            // Unregisters every transfer of the user by id; the user's own list is not changed
            // here.
            foreach (var trans in user.TransmissionList)
            {
                _queue.UnRegister(trans.TransId);
            }
        }

        internal bool HasTransfering(EmTransDir etd = EmTransDir.Send)
        {
            // True when at least one queued transfer has the given direction, and the direction
            // defaults to sending.
            return _queue.TransDirCount(etd) > 0;
        }

        /// <summary>
        /// 服务端get info 2.0 到手机端的请求
        /// </summary>
        /// <param name="client"></param>
        void OnMessageGetInfoRequest(ShareEndUser client)
        {
            // Builds the reply to a get-info request: device name, a fixed icon name, this host's
            // Wi-Fi address, and the access point address and password from WifiWraper, where
            // Item1 is the address and Item2 the password.
            JObject job = new JObject();
            job["type"] = (int)NDataType.B_WLB_GETINFO_2RESPON;
            /// 基础信息s
            job["devicename"] =  EvritraBusiness.GetDeviceName();
            job["ico"] = "1.jpg";

            job["wifiserver"] = EvritraBusiness.LocalWifiAddr;

            var ap = WifiWraper.GetInstance().GetNetAndPwdInfor();
            job["apaddr"] = ap.Item1;
            job["appwd"] = ap.Item2;

            job["result"] = "ok";
            // Serialized without indentation so the reply goes out as one line of text.
            var msg = job.ToString(Newtonsoft.Json.Formatting.None);
            _logger.Info("反馈getinfo的请求  " + msg);
            // Sending is queued on the UI dispatcher, so the receive callback that called this
            // returns at once and the reply goes out later.
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                BlueToothDevice.GetInstance().SendMessage(client, msg);
            }));
        }

        /// <summary>
        /// 发送端收到 getinfo反馈，准备连接现场  ===> 手机端与PC建立连接
        /// </summary>
        /// <param name="bendpoint"></param>
        /// <param name="devicename"></param>
        void OnMessageGetInfoResponse(ShareEndUser bendpoint, string devicename, string ICO, string wifidirect, int aptype,string appaddr, string appwd)
        {
            // Stores the peer's details from its get-info reply, then tries to resume queued
            // sending with bluestate 1.
            bendpoint.WifiDirectAddr = wifidirect;
            bendpoint.UserIcon = ICO;
            bendpoint.UserName = devicename;

            bendpoint.ApType = aptype;
            bendpoint.ApAddr = appaddr;
            bendpoint.ApPassword = appwd;

            _logger.Info(string.Format("获取服务基础信息 {0} ", bendpoint));

            OnTaskDataEvent(bendpoint, EmUserUIState.Connecting, 1);
        }


        /// <summary>
        /// Picks and starts the next queued transfer, but only when nothing is currently
        /// transmitting, which keeps sending to one transfer at a time; bluestate 1 comes from a
        /// get-info reply or a finished transfer, 2 from a Wi-Fi reconnect or an accept.
        /// </summary>
        private void OnTaskDataEvent(ShareEndUser client, EmUserUIState state, int bluestate)
        {
            if (state == EmUserUIState.Connecting)
            {
                if (bluestate == 1 || bluestate == 2)//没有传输数据才处理
                {
                    // For example, with one transfer still Transmitting, TransingNum is 1, nothing
                    // new starts and the error line is logged.
                    if (Queue.TransingNum < 1)
                    {
                        var tran = Queue.PickNextTrans();
                        if (tran != null)
                        {
                            // Both branches start the same Wi-Fi send; only the log text differs,
                            // depending on whether a request was already sent for this transfer.
                            if (tran.HasAskTransQuest)
                            {
                                _logger.Info(string.Format("★发起文件重试的机会 {0}", tran));
                                //如果已经有传输请求传出(拒绝和同意)则继续原来的流程==>发送文件数据
                                WifiWraper.GetInstance().SendFileWithWifiNetty(tran);
                            }
                            else
                            {
                                _logger.Info("?自报家门");
                                //没有我自报家门的机会==>重新发送一条新的请求
                                _logger.Info(string.Format("重新发起请求[排队暂停] {0}", tran));

                                WifiWraper.GetInstance().SendFileWithWifiNetty(tran);
                            }
                        }
                        else
                        {
                            _logger.Info("?自报家门");
                            _logger.Info("重启连接,但是没有发现需要继续传的数据");
                        }
                    }
                    else
                    {
                        _logger.Error("传输已经有一个");
                    }
                }
            }
            else if (state == EmUserUIState.Connected)
            {
                if (Queue.TransingNum < 1)
                {
                    var tran = Queue.PickNextTrans();
                    if (tran != null)
                    {
                        _logger.Info(string.Format("★发送下一个文件 {0}", tran));
                        WifiWraper.GetInstance().SendFileWithWifiNetty(tran);
                    }
                    else
                    {
                        _logger.Info("★没有找到下一个需要发送的数据");
                    }
                }
            }
        }

        /// <summary>
        /// 客户端收到文件请求后的反馈
        /// </summary>
        /// <param name="btep">连接的Endpoint目标</param>
        public void OnMessageReviceRequest(ShareEndUser btep, string guid, string filename, long filesize, int count, string thumbnail,int action,EmGesture gestuer,string md5)
        {
            // The guid becomes the TransId that every later message uses to find this transfer, so
            // a request without one is dropped before anything is registered.
            if (string.IsNullOrEmpty(guid))
            {
                _logger.Error("guid is empty");
                return;
            }

            var client = btep;
            if (client == null)
            {
                _logger.Error("找不到接受对象");
                return;
            }
            
            //我同意的话
            PackageBase package = null;
            {
                // A count of 1 builds a single-file package that also records FileSize; any other
                // count builds a multi-file package of that size, for example count 3 gives
                // PacketMultiFile(3).
                if (count == 1)
                {
                    package = new PacketFile();
                    package.Name = filename;
                    package.Size = filesize;
                    ((PacketFile)package).FileSize = filesize;
                    // The thumbnail sent with the request wins; otherwise the last thumbnail the
                    // Bluetooth device saw is used, and if both are empty the icon stays unset.
                    if (!string.IsNullOrEmpty(thumbnail))
                    {
                        package.ICO = thumbnail;
                    }
                    else if (!string.IsNullOrEmpty(BlueToothDevice.GetInstance().lastThumbfile))
                    {
                        package.ICO = BlueToothDevice.GetInstance().lastThumbfile;
                    }
                    _logger.Info("set image  " + package.ICO);
                }
                else
                {
                    package = new PacketMultiFile(count);
                    package.Name = filename;
                    package.Size = filesize;
                    if (!string.IsNullOrEmpty(thumbnail))
                    {
                        package.ICO = thumbnail;
                    }
                    else if (!string.IsNullOrEmpty(BlueToothDevice.GetInstance().lastThumbfile))
                    {
                        package.ICO = BlueToothDevice.GetInstance().lastThumbfile;
                    }
                    _logger.Info("set image multi  " + package.ICO);
                }
            }

            //开始传输数据
            TransferInfo trInfo = new TransferInfo();
            // Marks this record as incoming, which DeleteTransFile relies on, since it only
            // deletes received files.
            trInfo.TransDir = EmTransDir.Revice;
            trInfo.EndUser = client;
            trInfo.Package = package;
            // The raw action number becomes EmTransAction; SaveAndOpen makes DoSenderFinished open
            // the file once it arrives.
            trInfo.TransAction = (EmTransAction)action;
            trInfo.PackageMd5 = md5;
            trInfo.TransGesture = gestuer;
            // 谁接收, 谁计算保存路径
            //
            if (string.IsNullOrEmpty(trInfo.SavePath))
            {
                if (count ==1)
                {
                    trInfo.SavePath = EvritraBusiness.GetLocalStorePath();
                }
                else
                {
                    trInfo.SavePath = EvritraBusiness.GetLocalStorePath();
                }
            }
            // Using the peer's guid as the local id lets later accept, cancel and progress
            // messages from the peer find this record.
            trInfo.TransId = guid;
            // Remembers the most recent incoming request.
            lastReventTran = trInfo;
            // Registered before the event fires, so a handler that accepts or rejects at once can
            // already find the transfer.
            Queue.Register(client.UserName, filename, trInfo);

            if (RevicedTransRequest != null)
            {
                RevicedTransRequest(trInfo);
            }
        }

        TransferInfo lastReventTran = null;

        /// <summary>
        /// 请求 接收端对传输进行反馈
        /// </summary>
        /// <param name="trInfo"></param>
        internal void SendReviceCanelTrans(TransferInfo trInfo)
        {
            // Tells the peer to cancel this transfer through the strategy, then deletes whatever
            // part of the received file exists on disk.
            _logger.Info(string.Format("取消文件Server cancel file {0}  {1}", trInfo.TranState,trInfo.Package.Name));
            if (trInfo.TranState != EmTransState.Transmitting && trInfo.TranState == EmTransState.WillTransmit)
            {
                _logger.Error(string.Format("The cancel item in error state {0}", trInfo.TranState));
            }
            transContext.SendCancelPackage(trInfo);
            // DeleteTransFile returns early for sent transfers, so only received data is removed.
            Instance.DeleteTransFile(trInfo);
            _logger.Info("删除传输文件");
        }

        /// <summary>
        /// 判断是否能从本地缓存直接读取传输
        /// </summary>
        /// <param name="trans"></param>
        /// <returns></returns>
        internal bool CanReadFromCache(TransferInfo trans)
        {
            //不支持多文件的MD5
            if (trans.Package is PacketMultiFile)
            {
                // Multi-file packages never reuse cached files, because there is no single MD5 to
                // check them against.
                return false; 
            }
            // Rejects a package name that would resolve outside the save folder, for example
            // "..\a.txt", before any path is built from it.
            if (!IsInsideFolder(trans.SavePath, trans.Package.Name))
            {
                _logger.Warn("文件名不在保存目录内 " + trans.Package.Name);
                return false;
            }
            // First tries a file from an earlier transfer found by the queue; if that copy cannot
            // be used, it falls back to checking the save folder itself.
            var fileLocation = _queue.FindHasTransedFile(trans);
            if (fileLocation != null)
            {
                if (_copyTransFile(fileLocation, trans))
                {
                    return true;
                }
            }

            // A file with the same name already in the save folder counts only when the sender
            // supplied an MD5 and it matches, and then it is used in place without copying.
            var readOnlyPath = Path.Combine(trans.SavePath, trans.Package.Name);
            if (!string.IsNullOrEmpty(trans.PackageMd5) && EvritraBusiness.GetMd5FromFile(readOnlyPath) == trans.PackageMd5)
            {
                //直接复制过去
                _logger.Info("read from app revice path");
                (trans.Package as PacketFile).FileFullPath = readOnlyPath;
                return true;
            }
            return false;
        }

        private static bool IsInsideFolder(string folder, string name)
        {
            // The root is normalized and given exactly one trailing separator, so "C:\Store"
            // becomes "C:\Store\" and "C:\StoreOther\a" does not match it; a null or empty folder
            // means the current directory.
            var root = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Path.Combine returns a rooted name unchanged, so an absolute name passes only if it
            // already lies under the root; the comparison ignores case.
            var full = Path.GetFullPath(Path.Combine(folder ?? string.Empty, name ?? string.Empty));
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 请求接受i接先已经审核, 信息传送给发送端
        /// </summary>
        internal void SendServerAcceptTrans(TransferInfo trans)
        {
            //判断文件是否存在, 如果已经存在则直接引导复制发送端
            _logger.Info("Server accept file " + trans.TransId);
            // When the file is already available locally, the transfer is finished on the spot:
            // DoSenderFinished runs while the record is still queued, then the peer is told to
            // cancel so it sends nothing, and the state is set to Finish.
            if (CanReadFromCache(trans))
            {
                _logger.Info("发现重复数据Md5,直接打开");
                DoSenderFinished(trans.TransId);
                transContext.SendCancelPackage(trans);
                trans.TranState = EmTransState.Finish;
                return;
            }

            // Otherwise the peer is told to start sending.
            transContext.SendAcceptPackage(trans);
        }

        /// <summary>
        /// Reuses a file from an earlier transfer only if its current MD5 still equals the new
        /// request's MD5; an earlier file with the same save path is shared by path, otherwise it
        /// is copied into the new save folder.
        /// </summary>
        private bool _copyTransFile(TransferInfo oldtransfer, TransferInfo trans)
        {
            if (oldtransfer.Package is PacketFile)
            {
                _logger.Info("单文件传递");
                var esPkg = oldtransfer.Package as PacketFile;
                var curPkg = trans.Package as PacketFile;
                // Recomputing the hash catches a file changed on disk since it was received, and
                // such a file is never reused.
                if (EvritraBusiness.GetMd5FromFile(esPkg.FileFullPath) != trans.PackageMd5)
                {
                    _logger.Warn("文件被篡改 无法复制或继续使用 "+esPkg.FileFullPath);
                    return false;
                }
                //相等的话, 设置到文件中
                if (oldtransfer.SavePath == trans.SavePath)
                {
                    curPkg.FileFullPath = esPkg.FileFullPath;
                    return true;
                }
                //复制文件
                if (!IsInsideFolder(trans.SavePath, trans.Package.Name))
                {
                    return false;
                }
                // File.Copy without overwrite throws if the destination already exists, and that
                // exception is not caught here, so it reaches the caller.
                curPkg.FileFullPath = EvritraBusiness.GetLocalStorePath(trans.SavePath, trans.Package.Name);
                trans.SetCurFile(0, curPkg.FileFullPath);
                File.Copy(esPkg.FileFullPath,curPkg.FileFullPath);
                return true;
            }
            else
            {
                //多文件复制
                _logger.Info("多文件传递不支持");
                // For multi-file packages a matching save path counts as reusable without setting
                // any file path, and anything else needs a fresh transfer.
                if (oldtransfer.SavePath == trans.SavePath)
                {
                    return true;
                }
                _logger.Warn("无法确认此批文件的md5 等多个文件的合法行, 请重新传输");
                return false;
            }
        }

        /// <summary>
        /// 请求拒绝接受传输请求
        /// </summary>
        /// <param name="trans"></param>
        internal void SendServerRejectTrans( TransferInfo trans)
        {
            // Tells the peer the request was refused; the local record is not unregistered here.
            _logger.Info("Server reject file " + trans.TransId);
            transContext.SendRejectPackage(trans);
        }

        /// <summary>
        /// 打断传输情况
        /// </summary>
        public void BreakTrans(TransferInfo trInfo, EmTransState state)
        {
        }

        /// <summary>
        /// Forwards byte progress for one file of a transfer to its record; an unknown id is
        /// ignored.
        /// </summary>
        public void NotifyReviceFileDataChanged(string id, string filename, Int64 fileallbyte, Int64 cnd, int index, int total)
        {
            var trans = _queue.Find(id);
            if (trans != null)
            {
                trans._SocketSendClient_OnProcessChange(fileallbyte, cnd, index, total);
            }
        }

        /// <summary>
        /// 接收端接受文件完毕后通知
        /// </summary>
        /// <param name="id"></param>
        /// <param name="ret"></param>
        public void NotifyReviceFileResult(string id, int ret, int index, int total)
        {
            // Called when one file of a received transfer ends; index is zero-based, and the whole
            // transfer is finalized only after the last file, for example index 2 of total 3.
            var trans = _queue.Find(id);
            if (trans == null)
            {
                _logger.Info("文件完成没有找到" + id + " ");
                // When exactly one transfer is queued, its id is logged to help match a mismatched
                // id.
                if (_queue.Count == 1)
                {
                    _logger.Debug("实际是 " + _queue.GetAllTrans()[0].TransId + " ");
                }
                return;
            }
            _logger.Info(string.Format("NotifyReviceFileResult {0}  {1}  本次接受{2}/{3} {4} {5}", id,ret,index,total,trans.TempSaveFile,trans.SavePath)) ;
            
            //获取完成的结果取消后缀名
            if (ret == 0 && trans.TempSaveFile.EndsWith(".temp") && File.Exists(trans.TempSaveFile))
            {
                var realFile = EvritraBusiness.FileRecoveryTempFile(trans.TempSaveFile);
                if (string.IsNullOrEmpty(realFile))
                {
                    _logger.Error("change name failed " + trans.TempSaveFile +" "+ realFile);
                }
                else
                {
                    // A single-file package keeps any path already set, while a multi-file package
                    // records the renamed path at this file's index.
                    if (trans.Package is PacketFile)
                    {
                        var package = trans.Package as PacketFile;
                        if (string.IsNullOrEmpty(package.FileFullPath))
                        {
                            package.FileFullPath = realFile;
                        }
                    }
                    else if (trans.Package is PacketMultiFile)
                    {
                        var package = trans.Package as PacketMultiFile;
                        package.SetFullPathName(index, realFile);
                    }
                }
            }
            // After the result handler runs, the same record is given Finish with a time on
            // success or NetError on failure, so that is the state it ends with.
            if (total == index + 1)
            {
                _SocketReviceClient_OnResult(trans, ret);
                if (ret == 0)
                {
                    trans.TranState = EmTransState.Finish;
                    trans.FinishTime = DateTime.Now;
                }
                else
                {
                    trans.TranState = EmTransState.NetError;
                }
            }
        }

        /// <summary>
        /// Any non-zero result is reported as a full disk, and both outcomes go through the shared
        /// finish or fail path, which unregisters the transfer.
        /// </summary>
        private void _SocketReviceClient_OnResult(TransferInfo trinfo, int ret)
        {
            if (ret == 0)
            {
                _logger.Info("_SocketSendClient_OnResult [接受]传输完成");
                trinfo.TranState = EmTransState.Finish;
                trinfo.FinishTime = DateTime.Now;
                TransManager.Instance.DoSenderFinished(trinfo.TransId);
            }
            else
            {
                _logger.Info("_SocketSendClient_OnResult [接受]传输失败");
                trinfo.TranState = EmTransState.DiskFullError;
                TransManager.Instance.DoSenderFailed(trinfo.TransId, EmTransState.DiskFullError);
                _logger.Info("_SocketSendClient_OnResult[接受]传输失败over");
            }
        }

        /// <summary>
        /// Handles the peer joining over Wi-Fi: the Bluetooth address, logged in hex, identifies
        /// the endpoint, and queued sending resumes with bluestate 2.
        /// </summary>
        internal void OnWifiClientConnect(ulong blueaddr, int flag, string info)
        {
            _logger.Info("OnWifiClientConnect join in " + blueaddr.ToString("X"));
            _queue.GetWillPostData();

            // Without a known Bluetooth connection for that address nothing can be resumed, so the
            // event is dropped.
            var ep = BlueToothDevice.BlueConns.Find(blueaddr);
            if (null == ep)
            {
                _logger.Error("找不到对应的蓝牙地址 " + blueaddr.ToString("X"));
                return;
            }
            _logger.Info("Client reconnect");

            OnTaskDataEvent(ep, EmUserUIState.Connecting, 2);
        }
        internal void OnWifiClientDisConnect(ulong blueaddr, int flag, string info)
        {
        }
        internal void OnBlueToothError(string sessionid, ShareEndUser _enduser)
        {
        }
        /// <summary>
        /// When only the command channel drops, a reconnect of that channel is scheduled 1800 ms
        /// later from the UI dispatcher.
        /// </summary>
        internal void OnWifiCmdChannelError_Only(string sessionid, ShareEndUser _enduser)
        {
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                _logger.Info(sessionId + " 单独断开了协议通道, 尝试重连 ");
                DelayWorker.DelayInvoke(1800, new Action(() =>
                {
                    WifiWraper.GetInstance().ConnectAdapter_CmdServer(_enduser);
                }));
            }));
        }
        internal void OnWifiCmdChannelError(string sessionid, ShareEndUser _enduser)
        {
            // The session id is captured now and compared after the delay; if ReConnecting created
            // a new session in those 1800 ms, this error belongs to the old connection and is
            // ignored.
            var localid = sessionId;
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                _logger.Info(localid + " 网络已经断开 2.0 ");
                DelayWorker.DelayInvoke(1800, new Action(() =>
                {
                    _logger.Info(string.Format("{0} 网络已经断开 2.1 {1}", localid, _enduser.ConntionState));
                    if (Instance.SessionId != localid) // 有新的连接建立了
                    {
                        _logger.Info("Session changed cancel event " + localid + " " + Instance.SessionId);
                        return;
                    }   //如果已经是主动断开状态了不要二次发送断开命令,会进入死锁
                    // None is the state set when the phone itself ordered the disconnect and
                    // teardown already ran, so nothing more is done.
                    if (_enduser.ConntionState == EmConnState.None)
                    {
                        return;
                    }
                    // DisConnecting means this side started the disconnect, so teardown is left to
                    // that path and only the status is reported below.
                    if (_enduser.ConntionState != EmConnState.DisConnecting)//主动停止状态
                    {
                        _enduser.ConntionState = EmConnState.Wifi_ConnectError;

                        // If Bluetooth is still up, the peer is told to disconnect and given 100
                        // ms to receive it before the link is closed; the file server stops and
                        // the queue is cleared, and the Wi-Fi server stops only if the network
                        // changed.
                        if (_enduser.BlueClient.IsConnected == true)
                        {
                            _logger.Debug("网络异常, 同步断开蓝牙");
                            BlueToothDevice.GetInstance().SendMessage(_enduser, BuildDisconnectMsg());
                            System.Threading.Thread.Sleep(100);
                            BlueToothDevice.GetInstance().DisConnect(_enduser);
                            _logger.Debug("Net error break ");
                            WifiWraper.GetInstance().StopFileTransServer();
                            Queue.ClearAll();
                            if ( WifiWraper.GetInstance().IsNetChanged )
                            {
                                WifiWraper.GetInstance().StopWifiServer();
                            }
                        }
                    }
                    _logger.Info(string.Format("网络已经断开 3(delay ){0} {1}", _enduser.ConntionState, _enduser.UserState));
                    // The status is reported in every case that reaches here, including the
                    // local-disconnect case.
                    CommunicationLayer.Instance.FireConnectStatusChanged(_enduser, _enduser.UserState);
                }));
            }));
        }

        //构建的断开连接数据包
        public string BuildDisconnectMsg()
        {
            // The disconnect message carries SDL_OVER, which the receiving side treats as a remote
            // disconnect, plus this host's name and Wi-Fi address.
            JObject job = new JObject();
            job["type"] = (int)NDataType.DISCONNECT_REQUEST;
            job["status"] = (int)SdlAction.SDL_OVER;
            job["name"] = EvritraBusiness.GetDeviceName();
            job["wifiaddr"] = EvritraBusiness.LocalWifiAddr;
            return job.ToString(Formatting.None);
        }

        //业务层面调用断开连接
        internal async void DoUserDisconnected(ShareEndUser device)
        {
            // Fire-and-forget disconnect: the Bluetooth message is sent only in states where that
            // link can carry it, the command channel always gets it, and the 600 ms wait gives the
            // messages time to leave before every channel is closed.
            _logger.Info( string.Format("DisConnect curr state is when connected {0}", device.ConntionState));
            var msg = BuildDisconnectMsg();
            if (device.ConntionState == EmConnState.BlueTooth_Connecting || device.ConntionState == EmConnState.BlueTooth_ConnectFailed)
            {
                _logger.Info(string.Format("未连接不发送指令 ={0}", device.ConntionState));
            }
            else if (device.ConntionState == EmConnState.BlueTooth_Connected || device.ConntionState == EmConnState.Wifi_PreConnect || device.ConntionState == EmConnState.Wifi_Connecting)
            {
                BlueToothDevice.GetInstance().SendMessage(device, msg);
            }
            WifiWraper.GetInstance().CommandChnlSendMsg(device, msg);
            // Setting DisConnecting before the wait makes a command-channel error raised by this
            // teardown skip its own disconnect path.
            device.ConntionState = EmConnState.DisConnecting;
            await Task.Delay(600);

            DisposeAllDevice(device);
        }

        //连接过程中取消连接
        internal async void DoUserCancelConnecting(ShareEndUser device)
        {
            // Cancels a connection still in progress: the state is marked as cancelled by this
            // side first, the disconnect goes over Bluetooth only, and teardown follows 600 ms
            // later.
            _logger.Info(string.Format("DisConnect curr state is on connecting {0}", device.ConntionState));
            device.ConntionState = EmConnState.DisConnecting;
            device.UserState = EmUserUIState.ConnectCancelByMySelf;
            var msg = BuildDisconnectMsg();
            BlueToothDevice.GetInstance().SendMessage(device, msg);
            await Task.Delay(600);
            DisposeAllDevice(device);
        }

        /// <summary>
        /// Full teardown in a fixed order: Bluetooth link, command channel, file server, Wi-Fi
        /// server, then every queued transfer is cleared.
        /// </summary>
        internal void DisposeAllDevice(ShareEndUser device)
        {
            _logger.Info(string.Format("释放所有连接 {0} {1} {2}", device, device.ConntionState, device.UserState));
            BlueToothDevice.GetInstance().DisConnect(device);
            WifiWraper.GetInstance().CommandChnlDisConnect(device);
            WifiWraper.GetInstance().StopFileTransServer();
            WifiWraper.GetInstance().StopWifiServer();
            Queue.ClearAll();
        }

        ///
        //trans callback block
        ///////////////////////////////////

        /// <summary>
        /// 发送端准备传输蓝牙 sendstring 控制方式
        /// 接收端应答了传输, 需要在此处理
        /// </summary>
        void OnMessageAcceptResponse_Blue(TransferInfo trinfo)
        {
            // Once the receiver agrees, the file goes out over the Wi-Fi path.
            _logger.Info("[发送端 ]收到接受端同意的消息 " + trinfo.ToString());
            WifiWraper.GetInstance().SendFileWithWifiNetty(trinfo);
        }

        /// <summary>
        /// 显示上, 可以使用统一的代码直接反馈
        /// </summary>
        /// <param name="guid"></param>
        void OnMessageBDataResponse(ShareEndUser bendpoint,string guid, string filename, int fileindex, int filecount, string filedata)
        {
            //发包以及收包理解考虑到谁发送谁接收的问题;
            var eduser = bendpoint.UserName;
            // Receives one Base64 block of a file sent over Bluetooth and writes it to the
            // transfer's saver; blocks are numbered from 0, so with filecount 4 block 3 closes the
            // file, marks it finished and unregisters it.
            var trInfo = _queue.Find(guid);
            var temppath = trInfo.SavePath;
            var blueSaver = trInfo.TempCreateBlueSaver(temppath, filecount);
            _logger.Info("准备写入文件" + temppath);
            byte[] filedatabyte = EvritraBusiness.GetBase64Btye(filedata);
            blueSaver.WriteBlock(filedatabyte);
            //判断是否文件完结
            if (fileindex == filecount - 1)
            {
                ///确定写入完成，需要同步到磁盘
                blueSaver.Close();
                blueSaver = null;
                trInfo.TranState = EmTransState.Finish;
                trInfo.FinishTime = DateTime.Now;
                _queue.UnRegister(trInfo.TransId);
            }
            else
            {
                // Any block before the last is followed by a request for block fileindex + 1,
                // which keeps the exchange going one block at a time.
                _logger.Info("请求下一个文件" + temppath);
                //继续请求下一个包
                JObject job = new JObject();
                job["type"] = (int)NDataType.B_FILE_N_PACK_REQ;
                job["uuid"] = guid;
                job["filename"] = filename;
                job["fileindex"] = fileindex + 1;
                job["filecount"] = filecount;
                string msg = job.ToString(Formatting.None);
                //原值返回, 显示层面的ID与原值相同
                BlueToothDevice.GetInstance().SendMessage(bendpoint, msg);
            }
        }

        /// <summary>
        /// 返回一个文件的请求的下一个文件
        /// </summary>
        /// <param name="trInfo"></param>
        /// <param name="fileindex"></param>
        /// <param name="client"></param>
        void OnMessageBDataMoreRequest(TransferInfo trInfo,int fileindex, ShareEndUser client)
        {
            //real file is or not ok
            var readSender = trInfo.TempCreateBlueSender("exit_file");

            // Answers the peer's request for one block with that block in Base64, its index and
            // the block count, so the peer knows when to stop asking.
            JObject job = new JObject();
            job["type"] = (int)NDataType.B_FILE_N_PACK_RES;
            job["uuid"] = trInfo.TransId;
            job["filename"] = readSender.FileName;
            job["fileindex"] = fileindex;
            job["filecount"] = readSender.MaxBlockCount;
            job["filedata"] = EvritraBusiness.GetBase64FromBS(readSender.ReadBlock(fileindex));
            string msg = job.ToString(Formatting.None);
            BlueToothDevice.GetInstance().SendMessage(client, msg);
            // After the last block goes out, for example index 3 of a 4-block file, the transfer
            // is treated as finished on this side.
            if (fileindex + 1 == readSender.MaxBlockCount)
            {
                DoSenderFinished(trInfo.TransId);
            }
        }

        /// <summary>
        /// 完成文件传输
        /// </summary>
        /// <param name="guid"></param>
        public void DoSenderFinished(string guid)
        {
            // Shared by both directions; an id that is no longer queued is ignored, so a second
            // finish for the same transfer does nothing.
            var CurrentTransferInfo = _queue.Find(guid);
            if (CurrentTransferInfo != null)
            {
                _logger.Info( string.Format("DoSenderFinished {0} {1} ", CurrentTransferInfo,CurrentTransferInfo.TransDir));
                {
                    CurrentTransferInfo.TranState = EmTransState.Finish;
                    CurrentTransferInfo.FinishTime = DateTime.Now; 
                    // The user's list and icon are updated and the record is unregistered before
                    // the next transfer is chosen, so TransingNum no longer counts it.
                    CurrentTransferInfo.EndUser.TransFinish(CurrentTransferInfo);
                    CurrentTransferInfo.EndUser.UpdateIconState();
                    _queue.UnRegister(guid);
                    // Choosing the next transfer is queued on the UI dispatcher instead of running
                    // inside this call.
                    Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        _logger.Info( "传输完下一个?"  );
                        OnTaskDataEvent(CurrentTransferInfo.EndUser,EmUserUIState.Connected,1);
                    }));

                    // Only SaveAndOpen transfers are opened; a single file prefers its save-as
                    // name and falls back to the full path.
                    if (CurrentTransferInfo.TransAction == EmTransAction.SaveAndOpen)
                    {
                        var filepacket = CurrentTransferInfo.Package as PacketFile;
                        if (filepacket != null)
                        {
                            var openfiles = CurrentTransferInfo.SaveAsFileName;
                            if (String.IsNullOrEmpty(openfiles))
                            {
                                openfiles = filepacket.FileFullPath;
                            }
                            _logger.Info( "打开文档 " + openfiles);
                            EvritraBusiness.ModifyFileReadOnly(openfiles);

                            EvritraBusiness.OpenFile(openfiles);
                        }

                        // 打开文件夹
                        else
                        {
                            // Any package that is not a single file is handled as a multi-file
                            // package, and only its first inner file is opened, and only if it
                            // exists on disk.
                            var filecountpkg = CurrentTransferInfo.Package as PacketMultiFile;
                            if (filecountpkg.InnerFiles.Count > 0)
                            {
                                var first = filecountpkg.InnerFiles[0].FileFullPath;
                                if (File.Exists(first))
                                {
                                    EvritraBusiness.OpenFile(first);
                                }
                            }
                            else
                            {
                                _logger.Info( "multifile count is null");
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Calls to this method are removed from builds that do not define DEBUG.
        /// </summary>
        [Conditional("DEBUG")]
        private void DebugList()
        {
            foreach (var trans in _queue.GetAllTrans())
            {
                _logger.Debug(string.Format("debug list item {0} {1}", trans, trans.TranState));
            }
        }

        /// <summary>
        /// 发送端失败了
        /// </summary>
        /// <param name="guid"></param>
        public void DoSenderFailed(string guid, EmTransState failed)
        {
            // Marks a transfer as failed with the given state, unless it was already canceled; it
            // is then reported finished to its user and unregistered, and an unknown id is
            // ignored.
            var itemTrans = _queue.Find(guid);
            if (itemTrans != null)
            {
                _logger.Info(string.Format("OnSenderFailed {0} cur:{1}", failed, itemTrans.TranState));
                //如果是取消状态, 不显示为传输失败
                if (itemTrans.TranState == EmTransState.Cancel)
                {
                    itemTrans.TranState = EmTransState.Cancel;
                }
                else
                {
                    itemTrans.TranState = failed;
                }
                itemTrans.EndUser.TransFinish(itemTrans);
                itemTrans.EndUser.UpdateIconState();
                _queue.UnRegister(guid);
            }
        }

        /// <summary>
        /// The peer refused the request: the record is marked Refuse, the user is told, and it is
        /// unregistered.
        /// </summary>
        public void OnMessageRejectResponse(string guid)
        {
            var itemTrans = _queue.Find(guid);
            if (itemTrans != null)
            {
                itemTrans.TranState = EmTransState.Refuse;
                itemTrans.EndUser.TransReject(itemTrans);
                _queue.UnRegister(guid);
            }
        }

        /// <summary>
        /// The peer canceled: the record is unregistered first, then RevicedTransCancel gets the
        /// removed record.
        /// </summary>
        private void OnMessageCancel(string guid)
        {
            var itemTrans = _queue.Find(guid);
            if (itemTrans != null)
            {
                itemTrans.TranState = EmTransState.Cancel;
                itemTrans.EndUser.TransCancel(itemTrans);
                _queue.UnRegister(guid);

                if (this.RevicedTransCancel != null)
                {
                    RevicedTransCancel(itemTrans);
                }
            }
        }

        private void ParseMessage_Setting(ShareEndUser bendpoint, JObject job)
        {
            // Copies every field except "type" as text, so numbers and objects arrive as their
            // JSON string forms; the change is raised on the UI dispatcher.
            Dictionary<string, string> dic = new Dictionary<string, string>();
            foreach (var item in job)
            {
                if (item.Key == "type")
                {
                    continue;
                }
                dic.Add(item.Key, item.Value.ToString());
            }

            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                {
                    _logger.Info("收到setting 参数等信息");
                    CommunicationLayer.Instance.FireOnSettingConfigChanged(dic);
                }));
        }

        private void ParseMessage_SDL_DisconnectRequest(ShareEndUser bendpoint, JObject job)
        {
            // Reading "status" throws if the field is missing, which the message dispatcher's
            // catch logs.
            var status = job["status"].Value<int>();
            if (status == (int)SdlAction.SDL_DISCONNECT)
            {
                _logger.Info("手机端中断连接");
                // SDL_DISCONNECT sets None before teardown, which makes any later command-channel
                // error handler stop early.
                bendpoint.ConntionState = EmConnState.None;
                DisposeAllDevice(bendpoint);
            }
            else if (status == (int)SdlAction.SDL_OVER)
            {
                // SDL_OVER reports the remote disconnect to the UI first, and teardown runs 500 ms
                // later.
                _logger.Info(string.Format("对方中断了连接 2-3 {0}", bendpoint.ConntionState));
                bendpoint.ConntionState = EmConnState.DisConnecting;
                bendpoint.UserState = EmUserUIState.DisConnectRemote;
                CommunicationLayer.Instance.FireConnectStatusChanged(bendpoint, EmUserUIState.DisConnectRemote);
                DelayWorker.DelayInvoke(500, new Action(() =>
                {
                    DisposeAllDevice(bendpoint);
                }));
            }
            else
            {
                _logger.Error("not support" + job.ToString());
            }
        }
        /// <summary>
        /// Both SDL file wrappers pass the message on unchanged to the general handlers.
        /// </summary>
        private void ParseMessage_SDL_FileResponse(ShareEndUser bendpoint, JObject job)
        {
            ParseMessage_Response(bendpoint, job);
        }

        private void ParseMessage_SDL_FileRequest(ShareEndUser bendpoint, JObject job)
        {
            ParseMessage_Request(bendpoint, job);
        }

        private void ParseMessage_Blue_Conn(ShareEndUser enduser, JObject job)
        {
            // Fields missing from the get-info request keep empty or zero defaults.
            var devicename = "";
            var iconjpg = "";
            var wifiserver = "";
            string apaddr = string.Empty;
            string appwd = string.Empty;
            int aptype = 0;
            if (job["devicename"] != null)
            {
                devicename = job["devicename"].Value<string>();
            }
            if (job["ico"] != null)
            {
                iconjpg = job["ico"].Value<string>();
            }
            if (job["wifiserver"] != null)
            {
                wifiserver = job["wifiserver"].Value<string>();
            }
            // SharedP2POwner
            if (job["aptype"] != null)
            {
                aptype = job["aptype"].Value<int>();
            }
            if (job["apaddr"] != null)
            {
                apaddr = job["apaddr"].Value<string>();
            }
            if (job["appwd"] != null)
            {
                appwd = job["appwd"].Value<string>();
            }
            var  bendpoint = enduser;
            if (bendpoint != null)
            {
                bendpoint.UserName = devicename;
                bendpoint.UserIcon = iconjpg;
                bendpoint.WifiDirectAddr = wifiserver;
                bendpoint.ApType = aptype;
                bendpoint.ApAddr = apaddr;
                bendpoint.ApPassword = appwd;
            }
            // The reply goes out even when no endpoint was passed in.
            OnMessageGetInfoRequest(bendpoint);
        }

        private void ParseMessage_Request(ShareEndUser bendpoint, JObject job)
        {
            // Defaults for missing fields: count 1 means a single file, action 0, and a drag
            // gesture.
            var filename = string.Empty;
            var filesize = 0L;
            var count = 1;
            string guid = string.Empty;
            string thumbnail = string.Empty;

            int action =0;
            EmGesture gestuer = EmGesture.Drag;
            string md5 = string.Empty;

            if (job["uuid"] != null)
            {
                guid = job["uuid"].Value<string>();
            }
            if (job["filename"] != null)
            {
                filename = job["filename"].Value<string>();
            }
            if ( job["action"] != null)
            {
                action = job["action"].Value<int>();
            }
            if (job["filesize"] != null)
            {
                filesize =job["filesize"].Value<long>();
            }
            if (job["count"] != null)
            {
                count = job["count"].Value<int>();
            }

            _logger.Info(string.Format("[接收端]tranfilerequest: {0} {1} {2} {3}", guid, filename, filesize, count));
            // thumbnail
            if (job["thumbnail"] != null)
            {
                // The Base64 thumbnail is turned into a local thumbnail reference before the
                // request is built.
                thumbnail = EvritraBusiness.ConvertBaseb4ToThumb( job["thumbnail"].Value<string>());
            }

            if ( job["gesture"] != null)
            {
                gestuer = (EmGesture)job["gesture"].Value<int>();
            }
            if (job["md5"] != null)
            {
                md5 = job["md5"].Value<string>();
            }

            // All parsed values go to OnMessageReviceRequest, which registers the transfer and
            // raises RevicedTransRequest.
            OnMessageReviceRequest(bendpoint, guid, filename, filesize, count, thumbnail,action, gestuer,md5);
        }

        private void ParseMessage_Response(ShareEndUser bendpoint, JObject job)
        {
            // Status codes: 1 accepted, 2 rejected, 3 canceled; other values are ignored, and a
            // missing status throws into the dispatcher's catch.
            int status = job["status"].Value<int>();
            if (status == 2)
            {
                _logger.Info("服务器端已拒绝2");
                var uuid = string.Empty;
                if (job["uuid"] != null)
                {
                    uuid = job["uuid"].Value<string>();
                }
                OnMessageRejectResponse(uuid);
            }
            else if (status == 3)
            {
                _logger.Info("tranfilecancel:对方已经中断传输");
                var uuid = string.Empty;
                if (job["uuid"] != null)
                {
                    uuid = job["uuid"].Value<string>();
                }
                OnMessageCancel(uuid);
            }
            else if (status == 1)
            {
                _logger.Info("s_trans_accept:服务器端已允许2");
                var uuid = string.Empty;
                if (job["uuid"] != null)
                {
                    uuid = job["uuid"].Value<string>();
                }
                // An accept can arrive after the transfer was already released, in which case it
                // is only logged.
                var trans = _queue.Find(uuid);
                if (null == trans)
                {
                    _logger.Info("超时失败,没有找到原来的trans, 有可能是已经释放");
                    return ;
                }
                // After the strategy reacts to the accept, queued sending is resumed, which starts
                // nothing if a transfer is already transmitting.
                transContext.OnMsgFileAccepted(trans);
                OnTaskDataEvent(trans.EndUser, EmUserUIState.Connected, 2);
            }
        }


        private void TransManager_OnRevCommandData(ShareEndUser user, string data)
        {
            if (IsLogDetail)
            {
                _logger.Info("..Command channel revivce mesg.." + EvritraBusiness.StringCut(data, 20));
            }
            TransManager_OnSeriveOrClientReviceData(user, data);
        }

        /// <summary>
        /// Removes the local file of a received transfer; sent transfers return at once so the
        /// sender's source file is never deleted.
        /// </summary>
        internal void DeleteTransFile(TransferInfo trans)
        {
            if (trans.TransDir == EmTransDir.Send)
            {
                return;
            }
           var package =  trans.Package;
            if (package is PacketMultiFile)
            {
                // For multi-file packages only the current file is deleted, and any delete error
                // is logged instead of thrown.
                var p0 = (package as PacketMultiFile).CurrentFileFullPath;
                try
                {
                    _logger.Info("删除传输文件" + p0);
                    if (!string.IsNullOrEmpty(p0))
                    {
                        File.Delete(p0);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                }
            }
            else if (package is PacketFile)
            {
                var p1 = (package as PacketFile).FileFullPath;
                try
                {
                    _logger.Info("删除传输 文件" + p1);
                    if (!string.IsNullOrEmpty(p1))
                    {
                        File.Delete(p1);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                }
            }

        }

        /// <summary>
        /// Whether the P2P link should stay up, taken from the "alive" field of an accepted connect
        /// response; it is false until such a response arrives.
        /// </summary>
        public bool p2pAlive = false;
        public bool IsKeepP2PAlive()
        {
            return p2pAlive;
        }

        /// <summary>
        /// blueserver 和客户端 都会使用
        /// </summary>
        /// <param name="bendpoint"></param>
        /// <param name="clentdata"></param>
        void TransManager_OnSeriveOrClientReviceData(ShareEndUser bendpoint, string clentdata)
        {
            // Every message from Bluetooth server, Bluetooth client or the Wi-Fi command channel
            // is handled here, and the try/catch keeps a bad message from escaping into the
            // channel's receive callback.
            if (IsLogDetail)
            {
                _logger.Debug("OnSeriveReviceData  " + EvritraBusiness.StringCut(clentdata, 250));
            }
            try
            {
                var job = JObject.Parse(clentdata);
                // A message without "type" cannot be routed and is dropped.
                if (job["type"] == null)
                {
                    _logger.Error("json 不带type ");
                    return;
                }
                var ntype = job["type"].Value<int>();
                //在discoveryjob 中使用getstatus命令控制,增加相应的代码
                if (ntype == (int)NDataType.B_WLB_GETINFO_REQUEST)
                {
                    if ( IsLogDetail)
                    {
                        _logger.Info("更新getinfo的信息 " + clentdata);
                    }
                    ParseMessage_Blue_Conn(bendpoint, job);
                }
                else if (ntype == (int)NDataType.CONNECT_RESPONSE)//0是request请求
                {
                    // A connect response carrying "p2pAddr" is the phone accepting a P2P
                    // connection; without it the message is the screen-copy hello response handled
                    // by the strategy.
                    if (job.ContainsKey("p2pAddr"))
                    {
                        int status = job["status"].Value<int>();
                        //ACCEPT
                        if ((int)SdlAction.SDL_ACCEPT == status)
                        {
                            //share p2p逻辑
                            if (job.ContainsKey("alive"))
                            {
                                p2pAlive = job["alive"].Value<bool>();
                            }

                            //如果手机是兼容模式P2P的模式, 停止owner状态fallback
                            if (EvritraBusiness.CompatOldPhoneP2p)
                            {
                                // In compatibility mode the PC-hosted P2P fallback is stopped,
                                // because the phone acts as owner.
                                WifiDirectServer.Instance.PcHostStop();
                            }
                            EvritraBusiness.PhoneAsP2POwner = true;

                            string p2paddr = job["p2pAddr"].Value<string>();
                            var ipaddr = CommunicationLayer.ConvertToRealAddr(bendpoint.WifiAddrUInt);
                            _logger.Debug(string.Format("收到ACCEPTED: {0} {1}, keep p2p alive:{2}", ipaddr,p2paddr, p2pAlive));

                            // Order matters here: the target is reset and the UI shows the
                            // confirmed state before the Wi-Fi Direct server gets the address and
                            // starts for this endpoint.
                            DiscoveryWrapper.GetInstance().ResetTargetDevice();
                            bendpoint.UserState = EmUserUIState.ConnectConfirmed;
                            CommunicationLayer.Instance.FireConnectStatusChanged(bendpoint, EmUserUIState.ConnectConfirmed);
                            WifiWraper.GetInstance().RestUpdateConfirm();
                            WifiDirectServer.Instance.setTargetWifiAddr(p2paddr);
                            WifiDirectServer.Instance.Start(bendpoint);
                            lastTargetDevice = p2paddr;
                        }
                        else
                        {
                            _logger.Error(string.Format("unknow state {0}", status));
                        }
                    }
                    else
                    {
                        if (IsLogDetail)
                        {
                            _logger.Debug("收到SDLHelloResp " + clentdata);
                        }
                        (transContext as TransMngScreenCopy).ParseMessage_SDLHelloResp(bendpoint, job);
                    }
                }
                else if (ntype == (int)NDataType. PROTOCOL_HEART_PACKAGE)
                {
                    // Heartbeats are answered on the command channel with the same type and the
                    // current short time.
                    var respjob = "{\"type\":" + (int)NDataType.PROTOCOL_HEART_PACKAGE + ",\"time\":\"" + DateTime.Now.ToShortTimeString() + "\"}";
                    bendpoint.CmdChannel.SendText(respjob);
                    if (IsLogDetail)
                    {
                        _logger.Info(respjob);
                    }
                }
                else if (ntype == (int)NDataType.CLIENT_REQUEST)//request请求
                {
                    ParseMessage_SDL_FileRequest(bendpoint, job);
                }
                else if (ntype == (int)NDataType.SERVER_RESPONSE)
                {
                    if (IsLogDetail)
                    {
                        _logger.Debug("收到sdl file Response " + clentdata);
                    }
                    ParseMessage_SDL_FileResponse(bendpoint, job);
                }
                else if (ntype == (int)NDataType.DISCONNECT_REQUEST)
                {
                    if (IsLogDetail)
                    {
                        _logger.Debug("收到手机断开连接请求 " + clentdata);
                    }
                    ParseMessage_SDL_DisconnectRequest(bendpoint, job);
                }
                else if (ntype == (int)NDataType.CLIENT_RESPONSE)
                {
                    if (IsLogDetail)
                    {
                        _logger.Debug("收到Response " + clentdata);
                    }
                    ParseMessage_Response(bendpoint, job);
                }
                else if (ntype == (int)NDataType.SERVER_CLIENT_REQUEST)
                {
                    if ( IsLogDetail)
                    {
                        _logger.Debug("收到Request " + clentdata);
                    }
                    ParseMessage_Request(bendpoint, job);
                }
                else if (ntype == (int)NDataType.SETTING_REQUEST)
                {
                    if (IsLogDetail)
                    {
                        _logger.Debug("收到Setting " + clentdata);
                    }
                    ParseMessage_Setting(bendpoint, job);
                }
                else if (ntype == (int)NDataType.B_FILE_N_PACK_REQ)//上传下一个包
                {
                    _logger.Info("revice trans_file_data_reqn");
                    var devicename = "";
                    var uuid = "";
                    var filename = "";
                    int fileindex = 0;
                    int filecount = 1;

                    if (job["devicename"] != null)
                    {
                        devicename = job["devicename"].Value<string>();
                    }
                    if (job["uuid"] != null)
                    {
                        uuid = job["uuid"].Value<string>();
                    }
                    if (job["filename"] != null)
                    {
                        filename = job["filename"].Value<string>();
                    }
                    if (job["fileindex"] != null)
                    {
                        fileindex = job["fileindex"].Value<int>();
                    }
                    if (job["filecount"] != null)
                    {
                        filecount = job["filecount"].Value<int>();
                    }

                    // Requests for a transfer that is no longer queued are dropped.
                    var trans = _queue.Find(uuid);
                    if (trans == null)
                    {
                        _logger.Info("Can find transferInfo");
                        return;
                    }
                    OnMessageBDataMoreRequest(trans, fileindex, bendpoint);
                }
                else if (ntype == (int)NDataType.B_WLB_GETINFO_2RESPON)//原来的get info response
                {
                    var devicename = "";
                    var ico = "";
                    var wifiserver = "";
                    string apaddr = string.Empty;
                    string appwd = string.Empty;
                    int aptype = 0;

                    if (job["devicename"] != null)
                    {
                        devicename = job["devicename"].Value<string>();
                    }
                    if (job["ico"] != null)
                    {
                        ico = job["ico"].Value<string>();
                    }
                    if (job["wifiserver"] != null)
                    {
                        wifiserver = job["wifiserver"].Value<string>();
                    }

                    if (job["aptype"] != null)
                    {
                        aptype = job["aptype"].Value<int>();
                    }
                    if (job["apaddr"] != null)
                    {
                        apaddr = job["apaddr"].Value<string>();
                    }
                    if (job["appwd"] != null)
                    {
                        appwd = job["appwd"].Value<string>();
                    }

                    OnMessageGetInfoResponse(bendpoint, devicename, ico, wifiserver,aptype,apaddr,appwd);
                }
                else if (ntype == (int)NDataType.B_FILE_N_PACK_RES)
                {
                    var filename = "";
                    var uuid = "";
                    int fileindex = 0;
                    int filecount = 1;
                    string filedata = string.Empty;

                    if (job["uuid"] != null)
                    {
                        uuid = job["uuid"].Value<string>();
                    }

                    if (job["filename"] != null)
                    {
                        filename = job["filename"].Value<string>();
                    }
                    if (job["fileindex"] != null)
                    {
                        fileindex = job["fileindex"].Value<int>();
                    }

                    if (job["filecount"] != null)
                    {
                        filecount = job["filecount"].Value<int>();
                    }
                    if (job["filedata"] != null)
                    {
                        filedata = job["filedata"].Value<string>();
                    }

                    OnMessageBDataResponse(bendpoint, uuid, filename, fileindex, filecount, filedata);
                }
                else
                {
                    _logger.Error("[server]未识别的协议" + clentdata);
                }
            }
            catch (Exception xe)
            {
                // The raw text is logged only in detail mode, while the exception itself is always
                // logged.
                if ( IsLogDetail)
                {
                    _logger.Warn("jsonstr:" + clentdata);
                }
                _logger.Error(xe);
            }
        }

        //Blue Tooth链接放弃无效
        internal async void BreakBlueAndConn(ShareEndUser user)
        {
            // Drops the Bluetooth link before reconnecting: the disconnect message is sent, 100 ms
            // later the link closes, and a 400 ms wait follows before the state is logged.
            if (user.BlueClient.IsConnected)
            {
                _logger.Info("Conn request disconnect");
                BlueToothDevice.GetInstance().SendMessage(user, BuildDisconnectMsg());
                System.Threading.Thread.Sleep(100);
                _logger.Info("Conn do disconnect");
                BlueToothDevice.GetInstance().DisConnect(user);
                await Task.Delay(400);
                _logger.Info(string.Format("Conn state {0} {1}", user, user.ConntionState));
            }

            // The Wi-Fi server is stopped only when the network changed, so an unchanged network
            // keeps its server for the reconnect.
            if (WifiWraper.GetInstance().IsNetChanged)
            {
                _logger.Debug("wifi state change stopserver");
                WifiWraper.GetInstance().StopWifiServer();
            }
            else
            {
                _logger.Debug("网络未发生变化- 不断");
            }
            ReConnecting(user);
        }



        /// <summary>
        /// A new session id makes delayed error handlers from the old connection ignore themselves;
        /// the states are reset and Wi-Fi restarts toward the peer's address.
        /// </summary>
        async void ReConnecting(ShareEndUser device)
        {
            _logger.Info(string.Format("内部重连..{0}", device));

            Instance.SessionCreateNew();
            device.ConntionState = EmConnState.None;
            device.UserState = EmUserUIState.Connecting;
            await Task.Delay(10);
            await WifiWraper.GetInstance().StartWifiMantual(true,CommunicationLayer.ConvertToRealAddr(device.WifiAddrUInt));
            // Marking the attempt as a retry changes the hello sent next, whether it goes out
            // directly here or after the Bluetooth connect succeeds.
            EvritraBusiness.TempIsRetry = true;
            // With Bluetooth still up the hello goes out at once; otherwise a new Bluetooth
            // connection is started, and its success callback sends the hello.
            if (device.BlueClient.IsConnected)
            {
                device.UserState = EmUserUIState.ConnectConfirmation;
                _logger.Info(string.Format("当前已经连接.. {0}", device));
                Instance.SendHello(device);
            }
            else
            {
                _logger.Info(string.Format("当前连接为空..连接..  {0}", device));
                BlueToothDevice.GetInstance().Connect(device);
            }
        }

        #endregion
    }
}
