/*
 * Wraps one array in a struct that exposes reads and returns a new value from every edit, so the
 * wrapped array is never written after construction. Constructors take one to three (source,
 * index, count) slices, resolve a count of -1 to "rest of the source", validate, allocate one
 * array of the total length and fill it slice by slice through _ProcessCtorInput. Append, Insert,
 * Replace and Remove are all expressed as such slice concatenations of the current array with new
 * data. Copies of the struct, empty results and the ICollection constructor given a boxed RoArr<T>
 * share one array instead of copying it. A default value holds a null array, which the Safe and
 * IsNull members handle and most others do not.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;

namespace Pelreto.Shared
{
	// Read-only array,
	//   thread safe, NULL access safe.
	internal struct RoArr<T> : IList<T>, IList, ICollection
	{
		const MethodImplOptions mioInline = MethodImplOptions.AggressiveInlining;
		const string c_strErrReadOnly = "Collection is readonly.";
		/// <summary>
		/// Thrown by Middle and GetMiddle, which need an exact centre element.
		/// </summary>
		const string c_strErrOddNumber = "Collection count must be an odd number.";
		const string c_strErrEnumerable = "Invalid enumerable source.";

		/// <summary>
		/// Null only for a default-constructed value; otherwise set once by a constructor and read
		/// everywhere else, possibly shared with other RoArr&lt;T&gt; values.
		/// </summary>
		readonly T[] m_array;

		/// <summary>
		/// Returns how many elements lie after iIndex. For an ICollection&lt;T&gt; it subtracts
		/// from Count; otherwise it starts at -iIndex and adds one per enumerated item, e.g. five
		/// items with iIndex 2 give -2 + 5 = 3. A result below zero means iIndex was past the end,
		/// which the callers reject.
		/// </summary>
		static int _GetRemainingCount(IEnumerable<T> source, int iIndex)
		{
			ICollection<T> collection = source as ICollection<T>;
			if (collection != null) {
				// checked turns an int overflow into OverflowException rather than a wrapped
				// count.
				return checked(collection.Count - iIndex);
			}

			int iCount = checked(0 - iIndex);
			using (IEnumerator<T> enumerator = source.GetEnumerator()) {
				while (enumerator.MoveNext()) {
					iCount = checked(iCount + 1);
				}
			}
			return iCount;
		}

		/// <summary>
		/// Copies iSrcCount items starting at iSrcIndex of source into dest at iDstIndex, choosing
		/// the cheapest route the runtime type allows. Arrays and List&lt;T&gt; copy a range
		/// directly; an IList&lt;T&gt; copies whole when the range covers it and otherwise reads by
		/// index; an ICollection&lt;T&gt; gets a bulk copy only for a whole-collection range.
		/// Anything else is enumerated. A null source matches no branch, so the destination slots
		/// keep default(T).
		/// </summary>
		static void _ProcessCtorInput(IEnumerable<T> source, int iSrcIndex, int iSrcCount, T[] dest, int iDstIndex)
		{
			T[] array = source as T[];
			if (array != null) {
				Array.Copy(array, iSrcIndex, dest, iDstIndex, iSrcCount);
				return;
			}

			List<T> list = source as List<T>;
			if (list != null) {
				list.CopyTo(iSrcIndex, dest, iDstIndex, iSrcCount);
				return;
			}

			IList<T> iList = source as IList<T>;
			if (iList != null) {
				// IList<T>.CopyTo has no range form, so it is only usable when the slice is the
				// entire list.
				if (iSrcIndex == 0 && iList.Count == iSrcCount) {
					iList.CopyTo(dest, iDstIndex);
					return;
				}
				for (int i = 0; i < iSrcCount; i = checked(i + 1)) {
					checked {
						dest[iDstIndex + i] = iList[iSrcIndex + i];
					}
				}
				return;
			}

			ICollection<T> collection = source as ICollection<T>;
			// A partial ICollection<T> range falls through to plain enumeration below.
			if (collection != null && iSrcIndex == 0 && collection.Count == iSrcCount) {
				collection.CopyTo(dest, iDstIndex);
				return;
			}

			if (source != null) {
				using (IEnumerator<T> enumerator = source.GetEnumerator()) {
					// Skips the first iSrcIndex items; a source shorter than that is reported as
					// IndexOutOfRangeException, the same type the constructors throw.
					for (int i = 0; i < iSrcIndex; i = checked(i + 1)) {
						if (!enumerator.MoveNext()) {
							throw new IndexOutOfRangeException();
						}
					}
					// Reads exactly iSrcCount items after the skipped ones, again throwing if the
					// source ends early; extra items beyond the range are left unread.
					for (int i = 0; i < iSrcCount; i = checked(i + 1)) {
						if (!enumerator.MoveNext()) {
							throw new IndexOutOfRangeException();
						}
						dest[checked(iDstIndex + i)] = enumerator.Current;
					}
				}
			}
		}

		/// <summary>
		/// Copies every item of the sequence; the -1 count makes the slice constructor count the
		/// source first.
		/// </summary>
		public RoArr(IEnumerable<T> source)
			: this(source, 0, -1)
		{
		}

		/// <summary>
		/// Resolves to the ICollection&lt;T&gt; slice constructor, which can share the array when
		/// the source is a boxed RoArr&lt;T&gt;.
		/// </summary>
		public RoArr(ICollection<T> source)
		   : this(source, 0, source.Count)
		{
		}

		/// <summary>
		/// Makes an array of iLength default(T) items; length zero reuses the array of
		/// RoArrs&lt;T&gt;.Empty, falling back to a fresh empty array if that is null.
		/// </summary>
		public RoArr(int iLength)
		{
			if (iLength == 0) {
				m_array = RoArrs<T>.Empty.m_array ?? new T[0];
			} else {
				m_array = new T[iLength];
			}
		}

		/// <summary>
		/// Single-slice form for arbitrary sequences. A count of -1 is replaced by the remaining
		/// count before validation, so e.g. source of 4, index 1, count -1 becomes count 3.
		/// </summary>
		public RoArr(IEnumerable<T> source1, int iIndex1, int iCount1)
		{
			if (iCount1 == -1) {
				iCount1 = _GetRemainingCount(source1, iIndex1);
			}

			if (iIndex1 < 0 || iCount1 < 0) {
				throw new IndexOutOfRangeException(); // doing ArgumentException can be a bit of trouble later on
			}

			// Empty results reuse the shared empty array rather than allocating.
			if (iCount1 == 0) {
				m_array = RoArrs<T>.Empty.m_array;
				return;
			}
			m_array = new T[iCount1];

			if (iCount1 > 0) {
				_ProcessCtorInput(source1, iIndex1, iCount1, m_array, 0);
			}
		}

		/// <summary>
		/// Concatenates two slices: the first lands at offset 0, the second at offset iCount1. All
		/// counts are resolved and validated before anything is allocated.
		/// </summary>
		public RoArr(
			IEnumerable<T> source1, int iIndex1, int iCount1,
			IEnumerable<T> source2, int iIndex2, int iCount2)
		{
			if (iCount1 == -1) {
				iCount1 = _GetRemainingCount(source1, iIndex1);
			}
			if (iCount2 == -1) {
				iCount2 = _GetRemainingCount(source2, iIndex2);
			}

			if (iIndex1 < 0 || iCount1 < 0 ||
				iIndex2 < 0 || iCount2 < 0
			) {
				throw new IndexOutOfRangeException(); // doing ArgumentException can be a bit of trouble later on
			}

			if (iCount1 + iCount2 == 0) {
				m_array = RoArrs<T>.Empty.m_array;
				return;
			}
			m_array = new T[iCount1 + iCount2];

			if (iCount1 > 0) {
				_ProcessCtorInput(source1, iIndex1, iCount1, m_array, 0);
			}
			if (iCount2 > 0) {
				_ProcessCtorInput(source2, iIndex2, iCount2, m_array, iCount1);
			}
		}

		/// <summary>
		/// Three-slice concatenation used by Insert and Replace: slice two is written at iCount1,
		/// slice three at iCount1 + iCount2. For example counts 2, 1 and 3 give a length-6 array
		/// filled at offsets 0, 2 and 3.
		/// </summary>
		public RoArr(
			IEnumerable<T> source1, int iIndex1, int iCount1,
			IEnumerable<T> source2, int iIndex2, int iCount2,
			IEnumerable<T> source3, int iIndex3, int iCount3)
		{
			if (iCount1 == -1) {
				iCount1 = _GetRemainingCount(source1, iIndex1);
			}
			if (iCount2 == -1) {
				iCount2 = _GetRemainingCount(source2, iIndex2);
			}
			if (iCount3 == -1) {
				iCount3 = _GetRemainingCount(source3, iIndex3);
			}

			if (iIndex1 < 0 || iCount1 < 0 ||
				iIndex2 < 0 || iCount2 < 0 ||
				iIndex3 < 0 || iCount3 < 0
				) {
				throw new IndexOutOfRangeException(); // doing ArgumentException can be a bit of trouble later on
			}

			if (iCount1 + iCount2 + iCount3 == 0) {
				m_array = RoArrs<T>.Empty.m_array;
				return;
			}
			m_array = new T[iCount1 + iCount2 + iCount3];

			if (iCount1 > 0) {
				_ProcessCtorInput(source1, iIndex1, iCount1, m_array, 0);
			}
			if (iCount2 > 0) {
				_ProcessCtorInput(source2, iIndex2, iCount2, m_array, iCount1);
			}
			if (iCount3 > 0) {
				_ProcessCtorInput(source3, iIndex3, iCount3, m_array, iCount1 + iCount2);
			}
		}

		/// <summary>
		/// Collection form with bounds checked against Count, so index + count beyond the source
		/// throws here instead of during copying. When the slice is the whole of a boxed
		/// RoArr&lt;T&gt;, the array is shared instead of copied.
		/// </summary>
		public RoArr(ICollection<T> source1, int iIndex1, int iCount1)
		{
			if (iIndex1 == 0) {
				if (iCount1 == source1.Count || iCount1 == -1) {
					if (source1 is RoArr<T>) {
						// Sharing is possible because neither value ever writes to the array.
						m_array = ((RoArr<T>)source1).m_array;
						return;
					}
				}
			}

			if (iCount1 == -1) {
				// With a known Count the rest-of-source length is a subtraction, e.g. Count 5 and
				// index 2 give 3.
				iCount1 = source1.Count - iIndex1;
			}
			if (iIndex1 < 0 || iCount1 < 0 || (iIndex1 + iCount1) > source1.Count) {
				throw new IndexOutOfRangeException(); // doing ArgumentException can be a bit of trouble later on
			}

			if (iCount1 == 0) {
				m_array = RoArrs<T>.Empty.m_array;
				return;
			}
			m_array = new T[iCount1];

			if (iCount1 > 0) {
				_ProcessCtorInput(source1, iIndex1, iCount1, m_array, 0);
			}
		}

		/// <summary>
		/// Two-slice collection form; each slice is resolved and bounds-checked against its own
		/// source's Count before the combined array is built.
		/// </summary>
		public RoArr(
			ICollection<T> source1, int iIndex1, int iCount1,
			ICollection<T> source2, int iIndex2, int iCount2)
		{
			if (iCount1 == -1) {
				iCount1 = source1.Count - iIndex1;
			}
			if (iCount2 == -1) {
				iCount2 = source2.Count - iIndex2;
			}

			if (iIndex1 < 0 || iCount1 < 0 || (iIndex1 + iCount1) > source1.Count ||
				iIndex2 < 0 || iCount2 < 0 || (iIndex2 + iCount2) > source2.Count) {
				throw new IndexOutOfRangeException(); // doing ArgumentException can be a bit of trouble later on
			}

			if (iCount1 + iCount2 == 0) {
				m_array = RoArrs<T>.Empty.m_array;
				return;
			}
			m_array = new T[iCount1 + iCount2];

			if (iCount1 > 0) {
				_ProcessCtorInput(source1, iIndex1, iCount1, m_array, 0);
			}
			if (iCount2 > 0) {
				_ProcessCtorInput(source2, iIndex2, iCount2, m_array, iCount1);
			}
		}

		/// <summary>
		/// Three-slice collection form; Insert and Replace given an ICollection&lt;T&gt; reach this
		/// overload, with this array as slices one and three.
		/// </summary>
		public RoArr(
			ICollection<T> source1, int iIndex1, int iCount1,
			ICollection<T> source2, int iIndex2, int iCount2,
			ICollection<T> source3, int iIndex3, int iCount3)
		{
			if (iCount1 == -1) {
				iCount1 = source1.Count - iIndex1;
			}
			if (iCount2 == -1) {
				iCount2 = source2.Count - iIndex2;
			}
			if (iCount3 == -1) {
				iCount3 = source3.Count - iIndex3;
			}

			if (iIndex1 < 0 || iCount1 < 0 || (iIndex1 + iCount1) > source1.Count ||
				iIndex2 < 0 || iCount2 < 0 || (iIndex2 + iCount2) > source2.Count ||
				iIndex3 < 0 || iCount3 < 0 || (iIndex3 + iCount3) > source3.Count
				) {
				throw new IndexOutOfRangeException(); // doing ArgumentException can be a bit of trouble later on
			}

			if (iCount1 + iCount2 + iCount3 == 0) {
				m_array = RoArrs<T>.Empty.m_array;
				return;
			}
			m_array = new T[iCount1 + iCount2 + iCount3];

			if (iCount1 > 0) {
				_ProcessCtorInput(source1, iIndex1, iCount1, m_array, 0);
			}
			if (iCount2 > 0) {
				_ProcessCtorInput(source2, iIndex2, iCount2, m_array, iCount1);
			}
			if (iCount3 > 0) {
				_ProcessCtorInput(source3, iIndex3, iCount3, m_array, iCount1 + iCount2);
			}
		}

		/// <summary>
		/// Passes the inner array, which binds to the ICollection&lt;T&gt; constructor; a plain
		/// array never matches the sharing test there, so the slice is always copied.
		/// </summary>
		public RoArr(RoArr<T> source1, int iIndex1, int iCount1)
		 : this(source1.m_array, iIndex1, iCount1)
		{
		}

		public RoArr(RoArr<T> source1, int iIndex1, int iCount1, RoArr<T> source2, int iIndex2, int iCount2)
		 : this(source1.m_array, iIndex1, iCount1, source2.m_array, iIndex2, iCount2)
		{
		}

		public RoArr(
			RoArr<T> source1, int iIndex1, int iCount1,
			RoArr<T> source2, int iIndex2, int iCount2,
			RoArr<T> source3, int iIndex3, int iCount3)
		  : this(source1.m_array, iIndex1, iCount1, source2.m_array, iIndex2, iCount2, source3.m_array, iIndex3, iCount3)
		{
		}

		/// <summary>
		/// Builds a single-item edit. With bInsert the new array is one longer, items before iIndex
		/// stay put, items from iIndex on shift up by one, then newItem fills the gap: [a,b,c] with
		/// iIndex 1 becomes [a,x,b,c]. Without it the array is copied whole and the slot at iIndex
		/// is overwritten.
		/// </summary>
		RoArr(RoArr<T> src, int iIndex, T newItem, bool bInsert)
		{
			m_array = new T[checked(src.m_array.Length + (bInsert ? 1 : 0))];
			if (bInsert) {
				if (iIndex > 0) {
					Array.Copy(src.m_array, 0, m_array, 0, iIndex);
				}
				// Skipped when inserting at the end, since nothing follows the insertion point.
				if (src.m_array.Length > iIndex) {
					checked {
						Array.Copy(
							src.m_array, iIndex,
							m_array, iIndex + 1,
							src.m_array.Length - iIndex
						);
					}
				}
			} else {
				src.m_array.CopyTo(m_array, 0);
			}
			m_array[iIndex] = newItem;
		}

		public override string ToString()
		{
			return typeof(T).FullName + "[" + (m_array == null ? "null" : m_array.Length.ToStringInvariant()) + "]";
		}

		#region Array Methods/Properties
		/// <summary>
		/// Identity test on the underlying array, true for struct copies and for values that share
		/// an array via the constructors.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal bool ReferenceEquals(RoArr<T> other)
		{
			return this.m_array == other.m_array;
		}

		// NULL indicates additional info that no data exists.
		public bool IsNull
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return this.m_array == null; }
		}

		public bool IsEmpty
		{
			// Reads Length directly, so a null value throws NullReferenceException; IsNullOrEmpty
			// tolerates null.
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return this.m_array.Length == 0; }
		}

		public bool IsNullOrEmpty
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return (this.m_array == null || this.m_array.Length == 0); }
		}

		public int Count
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return m_array.Length; }
		}

		public int Length
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return m_array.Length; }
		}

		public long LongLength
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return m_array.Length; }
		}

		/// <summary>
		/// The Safe members treat a null value as empty instead of throwing.
		/// </summary>
		public int SafeCount
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get {
				if (m_array == null) return 0;
				return m_array.Length;
			}
		}

		public int SafeLength
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get {
				if (m_array == null) return 0;
				return m_array.Length;
			}
		}

		public long SafeLongLength
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get {
				if (m_array == null) return 0L;
				return m_array.Length;
			}
		}

		public T this[int iIndex]
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return m_array[iIndex]; }
		}

		/// <summary>
		/// Throws IndexOutOfRangeException on an empty array; SafeFirstOrDefault returns default(T)
		/// instead.
		/// </summary>
		public T First
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return m_array[0]; }
		}

		public T Last
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return m_array[m_array.Length - 1]; }
		}

		public T SafeFirstOrDefault
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get {
				if (m_array == null || m_array.Length == 0) return default(T);
				return m_array[0];
			}
		}

		public T SafeLastOrDefault
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get {
				if (m_array == null || m_array.Length == 0) return default(T);
				return m_array[m_array.Length - 1];
			}
		}

		/// <summary>
		/// Needs an odd length so one element sits exactly in the centre: length 5 gives index 5
		/// &gt;&gt; 1 = 2, while length 4 throws.
		/// </summary>
		public T Middle
		{
			get {
				int iLength = m_array.Length;
				if ((iLength & 1) != 1) {
					throw new IndexOutOfRangeException(c_strErrOddNumber);
				}
				return m_array[iLength >> 1];
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public IList TryGetIList()
		{
			if (!this.IsNull) return this;
			return null;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public IList<T> TryGetIListT()
		{
			if (!this.IsNull) return this;
			return null;
		}

		/// <summary>
		/// Substitutes the shared empty value for a null one; a non-null value is returned
		/// unchanged.
		/// </summary>
		public RoArr<T> EnsureNotNull
		{
			get {
				if (!this.IsNull) return this;
				return RoArrs<T>.Empty;
			}
		}

		/// <summary>
		/// Offset from the start, so GetFirst(0) equals First.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public T GetFirst(int iRelativeIndex)
		{
			return m_array[iRelativeIndex];
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public T GetLast(int iRelativeIndex)
		{
			return m_array[m_array.Length - 1 + iRelativeIndex];
		}

		/// <summary>
		/// Offset from the centre of an odd-length array: length 7, GetMiddle(-1) reads index 3 - 1
		/// = 2.
		/// </summary>
		public T GetMiddle(int iRelativeIndex)
		{
			int iLength = m_array.Length;
			if ((iLength & 1) != 1) {
				throw new IndexOutOfRangeException(c_strErrOddNumber);
			}
			return m_array[(iLength >> 1) + iRelativeIndex];
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal T[] ToArray()
		{
			// Returns a separate copy, so callers may modify the result without affecting this
			// value.
			return (T[])m_array.Clone();
		}

		internal T[] ToArray(int iIndex, int iCount)
		{
			T[] arrNewCopy = new T[iCount];
			this.CopyTo(iIndex, arrNewCopy, 0, iCount);
			return arrNewCopy;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal void CopyTo(T[] array, int iIndex)
		{
			m_array.CopyTo(array, iIndex);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal void CopyTo(int iSrcIndex, T[] array, int iDstIndex, int iLength)
		{
			Array.Copy(m_array, iSrcIndex, array, iDstIndex, iLength);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal void CopyTo(long lSrcIndex, T[] array, long lDstIndex, long lLength)
		{
			Array.Copy(m_array, lSrcIndex, array, lDstIndex, lLength);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal RoArr<T> Append(T newItem)
		{
			return new RoArr<T>(this, this.SafeLength, newItem, true);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal RoArr<T> Insert(int iIndex, T newItem)
		{
			return new RoArr<T>(this, iIndex, newItem, true);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal RoArr<T> Replace(int iIndex, T newItem)
		{
			return new RoArr<T>(this, iIndex, newItem, false);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal RoArr<T> Remove(int iIndex)
		{
			return Remove(iIndex, 1);
		}

		/// <summary>
		/// A negative iCount means "through the end". Removing a tail keeps one slice; otherwise
		/// the parts before and after the gap are concatenated, e.g. length 5 with Remove(1, 2)
		/// keeps [0,1) and [3,5) for a length-3 result.
		/// </summary>
		internal RoArr<T> Remove(int iIndex, int iCount)
		{
			if (iCount < 0) {
				iCount = this.Length - iIndex;
			}
			if (iIndex < 0 || iCount < 0 || ((iIndex + iCount) > this.Length)) {
				throw new IndexOutOfRangeException(); // doing ArgumentException can be a bit of trouble later on
			}
			if (iIndex + iCount == this.Length) {
				return new RoArr<T>(this, 0, iIndex);
			} else {
				return checked(new RoArr<T>(this, 0, iIndex, this, iIndex + iCount, this.Length - (iIndex + iCount)));
			}
		}
		#endregion

		#region RoArr<T> Methods
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal RoArr<T> Append(IEnumerable<T> source)
		{
			// Appending is an insert at the current length, taking the whole source.
			return this.Insert(this.SafeLength, source, 0, -1);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal RoArr<T> Append(ICollection<T> source)
		{
			return this.Insert(this.SafeLength, source, 0, source.Count);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal RoArr<T> Append(RoArr<T> source)
		{
			// Passes the raw array so the copy uses the fast array path.
			return this.Insert(this.SafeLength, source.m_array, 0, source.Length);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal RoArr<T> Append(RoArr<T> source, int iSrcIndex, int iSrcCount)
		{
			return this.Insert(this.SafeLength, source.m_array, iSrcIndex, iSrcCount);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal RoArr<T> Insert(int iDstIndex, IEnumerable<T> source)
		{
			return this.Insert(iDstIndex, source, 0, -1);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal RoArr<T> Insert(int iDstIndex, ICollection<T> source)
		{
			return this.Insert(iDstIndex, source, 0, source.Count);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal RoArr<T> Insert(int iDstIndex, RoArr<T> source)
		{
			return this.Insert(iDstIndex, source.m_array, 0, source.Length);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal RoArr<T> Insert(int iDstIndex, RoArr<T> source, int iSrcIndex, int iSrcCount)
		{
			return this.Insert(iDstIndex, source.m_array, iSrcIndex, iSrcCount);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal RoArr<T> Replace(int iDstIndex, int iDstCount, IEnumerable<T> source)
		{
			return this.Replace(iDstIndex, iDstCount, source, 0, -1);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal RoArr<T> Replace(int iDstIndex, int iDstCount, ICollection<T> source)
		{
			return this.Replace(iDstIndex, iDstCount, source, 0, source.Count);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal RoArr<T> Replace(int iDstIndex, int iDstCount, RoArr<T> source)
		{
			return this.Replace(iDstIndex, iDstCount, source.m_array, 0, source.Length);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal RoArr<T> Replace(int iDstIndex, int iDstCount, RoArr<T> source, int iSrcIndex, int iSrcCount)
		{
			return this.Replace(iDstIndex, iDstCount, source.m_array, iSrcIndex, iSrcCount);
		}

		/// <summary>
		/// Rebuilds as three slices: items before iDstIndex, the source slice, then items after the
		/// replaced run. Length 6 with Replace(2, 3, one item) gives 2 + 1 + 1 = 4 items; checked
		/// makes the offset arithmetic throw on overflow.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal RoArr<T> Replace(int iDstIndex, int iDstCount, IEnumerable<T> source, int iSrcIndex, int iSrcCount)
		{
			return checked(new RoArr<T>(
				this.m_array, 0, iDstIndex,
				source, iSrcIndex, iSrcCount,
				this.m_array, iDstIndex + iDstCount, this.Length - iDstIndex - iDstCount
			));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal RoArr<T> Replace(int iDstIndex, int iDstCount, ICollection<T> source, int iSrcIndex, int iSrcCount)
		{
			return checked(new RoArr<T>(
				this.m_array, 0, iDstIndex,
				source, iSrcIndex, iSrcCount,
				this.m_array, iDstIndex + iDstCount, this.Length - iDstIndex - iDstCount
			));
		}

		/// <summary>
		/// Same three-slice scheme with a zero-length gap: this[0..iDstIndex), the source slice,
		/// then this[iDstIndex..end).
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal RoArr<T> Insert(int iDstIndex, IEnumerable<T> source, int iSrcIndex, int iSrcCount)
		{
			return new RoArr<T>(
				this.m_array, 0, iDstIndex,
				source, iSrcIndex, iSrcCount,
				this.m_array, iDstIndex, checked(this.Length - iDstIndex)
			);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal RoArr<T> Insert(int iDstIndex, ICollection<T> source, int iSrcIndex, int iSrcCount)
		{
			return new RoArr<T>(
				this.m_array, 0, iDstIndex,
				source, iSrcIndex, iSrcCount,
				this.m_array, iDstIndex, checked(this.Length - iDstIndex)
			);
		}
		#endregion

		#region IElementInfoEnumerable
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		IEnumerator<T> IEnumerable<T>.GetEnumerator()
		{
			// Enumerates the underlying array directly, so no intermediate copy is made.
			return ((IEnumerable<T>)this.m_array).GetEnumerator();
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		IEnumerator IEnumerable.GetEnumerator()
		{
			return this.m_array.GetEnumerator();
		}
		#endregion

		#region IList
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		void IList<T>.Insert(int iIndex, T item)
		{
			throw new NotSupportedException(c_strErrReadOnly);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		void IList<T>.RemoveAt(int iIndex)
		{
			throw new NotSupportedException(c_strErrReadOnly);
		}

		T IList<T>.this[int iIndex]
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return m_array[iIndex]; }

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set { throw new NotSupportedException(c_strErrReadOnly); }
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		int IList<T>.IndexOf(T item)
		{
			// Delegates search to the array's own IList<T> implementation.
			return ((IList<T>)m_array).IndexOf(item);
		}

		bool IList.IsFixedSize
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return true; }
		}

		bool IList.IsReadOnly
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return true; }
		}

		object IList.this[int iIndex]
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return m_array[iIndex]; }

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set { throw new NotSupportedException(c_strErrReadOnly); }
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		int IList.Add(object value)
		{
			throw new NotSupportedException(c_strErrReadOnly);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		void IList.Clear()
		{
			throw new NotSupportedException(c_strErrReadOnly);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		void IList.Insert(int iIndex, object value)
		{
			throw new NotSupportedException(c_strErrReadOnly);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		void IList.Remove(object value)
		{
			throw new NotSupportedException(c_strErrReadOnly);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		void IList.RemoveAt(int iIndex)
		{
			throw new NotSupportedException(c_strErrReadOnly);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		bool IList.Contains(object item)
		{
			return ((IList)m_array).Contains(item);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		int IList.IndexOf(object item)
		{
			return ((IList)m_array).IndexOf(item);
		}
		#endregion

		#region ICollection
		int ICollection<T>.Count
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return m_array.Length; }
		}

		bool ICollection<T>.IsReadOnly
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return true; }
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		void ICollection<T>.Add(T item)
		{
			throw new NotSupportedException(c_strErrReadOnly);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		void ICollection<T>.Clear()
		{
			throw new NotSupportedException(c_strErrReadOnly);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		bool ICollection<T>.Remove(T item)
		{
			throw new NotSupportedException(c_strErrReadOnly);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		bool ICollection<T>.Contains(T item)
		{
			return ((ICollection<T>)m_array).Contains(item);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		void ICollection<T>.CopyTo(T[] array, int iIndex)
		{
			m_array.CopyTo(array, iIndex);
		}

		int ICollection.Count
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return ((ICollection)this.m_array).Count; }
		}

		bool ICollection.IsSynchronized
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return this.m_array.IsSynchronized; }
		}

		object ICollection.SyncRoot
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return this.m_array.SyncRoot; }
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		void ICollection.CopyTo(Array array, int iIndex)
		{
			((ICollection)this.m_array).CopyTo(array, iIndex);
		}
		#endregion

		#region IO
		/// <summary>
		/// Compares iLength bytes pairwise and returns -1 or +1 at the first differing byte by
		/// unsigned value, or 0 if all match; iLength 0 compares nothing.
		/// </summary>
		internal static int CompareBytes(RoArr<byte> arr1, int iOffset1, byte[] arr2, int iOffset2, int iLength)
		{
			// This function speeds up data comparison.
			//  CAUTION:
			//		checked() must be used to avoid security exploits
			byte[] arrData1 = arr1.m_array;
			while (iLength > 0) {
				byte b1 = arrData1[iOffset1];
				byte b2 = arr2[iOffset2];
				if (b1 != b2) {
					if (b1 < b2) return -1;
					return +1;
				}
				iLength = checked(iLength - 1);
				iOffset1 = checked(iOffset1 + 1);
				iOffset2 = checked(iOffset2 + 1);
			}
			return 0;
		}

		/// <summary>
		/// Lexicographic order: the common prefix decides first, and if it matches the shorter
		/// array sorts first, e.g. {1,2} against {1,2,3} gives -1.
		/// </summary>
		internal static int CompareBytes(RoArr<byte> arr1, byte[] arr2)
		{
			int iResult = CompareBytes(arr1, 0, arr2, 0, Math.Min(arr1.Count, arr2.Length));
			if (iResult == 0) {
				if (arr1.Count < arr2.Length) iResult = -1;
				if (arr1.Count > arr2.Length) iResult = +1;
			}
			return iResult;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal static int CompareBytes(RoArr<byte> arr1, int iOffset1, RoArr<byte> arr2, int iOffset2, int iLength)
		{
			return CompareBytes(arr1, iOffset1, arr2.m_array, iOffset2, iLength);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal static int CompareBytes(RoArr<byte> arr1, RoArr<byte> arr2)
		{
			return CompareBytes(arr1, arr2.m_array);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal static void WriteBytes(RoArr<byte> arr, int iOffset, int iLength, Stream stream)
		{
			// Writes the stored bytes straight from the inner array without copying them first.
			stream.Write(arr.m_array, iOffset, iLength);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal static void WriteBytes(RoArr<byte> arr, Stream stream)
		{
			stream.Write(arr.m_array, 0, arr.m_array.Length);
		}
		#endregion

		#region IList helper functions
		/// <summary>
		/// Unboxes when the list is already a RoArr&lt;T&gt;, keeping its array; any other list is
		/// copied through the collection constructor.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal static RoArr<T> ToSmartArray(IList<T> _list)
		{
			return _list is RoArr<T> ? (RoArr<T>)_list : new RoArr<T>(_list);
		}
		#endregion
	} // class RoArr<T>
} // namespace
