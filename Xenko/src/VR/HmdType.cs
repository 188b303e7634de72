/*
 * Lists headset models with fixed integer codes, most tagged with a readable name. Every member
 * has an explicit value, so declaration order carries no meaning, and the extension methods
 * compare members by value.
 */
using CyveRel.Core;

namespace Xenko.VR
{
    public enum HmdType
    {
        /// <summary>
        /// This code lies outside the 0 to 15 phone range, so GetMaxMonitorCount names it
        /// separately in order to return 1.
        /// </summary>
        SamsungSM_D104 = 1100,

        /// <summary>
        /// The phone models take the contiguous codes 0 through 15, so GetMaxMonitorCount checks
        /// Note4 &lt;= type &lt;= S10; a phone coded outside that range needs its own test there.
        /// </summary>
        [EnumDisplayName("GearVR (Galaxy Note 4)")]
        Note4 = 0,

        [EnumDisplayName("GearVR (Galaxy Note 5)")]
        Note5 = 1,

        [EnumDisplayName("GearVR (Galaxy S6)")]
        S6 = 2,

        [EnumDisplayName("GearVR (Galaxy S7)")]
        S7 = 3,

        [EnumDisplayName("GearVR (Galaxy Note 7)")]
        Note7 = 4,

        [EnumDisplayName("GearVR (Galaxy S8)")]
        S8 = 5,

        [EnumDisplayName("GearVR (Galaxy Note 8)")]
        Note8 = 6,

        [EnumDisplayName("GearVR (Galaxy Note 7 FE)")]
        Note7FE = 7,

        [EnumDisplayName("GearVR (Galaxy A8)")]
        A8 = 8,

        [EnumDisplayName("GearVR (Galaxy A8+)")]
        A8Plus = 9,

        [EnumDisplayName("GearVR (Galaxy S9)")]
        S9 = 10,

        [EnumDisplayName("GearVR (Galaxy S9+)")]
        S9Plus = 11,

        [EnumDisplayName("GearVR (Galaxy A8*)")]
        A8Star = 12,

        [EnumDisplayName("GearVR (Galaxy Note 9)")]
        Note9 = 13,

        [EnumDisplayName("GearVR (Galaxy A9)")]
        A9 = 14,

        [EnumDisplayName("GearVR (Galaxy S10)")]
        S10 = 15,

        [EnumDisplayName("Oculus Quest")]
        OculusQuest = 259,

        [EnumDisplayName("Oculus Quest 2")]
        OculusQuest2 = 320,
        
        [EnumDisplayName("Meta Quest Pro")]
        MetaQuestPro = 400,

        [EnumDisplayName("Meta Quest 3")]
        MetaQuest3 = 1000,
        
        [EnumDisplayName("Meta Quest 3S")]
        MetaQuest3S = 1001,
        
        PlayForDreamMR = 1400,
        
        [EnumDisplayName("Oculus Go")]
        OculusGo = 64,

        [EnumDisplayName("Pico Neo 3")]
        PicoNeo3 = 700,

        [EnumDisplayName("Pico Neo 3 Link")]
        PicoNeo3Link = 701,

        [EnumDisplayName("Pico 4")]
        Pico4 = 800,
        
        [EnumDisplayName("Pico 4 Ultra")]
        Pico4Ultra = 1010,

        /// <summary>
        /// This and ViveXRElite are the only values for which Supports72Hertz returns false.
        /// </summary>
        [EnumDisplayName("Vive Focus 3")]
        ViveFocus3 = 600,
        
        [EnumDisplayName("Vive XR Elite")]
        ViveXRElite = 650,

        /// <summary>
        /// At -1 this value falls below Note4, so the phone range check skips it and it gets 3
        /// monitors.
        /// </summary>
        Unknown = -1
    }
}
