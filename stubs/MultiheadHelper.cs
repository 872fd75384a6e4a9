// Stand-in for the platform's multi-head library (Kodak.RetailPlatform.MultiheadHelper): which
// slot (system) of a multi-head site owns a business-object id, and this system's role, from the
// settings node Multihead (HostSlot, LocalSlot, DPSSlot, IsDPS, SecureFileTransfer, BoIdsPerSlot:
// the ids of slot N start at N * BoIdsPerSlot; Slots\N\HostName: the host of slot N).
using System;
using Kodak.RetailPlatform.Config;

namespace Kodak.RetailPlatform.MultiheadHelper
{
    public class MultiheadHelper
    {
        private const string mNode = "Multihead";

        public static uint HostSlot
        {
            get { return (uint)Cfg.GetInt(mNode, "HostSlot"); }
        }

        public static uint LocalSlot
        {
            get { return (uint)Cfg.GetInt(mNode, "LocalSlot"); }
        }

        public static uint DPSSlot
        {
            get { return (uint)Cfg.GetInt(mNode, "DPSSlot"); }
        }

        public static bool IsDPS
        {
            get { return Cfg.GetBool(mNode, "IsDPS", false); }
        }

        public static void GetSlotInfoFromBoId(int boId, out uint slotNumber, out string hostName)
        {
            int idsPerSlot = Cfg.GetInt(mNode, "BoIdsPerSlot");
            slotNumber = (idsPerSlot > 0) ? (uint)(boId / idsPerSlot) : 0;
            hostName = Cfg.GetString(mNode + @"\Slots\" + slotNumber, "HostName", Environment.MachineName);
        }

        public void SlotInfoFromBoId(int boId, out uint slotNumber, out string hostName)
        {
            GetSlotInfoFromBoId(boId, out slotNumber, out hostName);
        }
    }

    public class SecureTransferHelper
    {
        public bool SecureFileTransfer
        {
            get { return Cfg.GetBool("Multihead", "SecureFileTransfer", false); }
        }
    }
}
