/*
 * Keeps the transfers under way in registration order and, once they finish, the received ones, so
 * a later request for the same file can be matched. Every member locks _items, which also guards
 * _received. Queries return new lists, so callers can iterate them without the lock.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Communication.Model;

namespace Communication.Transfer
{
    /// <summary>
    /// The transfers under way, in the order they were registered, and the received ones that
    /// have finished, so a file received before can be found again.
    /// </summary>
    class TransQueue
    {
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly List<TransferInfo> _items = new List<TransferInfo>();
        private readonly List<TransferInfo> _received = new List<TransferInfo>();

        public void Register(string userName, string name, TransferInfo trans)
        {
            lock (_items)
            {
                // Registering a known id again replaces the entry and moves it to the end of the
                // order.
                _items.RemoveAll(t => t.TransId == trans.TransId);
                _items.Add(trans);
            }
            // userName and name appear only in this log line.
            _logger.Info(string.Format("Register {0} {1} {2}", userName, name, trans.TransId));
        }

        public void UnRegister(string transId)
        {
            lock (_items)
            {
                foreach (var trans in _items.Where(t => t.TransId == transId).ToList())
                {
                    _items.Remove(trans);
                    // Only finished received transfers are kept; rejected, cancelled or failed
                    // ones, and all sends, are dropped for good.
                    if (trans.TransDir == EmTransDir.Revice && trans.TranState == EmTransState.Finish)
                    {
                        _received.Add(trans);
                    }
                }
            }
        }

        public TransferInfo Find(string transId)
        {
            lock (_items)
            {
                return _items.FirstOrDefault(t => t.TransId == transId);
            }
        }

        public int Count
        {
            get { lock (_items) return _items.Count; }
        }

        public int TransingNum
        {
            // Counts only Transmitting transfers, not waiting ones.
            get { lock (_items) return _items.Count(t => t.TranState == EmTransState.Transmitting); }
        }

        /// <summary>
        /// The first accepted send that waits.
        /// </summary>
        public TransferInfo PickNextTrans()
        {
            lock (_items)
            {
                // Registration order decides: the result is the earliest send that is WillTransmit
                // and already accepted by the peer, or null.
                return _items.FirstOrDefault(t => t.TransDir == EmTransDir.Send && t.TranState == EmTransState.WillTransmit && t.HasAskTransQuest);
            }
        }

        public void ClearAll()
        {
            lock (_items)
            {
                // Only the transfers under way are cleared; _received keeps its entries.
                _items.Clear();
            }
        }

        public List<TransferInfo> GetAllTrans()
        {
            lock (_items)
            {
                return _items.ToList();
            }
        }

        public List<TransferInfo> GetWillPostData()
        {
            lock (_items)
            {
                return _items.Where(t => t.TransDir == EmTransDir.Send && t.TranState == EmTransState.WillTransmit).ToList();
            }
        }

        public int TransDirCount(EmTransDir dir)
        {
            lock (_items)
            {
                return _items.Count(t => t.TransDir == dir);
            }
        }

        /// <summary>
        /// An earlier received transfer of the same name and md5 whose file still exists.
        /// </summary>
        public TransferInfo FindHasTransedFile(TransferInfo trans)
        {
            // Without an md5 nothing can match, as with multi-file packages.
            if (string.IsNullOrEmpty(trans.PackageMd5))
            {
                return null;
            }
            lock (_items)
            {
                // LastOrDefault gives the most recent match. Only single-file packages count, and
                // only if their file is still at FileFullPath.
                return _received.LastOrDefault(t => t.Package.Name == trans.Package.Name && t.PackageMd5 == trans.PackageMd5
                    && t.Package is PacketFile && File.Exists(((PacketFile)t.Package).FileFullPath));
            }
        }
    }
}
