using Xenko.Core.Mathematics;

namespace Xenko.VR
{
    public static class HmdTypeExtensions
    {
        /// <summary>
        /// True for every value except the two listed, including Unknown and entries without
        /// display names.
        /// </summary>
        public static bool Supports72Hertz(HmdType a)
        {
            return a != HmdType.ViveFocus3 &&
                   a != HmdType.ViveXRElite;
        }
    }
}
