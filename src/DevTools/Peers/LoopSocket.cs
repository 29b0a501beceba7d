/*
 * Pairs two in-memory sockets so that each Send enqueues the package's bytes on the other end,
 * where Recv hands them back as new packages. Only the host end reports a full send queue. Closing
 * either end disconnects both.
 */
using System.Collections.Generic;

namespace VikingColonies.DevTools.Peers
{
    /// <summary>
    /// An ISocket that goes nowhere but the other half of its pair, for the tests
    /// that put a peer on a real ZNet without a second process. Sends land on the
    /// other end as if the wire carried them; nothing ever leaves the process.
    /// </summary>
    internal sealed class LoopSocket : ISocket
    {
        /// <summary>The send queue size (1 MB) the host end of a pair reports.</summary>
        private const int FullQueue = 1048576;

        private readonly string _name;
        /// <summary>
        /// Set only for the host end by Pair.
        /// </summary>
        private readonly bool _reportFull;
        /// <summary>
        /// Set only by Pair; each end points at the other.
        /// </summary>
        private LoopSocket _other;
        /// <summary>
        /// Holds byte arrays until Recv takes them, oldest first.
        /// </summary>
        private readonly Queue<byte[]> _inbox = new Queue<byte[]>();
        private bool _connected = true;

        private LoopSocket(string name, bool reportFull)
        {
            _name = name;
            _reportFull = reportFull;
        }

        public static void Pair(string name, out LoopSocket hostEnd, out LoopSocket peerEnd)
        {
            hostEnd = new LoopSocket(name, reportFull: true);
            peerEnd = new LoopSocket(name, reportFull: false);
            hostEnd._other = peerEnd;
            peerEnd._other = hostEnd;
        }

        public bool IsConnected() => _connected;

        public void Send(ZPackage pkg)
        {
            // While either end is closed, sends are dropped silently.
            if (_connected && _other != null && _other._connected)
            {
                _other._inbox.Enqueue(pkg.GetArray());
            }
        }

        /// <summary>
        /// Returns null when the inbox is empty; packages still queued stay readable after Close.
        /// </summary>
        public ZPackage Recv() => _inbox.Count > 0 ? new ZPackage(_inbox.Dequeue()) : null;

        // ZRpc's flow control compares this to 1 MB; a peer that is not reading must
        // look like one that is not, or the tests would be about the wrong thing.
        public int GetSendQueueSize() => _reportFull ? FullQueue : 0;

        public int GetCurrentSendRate() => 0;

        /// <summary>
        /// Neither end reports itself as host, including the end made with reportFull.
        /// </summary>
        public bool IsHost() => false;

        public void Dispose() => Close();

        public bool GotNewData() => _inbox.Count > 0;

        /// <summary>
        /// Closing either end marks both as disconnected.
        /// </summary>
        public void Close()
        {
            _connected = false;
            if (_other != null)
            {
                _other._connected = false;
            }
        }

        public string GetEndPointString() => "virtual:" + _name;

        /// <summary>
        /// No traffic is counted; both totals are always zero.
        /// </summary>
        public void GetAndResetStats(out int totalSent, out int totalRecv)
        {
            totalSent = 0;
            totalRecv = 0;
        }

        public void GetConnectionQuality(out float localQuality, out float remoteQuality,
            out int ping, out float outByteSec, out float inByteSec)
        {
            localQuality = remoteQuality = 1f;
            ping = 0;
            outByteSec = inByteSec = 0f;
        }

        /// <summary>
        /// Pairs are made only through Pair; Accept never yields a socket.
        /// </summary>
        public ISocket Accept() => null;

        public int GetHostPort() => 0;

        public bool Flush() => true;

        public string GetHostName() => "virtual:" + _name;

        // Both ends are this mod, therefore this version; the real socket negotiates.
        public void VersionMatch()
        {
        }
    }
}
