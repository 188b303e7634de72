using Xenko.Core.Mathematics;

namespace Xenko.VR
{
    public static class HmdTypeExtensions
    {
        /// <summary>
        /// True for every value except the two listed, including Unknown and entries without
        /// display names.
        /// </summary>
        public static bool Supports72Hertz(this HmdType hmdType)
        {
            return hmdType != HmdType.ViveFocus3 &&
                   hmdType != HmdType.ViveXRElite;
        }

        /// <summary>
        /// How many monitors the headset can show at once: one on the GearVR phones and the Go,
        /// two on the first Quest, three on the later headsets and on Unknown.
        /// </summary>
        public static int GetMaxMonitorCount(this HmdType hmdType)
        {
            if (hmdType == HmdType.OculusGo || (hmdType >= HmdType.Note4 && hmdType <= HmdType.S10) || hmdType == HmdType.SamsungSM_D104)
                return 1;
            return hmdType == HmdType.OculusQuest ? 2 : 3;
        }
    }
}
