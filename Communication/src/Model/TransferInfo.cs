/*
 * Describes a transfer and what it carries. A package is a single PacketFile or a PacketMultiFile
 * of inner files. TransferInfo ties a package to an end, a direction and a state, tracks the
 * current file and its progress, and makes the Bluetooth block helpers. BlueBlockSender reads a
 * file in 4096-byte blocks, opening it anew for each block. BlueBlockSaver writes received blocks
 * in order to a newly created file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Communication.Common;

namespace Communication.Model
{
    public enum EmTransState
    {
        WillTransmit,
        Transmitting,
        Finish,
        Refuse,
        Cancel,
        NetError,
        FileError,
        DiskFullError,
        Other,
    }

    public enum EmTransDir
    {
        Send,
        Revice,
    }

    public enum EmTransAction
    {
        Save,
        SaveAndOpen,
    }

    public enum EmGesture
    {
        Drag,
    }

    public class PackageBase
    {
        public string Name { get; set; }
        public long Size { get; set; }

        /// <summary>
        /// The path of its thumbnail image.
        /// </summary>
        public string ICO { get; set; }
    }

    public class PacketFile : PackageBase
    {
        public long FileSize { get; set; }
        public string FileFullPath { get; set; }
    }

    public class PacketMultiFile : PackageBase
    {
        /// <summary>
        /// Fills the list with count empty PacketFile entries, so SetFullPathName may then use
        /// indexes 0 to count − 1; a larger index throws.
        /// </summary>
        public PacketMultiFile(int count)
        {
            for (int i = 0; i < count; i++)
            {
                InnerFiles.Add(new PacketFile());
            }
        }

        public List<PacketFile> InnerFiles { get; } = new List<PacketFile>();

        /// <summary>
        /// The file that goes over the wire now.
        /// </summary>
        public string CurrentFileFullPath { get; set; }

        public void SetFullPathName(int index, string path)
        {
            InnerFiles[index].FileFullPath = path;
        }
    }

    /// <summary>
    /// One transfer of a package to or from an end.
    /// </summary>
    public class TransferInfo
    {
        private BlueBlockSaver _blueSaver;

        /// <summary>
        /// Each new TransferInfo gets a fresh id of 32 hex digits without hyphens; the public
        /// setter can replace it.
        /// </summary>
        public string TransId { get; set; } = Guid.NewGuid().ToString("N");
        public ShareEndUser EndUser { get; set; }
        public PackageBase Package { get; set; }
        public EmTransState TranState { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime FinishTime { get; set; }
        public EmTransDir TransDir { get; set; } = EmTransDir.Send;
        public EmTransAction TransAction { get; set; }
        public string PackageMd5 { get; set; }
        public EmGesture TransGesture { get; set; }
        public string SavePath { get; set; }
        public string SaveAsFileName { get; set; }
        public string TempSaveFile { get; set; }

        /// <summary>
        /// Set once the other side has accepted the request.
        /// </summary>
        public bool HasAskTransQuest { get; set; }

        public int CurrentIndex { get; private set; }
        public string CurrentFile { get; private set; }

        /// <summary>
        /// Percent of the current file moved so far.
        /// </summary>
        public int Progress { get; private set; }

        public void SetCurFile(int index, string path)
        {
            CurrentIndex = index;
            CurrentFile = path;
        }

        internal void _SocketSendClient_OnProcessChange(long fileallbyte, long count, int index, int total)
        {
            CurrentIndex = index;
            // A whole percent, rounded down: 500 of 2000 bytes gives 25, and a zero size counts as
            // done, 100.
            Progress = fileallbyte > 0 ? (int)(count * 100 / fileallbyte) : 100;
        }

        /// <summary>
        /// The writer of this transfer's Bluetooth blocks, made on the first call.
        /// </summary>
        internal BlueBlockSaver TempCreateBlueSaver(string folder, int count)
        {
            // Only the first call creates the file, named Package.Name in folder; later calls
            // return the same saver whatever folder they pass.
            if (_blueSaver == null)
            {
                _blueSaver = new BlueBlockSaver(EvritraBusiness.GetLocalStorePath(folder, Package.Name));
            }
            return _blueSaver;
        }

        /// <summary>
        /// A reader of this transfer's file in Bluetooth blocks; name is read when the package
        /// has no file.
        /// </summary>
        internal BlueBlockSender TempCreateBlueSender(string name)
        {
            var file = Package as PacketFile;
            // Makes a new sender on each call. A single file's own path wins over name; name is
            // used for multi-file packages or a PacketFile without a path.
            return new BlueBlockSender(file != null && !string.IsNullOrEmpty(file.FileFullPath) ? file.FileFullPath : name);
        }

        public override string ToString()
        {
            return string.Format("{0} {1} {2} {3}", TransId, Package == null ? null : Package.Name, TransDir, TranState);
        }
    }

    internal class BlueBlockSaver
    {
        private FileStream _stream;

        public BlueBlockSaver(string path)
        {
            // FileMode.Create empties any file already at that path.
            _stream = new FileStream(path, FileMode.Create, FileAccess.Write);
        }

        public void WriteBlock(byte[] data)
        {
            // Blocks are appended in the order they arrive; nothing reorders them.
            _stream.Write(data, 0, data.Length);
        }

        public void Close()
        {
            _stream.Close();
        }
    }

    internal class BlueBlockSender
    {
        public const int BlockSize = 4096;

        private readonly string _path;

        public BlueBlockSender(string path)
        {
            _path = path;
            FileName = Path.GetFileName(path);
            var length = File.Exists(path) ? new FileInfo(path).Length : 0;
            // The ceiling of length over 4096, at least 1: 10000 bytes gives (10000 + 4095) / 4096
            // = 3 blocks, and an empty or missing file still gives 1.
            MaxBlockCount = (int)Math.Max(1, (length + BlockSize - 1) / BlockSize);
        }

        public string FileName { get; private set; }
        public int MaxBlockCount { get; private set; }

        /// <summary>
        /// Block i of the file; empty when the file can't be read.
        /// </summary>
        public byte[] ReadBlock(int index)
        {
            try
            {
                // Opening the file for each block lets blocks be read in any order and holds no
                // handle between reads.
                using (var stream = File.OpenRead(_path))
                {
                    stream.Seek((long)index * BlockSize, SeekOrigin.Begin);
                    var block = new byte[BlockSize];
                    int read = stream.Read(block, 0, BlockSize);
                    // Trims the buffer to the bytes read. Block 2 of a 10000-byte file starts at
                    // 8192 and keeps 1808 bytes; an index past the end yields an empty array.
                    Array.Resize(ref block, Math.Max(read, 0));
                    return block;
                }
            }
            catch (IOException)
            {
                // Any IOException, such as a missing or locked file, gives an empty block.
                return new byte[0];
            }
        }
    }
}
