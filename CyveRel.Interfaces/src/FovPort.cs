/*
 * Holds four tangents of a field-of-view extent and gives them value equality, hashing and an
 * all-zero check.
 */
using System;
using SmartAssembly.Attributes;

namespace CyveRel.Interfaces
{
    [DoNotPruneType]
    [DoNotObfuscateType]
    public struct FovPort : IEquatable<FovPort>
    {
        public float UpTan;
        public float DownTan;
        public float LeftTan;
        public float RightTan;

        public override bool Equals(object obj)
        {
            return obj is FovPort other && Equals(other);
        }

        public override int GetHashCode()
        {
            // The seed 391 equals 17 times 23, and each later field is folded in by multiplying by
            // 23, so field order affects the result.
            var hashCode = 391 + UpTan.GetHashCode();
            hashCode = hashCode * 23 + DownTan.GetHashCode();
            hashCode = hashCode * 23 + LeftTan.GetHashCode();
            hashCode = hashCode * 23 + RightTan.GetHashCode();
            return hashCode;
        }

        public bool IsEmpty()
        {
            // A port counts as empty only when all four tangents compare exactly equal to zero,
            // with no tolerance.
            return UpTan == 0f && DownTan == 0f && LeftTan == 0f && RightTan == 0f;
        }

        public bool Equals(FovPort other)
        {
            // Compares all four fields exactly, using the same fields that GetHashCode mixes.
            return UpTan == other.UpTan &&
                   DownTan == other.DownTan &&
                   LeftTan == other.LeftTan &&
                   RightTan == other.RightTan;
        }

        public static bool operator ==(FovPort a, FovPort b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(FovPort a, FovPort b)
        {
            return !a.Equals(b);
        }
    }
}
