/*
 * Immutable two-component look delta with component-wise addition and subtraction, scalar multiply
 * and divide, and exact value equality.
 */
using System;

namespace DualSenseHaptics.Core.Imu
{
    /// <summary>A 2D look addition: both stick feedback and gyro aiming.</summary>
    public readonly struct LookVec : IEquatable<LookVec>
    {
        public static readonly LookVec Zero = new LookVec(0f, 0f);

        public LookVec(float x, float y)
        {
            X = x;
            Y = y;
        }

        public float X { get; }
        public float Y { get; }

        public static LookVec operator +(LookVec a, LookVec b) { return new LookVec(a.X + b.X, a.Y + b.Y); }
        public static LookVec operator -(LookVec a, LookVec b) { return new LookVec(a.X - b.X, a.Y - b.Y); }
        public static LookVec operator *(LookVec a, float k) { return new LookVec(a.X * k, a.Y * k); }
        /// <summary>
        /// Dividing by zero follows float rules and gives infinities or NaN rather than throwing.
        /// </summary>
        public static LookVec operator /(LookVec a, float k) { return new LookVec(a.X / k, a.Y / k); }

        public bool Equals(LookVec other) { return X.Equals(other.X) && Y.Equals(other.Y); }
        public override bool Equals(object obj) { return obj is LookVec && Equals((LookVec)obj); }
        /// <summary>
        /// Equality uses float Equals, so two vectors with NaN in the same component compare equal.
        /// </summary>
        public override int GetHashCode() { return unchecked(X.GetHashCode() * 397 ^ Y.GetHashCode()); }
        public override string ToString() { return "(" + X + ", " + Y + ")"; }
    }
}
