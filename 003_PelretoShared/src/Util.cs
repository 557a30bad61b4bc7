/*
 * Collects process-wide helpers: lazily cached values, exception handling that swallows ordinary
 * errors but lets thread abort and task cancellation through, identifier checks, hashing, date
 * conversions and text formatting. InterpretException turns known file system errors into
 * UserException with readable text, and DoesInterpretedExceptionHaveToBeReThrown applies it before
 * deciding whether a catch block must rethrow. AggregateException merges errors gathered from
 * several steps, as VerySafeDisposeEx does. Lazy statics are published through volatile fields and
 * memory barriers.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Pelreto.Shared.ErrorHandling;
using Pelreto.Shared.FileSystem;

#endregion

namespace Pelreto.Shared {
  internal static class Util {
    /// <summary>
    /// P/Invoke into kernel32, so it runs only on Windows.
    /// </summary>
    [DllImport("kernel32.dll")]
    // ReSharper disable once InconsistentNaming
    internal static extern long GetTickCount64();

    /// <summary>
    /// Creates and caches one zero-length array; concurrent first calls may each build one, and any
    /// of them serves equally.
    /// </summary>
    internal static byte[] RgbEmpty {
      get {
        var rg = rgbEmpty;
        if (rg == null) {
          var rgWr = new byte[0];
          rg = rgWr;
          rgbEmpty = rgWr;
          Thread.MemoryBarrier();
        }
        return rg;
      }
    }
    private static volatile byte[] rgbEmpty;

    internal static FieldInfo FldHashValue {
      get {
        var fld = fldHashValue;
        // fldHashValueSet records that the lookup ran, so a field that turns out null is not
        // searched for again on each call.
        if (fld == null && !fldHashValueSet) {
          try {
            var newFld = typeof(HashAlgorithm).GetField("HashValue", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            fld = newFld;
            fldHashValue = newFld;
          }
          catch (Exception ex) {
            fld = null;
            fldHashValue = null;
            // Lookup failures leave the cached field null; only exceptions that must propagate are
            // rethrown, and then the set flag stays false.
            if (DoesInterpretedExceptionHaveToBeReThrown(ref ex)) throw;
          }
          // Orders the field store before the flag, so a reader that sees the flag also sees the
          // field.
          Thread.MemoryBarrier();
          fldHashValueSet = true;
        }
        return fld;
      }
    }
    private static volatile FieldInfo fldHashValue;
    private static volatile bool fldHashValueSet;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static void EmptyStringIfTooLong(ref string str, int maxLength) {
      if (str != null && str.Length > maxLength) str = string.Empty;
    }

    /// <summary>
    /// Null counts as length -1, so a minimum of -1 admits null: (null, -1, 5) is true and (null,
    /// 0, 5) is false.
    /// </summary>
    internal static bool IsStrLenBetween(string strToCheck, int inclusiveMinLength, int inclusiveMaxLength) {
      ShipAssert.TestCode(inclusiveMinLength >= -1 && inclusiveMaxLength >= inclusiveMinLength, "AAJH");
      var strLength = strToCheck == null ? -1 : strToCheck.Length; // 'str.Length' is contractual precondition; inclusiveMinLength==-1 is needed for NULL
      return strLength >= inclusiveMinLength && strLength <= inclusiveMaxLength; // CheckTime
    }

    /// <summary>
    /// Release failures are swallowed unless the interpreted exception must propagate; the caller's
    /// reference is cleared even then, so a second call does nothing.
    /// </summary>
    internal static void SafeReleaseMutex(ref Mutex mutex) {
      try {
        if (mutex != null) mutex.ReleaseMutex();
      }
      catch (Exception ex) {
        if (DoesInterpretedExceptionHaveToBeReThrown(ref ex)) throw;
      }
      finally {
        mutex = null;
      }
    }

    internal static void SafeReleaseMutex(Mutex mutex) {
      try {
        if (mutex != null) mutex.ReleaseMutex();
      }
      catch (Exception ex) {
        if (DoesInterpretedExceptionHaveToBeReThrown(ref ex)) throw;
      }
    }

    /// <summary>
    /// Unlike VerySafeDispose, an exception from Dispose propagates and the reference is then left
    /// set.
    /// </summary>
    internal static void SafeDispose<T>(ref T toDispose) where T : class, IDisposable {
      if (toDispose != null) {
        toDispose.Dispose();
        toDispose = null;
      }
    }

    /// <summary>
    /// Swallows every Dispose failure except thread abort and the two cancellation types, and
    /// clears the reference in all cases.
    /// </summary>
    internal static void VerySafeDispose<T>(ref T toDispose) where T : class, IDisposable {
      if (toDispose == null) return;
      try {
        toDispose.Dispose();
      }
      catch (Exception ex) {
        if (ex is ThreadAbortException || ex is TaskCanceledException || ex is PelretoTaskAbortException) throw;
      }
      finally {
        toDispose = null;
      }
    }

    /// <summary>
    /// Never throws from Dispose; each failure is merged into exGlobal so a series of disposals can
    /// report all errors afterwards.
    /// </summary>
    internal static void VerySafeDisposeEx<T>(ref T toDispose, ref Exception exGlobal) where T : class, IDisposable {
      if (toDispose == null) return;
      try {
        toDispose.Dispose();
      }
      catch (Exception ex) {
        exGlobal = AggregateException(exGlobal, ex);
      }
      finally {
        toDispose = null;
      }
    }

    /// <summary>
    /// Null on either side returns the other. Thread abort wins outright; next a cancellation type
    /// is rebuilt with its own message and, lacking an inner exception, the other error as inner.
    /// Otherwise the result is an AggregateException with exCurrent's message, flattening exCurrent
    /// one level: an aggregate of [A, B] merged with C gives [A, B, C], while A merged with C gives
    /// [A, C].
    /// </summary>
    internal static Exception AggregateException(Exception exCurrent, Exception exNew) {
      if (exCurrent == null || exNew == null) return exCurrent ?? exNew;

      if (exCurrent is ThreadAbortException) return exCurrent;
      if (exNew is ThreadAbortException) return exNew;

      if (exCurrent is TaskCanceledException) return new TaskCanceledException(exCurrent.Message, exCurrent.InnerException ?? exNew);
      if (exNew is TaskCanceledException) return new TaskCanceledException(exNew.Message, exNew.InnerException ?? exCurrent);

      if (exCurrent is PelretoTaskAbortException) return new PelretoTaskAbortException(exCurrent.Message, exCurrent.InnerException ?? exNew);
      if (exNew is PelretoTaskAbortException) return new PelretoTaskAbortException(exNew.Message, exNew.InnerException ?? exCurrent);

      var list = new List<Exception>(16);

      var aggEx = exCurrent as AggregateException;
      if (aggEx != null && aggEx.InnerExceptions != null && aggEx.InnerExceptions.Count > 0) {
        list.AddRange(aggEx.InnerExceptions);
      }
      else {
        list.Add(exCurrent);
      }

      list.Add(exNew);

      return new AggregateException(exCurrent.Message, list);
    }

    internal static bool DoesExceptionHaveToBeReThrown(Exception ex) {
      return ex is ThreadAbortException || ex is TaskCanceledException || ex is PelretoTaskAbortException;
    }

    /// <summary>
    /// Tests the raw exception, then replaces ex with its interpreted form through the ref
    /// parameter and tests again, so callers hold the translated exception afterwards.
    /// </summary>
    internal static bool DoesInterpretedExceptionHaveToBeReThrown(ref Exception ex) {
      if (DoesExceptionHaveToBeReThrown(ex)) return true;
      ex = InterpretException(ex);
      return DoesExceptionHaveToBeReThrown(ex);
    }

    internal static void CheckExceptionAndReThrowIfNeeded(Exception ex) {
      if (DoesExceptionHaveToBeReThrown(ex)) ReThrowException(ex);
    }
    /// <summary>
    /// Throws a new exception of the same runtime type, built through its (string, Exception)
    /// constructor with the original as inner exception, so the original stack trace survives
    /// inside it. Without such a constructor, or when building one fails with an ordinary error,
    /// the original is thrown instead.
    /// </summary>
    internal static void ReThrowException(Exception exToReThrow) {
      Exception innerEx = null;
      try {
        var paramTypes = exCtorParamTypes; var paramModifiers = exCtorParamModifiers;
        // The barrier publishes the cached arrays only after they are fully built.
        if (paramTypes == null || paramModifiers == null) {
          paramTypes = new[] { typeof(string), typeof(Exception) };
          paramModifiers = new[] { new ParameterModifier(2) };
          Thread.MemoryBarrier();
          exCtorParamTypes = paramTypes; exCtorParamModifiers = paramModifiers;
        }
        else Thread.MemoryBarrier();

        var ctor = exToReThrow.GetType().GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, paramTypes, paramModifiers);
        if (ctor == null) throw exToReThrow;
        var newEx = (Exception)ctor.Invoke(new object[] { exToReThrow.Message, exToReThrow });
        throw innerEx = newEx;
      }
      catch (Exception ex) {
        // Lets the original, the newly built exception, or anything that must propagate pass;
        // other errors from reflection or the constructor fall through to the final throw.
        if (ReferenceEquals(ex, exToReThrow) || ReferenceEquals(ex, innerEx) || DoesInterpretedExceptionHaveToBeReThrown(ref ex)) throw;
      }
      throw exToReThrow;
    }
    private static volatile Type[] exCtorParamTypes;
    private static volatile ParameterModifier[] exCtorParamModifiers;

    internal static Exception InterpretException(ref Exception ex) {
      return ex = InterpretException(ex);
    }

    internal static bool IsExceptionPathNotFound(Exception ex) {
      return ex is FileNotFoundException || ex is DirectoryNotFoundException || ex is DriveNotFoundException;
    }

    internal static bool IsExceptionFileAlreadyExists(Exception ex) {
      var ioEx = ex as IOException;
      return ioEx != null && ioEx.GetType().Equals(typeof(IOException)) && ioEx.HResult == -2147024816;
    }

    /// <summary>
    /// Letters and underscore always qualify and set hadLetter; digits, '-' and '.' qualify only
    /// once a letter has been seen, so callers carry hadLetter from one character to the next.
    /// </summary>
    internal static bool IsIdChar(char wch, ref bool hadLetter) {
      if (wch >= 'a' && wch <= 'z' || wch >= 'A' && wch <= 'Z' || wch == '_') {
        hadLetter = true;
        return true;
      }
      else if (hadLetter && (wch >= '0' && wch <= '9' || wch == '-' || wch == '.')) {
        return true;
      }
      else {
        return false;
      }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static bool IsIdChar(char wch, bool hadLetter) {
      return IsIdChar(wch, ref hadLetter);
    }

    /// <summary>
    /// Length must lie between minLength and 128, and an empty string passes only when minLength is
    /// 0 or less. The first character must be a letter or underscore: "a-1" and "_x.2" pass, "1a"
    /// and "-a" fail.
    /// </summary>
    internal static bool IsIdValid(string id, int minLength) {
      bool hadLetter = false;
      if (id == null || id.Length < minLength || id.Length > 128) return false;
      if (id.Length <= 0) return true;
      for (int i = 0; i < id.Length; i++) {
        char wch = id[i];
        if (wch >= 'a' && wch <= 'z' || wch >= 'A' && wch <= 'Z' || wch == '_') {
          hadLetter = true;
        }
        else if (hadLetter && (wch == '-' || wch == '.' || wch >= '0' && wch <= '9')) {
          // OK
        }
        else {
          return false;
        }
      }
      return hadLetter;
    }

    internal static bool IsSimpleIdValid(string id, int minLength) {
      return IsIdValid(id, minLength) && id.IndexOf('-') < 0 && id.IndexOf('.') < 0;
    }

    /// <summary>
    /// Throws CodeException unless pointers are 4 bytes, that is, a 32-bit process, then asserts
    /// that the path helpers compare ordinally ignoring case.
    /// </summary>
    internal static void AssertBasicAssumptions() {
      if (Marshal.SizeOf(typeof(IntPtr)) != 4 || Marshal.SizeOf(typeof(UIntPtr)) != 4)
        throw new CodeException("AAYT");
      ShipAssert.TestCode(PathUtils.WindowsComparison == StringComparison.OrdinalIgnoreCase && PathUtils.WindowsComparer == StringComparer.OrdinalIgnoreCase, "ABXU");
    }

    internal static ulong CalculateStringHash(string str) {
      return CalculateStringHash(str, 0, str.Length);
    }

    internal static ulong CalculateStringHash(StringBuilder strb) {
      return CalculateStringHash(strb, 0, strb.Length);
    }

    /// <summary>
    /// Polynomial hash with wrapping ulong arithmetic: "ab" gives 97 + 98 * 57107 = 5596583. start
    /// + count is computed checked and throws OverflowException on overflow, and indexes past the
    /// string throw IndexOutOfRangeException.
    /// </summary>
    internal static ulong CalculateStringHash(string str, int start, int count) {
      ulong ret = 0; ulong mul = 1; int end = checked(start + count);
      for (int i = start; i < end; i++) { unchecked { ret += mul * str[i]; mul *= 57107; } } // Random prime
      return ret;
    }

    internal static ulong CalculateStringHash(StringBuilder strb, int start, int count) {
      ulong ret = 0; ulong mul = 1; int end = checked(start + count);
      for (int i = start; i < end; i++) { unchecked { ret += mul * strb[i]; mul *= 57107; } } // Random prime
      return ret;
    }

    /// <summary>
    /// Returns 0 to 15, for example 12 for 'c', or -1 for any other character.
    /// </summary>
    internal static int ParseHexChar(char hexChar) {
      if (hexChar >= '0' && hexChar <= '9') return checked((byte)(hexChar - '0'));
      if (hexChar >= 'A' && hexChar <= 'F') return checked((byte)(hexChar - 'A' + 10));
      if (hexChar >= 'a' && hexChar <= 'f') return checked((byte)(hexChar - 'a' + 10));
      return -1;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static bool IsEnglishLetter(char wch) {
      return wch >= 'a' && wch <= 'z' || wch >= 'A' && wch <= 'Z';
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static bool IsDigit(char wch) {
      return wch >= '0' && wch <= '9';
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static bool IsLineEnd(char wch) {
      return wch == '\r' || wch == '\n';
    }

    /// <summary>
    /// Asserts that both values share a Kind, since DateTime comparison ignores Kind; on a tie dt1
    /// is returned.
    /// </summary>
    internal static DateTime MinDtSameKind(DateTime dt1, DateTime dt2) {
      ShipAssert.TestCode(dt1.Kind == dt2.Kind, "AAYQ");
      return dt1 <= dt2 ? dt1 : dt2;
    }

    internal static DateTime MaxDtSameKind(DateTime dt1, DateTime dt2) {
      ShipAssert.TestCode(dt1.Kind == dt2.Kind, "AAYP");
      return dt1 >= dt2 ? dt1 : dt2;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static bool EqualsBool(bool b1, bool b2) {
      return b1 && b2 || !b1 && !b2;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static bool EqualsEqNull(object o1, object o2) {
      return o1 == null && o2 == null || o1 != null && o2 != null;
    }

    /// <summary>
    /// Counts whole minutes since year 1; uint covers about 8166 years, so later dates fail the
    /// TestUser check with "Invalid date." instead of being silently truncated.
    /// </summary>
    internal static uint GetTotalMinutes(DateTime dt) {
      ulong totalTicks, totalMinutes;
      checked {
        totalTicks = (ulong)dt.Ticks;
        totalMinutes = totalTicks / TimeSpan.TicksPerMinute;
      }
      uint min = (uint)totalMinutes; ShipAssert.TestUser(totalTicks <= (ulong)DateTime.MaxValue.Ticks && totalMinutes <= uint.MaxValue && totalMinutes == min, "Invalid date.");
      return min;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static uint GetTotalMinutesUtcNow() {
      return GetTotalMinutes(DateTime.UtcNow);
    }

    /// <summary>
    /// The largest DateTime is 87649416 hours, so every valid date fits in uint here.
    /// </summary>
    internal static uint GetTotalHours(DateTime dt) {
      ulong totalTicks, totalHours;
      checked {
        totalTicks = (ulong)dt.Ticks;
        totalHours = totalTicks / TimeSpan.TicksPerHour;
      }
      uint min = (uint)totalHours; ShipAssert.TestUser(totalTicks <= (ulong)DateTime.MaxValue.Ticks && totalHours <= uint.MaxValue && totalHours == min, "Invalid date.");
      return min;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static uint GetTotalHoursUtcNow() {
      return GetTotalHours(DateTime.UtcNow);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static T IdentityReplica<T>(T value, out T replica) {
      replica = value;
      return value;
    }

    /// <summary>
    /// Turns each LF not preceded by CR into CR LF: "a\nb\r\nc" becomes "a\r\nb\r\nc", and an LF at
    /// index 0 always counts as bare. The builder is created at the first bare LF, seeded with the
    /// text before it, so unchanged input returns the same string instance.
    /// </summary>
    internal static string FixCrLf(string strOrig) {
      if (strOrig == null) return null;
      StringBuilder sb = null;
      checked {
        for (int i = 0; i < strOrig.Length; i++) {
          char wch = strOrig[i];
          if (wch == '\n' && (i == 0 || strOrig[i - 1] != '\r')) {
            if (sb == null) sb = new StringBuilder(strOrig, 0, i, strOrig.Length + strOrig.Length / 16);
            sb.Append('\r');
          }
          sb?.Append(wch);
        }
      }
      return sb != null ? sb.ToString() : strOrig;
    }

    /// <summary>
    /// Encoding.UTF8.GetBytes emits no byte order mark, so only the string's bytes reach the
    /// stream.
    /// </summary>
    internal static void WriteStringUtf8(Stream stream, string str) {
      var rg = Encoding.UTF8.GetBytes(str);
      stream.Write(rg, 0, rg.Length);
    }

    internal static async Task WriteStringUtf8Async(Stream stream, string str) {
      var rg = Encoding.UTF8.GetBytes(str);
      await stream.WriteAsync(rg, 0, rg.Length);
    }

    // Only for: ?? <10 - other needs could not be used!
    internal static string SafeFormatSimpleString(string format, string param1 = null, string param2 = null, string param3 = null) {
      // Replaces only {0}, {1} and {2}, with null parameters as empty text; other brace text is
      // copied unchanged, so "Hi {0}{3}" with "Bo" gives "Hi Bo{3}". With no replacement the
      // format itself is returned.
      StringBuilder sb = null;
      checked {
        for (int i = 0; i < format.Length; i++) {
          char wch = format[i];
          // Until the first replacement sb is null and nothing is copied; the builder's
          // constructor later copies that prefix in one step.
          if (wch != '{' || i + 2 >= format.Length || format[i + 2] != '}') {
            sb?.Append(wch);
          }
          else {
            char wch2 = format[i + 1];
            if (wch2 < '0' || wch2 > '2') {
              sb?.Append(wch);
            }
            else {
              if (sb == null) sb = new StringBuilder(format, 0, i, format.Length + 256);
              if (wch2 == '0') sb.Append(param1 ?? string.Empty);
              else if (wch2 == '1') sb.Append(param2 ?? string.Empty);
              else if (wch2 == '2') sb.Append(param3 ?? string.Empty);
              else throw new CodeException("ABTU");
              i += 2;
            }
          }
        }
      }
      return (sb != null ? sb.ToString() : format);
    }

    /// <summary>
    /// Maps known access and file system errors to a UserException holding a readable message plus
    /// the original message, or the type name when that message is blank. Specific types are tested
    /// first, and a plain IOException is matched by HResult; anything unmatched is returned as is.
    /// </summary>
    internal static Exception InterpretException(Exception ex) {
      string msg = null;
      if (ex is UnauthorizedAccessException) msg = "Access to the specified resource is denied.";
      else if (ex is PathTooLongException) msg = "The path is too long.";
      else if (ex is FileNotFoundException) msg = "The specified file was not found.";
      else if (ex is DirectoryNotFoundException) msg = "The specified directory was not found.";
      else if (ex is DriveNotFoundException) msg = "The specified drive was not found.";
      else if (ex is EndOfStreamException) msg = "The end of the stream was reached.";
      else if (ex is FileLoadException) msg = "File loading failed.";
      else {
        var ioEx = ex as IOException;
        if (ioEx != null) switch ((uint)ioEx.HResult) {
          case 0x80070005: msg = "Access to the specified resource is denied."; break; // FileAccessException : UnauthorizedAccessException
          case 0x80070020: msg = "Access denied by the sharing settings for the specified resource."; break; // IOException
          case 0x80070021: msg = "Access denied by the lock settings for the specified resource."; break; // IOException
          case 0x80070041: msg = "Access to the specified network resource is denied."; break; // IOException
          case 0x80070027: msg = "The disk is full."; break; // IOException
          case 0x80070050: msg = "The file already exists."; break; // IOException
          case 0x80070070: msg = "The disk is full."; break; // IOException
        }
      }
      if (msg != null) {
        string status = string.IsNullOrWhiteSpace(ex.Message) ? ex.GetType().Name : ex.Message;
        return new UserException($"{msg}\r\n\r\nOriginal error: {status}");
      }
      return ex;
    }
  }
}
