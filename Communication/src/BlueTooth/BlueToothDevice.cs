/*
 * Drives one Bluetooth adapter through the wcl library: it opens the manager, watches BLE
 * manufacturer frames to find nearby endpoints, accepts inbound serial-port (RFCOMM) connections
 * as a server, opens outbound RFCOMM links to chosen endpoints and writes a Wi-Fi SSID to phones
 * over GATT. Initialize must run first, since it builds the manager, server, beacon watcher and
 * MultiBeacon that many other methods dereference; TurnOn rebuilds them after CloseAll. Opening
 * the manager starts a chain: AfterOpen, or a radio becoming available, schedules SearchStart one
 * second later, and the watcher's OnStarted schedules BeginListen the same way, which starts the
 * server and optionally the beacon. Discovered and connected endpoints live in the shared
 * BlueToothQueue, and bytes from either link direction pass through a MessageDecoder before being
 * raised as text or file events. One instance is shared through GetInstance.
 */
using System;
using System.Text;
using wclBluetooth;
using Communication.Common;
using System.Diagnostics;
using Communication.Message;
using Communication.Model;
using System.Threading;
using System.Windows;
using System.Linq;
using wclCommon;
using wclCommunication;

namespace Communication.BlueTooth
{
    class BlueToothDevice
    {
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Replaced by Initialize and set to null by CloseAll, so the methods that read it without
        /// a null check need Initialize to have run since the last CloseAll.
        /// </summary>
        private wclBluetoothManager wclBluetoothManager;
        private wclBluetoothLeBeaconWatcher wclBluetoothLeBeaconWatcher;
        /// <summary>
        /// Created in Initialize; EndListen, which BeginListen calls first, dereferences it, so
        /// listening before Initialize throws.
        /// </summary>
        private MultiBeacon mBeacon = null;

        public const byte SdpServiceNameAttributeType = 0x0000 | 0x25;

        private const uint CLIENT_LINK_TIME_OUT = 3000;

        /// <summary>
        /// UUID that ConnectToService requests on outgoing client links; the listening server
        /// instead advertises the library's serial port service UUID.
        /// </summary>
        private Guid SERIALPORTSERIVCECLASS = new Guid("5e8945bf-1397-a5e2-02c5-0800200c9a67");
        
        private wclRfCommServer Server = null;

        /// <summary>
        /// Registry of remote and located endpoints, shared by the server callbacks, the beacon
        /// frame parser and the client callbacks; the static BlueConns property exposes it.
        /// </summary>
        private BlueToothQueue blueConns = BlueToothQueue.GetInstance();

        private string WIFIPWDSTR = "EVRITRA";
        /// <summary>
        /// ASCII bytes of WIFIPWDSTR, filled in by Initialize.
        /// </summary>
        private byte[] BSWIFIPWDSTR;

        #region 传输缩略图

        /// <summary>
        /// Raised from Server_OnData for each complete text message an inbound client sends; the
        /// endpoint is whatever blueConns.Find returns for the sender's address.
        /// </summary>
        public event Action<ShareEndUser, string> OnSeriveReviceData;
        /// <summary>
        /// Raised after a file message has been written to a temporary thumbnail; the string is
        /// that file's path.
        /// </summary>
        public event Action<ShareEndUser, string> OnFileReviceData ;
        /// <summary>
        /// Raised from Client_OnData, and only when the sending address is found in blueConns.
        /// </summary>
        public event Action<ShareEndUser, string> OnClientReviceData;
        /// <summary>
        /// Raised on the WPF dispatcher after each outgoing connect result, with the library error
        /// code; Client_OnConnect treats 0 as success.
        /// </summary>
        public event Action<ShareEndUser, int> OnClientConnected;
        /// <summary>
        /// Carries true when the manager opens or a radio becomes available, and false when a radio
        /// becomes unavailable.
        /// </summary>
        public event Action<bool> OnBlueDeviceStateChanged; 

        /// <summary>
        /// Path of the most recent thumbnail written by Server_OnData; each file message overwrites
        /// it.
        /// </summary>
        public string lastThumbfile;

        #endregion

        #region "ajust RSSi"

        /// <summary>
        /// Set to 1 after the beacon watcher starts and to 0 after one specific start error; other
        /// failures leave it unchanged.
        /// </summary>
        public int BlueState;
        /// <summary>
        /// Radio chosen by the last BeginListen and passed to both the server and the beacon.
        /// </summary>
        private wclBluetoothRadio Radio;
        private const string SERVICE_NAME = "LENOVOPOST";

        private const UInt64 UFLAG = 87232116311372;

        #endregion 


        #region SPP(serial port profile)

        /// <summary>
        /// Removes the remote client from blueConns when its inbound RFCOMM link drops; the reason
        /// code is only logged.
        /// </summary>
        private void Server_OnDisconnect(object Sender, wclRfCommServerClientConnection Client, int Reason)
		{
            _logger.Info(String.Format("Server_OnDisconnect {0}  {1}",Client.Address.ToString("X12"),Reason));
		    blueConns.UnRegisterRemoteClient(Client);
        }

        /// <summary>
        /// Looks up the remote device's name through the first available radio and registers the
        /// new inbound connection under that name in blueConns.
        /// </summary>
        private void Server_OnConnect(object Sender, wclRfCommServerClientConnection Client, int Error)
        {
            _logger.Info("Server_OnConnect "+ Client.Address.ToString("X12"));

		    string remoteName;
            GetRadio().GetRemoteName(Client.Address, out remoteName);
            blueConns.RegisterRemoteClient(Client,remoteName);
        }

	    /// <summary>
	    /// Feeds each inbound packet into the decoder obtained for this connection, then drains
	    /// every message the packet completed.
	    /// </summary>
	    private void Server_OnData(object Sender, wclRfCommServerClientConnection Client, byte[] Data)
	    {
	        MessageDecoder decoder = MessageDecoder.GetInstance(Client);

            // A false result means the bytes so far do not finish a message, so nothing is raised
            // until a later packet completes it.
            if (!decoder.DecodeData(Data))
	        {
	            _logger.Info("解析不完整，等下一个包");
	            return;
	        }

	        MessageData datas = decoder.PopData();
	        while (datas != null)
	        {
	            // A file message is written to a temporary thumbnail file and that path is raised
	            // through OnFileReviceData.
	            if (datas.Type == EmNettyMsgType.File)
	            {
                    lastThumbfile = EvritraBusiness.WriteTempThumb(datas.Data);
                    _logger.Info("写入缩率图文件 " + lastThumbfile);

		            var etpCli = blueConns.Find((ulong) Client.Address);
		            if (OnFileReviceData != null)
		            {
		                OnFileReviceData(etpCli, lastThumbfile);
		            }

		            // The decoder is reset after each file message, before the next message is
		            // popped.
		            decoder.Reset();
		        }
	            else if (datas.Type == EmNettyMsgType.Text)
	            {
	                var tmp = datas.GetText();
	                // Only the first 200 characters are logged, so a 50-character text appears
	                // whole and a 500-character one is cut to 200.
	                _logger.Debug("Server_OnData c:[" + Client.Address.ToString("X") + "] " + tmp.Substring(0, Math.Min(200, tmp.Length))+" ");
	                // The catch sits inside the loop, so an exception from Find or a subscriber is
	                // logged and the remaining messages are still drained.
	                try {
	                    var etpCli = blueConns.Find((ulong) Client.Address);
	                    if (OnSeriveReviceData != null)
	                    {
		                    OnSeriveReviceData(etpCli, tmp);
	                    }
	                } 
	                catch (Exception e)
	                {
	                    _logger.Error(e);
	                }
	            }
	            datas = decoder.PopData();
	        }
	    }

        /// <summary>
        /// Opens the manager and reports success as a bool; on failure the error code is only
        /// logged.
        /// </summary>
        public bool OpenBlueTooth()
		{
			int error = wclBluetoothManager.Open();
		    if (error != (int)wclBluetoothError.WCL_E_SUCCESS) _logger.Error("Open Error: 0x" + error.ToString("X8"));
		    return error == (int)wclBluetoothError.WCL_E_SUCCESS;
        }

	    /// <summary>
	    /// Closes the manager and returns false when the library reports an error.
	    /// </summary>
	    public bool CloseBlueTooth()
	    {
            _logger.Info("blue tooth closebluetooth");
            int error = wclBluetoothManager.Close();
            if (error != (int)wclBluetoothError.WCL_E_SUCCESS)
            {
                _logger.Error("Open Error: 0x" + error.ToString("X8"));
                return false;
            }
            return true;
	    }

        /// <summary>
        /// just for check BlueToothService State
        /// </summary>
        /// <returns></returns>
        public bool CheckBluetoothState()
        {
            return wclBluetoothManager.Active;
        }

	    /// <summary>
	    /// When state is true, opens the manager and starts a classic discovery with 10 as its
	    /// timeout argument on the first available radio; when false, closes the manager. It
	    /// returns the library error code of the last step run, so with no available radio the open
	    /// result is returned.
	    /// </summary>
	    public int StartWorking(bool state)
	    {
	        _logger.Info(String.Format("StartWorking {0}",state));
			if (state)
			{
				int error = wclBluetoothManager.Open();
				if (error != (int) wclBluetoothError.WCL_E_SUCCESS)
				{
					_logger.Error("Open Error: 0x" + error.ToString("X8"));
					return error;
				}

                var theRadio = GetRadio();
			    if (theRadio != null)
			    {
                    error = theRadio.Discover(10, wclBluetoothDiscoverKind.dkClassic);
                }
			    return error;
            }
			else
			{
				int error = wclBluetoothManager.Close();
				if (error != (int) wclBluetoothError.WCL_E_SUCCESS)
				{
					_logger.Error("Stop Error: 0x" + error.ToString("X8"));
				}
                return error;

            }
	    }

		/// <summary>
		/// Scans the manager's radios in index order and returns the first one that reports
		/// Available; returns null when the manager does not exist or no radio is available.
		/// </summary>
		public wclBluetoothRadio GetRadio()
        {
            if (wclBluetoothManager == null) return null;
            for (int i = 0; i < wclBluetoothManager.Count; i++)
            {
                if (wclBluetoothManager[i].Available) return wclBluetoothManager[i];
            }

            return null;
        }

        public bool IsAvailable()
        {
            return GetRadio() != null;
        }

        /// <summary>
        /// Discards and rebuilds all library objects, then turns on the first available radio;
        /// returns -1 when no radio is available, otherwise the radio's error code.
        /// </summary>
        public int TurnOn()
		{
		    _logger.Info("bluetooth turn on");
			// CloseAll dereferences the old watcher and manager, so it only runs when a manager
			// already exists.
			if (wclBluetoothManager != null) CloseAll();
			Initialize();
			int error = -1;
			wclBluetoothRadio theRadio = GetRadio();
			if (theRadio != null)
			    error = theRadio.TurnOn();
			return error;
        }

	    /// <summary>
	    /// Turns the radio off, then CloseAll drops the library objects, so afterwards only TurnOn,
	    /// which calls Initialize, brings them back. Returns -1 when no radio was available.
	    /// </summary>
	    public int TurnOff()
	    {
	        _logger.Info("bluetooth turn off");
			int error = -1;
			wclBluetoothRadio theRadio = GetRadio();
		    if (theRadio != null)
		        error = theRadio.TurnOff();
			CloseAll();
			return error;
		}

        /// <summary>
        /// Stops any running beacon first, then listens for inbound serial-port connections on the
        /// single radio and starts the beacon again when enabled.
        /// </summary>
        public void BeginListen()
        {
            EndListen();

            if (!wclBluetoothManager.Active)
            {
                _logger.Error("Bluetooth Manager was not opened ");
                return;
            }

            // Exactly one radio is accepted: more than one throws, and none logs an error and
            // returns.
            if (wclBluetoothManager.Count > 1)
            {
                throw new Exception();
            }

            if (wclBluetoothManager.Count == 0)
            {
                _logger.Error("No one Bluetooth Radio found ");
                return;
            }

            Radio = GetRadio();

            if (Radio != null)
            {
                // Inbound links require authentication and are not encrypted; the service is
                // advertised under SERVICE_NAME.
                Server.Authentication = true;
                Server.Encryption = false;
                Server.Service = wclUUIDs.SerialPortServiceClass_UUID;
                Server.ServiceName = SERVICE_NAME;

                // A listen failure is only logged, and the beacon step below still runs.
                int error = Server.Listen(Radio);

                if (error != (int) wclBluetoothError.WCL_E_SUCCESS)
                {
                    _logger.Info("LENOVOPOST Error: 0x" + error.ToString("X8"));
                }
            }

            if (EvritraBusiness.IsStartBeacon)
            {
                // Beacon data is rebuilt before each start.
                mBeacon.BuildBeaconData();
                mBeacon.StartBeacon(Radio);
            }
        }


        #endregion

		/// <summary>
		/// Returns a new array holding first followed by second, so {1,2} and {3} give {1,2,3}; a
		/// null argument throws when its Length is read.
		/// </summary>
		public static byte[] Combine(byte[] first, byte[] second)
		{
			byte[] ret = new byte[first.Length + second.Length];
			Buffer.BlockCopy(first, 0, ret, 0, first.Length);
			Buffer.BlockCopy(second, 0, ret, first.Length, second.Length);
			return ret;
		}

        /// <summary>
        /// Only the beacon is stopped here; the RFCOMM server is closed by CloseAll.
        /// </summary>
        public void EndListen()
        {
            mBeacon.StopBeacon();
        }

        #region "Beacon"

        /// <summary>
        /// Set by GetInstance; BlueConns reads it without a check, so GetInstance must have run
        /// first.
        /// </summary>
        private static BlueToothDevice _instance = null;
        public static BlueToothQueue BlueConns
        {
            get { return _instance.blueConns; }
        }

        /// <summary>
        /// The beacon parser ignores manufacturer frames that carry any other company ID.
        /// </summary>
        public static UInt16 COMPANY_ID = 0x02c5;
        /// <summary>
        /// Scratch buffers for turning 6-byte addresses into ulongs: the two extra zero bytes let
        /// BitConverter read a full 8 bytes. Every parsed frame reuses them.
        /// </summary>
        byte[] g_bsaddr = new byte[8];
        byte[] g_pcaddr = new byte[8];



        /// <summary>
        /// Creates the shared instance on the first call; later calls return the same object.
        /// </summary>
        public static BlueToothDevice GetInstance()
        {
            if (_instance == null)
            {
                _instance = new BlueToothDevice();

            }
            return _instance;
        }

        public BlueToothDevice()
        {
        }


        /// <summary>
        /// Initialize must run before Open, listen or search. Every call builds new library
        /// objects, and TurnOn calls it each time, after closing the ones it had.
        /// </summary>
        public void Initialize()
        {
            BSWIFIPWDSTR = Encoding.ASCII.GetBytes(WIFIPWDSTR);


            Server = new wclRfCommServer();
            Server.OnConnect += Server_OnConnect;
            Server.OnData += Server_OnData;
            Server.OnDisconnect += Server_OnDisconnect;


			wclBluetoothManager = new wclBluetoothManager();
			wclBluetoothManager.AfterOpen += this.wclBluetoothManager_AfterOpen;
			wclBluetoothManager.BeforeClose += this.wclBluetoothManager_BeforeClose;
			
			wclBluetoothManager.OnStatusChanged += this.wclBluetoothManager_OnStatusChanged;

			wclBluetoothLeBeaconWatcher = new wclBluetoothLeBeaconWatcher();
			wclBluetoothLeBeaconWatcher.OnManufacturerRawFrame += wclBluetoothLeBeaconWatcher_OnManufacturerRawFrame;
			wclBluetoothLeBeaconWatcher.OnStarted += this.wclBluetoothLeBeaconWatcher_OnStarted;
			wclBluetoothLeBeaconWatcher.OnStopped += this.wclBluetoothLeBeaconWatcher_OnStopped;


			mBeacon = new MultiBeacon();
		}

        /// <summary>
        /// Closes the server if one exists, then stops and drops the watcher and closes and drops
        /// the manager; the watcher and manager are used without a null check, so Initialize must
        /// have run since the last CloseAll.
        /// </summary>
        internal void CloseAll()
        {
            _logger.Info("blue tooth CloseAll");
            if (Server != null)
            {
                Server.Close();
                Server = null;
            }
            wclBluetoothLeBeaconWatcher.Stop();
            wclBluetoothLeBeaconWatcher = null;
            wclBluetoothManager.Close();
            wclBluetoothManager = null;
        }

        /// <summary>
        /// Once the manager is open and has a radio, starts watching BLE beacon frames on the
        /// manager's first radio. Success sets BlueState to 1, and the watcher's OnStarted then
        /// schedules BeginListen.
        /// </summary>
        public void SearchStart()
        {
            if (!wclBluetoothManager.Active)
            {
               _logger.Warn("Bluetooth Manager was not opened");
                return;
            }

            if (wclBluetoothManager.Count == 0)
            {
                _logger.Warn("No one Bluetooth Radio found");
                return;
            }

		   _logger.Warn(String.Format("Bluetooth watch {0}", wclBluetoothLeBeaconWatcher.Monitoring));
		    int error = wclBluetoothLeBeaconWatcher.Start(wclBluetoothManager[0]);
			if (error != (int)wclBluetoothError.WCL_E_SUCCESS)
			{
				_logger.Info("Error: 0x" + error.ToString("X8"));
                // This one error code sets BlueState to 0; other errors leave it as it was.
                if (error == 0x50005)
                {
                    BlueState = 0;
                }
                return;
			}
            else
            {
                BlueState = 1;
            }
        }

        /// <summary>
        /// Stops the beacon watcher while the manager is open; a stop error is only logged.
        /// </summary>
        public void SearchStop()
        {
            if (!wclBluetoothManager.Active)
              {
                _logger.Info("Bluetooth Manager was not opened");
                return;
            }
            int error = wclBluetoothLeBeaconWatcher.Stop();
            if (error != (int)wclBluetoothError.WCL_E_SUCCESS)
			{
				_logger.Info("Error: 0x" + error.ToString("X8"));
				return;
			}
        }

        /// <summary>
        /// Reports the adapter as up and starts the beacon scan one second later, which in turn
        /// leads to BeginListen.
        /// </summary>
        private void wclBluetoothManager_AfterOpen(object sender, EventArgs e)
        {
            if (OnBlueDeviceStateChanged != null) OnBlueDeviceStateChanged(true);

            DelayWorker.DelayInvoke(1000, new Action(() => { SearchStart(); }));
        }

        private void wclBluetoothManager_BeforeClose(object sender, EventArgs e)
        {
            _logger.Info("wclBluetoothManager_BeforeClose");

        }

        /// <summary>
        /// An available radio is reported as up and the scan starts a second later, as after
        /// opening; an unavailable radio is only reported as down.
        /// </summary>
        private void wclBluetoothManager_OnStatusChanged(object Sender, wclBluetoothRadio Radio)
        {
            string state = (Radio.Available ? "AVAILABLE" : "UNAVAILABLE");

            if (Radio.Available)
            {
                if (OnBlueDeviceStateChanged != null) OnBlueDeviceStateChanged(true);

                DelayWorker.DelayInvoke(1000, new Action(() => { SearchStart(); }));
            }
            else
            {
                if (OnBlueDeviceStateChanged != null) OnBlueDeviceStateChanged(false);
            }
            _logger.Info("wclBluetoothManager_OnStatusChanged " + state);
        }


        #region wclBluetoothLeBeaconWatcher

        /// <summary>
        /// Looks the name up through the first available radio; with no radio, the empty initial
        /// value is returned without a lookup.
        /// </summary>
        private string GetRealRemoteName(long Address)
        {
            wclBluetoothRadio Radio = GetRadio();

            string Name = String.Empty;
            if (Radio != null && ((int)wclBluetoothError.WCL_E_SUCCESS != Radio.GetRemoteName(Address, out Name)))
            {
                _logger.Warn("no find remote name");
            }
            return Name;
        }

        /// <summary>
        /// Decodes manufacturer frames into endpoint registrations, choosing the layout from bytes
        /// 0, 6 and 7. Phone frames register with EmEndType.Phone after the try block, while PC
        /// frames, whose first byte is 0xFF, register with EmEndType.Pc inside it. Any exception
        /// while parsing is logged and the frame is dropped.
        /// </summary>
        private void wclBluetoothLeBeaconWatcher_OnManufacturerRawFrame(object Sender,
            long Address,
            long Timestamp,
            sbyte Rssi,
            UInt16 CompanyId,
            byte[] Data)
       {
            if (CompanyId != COMPANY_ID)
            {
				return;
			}

            UInt64 addr = 0;
            UInt64 apaddr = 0;
            String apname = null;
            string pcBlueName = String.Empty;

            var indexBlue = 1;
            var indexWifi = 1;

            try
            {
                // Phone layout: bytes 0-5 become apaddr, byte 6 (below 10) is indexWifi and byte 7
                // is indexBlue.
                if (Data.Length >= 8 && Data[6] < 10 && Data[0]!=0xFF) //uflag
                {
                    indexWifi = Data[6];
                    indexBlue = Data[7];
                    
                    //addr
					Array.Clear(g_bsaddr, 0, 8);
					Buffer.BlockCopy(Data, 0, g_bsaddr, 0, 6);
					// The address arrives most significant byte first, and reversing it lets
					// BitConverter read it little-endian: bytes 11 22 33 44 55 66 become 66 55 44
					// 33 22 11 00 00, which reads as 0x112233445566.
					Array.Reverse(g_bsaddr, 0, 6);
					apaddr = BitConverter.ToUInt64(g_bsaddr, 0);

					// With indexBlue 1, bytes 8-13 carry a second address, read into addr, and the
					// name starts at byte 14; otherwise the name starts at byte 8 and addr stays
					// 0.
					if (indexBlue == 1)
					{
						Array.Clear(g_bsaddr, 0, 8);
						Buffer.BlockCopy(Data, 8, g_bsaddr, 0, 6);
						Array.Reverse(g_bsaddr, 0, 6);
						addr = BitConverter.ToUInt64(g_bsaddr, 0);

						// The name's length comes from GetZeroByteLength, counted from the name's
						// start offset.
						var length1 = EvritraBusiness.GetZeroByteLength(Data, 14);
						apname = Encoding.UTF8.GetString(Data, 14, length1);
					}
	                else
	                {
	                    var length2 = EvritraBusiness.GetZeroByteLength(Data, 8);
	                    apname = Encoding.UTF8.GetString(Data, 8, length2);
	                }

                    // In demo mode a decoded phone frame is dropped before registration.
                    if (EvritraBusiness.IsBlueToothDemo) //demo mode
	                {
	                    return;
	                }
                }
                else if (Data.Length >=8 &&Data[6] == 0 && Data[7] == 0)
                {
                    addr = BitConverter.ToUInt64(Data, 0);
                    pcBlueName = Encoding.UTF8.GetString(Data, 8, Data.Length - 8);
                    _logger.Info("scan.bluetooth ..addr:" + addr.ToString("X") + " <" + pcBlueName + "> (" + apname + ")");
                } 
				else
				{
					// PC layout: bytes 1-6 hold the PC address, copied without reversal, byte 7 is
					// indexBlue, byte 8 is indexWifi, and the name starts at byte 9.
					if (Data[0] == 0xFF) //pcaddr
					{
					    // PC frames are ignored unless PC scanning is enabled.
					    if (!EvritraBusiness.IsScanPC) return;

						indexWifi = Data[8];
						indexBlue = Data[7];

						// A frame is dropped only when both indexes exceed 3, so indexes 4 and 2
						// still pass.
						if (indexWifi > 3 && indexBlue > 3) return;
						Array.Clear(g_pcaddr, 0, 8);
						Buffer.BlockCopy(Data, 1, g_pcaddr, 0, 6);
						
						var pcaddr = BitConverter.ToUInt64(g_pcaddr, 0); 
						addr = pcaddr;

						var length = EvritraBusiness.GetZeroByteLength(Data, 9);
						apname = Encoding.UTF8.GetString(Data, 9, length);

	                    // A nonzero CheckExistBeacon result ends handling; apaddr is still 0 for
	                    // PC frames.
	                    if (blueConns.CheckExistBeacon(addr, Address, apaddr, Rssi) != 0) return;

						// The PC is registered only when CollectionPartName returns a name object;
						// pcaddr is passed as both of its address arguments.
						var name = blueConns.CollectionPartName(pcaddr, addr, indexWifi, indexBlue, Data, 9);
						if (name != null)
						{
							blueConns.RegisterLocateClient(null, name.blueaddr, Address,0, name.RemoteName, pcBlueName, EmEndType.Pc);
	                        _logger.Info("scan[pc].. <" + name.blueaddr.ToString("X") + "> (" + name.RemoteName + ")");
						}
					}

                    // Every PC frame ends here, as does any frame that matches none of the
                    // layouts.
                    return;
				}
			}
    		catch (Exception e)
			{
				_logger.Error(e);
				return;
			}

		    // Phone frames continue here, and a nonzero CheckExistBeacon result stops them before
		    // name assembly.
		    if (blueConns.CheckExistBeacon(addr, Address, apaddr, Rssi) != 0) return;

            // A frame whose first byte is 0xFF that reached this point is not registered.
            if (Data[0] == 0xFF) return;

		    // The name offset matches the layout read above: 14 when indexBlue is 1, else 8.
		    var name2 = blueConns.CollectionPartName(apaddr, addr, indexWifi, indexBlue, Data, indexBlue == 1 ? 14 : 8);

            if (name2 != null)
            {
                // Registers the phone with both its advertising Address and the decoded apaddr.
                blueConns.RegisterLocateClient(null, name2.blueaddr, Address, apaddr, name2.RemoteName, pcBlueName, EmEndType.Phone);

            }
        }

        private void Client_OnDestroyProcessor(object Sender, wclClientDataConnection Connection)
        {
            _logger.Info("Client_OnDestroyProcessor");
        }

        private void Client_OnCreateProcessor(object Sender, wclClientDataConnection Connection)
        {
            wclRfCommClient Client = (wclRfCommClient)Sender;
            _logger.Info("Client_OnCreateProcessor "+Client.Address.ToString("X"));
        }

        /// <summary>
        /// Removes the outgoing connection from blueConns when its link drops.
        /// </summary>
        private void Client_OnDisconnect(object Sender, int Reason)
        {
            wclRfCommClient Client = (wclRfCommClient)Sender;
            _logger.Info("Client_OnDisconnect  "+Client.Address.ToString("X"));
            blueConns.UnRegisterLocateClient(Client);
		}

        /// <summary>
        /// Handles the asynchronous result of an outgoing connect started by Connect, updating the
        /// endpoint's connection state and error code.
        /// </summary>
        private void Client_OnConnect(object Sender, int Error)
        {
            wclRfCommClient Client = (wclRfCommClient)Sender;
            var etpCli = blueConns.Find((ulong)Client.Address);

            _logger.Info($"Client_OnConnect: getinfo {Client.Address:X}  Error:{Error:X} {etpCli}");

            if (etpCli != null)
            {
                if (Error == 0)
                {
                    etpCli.ConntionState = EmConnState.BlueTooth_Connected;
                }
                else
                {
                    if (etpCli.ConntionState != EmConnState.DisConnecting)//如果是断开的时候失败，不考虑
                    {
                        etpCli.ConntionState = EmConnState.BlueTooth_ConnectFailed;
                    }

                    // Any failure backdates LastActiveTime by six seconds.
                    etpCli.LastActiveTime = DateTime.Now.AddSeconds(-6);
                    // Specific library error codes map to BlueErrorCode values; two of them
                    // instead trigger DisConnect on the endpoint, and all others are only logged.
                    if (Error == 0x50020)
                    {
                        etpCli.BlueErrorCode = EmBlueErrorCode.TimeOut;
                    }
		            else if (Error == 0x50016 || Error == 0x50041)
		            {
			            etpCli.BlueErrorCode = EmBlueErrorCode.BrokenNeedRestart;
		            }
                    else if (Error == 0x50034 || Error == 0x50029)
                    {
                        _logger.Info("蓝牙正在被使用 " + Error.ToString("X"));

		                var etpbCli = blueConns.Find((ulong) Client.Address);
		                if (etpbCli != null)
		                {
			                DisConnect(etpbCli);
                        }
                    }
                    else if (Error == 0x50035)
                    {
                        _logger.Info("协议可能不一致 " + Error.ToString("X"));
                    }
                    else
                    {
                        _logger.Info("其他异常情况 " + Error.ToString("X"));
                    }
                }
            }
	        

			// The event is raised asynchronously on the WPF UI thread, even when the endpoint was
			// not found, in which case null is passed.
			Application.Current.Dispatcher.BeginInvoke(
				new Action(() => {
					if (OnClientConnected != null) OnClientConnected(etpCli, Error);
	            }));

        }

        /// <summary>
        /// Uses the same decode-and-drain scheme as Server_OnData, but makes no type check: every
        /// message is read with GetText.
        /// </summary>
        private void Client_OnData(object Sender, byte[] Data)
		{
			MessageDecoder decoder = MessageDecoder.GetInstance(Sender);

            if (!decoder.DecodeData(Data))
			{
				return;
			}
            wclRfCommClient Client = (wclRfCommClient)Sender;
			// Every message the packet completed is handled in order, until PopData returns null.
			for (MessageData datas = decoder.PopData(); datas != null; datas = decoder.PopData())
			{
	            string tmp = datas.GetText();
		        if (TransManager.IsLogDetail)
		        {
					// Only the first 15 characters are logged.
					_logger.Info("Client_OnData [" + Client.Address.ToString("X") + "] " + tmp.Substring(0, Math.Min(15, tmp.Length)) + "...");
		        }

	            try
	            {
		            if (OnClientReviceData != null)
		            {
			            // The Bluetooth address is a long in the library but a ulong in the connection
			            // queue, so it is cast for Find.
			            var etpCli = blueConns.Find((ulong) Client.Address);

			            if (etpCli != null)
			            {
				            OnClientReviceData(etpCli, tmp);
			            }
			            else
			            {
			                _logger.Error("can not find bluetooth");
			            }
		            }
	            }
	            catch (Exception e)
	            {
		            _logger.Error(e);
	            }
			}
        }


        /// <summary>
        /// Configures an outgoing serial-port link (authentication on, encryption off, Timeout
        /// 10000, Channel 0, Service set to SERIALPORTSERIVCECLASS) and starts it on the first
        /// available radio. The return value covers only the start; Client_OnConnect receives the
        /// outcome.
        /// </summary>
        private int ConnectToService(wclRfCommClient Client)
        {
            int error = -1;

            var Radio = GetRadio();
            Client.Authentication = true;
            Client.Encryption = false;
            Client.Timeout = 10000;
            Client.Channel = 0;
            Client.Service = SERIALPORTSERIVCECLASS;

			error = Client.Connect(Radio);

            if (error != (int)wclBluetoothError.WCL_E_SUCCESS)
			{
				_logger.Error("Error: 0x" + error.ToString("X8"));
			}

            return error;
        }

        /// <summary>
        /// One second after the watcher starts, BeginListen starts the server and the beacon, which
        /// ends the chain begun by AfterOpen.
        /// </summary>
        private void wclBluetoothLeBeaconWatcher_OnStarted(object sender, EventArgs e)
        {
            _logger.Info("wclBluetoothLeBeaconWatcher_OnStarted ");
            DelayWorker.DelayInvoke(1000, new Action(() =>
            {
                BeginListen();
            }));
        }

	    private void wclBluetoothLeBeaconWatcher_OnStopped(object sender, EventArgs e)
	    {
			_logger.Info("wclBluetoothLeBeaconWatcher_OnStopped ");

		}

		#endregion
		#region "Ajust RSSI"

		/// <summary>
		/// Connects a GATT client to the endpoint's ActiveAddress, and the SSID write happens later
		/// in GattClient_OnConnect. Each endpoint's client and its handlers are created once and
		/// then reused.
		/// </summary>
		internal void NotifyPhoneEnd(ShareEndUser btep,string tranInfo)
        {
			if (btep.GattClient == null)
            {
	            btep.GattClient = new wclGattClient();
	            btep.GattClient.OnConnect += GattClient_OnConnect;
	            btep.GattClient.OnDisconnect += GattClient_OnDisconnect;
			}
	        btep.GattClient.Address = btep.ActiveAddress;

			// theRadio is used without a null check, so an available radio is required; on Windows
			// 10 version 1607 or later the device is unpaired before connecting.
			var theRadio = GetRadio();
			ushort vNum;

			// check Windows 10 CU
			if ((wclHelpers.wclGetWinVer(out vNum) == wclWinVer.wvWin10) && (vNum >= 1607))
			    theRadio.RemoteUnpair(btep.GattClient.Address);

		    int err = btep.GattClient.Connect(theRadio);
            
            if (err != (int)wclBluetoothError.WCL_E_SUCCESS)
            {
                _logger.Info($" NotifyPhoneEnd Error{err}");
            }

            btep.GattClient.Connect(GetRadio());
        }

        /// <summary>
        /// After a successful GATT connect, reads the services from the device and logs each UUID,
        /// short ones as four hex digits. It then writes the current Wi-Fi SSID as UTF-8 to the
        /// first characteristic of the third service with no protection level. A nonzero Error is
        /// only logged; with fewer than three services or no characteristics the indexing throws
        /// and the catch logs it.
        /// </summary>
        private void GattClient_OnConnect(object Sender, int Error)
        {
            _logger.Info("GattClient_OnDisconnect");
            if (Error != 0)
            {
                _logger.Info($"GattClient_OnDisconnect Error {Error}");
                return;
            }

            wclGattOperationFlag flag = wclGattOperationFlag.goReadFromDevice;
            wclGattService[] Services = null;

            try
            {
                wclGattClient Client = (wclGattClient)Sender;

                int error = Client.ReadServices(flag, out Services);
                if (error != (int)wclBluetoothError.WCL_E_SUCCESS)
                {
                    _logger.Error("Error: 0x" + error.ToString("X8"));
                    return;
                }

                if (Services == null) return;

                foreach (wclGattService s in Services)
                {
                    var uuidstr = s.Uuid.IsShortUuid
                        ? s.Uuid.ShortUuid.ToString("X4")
                        : s.Uuid.LongUuid.ToString();
                    _logger.Info("s2 " + uuidstr + " " + s.Uuid.IsShortUuid + " " + s.Handle.ToString("X4"));
                }

                var ser = Services[2];
                error = Client.ReadCharacteristics(ser, flag, out var Characteristics);
                if (error != (int)wclBluetoothError.WCL_E_SUCCESS)
                {
                    _logger.Error("Error: 0x" + error.ToString("X8"));
                    return;
                }

                if (Characteristics == null) return;

                var index = 0;

                _logger.Info("读取第一个属性");

                var cs = Characteristics[index];
                var wifiSsid = EvritraBusiness.GetSSID();
                byte[] bwifiSsid = Encoding.UTF8.GetBytes(wifiSsid);
                error = Client.WriteCharacteristicValue(cs, bwifiSsid, wclGattProtectionLevel.plNone);
                if (error != (int)wclBluetoothError.WCL_E_SUCCESS)
                {
                    _logger.Error("Error: 0x" + error.ToString("X8"));
                }

            }
            catch (Exception ss)
            {
                _logger.Error(ss);
            }
        }

        private void GattClient_OnDisconnect(object Sender, int Reason)
        {
            _logger.Info("GattClient_OnDisconnect");
        }

        #endregion

	    /// <summary>
	    /// Starts an outgoing RFCOMM link only when the endpoint's BlueClient is not connected. It
	    /// returns -1 without acting when the client already is connected, and otherwise the start
	    /// result from ConnectToService.
	    /// </summary>
	    internal int Connect(ShareEndUser bendpoint)
	    {
		    var error = -1;

		    if (!bendpoint.BlueClient.IsConnected)
		    {
			    var Client = new wclRfCommClient();

			    Client.OnConnect += this.Client_OnConnect;
			    Client.OnData += this.Client_OnData;
			    Client.OnDisconnect += this.Client_OnDisconnect;
			    Client.OnCreateProcessor += this.Client_OnCreateProcessor;
			    Client.OnDestroyProcessor += this.Client_OnDestroyProcessor;

			    Client.Address = (long)bendpoint.BlueAddr;

                // The state is set to Connecting before ConnectToService: its OnConnect, which sets
                // the final state, may come on another thread before ConnectToService returns.
                bendpoint.BlueClient.ClientSelf = Client;
                bendpoint.ConntionState = EmConnState.BlueTooth_Connecting;
			    error = ConnectToService(Client);

			    _logger.Warn("开始连接一个client Connect");
		    }

			return error;
	    }

	    /// <summary>
	    /// Delegates to the endpoint's BlueClient and returns its result.
	    /// </summary>
	    internal int DisConnect(ShareEndUser bendpoint)
	    {
	        return bendpoint.BlueClient.DisConnect();
        }


		
		/// <summary>
		/// Serializes the file into a message with MessageEncoder and sends it through the
		/// byte-level SendMessage.
		/// </summary>
		internal int SendMessageFile(ShareEndUser bendpoint,string filename)
		{
			byte[] msgdata = MessageEncoder.SerializeFileMessage(filename);
			return SendMessage(bendpoint, msgdata);
		}

		/// <summary>
		/// Serializes the text and sends it; the whole text is logged at debug level only when
		/// detail logging is on.
		/// </summary>
		internal int SendMessage(ShareEndUser bendpoint,string msg,int client1server2 = 0)
		{
            if (TransManager.IsLogDetail)
            {
                _logger.Debug("sendmessage " + msg);
            }

            byte[] msgdata = MessageEncoder.SerializeText(msg);
			return SendMessage(bendpoint, msgdata,client1server2);
		}

		

		/// <summary>
		/// A null endpoint, or a BlueClient that is not connected, is logged and returns -1 without
		/// sending; otherwise the bytes go to BlueClient.SendMessage.
		/// </summary>
		private int SendMessage(ShareEndUser bendpoint, byte[] msg,int client1server2=0)
		{
			int error = -1;

		    if (bendpoint == null)
		    {
		        _logger.Info("Client may has conn error. bendpoint is null");
		        return error;
		    }

            if (!bendpoint.BlueClient.IsConnected)
		    {
		        _logger.Info("Client may has conn error. BlueClient is not isConnect");
		        _logger.Info(bendpoint.BlueClient.DetailInfo());
                return error;
		    }

		    bendpoint.BlueClient.SendMessage(msg);
            return error;
        }

        #endregion

    }
}
