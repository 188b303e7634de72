/*
 * Rounds an int up to the next multiple of an alignment.
 */
namespace System
{
    public static class IntegerExtensions
    {
        public static int RoundToMultiple(this int value, int alignment)
        {
            // The mask gives a correct multiple only for power-of-two alignments: 13 aligned to 8
            // gives (13+7)&~7 = 16.
            return (value + (alignment - 1)) & ~(alignment - 1);
        }
    }
}
