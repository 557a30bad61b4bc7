/*
 * Shared static helpers used across the program. They cache reflection data and a zero-length
 * array lazily, publishing each with memory barriers. They release mutexes and dispose objects
 * while swallowing ordinary failures. They merge, classify and rethrow exceptions, and translate
 * I/O exceptions into user-facing UserException messages built from resource strings. They also
 * validate identifiers, hash strings, parse hex digits, convert dates to whole minutes or hours,
 * normalize line ends and expand simple placeholders. The rule shared by most helpers is
 * DoesExceptionHaveToBeReThrown: ThreadAbortException, TaskCanceledException and
 * PelretoTaskAbortException must propagate, and anything else is first passed through
 * InterpretException.
 */
#pragma warning disable CA1416

using Pelreto.Shared.ErrorHandling;
using Pelreto.Shared.FileSystem;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Pelreto.Shared
{
	internal static class Util
	{
		/// <summary>
		/// Cached (string, Exception) constructor signature used by ReThrowException; it is built
		/// on first use and published together with exCtorParamModifiers.
		/// </summary>
		private static volatile Type[] exCtorParamTypes;

		private static volatile ParameterModifier[] exCtorParamModifiers;

		/// <summary>
		/// Two threads racing on first access may each build and return their own zero-length
		/// array; later reads return whichever one was stored.
		/// </summary>
		private static volatile byte[] rgbEmpty;

		/// <summary>
		/// Records that the HashValue lookup was attempted, so a null result is cached rather than
		/// retried on every access.
		/// </summary>
		private static volatile bool fldHashValueSet;

		private static volatile FieldInfo fldHashValue;

		/// <summary>
		/// Windows API returning milliseconds elapsed since system start as a 64-bit count.
		/// </summary>
		[DllImport("kernel32.dll", ExactSpelling = true)]
		internal static extern long GetTickCount64();

		internal static byte[] RgbEmpty
		{
			get
			{
				byte[] rg = rgbEmpty;
				if (rg == null)
				{
					rg = rgbEmpty = new byte[0];
					Thread.MemoryBarrier();
				}
				return rg;
			}
		}

		/// <summary>
		/// Looks up the instance field named HashValue on HashAlgorithm, public or not, once.
		/// Ordinary failures are swallowed and cached as null. If the exception must propagate,
		/// fldHashValueSet stays false, so the next call tries again.
		/// </summary>
		internal static FieldInfo FldHashValue
		{
			get
			{
				FieldInfo fieldInfo = fldHashValue;
				if (fieldInfo == null && !fldHashValueSet)
				{
					try
					{
						FieldInfo fieldFound = typeof(HashAlgorithm).GetField("HashValue", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
						fieldInfo = fieldFound;
						fldHashValue = fieldFound;
					}
					catch (Exception ex)
					{
						fieldInfo = null;
						fldHashValue = null;
						if (DoesInterpretedExceptionHaveToBeReThrown(ref ex))
						{
							throw;
						}
					}
					// The barrier orders the write of fldHashValue before the flag, so a reader
					// that sees the flag set also sees the field value.
					Thread.MemoryBarrier();
					fldHashValueSet = true;
				}
				return fieldInfo;
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal static void EmptyStringIfTooLong(ref string str, int maxLength)
		{
			// Exclusive: a string whose length equals maxLength is kept.
			if (str != null && str.Length > maxLength)
			{
				str = string.Empty;
			}
		}

		/// <summary>
		/// A null string is treated as length -1, so a minimum of -1 admits null: (null, -1, 5) is
		/// true but (null, 0, 5) is false.
		/// </summary>
		internal static bool IsStrLenBetween(string strToCheck, int inclusiveMinLength, int inclusiveMaxLength)
		{
			ShipAssert.TestCode(inclusiveMinLength >= -1 && inclusiveMaxLength >= inclusiveMinLength, "AAJH");
			int strLength = strToCheck?.Length ?? (-1);
			return strLength >= inclusiveMinLength && strLength <= inclusiveMaxLength;
		}

		/// <summary>
		/// ReleaseMutex throws when the calling thread does not own the mutex; that failure is
		/// swallowed unless it must propagate. The caller's variable is cleared in every case.
		/// </summary>
		internal static void SafeReleaseMutex(ref Mutex mutex)
		{
			try
			{
				mutex?.ReleaseMutex();
			}
			catch (Exception ex)
			{
				if (DoesInterpretedExceptionHaveToBeReThrown(ref ex))
				{
					throw;
				}
			}
			finally
			{
				mutex = null;
			}
		}

		internal static void SafeReleaseMutex(Mutex mutex)
		{
			try
			{
				mutex?.ReleaseMutex();
			}
			catch (Exception ex)
			{
				if (DoesInterpretedExceptionHaveToBeReThrown(ref ex))
				{
					throw;
				}
			}
		}

		/// <summary>
		/// Exceptions from Dispose propagate, and in that case the reference is left non-null.
		/// </summary>
		internal static void SafeDispose<T>(ref T toDispose) where T : class, IDisposable
		{
			if (toDispose != null)
			{
				toDispose.Dispose();
				toDispose = null;
			}
		}

		/// <summary>
		/// Swallows every Dispose failure except the three abort/cancel types, and clears the
		/// reference whether or not Dispose threw.
		/// </summary>
		internal static void VerySafeDispose<T>(ref T toDispose) where T : class, IDisposable
		{
			if (toDispose != null)
			{
				try
				{
					toDispose.Dispose();
				}
				catch (Exception e) when (e is ThreadAbortException or TaskCanceledException or PelretoTaskAbortException)
				{
					throw;
				}
				catch (Exception)
				{
				}
				finally
				{
					toDispose = null;
				}
			}
		}

		/// <summary>
		/// Never throws from Dispose. Any exception, including abort types, is merged into exGlobal
		/// for the caller to throw later.
		/// </summary>
		internal static void VerySafeDisposeEx<T>(ref T toDispose, ref Exception exGlobal) where T : class, IDisposable
		{
			if (toDispose != null)
			{
				try
				{
					toDispose.Dispose();
				}
				catch (Exception ex)
				{
					exGlobal = AggregateException(exGlobal, ex);
				}
				finally
				{
					toDispose = null;
				}
			}
		}

		/// <summary>
		/// Merges two exceptions by precedence. A null side returns the other. ThreadAbortException
		/// is returned unchanged. TaskCanceledException and then PelretoTaskAbortException are
		/// rebuilt with the same message, borrowing the other exception as inner when none exists.
		/// Anything else becomes an AggregateException whose message comes from exCurrent. Merging
		/// A, then B, then C yields one AggregateException listing [A, B, C], because an existing
		/// aggregate is flattened rather than nested.
		/// </summary>
		internal static Exception AggregateException(Exception exCurrent, Exception exNew)
		{
			if (exCurrent == null || exNew == null)
			{
				return exCurrent ?? exNew;
			}
			if (exCurrent is ThreadAbortException)
			{
				return exCurrent;
			}
			if (exNew is ThreadAbortException)
			{
				return exNew;
			}
			if (exCurrent is TaskCanceledException)
			{
				return new TaskCanceledException(exCurrent.Message, exCurrent.InnerException ?? exNew);
			}
			if (exNew is TaskCanceledException)
			{
				return new TaskCanceledException(exNew.Message, exNew.InnerException ?? exCurrent);
			}
			if (exCurrent is PelretoTaskAbortException)
			{
				return new PelretoTaskAbortException(exCurrent.Message, exCurrent.InnerException ?? exNew);
			}
			if (exNew is PelretoTaskAbortException)
			{
				return new PelretoTaskAbortException(exNew.Message, exNew.InnerException ?? exCurrent);
			}
			List<Exception> list = new List<Exception>(16);
			// An aggregate with no inner exceptions is kept as a single list entry so it is not
			// lost.
			if (exCurrent is AggregateException aggEx && aggEx.InnerExceptions != null && aggEx.InnerExceptions.Count > 0)
			{
				list.AddRange(aggEx.InnerExceptions);
			}
			else
			{
				list.Add(exCurrent);
			}
			list.Add(exNew);
			return new AggregateException(exCurrent.Message, list);
		}

		internal static bool DoesExceptionHaveToBeReThrown(Exception ex)
		{
			if (!(ex is ThreadAbortException) && !(ex is TaskCanceledException))
			{
				return ex is PelretoTaskAbortException;
			}
			return true;
		}

		/// <summary>
		/// Exceptions that already must propagate are returned untouched. Otherwise the caller's
		/// variable is replaced with the translated exception before the check is repeated.
		/// </summary>
		internal static bool DoesInterpretedExceptionHaveToBeReThrown(ref Exception ex)
		{
			if (DoesExceptionHaveToBeReThrown(ex))
			{
				return true;
			}
			ex = InterpretException(ex);
			return DoesExceptionHaveToBeReThrown(ex);
		}

		internal static void CheckExceptionAndReThrowIfNeeded(Exception ex)
		{
			if (DoesExceptionHaveToBeReThrown(ex))
			{
				ReThrowException(ex);
			}
		}

		/// <summary>
		/// Never returns normally. It builds a new exception of the same runtime type through a
		/// (string, Exception) constructor, wrapping the original as inner so the original stack
		/// trace survives inside it. Without such a constructor it throws the original. If
		/// constructing the copy fails in a way that need not propagate, control falls through to
		/// the final throw of the original.
		/// </summary>
		internal static void ReThrowException(Exception exToReThrow)
		{
			Exception newEx = null;
			try
			{
				Type[] paramTypes = exCtorParamTypes;
				ParameterModifier[] paramModifiers = exCtorParamModifiers;
				if (paramTypes == null || paramModifiers == null)
				{
					paramTypes = new Type[2]
					{
						typeof(string),
						typeof(Exception)
					};
					paramModifiers = new ParameterModifier[1]
					{
						new ParameterModifier(2)
					};
					// The barrier makes the array contents visible before the references are
					// published; the else branch issues the matching barrier on the reading side.
					Thread.MemoryBarrier();
					exCtorParamTypes = paramTypes;
					exCtorParamModifiers = paramModifiers;
				}
				else
				{
					Thread.MemoryBarrier();
				}
				ConstructorInfo constructor = exToReThrow.GetType().GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, paramTypes, paramModifiers);
				if (constructor == null)
				{
					throw exToReThrow;
				}
				throw newEx = (Exception)constructor.Invoke(new object[2] { exToReThrow.Message, exToReThrow });
			}
			catch (Exception ex)
			{
				// The first two checks let the intended throw escape this catch instead of being
				// treated as a failure of the copy step.
				if (ex == exToReThrow || ex == newEx || DoesInterpretedExceptionHaveToBeReThrown(ref ex))
				{
					throw;
				}
			}
			throw exToReThrow;
		}

		internal static Exception InterpretException(ref Exception ex)
		{
			return ex = InterpretException(ex);
		}

		internal static bool IsExceptionPathNotFound(Exception ex)
		{
			if (!(ex is FileNotFoundException) && !(ex is DirectoryNotFoundException))
			{
				return ex is DriveNotFoundException;
			}
			return true;
		}

		/// <summary>
		/// Only an exception whose exact type is IOException qualifies; subclasses are rejected
		/// even if they carry the same HResult.
		/// </summary>
		internal static bool IsExceptionFileAlreadyExists(Exception ex)
		{
			if (!(ex is IOException ioEx))
			{
				return false;
			}
			if (!ioEx.GetType().Equals(typeof(IOException)))
			{
				return false;
			}
			if ((uint)ioEx.HResult != WellKnownHR.ERROR_FILE_EXISTS)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Letters and underscore are always accepted and set hadLetter. Digits, '-' and '.' are
		/// accepted only after a letter has been seen, so "a1" passes char by char but "1a" fails
		/// on its first character.
		/// </summary>
		internal static bool IsIdChar(char wch, ref bool hadLetter)
		{
			if (wch is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or '_')
			{
				hadLetter = true;
				return true;
			}
			if (hadLetter && wch is >= '0' and <= '9' or '-' or '.')
			{
				return true;
			}
			return false;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal static bool IsIdChar(char wch, bool hadLetter)
		{
			return IsIdChar(wch, ref hadLetter);
		}

		/// <summary>
		/// Same rules as IsIdChar, inlined, with a 128-character cap. The string must contain a
		/// letter, so "_-1" is valid and "9x" is not. An empty string is valid only when minLength
		/// is zero or less.
		/// </summary>
		internal static bool IsIdValid(string id, int minLength)
		{
			if (id == null || id.Length < minLength || id.Length > 128)
			{
				return false;
			}
			if (id.Length == 0)
			{
				return true;
			}
			bool hadLetter = false;
			for (int i = 0; i < id.Length; i++)
			{
				char c = id[i];
				if (c is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or '_')
				{
					hadLetter = true;
				}
				else if (!hadLetter || c is not '-' and not '.' and (< '0' or > '9'))
				{
					return false;
				}
			}
			return hadLetter;
		}

		/// <summary>
		/// Restricts ids to letters, underscore and digits by additionally rejecting '-' and '.'.
		/// </summary>
		internal static bool IsSimpleIdValid(string id, int minLength)
		{
			if (IsIdValid(id, minLength))
			{
				return id.IndexOf('-') < 0 && id.IndexOf('.') < 0;
			}
			return false;
		}

		internal static void AssertBasicAssumptions()
		{
			// Requires a 4-byte pointer size, meaning a 32-bit process; any other size throws.
			if (Marshal.SizeOf(typeof(IntPtr)) != 4 || Marshal.SizeOf(typeof(UIntPtr)) != 4)
			{
				throw new CodeException("AAYT");
			}
			ShipAssert.TestCode(PathUtils.WindowsComparison == StringComparison.OrdinalIgnoreCase && PathUtils.WindowsComparer == StringComparer.OrdinalIgnoreCase, "ABXU");
		}

		internal static ulong CalculateStringHash(string str)
		{
			return CalculateStringHash(str, 0, str.Length);
		}

		internal static ulong CalculateStringHash(StringBuilder strb)
		{
			return CalculateStringHash(strb, 0, strb.Length);
		}

		/// <summary>
		/// Polynomial hash: each character is multiplied by 57107 raised to its offset. For "ab"
		/// this gives 97 + 98 × 57107 = 5596583. The StringBuilder overload gives the same value
		/// for the same characters.
		/// </summary>
		internal static ulong CalculateStringHash(string str, int start, int count)
		{
			ulong ret = 0uL;
			ulong mul = 1uL;
			for (int end = start + count, i = start; i < end; i++)
			{
				ret += mul * str[i];
				mul *= 57107;
			}
			return ret;
		}

		internal static ulong CalculateStringHash(StringBuilder strb, int start, int count)
		{
			ulong ret = 0uL;
			ulong mul = 1uL;
			for (int end = start + count, i = start; i < end; i++)
			{
				ret += mul * strb[i];
				mul *= 57107;
			}
			return ret;
		}

		/// <summary>
		/// Returns 0 to 15 for a hex digit in either case ('c' gives 12) and -1 for anything else.
		/// </summary>
		internal static int ParseHexChar(this char hexChar)
		{
			if (hexChar is >= '0' and <= '9')
			{
				return (byte)(hexChar - '0');
			}
			if (hexChar is >= 'A' and <= 'F')
			{
				return (byte)(hexChar - 'A' + 10);
			}
			if (hexChar is >= 'a' and <= 'f')
			{
				return (byte)(hexChar - 'a' + 10);
			}
			return -1;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal static bool IsEnglishLetter(char wch)
		{
			if (wch is >= 'a' and <= 'z')
			{
				return true;
			}
			if (wch is >= 'A' and <= 'Z')
			{
				return true;
			}
			return false;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal static bool IsDigit(this char wch)
		{
			if (wch is >= '0' and <= '9')
			{
				return true;
			}
			return false;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal static bool IsLineEnd(this char wch)
		{
			return wch is '\r' or '\n';
		}

		/// <summary>
		/// DateTime comparison ignores Kind, hence the matching-Kind assertion. On a tie dt1 is
		/// returned.
		/// </summary>
		internal static DateTime MinDtSameKind(DateTime dt1, DateTime dt2)
		{
			ShipAssert.TestCode(dt1.Kind == dt2.Kind, "AAYQ");
			if (!(dt1 > dt2))
			{
				return dt1;
			}
			return dt2;
		}

		internal static DateTime MaxDtSameKind(DateTime dt1, DateTime dt2)
		{
			ShipAssert.TestCode(dt1.Kind == dt2.Kind, "AAYP");
			if (!(dt1 < dt2))
			{
				return dt1;
			}
			return dt2;
		}

		/// <summary>
		/// True exactly when both values are equal.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal static bool EqualsBool(bool b1, bool b2)
		{
			if (!b1 || !b2)
			{
				if (b1)
				{
					return false;
				}
				return !b2;
			}
			return true;
		}

		/// <summary>
		/// Compares only nullness: true when both are null or both are non-null, whatever the
		/// values.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal static bool EqualsEqNull(object o1, object o2)
		{
			if (o1 == null && o2 == null)
			{
				return true;
			}
			if (o1 != null && o2 != null)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Counts whole minutes since 0001-01-01. Ticks are never negative, so the checked cast
		/// does not throw. The assertion rejects dates whose minute count exceeds uint.MaxValue,
		/// which the latest representable dates do.
		/// </summary>
		internal static uint GetTotalMinutes(DateTime dt)
		{
			ulong totalTicks = checked((ulong)dt.Ticks);
			ulong totalMinutes = totalTicks / (ulong)TimeSpan.TicksPerMinute;
			uint minutes = (uint)totalMinutes;
			ShipAssert.TestUser(totalTicks <= (ulong)long.MaxValue && totalMinutes <= uint.MaxValue && totalMinutes == minutes, "Invalid date.");
			return minutes;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal static uint GetTotalMinutesUtcNow()
		{
			return GetTotalMinutes(DateTime.UtcNow);
		}

		/// <summary>
		/// Unlike minutes, every DateTime's hour count fits in a uint (DateTime.MaxValue is under
		/// 88 million hours), so this assertion does not fail for any valid DateTime.
		/// </summary>
		internal static uint GetTotalHours(DateTime dt)
		{
			ulong totalTicks = checked((ulong)dt.Ticks);
			ulong totalHours = totalTicks / (ulong)TimeSpan.TicksPerHour;
			uint hours = (uint)totalHours;
			ShipAssert.TestUser(totalTicks <= (ulong)long.MaxValue && totalHours <= uint.MaxValue && totalHours == hours, "Invalid date.");
			return hours;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal static uint GetTotalHoursUtcNow()
		{
			return GetTotalHours(DateTime.UtcNow);
		}

		/// <summary>
		/// Returns the value and also writes it to the out parameter, so one expression can both
		/// use and capture it.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal static T IdentityReplica<T>(T value, out T replica)
		{
			replica = value;
			return value;
		}

		/// <summary>
		/// Turns each lone LF into CRLF, so "a\nb" becomes "a\r\nb"; a lone CR is left alone. The
		/// builder is created only at the first lone LF, copying the prefix, so unchanged input
		/// returns the same instance.
		/// </summary>
		internal static string FixCrLf(string strOrig)
		{
			if (strOrig == null)
			{
				return null;
			}
			StringBuilder stringBuilder = null;
			for (int i = 0; i < strOrig.Length; i++)
			{
				char c = strOrig[i];
				if (c == '\n' && (i == 0 || strOrig[i - 1] != '\r'))
				{
					if (stringBuilder == null)
					{
						stringBuilder = new StringBuilder(strOrig, 0, i, strOrig.Length + strOrig.Length / 16);
					}
					stringBuilder.Append('\r');
				}
				stringBuilder?.Append(c);
			}
			return stringBuilder?.ToString() ?? strOrig;
		}

		internal static void WriteStringUtf8(Stream stream, string str)
		{
			// Encoding.UTF8.GetBytes writes no byte-order mark, so only the string's bytes reach
			// the stream.
			byte[] bytes = Encoding.UTF8.GetBytes(str);
			stream.Write(bytes, 0, bytes.Length);
		}

		internal static async Task WriteStringUtf8Async(Stream stream, string str)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(str);
			await stream.WriteAsync(bytes, 0, bytes.Length);
		}

		/// <summary>
		/// Replaces only {0}, {1} and {2}, with null parameters becoming empty. Other braces are
		/// copied literally, so malformed formats never throw the way string.Format does: "{0}-{3}"
		/// with "x" gives "x-{3}". Input without placeholders is returned as the same instance.
		/// </summary>
		internal static string SafeFormatSimpleString(string format, string param1 = null, string param2 = null, string param3 = null)
		{
			StringBuilder stringBuilder = null;
			for (int i = 0; i < format.Length; i++)
			{
				char c = format[i];
				if (c != '{' || i + 2 >= format.Length || format[i + 2] != '}')
				{
					stringBuilder?.Append(c);
					continue;
				}
				char c2 = format[i + 1];
				if (c2 is < '0' or > '2')
				{
					stringBuilder?.Append(c);
					continue;
				}
				if (stringBuilder == null)
				{
					stringBuilder = new StringBuilder(format, 0, i, format.Length + 256);
				}
				switch (c2)
				{
				case '0':
					stringBuilder.Append(param1 ?? string.Empty);
					break;
				case '1':
					stringBuilder.Append(param2 ?? string.Empty);
					break;
				case '2':
					stringBuilder.Append(param3 ?? string.Empty);
					break;
				default:
					throw new CodeException("ABTU");
				}
				i += 2;
			}
			return stringBuilder?.ToString() ?? format;
		}

		/// <summary>
		/// FileNotFoundException, DirectoryNotFoundException, DriveNotFoundException,
		/// EndOfStreamException, FileLoadException and PathTooLongException derive from
		/// IOException, so they must be tested before the generic IOException branch. Unmapped
		/// exceptions are returned as the same instance.
		/// </summary>
		internal static Exception InterpretException(Exception ex)
		{
			string resName = null;
			if (ex is UnauthorizedAccessException)
			{
				resName = "App_ioex_ERROR_ACCESS_DENIED";
			}
			else if (ex is PathTooLongException)
			{
				resName = "App_ioex_PathTooLong";
			}
			else if (ex is FileNotFoundException)
			{
				resName = "App_ioex_FileNotFound";
			}
			else if (ex is DirectoryNotFoundException)
			{
				resName = "App_ioex_DirectoryNotFound";
			}
			else if (ex is DriveNotFoundException)
			{
				resName = "App_ioex_DriveNotFound";
			}
			else if (ex is EndOfStreamException)
			{
				resName = "App_ioex_EndOfStream";
			}
			else if (ex is FileLoadException)
			{
				resName = "App_ioex_FileLoad";
			}
			else if (ex is IOException ioEx)
			{
				uint hResult = (uint)ioEx.HResult;
				// HResults are compared as unsigned so the Win32-derived codes compare as positive
				// values; an IOException with any other code keeps resName null and is returned
				// unwrapped.
				if (hResult <= 2147942433u)
				{
					if (hResult != 2147942405u)
					{
						if (hResult != WellKnownHR.ERROR_SHARING_VIOLATION)
						{
							if (hResult == 2147942433u)
							{
								resName = "App_ioex_ERROR_LOCK_VIOLATION";
							}
						}
						else
						{
							resName = "App_ioex_ERROR_SHARING_VIOLATION";
						}
					}
					else
					{
						resName = "App_ioex_ERROR_ACCESS_DENIED";
					}
				}
				else if (hResult != WellKnownHR.ERROR_HANDLE_DISK_FULL)
				{
					if (hResult != WellKnownHR.ERROR_NETWORK_ACCESS_DENIED)
					{
						if (hResult == WellKnownHR.ERROR_FILE_EXISTS)
						{
							resName = "App_ioex_ERROR_FILE_EXISTS";
						}
						else if (hResult == WellKnownHR.ERROR_DISK_FULL)
						{
							resName = "App_ioex_ERROR_DISK_FULL";
						}
					}
					else
					{
						resName = "App_ioex_ERROR_NETWORK_ACCESS_DENIED";
					}
				}
				else
				{
					resName = "App_ioex_ERROR_HANDLE_DISK_FULL";
				}
			}
			if (resName != null)
			{
				// A blank message is replaced by the exception's type name, so the wrapper text is
				// never empty.
				string origMessage = (string.IsNullOrWhiteSpace(ex.Message) ? ex.GetType().Name : ex.Message);
				return new UserException(string.Format(StringLoader.GetString("App_ioex_Wrapper"), StringLoader.GetString(resName, origMessage), origMessage));
			}
			return ex;
		}
	}
}
