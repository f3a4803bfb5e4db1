using System;

namespace renvevio.MsnLib.Utility
{
    /// <summary>
    /// What a P2P (MSNSLP) session needs to answer its invitation: the other user and the SLP identifiers
    /// </summary>
    public class P2PInfo
    {
        private static readonly Random _random = new Random();

        public uint MsgID { get; set; }
        public string Destination { get; set; }
        public string BranchID { get; set; }
        public string CallID { get; set; }
        public ulong Offset { get; set; }
        public ulong TotalDataSize { get; set; }

        public void GenerateMsgID()
        {
            // Random is not thread-safe, so draws are serialized. The floor of 1000 keeps MsgID
            // nonzero, since zero means "not yet generated" to callers.
            lock (_random)
                MsgID = (uint)_random.Next(1000, int.MaxValue);
        }
    }
}
