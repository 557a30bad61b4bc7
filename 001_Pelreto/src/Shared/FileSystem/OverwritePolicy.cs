/*
 * Wraps one OverwritePolicyId value as a small comparable struct. Callers obtain instances through
 * the static properties, then branch on the Is* predicates. Those predicates test single members
 * or fixed groups of the enum. Two instances are equal exactly when their Id values match.
 */
using System.Runtime.CompilerServices;
using Pelreto.Shared.ErrorHandling;

#pragma warning disable CA1051

namespace Pelreto.Shared.FileSystem
{
	internal struct OverwritePolicy
	{
		/// <summary>
		/// Id is the only state, so equality, hashing and every Is* predicate read nothing else.
		/// </summary>
		internal readonly OverwritePolicyId Id;

		/// <summary>
		/// Each getter builds a new struct on every call, so compare results with == or Equals,
		/// never by identity.
		/// </summary>
		internal static OverwritePolicy DoNotOverwrite { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new OverwritePolicy(OverwritePolicyId.DoNotOverwrite); }
		internal static OverwritePolicy Overwrite_Older_Wr { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new OverwritePolicy(OverwritePolicyId.Overwrite_Older_Wr); }
		internal static OverwritePolicy Overwrite_Older_All { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new OverwritePolicy(OverwritePolicyId.Overwrite_Older_All); }
		internal static OverwritePolicy Overwrite_All_Wr { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new OverwritePolicy(OverwritePolicyId.Overwrite_All_Wr); }
		internal static OverwritePolicy Overwrite_All_All { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new OverwritePolicy(OverwritePolicyId.Overwrite_All_All); }

		/// <summary>
		/// Calling this() zero-initializes the struct before Id is assigned. The assert rejects any
		/// value outside _MINIMUM.._MAXIMUM. A default(OverwritePolicy) bypasses this check and
		/// keeps whatever Id zero maps to.
		/// </summary>
		internal OverwritePolicy(OverwritePolicyId _id) : this()
		{
			ShipAssert.TestCode((_id >= OverwritePolicyId._MINIMUM) && (_id <= OverwritePolicyId._MAXIMUM), "ABSM");
			Id = _id;
		}

		internal bool IsOverwrite_Older_Wr { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (Id == OverwritePolicyId.Overwrite_Older_Wr); }
		internal bool IsOverwrite_Older_All { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (Id == OverwritePolicyId.Overwrite_Older_All); }
		internal bool IsOverwrite_All_Wr { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (Id == OverwritePolicyId.Overwrite_All_Wr); }
		internal bool IsOverwrite_All_All { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (Id == OverwritePolicyId.Overwrite_All_All); }
		internal bool IsDoNotOverwrite { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (Id == OverwritePolicyId.DoNotOverwrite); }
		/// <summary>
		/// This is a range test, so it depends on the declaration order of the enum. A new
		/// overwriting member counts here only if it lies between _MIN_OVER_ANY_ANY and
		/// _MAX_OVER_ANY_ANY.
		/// </summary>
		internal bool IsOverwrite_Any_Any { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (Id >= OverwritePolicyId._MIN_OVER_ANY_ANY) && (Id <= OverwritePolicyId._MAX_OVER_ANY_ANY); }
		/// <summary>
		/// These grouped predicates list their members explicitly instead of using a range, so
		/// adding a policy means updating them by hand.
		/// </summary>
		internal bool IsOverwrite_Any_Wr { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (Id == OverwritePolicyId.Overwrite_Older_Wr) || (Id == OverwritePolicyId.Overwrite_All_Wr); }
		internal bool IsOverwrite_Any_All { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (Id == OverwritePolicyId.Overwrite_Older_All) || (Id == OverwritePolicyId.Overwrite_All_All); }
		internal bool IsOverwrite_Older_Any { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (Id == OverwritePolicyId.Overwrite_Older_Wr) || (Id == OverwritePolicyId.Overwrite_Older_All); }
		internal bool IsOverwrite_All_Any { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (Id == OverwritePolicyId.Overwrite_All_Wr) || (Id == OverwritePolicyId.Overwrite_All_All); }


		/// <summary>
		/// A null argument or any other boxed type returns false. Only a boxed OverwritePolicy is
		/// compared by Id.
		/// </summary>
		public override bool Equals(object other)
		{
			if(other is OverwritePolicy)
			{
				OverwritePolicy another = (OverwritePolicy)other;
				return (Id == another.Id);
			}
			return false;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public override int GetHashCode()
		{
			// Equal Ids always yield equal hashes, which keeps hashing consistent with Equals and
			// ==.
			return ((short)Id);
		}

		/// <summary>
		/// This typed overload compares without boxing the argument, unlike Equals(object).
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal bool Equals(OverwritePolicy other)
		{
			return (Id == other.Id);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool operator ==(OverwritePolicy p1, OverwritePolicy p2)
		{
			return (p1.Id == p2.Id);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool operator !=(OverwritePolicy p1, OverwritePolicy p2)
		{
			return (p1.Id != p2.Id);
		}
	}
}
