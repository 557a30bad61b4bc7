/*
 * Computes polynomial hashes over a range of a string or StringBuilder. The character at iStart is
 * weighted by 1 and each following one by a further factor of 57107. In an unchecked context, only
 * the low 32 bits survive for the int forms and the low 64 bits for the long forms. The
 * whole-string overloads hash from 0 to Length.
 */
using System.Text;
using System.Runtime.CompilerServices;

namespace Pelreto.Shared {
  internal static class StrHash {
    private const uint cExp = 57_107;

    /// <summary>
    /// Worked example: for "ab", 'a' (97) times 1 plus 'b' (98) times 57107 gives 5,596,583. An
    /// empty range returns 0, an overflowing iStart+iCount throws OverflowException, and an index
    /// outside the text throws from the indexer.
    /// </summary>
    internal static int Calculate(string str, int iStart, int iCount) {
      uint nRetVal = default(uint);
      uint nExp = 1;
      for(int iEnd = checked(iStart+iCount),i = iStart;i<iEnd;i=checked(i+1)) {
        nRetVal+=nExp*str[i];
        nExp*=cExp;
      }
      return (int)nRetVal;
    }

    internal static int Calculate(StringBuilder strb, int iStart, int iCount) {
      uint nRetVal = default(uint);
      uint nExp = 1;
      for(int iEnd = checked(iStart+iCount),i = iStart;i<iEnd;i=checked(i+1)) {
        nRetVal+=nExp*strb[i];
        nExp*=cExp;
      }
      return (int)nRetVal;
    }

    internal static long CalculateLong(string str, int iStart, int iCount) {
      ulong nRetVal = default(ulong);
      ulong nExp = 1;
      for(int iEnd = checked(iStart+iCount),i = iStart;i<iEnd;i=checked(i+1)) {
        nRetVal+=nExp*str[i];
        nExp*=cExp;
      }
      return (long)nRetVal;
    }

    internal static long CalculateLong(StringBuilder strb, int iStart, int iCount) {
      ulong nRetVal = default(ulong);
      ulong nExp = 1;
      // The loop variable is long, but iStart+iCount is still computed and checked as int before
      // it is widened.
      for(long iEnd = checked(iStart+iCount),i = iStart;i<iEnd;i=checked(i+1)) {
        nRetVal+=nExp*strb[(int)i];
        nExp*=cExp;
      }
      return (long)nRetVal;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static int Calculate(string str) {
      return StrHash.Calculate(str, 0, str.Length);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static int Calculate(StringBuilder strb) {
      return StrHash.Calculate(strb, 0, strb.Length);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static long CalculateLong(string str) {
      return StrHash.CalculateLong(str, 0, str.Length);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static long CalculateLong(StringBuilder strb) {
      return StrHash.CalculateLong(strb, 0, strb.Length);
    }
  }
}
