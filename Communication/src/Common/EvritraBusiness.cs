using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using Communication.Wifi;

namespace Communication.Common
{
    /// <summary>
    /// The settings (App.config appSettings, each with its default), the runtime flags and the
    /// helpers the communication classes share.
    /// </summary>
    static class EvritraBusiness
    {
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        public static EMApplicationMode AppModel = ReadString("appmodel", "QuickPost") == "ScreenCopy" ? EMApplicationMode.ScreenCopy : EMApplicationMode.QuickPost;
        public static string DeviceName = ReadString("devicename", Environment.MachineName);
        public static string StorePath = ReadString("storepath", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Received"));
        public static string WifiAddr = ReadString("wifiaddr", "127.0.0.1");
        public static int FilePort = int.Parse(ReadString("fileport", "0"));
        public static bool IsStartBeacon = ReadString("startbeacon", "1") == "1";
        public static bool IsScanPC = ReadString("scanpc", "1") == "1";
        public static bool IsBlueToothDemo = ReadString("bluetoothdemo", "0") == "1";
        public static bool CompatOldPhoneP2p = ReadString("compatoldphonep2p", "0") == "1";

        public static bool PhoneAsP2POwner = false;
        public static bool OccupyByOther = false;
        public static bool TempIsRetry = false;

        /// <summary>
        /// Where peers reach this PC's file server.
        /// </summary>
        public static string LocalWifiAddr
        {
            get { return WifiAddr + ":" + WifiWraper.GetInstance().FileServerPort; }
        }

        public static bool LocalConfigTryGet(string key, ref string value)
        {
            var setting = ConfigurationManager.AppSettings[key];
            if (setting == null)
            {
                return false;
            }
            value = setting;
            return true;
        }

        private static string ReadString(string key, string defaultValue)
        {
            var value = defaultValue;
            LocalConfigTryGet(key, ref value);
            return value;
        }

        public static string GetDeviceName()
        {
            return DeviceName;
        }

        public static string GenerateShortUuid()
        {
            return Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        /// <summary>
        /// The hotspot SSID of this PC.
        /// </summary>
        public static string GetSSID()
        {
            string pwd = null;
            return WifiWraper.GetInstance().GetSSID(ref pwd);
        }

        /// <summary>
        /// The number of bytes from offset up to the first zero byte or the end.
        /// </summary>
        public static int GetZeroByteLength(byte[] data, int offset)
        {
            int end = offset;
            while (end < data.Length && data[end] != 0)
            {
                end++;
            }
            return end - offset;
        }

        public static string WriteTempThumb(byte[] data)
        {
            var path = Path.Combine(Path.GetTempPath(), "thumb_" + GenerateShortUuid() + ".jpg");
            File.WriteAllBytes(path, data);
            return path;
        }

        public static string ConvertBaseb4ToThumb(string base64)
        {
            return WriteTempThumb(GetBase64Btye(base64));
        }

        public static byte[] GetBase64Btye(string base64)
        {
            return Convert.FromBase64String(base64);
        }

        public static string GetBase64FromBS(byte[] data)
        {
            return Convert.ToBase64String(data);
        }

        public static string GetLocalStorePath()
        {
            Directory.CreateDirectory(StorePath);
            return StorePath;
        }

        /// <summary>
        /// A path in folder for name that no file (nor its ".temp") holds yet: "a.txt", else
        /// "a (1).txt", "a (2).txt" and so on.
        /// </summary>
        public static string GetLocalStorePath(string folder, string name)
        {
            Directory.CreateDirectory(folder);
            name = Path.GetFileName(name);
            var path = Path.Combine(folder, name);
            for (int i = 1; File.Exists(path) || File.Exists(path + ".temp"); i++)
            {
                path = Path.Combine(folder, string.Format("{0} ({1}){2}", Path.GetFileNameWithoutExtension(name), i, Path.GetExtension(name)));
            }
            return path;
        }

        /// <summary>
        /// Renames a received ".temp" file to its name, or a free one beside it. Empty on failure.
        /// </summary>
        public static string FileRecoveryTempFile(string tempFile)
        {
            try
            {
                var path = tempFile.Substring(0, tempFile.Length - ".temp".Length);
                if (File.Exists(path))
                {
                    path = GetLocalStorePath(Path.GetDirectoryName(path), Path.GetFileName(path));
                }
                File.Move(tempFile, path);
                return path;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// The lowercase hex md5 of the file, empty when it can't be read.
        /// </summary>
        public static string GetMd5FromFile(string path)
        {
            try
            {
                using (var md5 = MD5.Create())
                using (var stream = File.OpenRead(path))
                {
                    return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        public static void ModifyFileReadOnly(string path)
        {
            if (File.Exists(path))
            {
                File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.ReadOnly);
            }
        }

        /// <summary>
        /// Opens the file with the desktop's opener; a failure is logged.
        /// </summary>
        public static void OpenFile(string path)
        {
            try
            {
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "open " + path);
            }
        }

        public static string StringCut(string text, int length)
        {
            return text == null || text.Length <= length ? text : text.Substring(0, length);
        }

        /// <summary>
        /// The MAC of a Wi-Fi Direct adapter that is up, with its name in who; else empty.
        /// </summary>
        public static string GetWokingWifiDirectMacID(ref string who)
        {
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.Description.Contains("Wi-Fi Direct") && adapter.OperationalStatus == OperationalStatus.Up)
                {
                    who = adapter.Name;
                    return adapter.GetPhysicalAddress().ToString();
                }
            }
            return string.Empty;
        }
    }
}
