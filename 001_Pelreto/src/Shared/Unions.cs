/*
 * Reinterprets the bits of a 32- or 64-bit integer as a float or double and back, by placing both
 * fields at offset 0 so they share the same storage.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Pelreto.Shared {
  // Union between signed integer and single precision float
  [StructLayout(LayoutKind.Explicit)]
  internal struct Union32 {
    [FieldOffset(0)]
    internal readonly int Int;
    [FieldOffset(0)]
    internal readonly float Float;

    internal uint UInt {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return (uint)this.Int; }
    }

    /// <summary>
    /// Each constructor assigns both fields to satisfy definite assignment, writing the wanted
    /// field last so it fills the shared bytes; for example, new Union32(1.0f).Int is 0x3F800000.
    /// </summary>
    internal Union32(int i) {
      this.Float=0;
      this.Int=i;
    }

    internal Union32(uint ui) {
      this.Float=0;
      this.Int=(int)ui;
    }

    internal Union32(float f) {
      this.Int=0;
      this.Float=f;
    }
  }

  // Union between signed integer and double precision float
  [StructLayout(LayoutKind.Explicit)]
  internal struct Union64 {
    [FieldOffset(0)]
    internal readonly long Long;
    [FieldOffset(0)]
    internal readonly double Double;

    internal ulong ULong {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return (ulong)this.Long; }
    }

    internal Union64(long l) {
      this.Double=0;
      this.Long=l;
    }

    /// <summary>
    /// The unsigned value is stored bit for bit in Long, and ULong casts it back, so ulong.MaxValue
    /// reads as -1 through Long and returns unchanged through ULong.
    /// </summary>
    internal Union64(ulong ul) {
      this.Double=0;
      this.Long=(long)ul;
    }

    internal Union64(double d) {
      this.Long=0;
      this.Double=d;
    }
  }
}
