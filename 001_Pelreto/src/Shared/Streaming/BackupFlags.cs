/*
 * Wraps a 64-bit BackupFlagId bit set in an immutable value that checks which flag combinations
 * are allowed whenever it is built. The stream constructor reads one ulong through StreamUtil and
 * passes it to the checking constructor, and Save writes the same ulong back, so a value read back
 * gets the same checks as one built in code. Every combinator (SetFlags, ResetFlags, XorFlags,
 * AndFlags, OrFlags) builds a new instance through that constructor, so each result is checked
 * again. The query properties read bit groups, and equality and hashing compare only the raw
 * FlagIds.
 */
using Pelreto.Shared.ErrorHandling;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;


namespace Pelreto.Shared.Streaming
{
    struct BackupFlags
    {
        /// <summary>
        /// The only state; readonly, so each change yields a new struct rather than mutating this
        /// one.
        /// </summary>
        internal readonly BackupFlagId FlagIds;

        /// <summary>
        /// default(BackupFlags) skips the constructor, so None is the one value that is never
        /// checked; it holds BackupFlagId.None only if that member is zero.
        /// </summary>
        internal static BackupFlags None { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => default; }

        internal BackupFlags(BackupFlagId _flagIds)
        {
            // Rejects a value in which every bit of Types_MaskAll is set at once; a value with
            // only some of those bits passes.
            ShipAssert.TestCode((_flagIds & BackupFlagId.Types_MaskAll) != BackupFlagId.Types_MaskAll, "ABSO");
            ShipAssert.TestCode((_flagIds & BackupFlagId.RawEncData) == 0 || (_flagIds & BackupFlagId.Attr_Encrypted) == BackupFlagId.Attr_Encrypted, "ABDP"); // "Encryption cannot be Raw if it's not encrypted"
            // The mask check below runs only when the UseBakFileFormat bit is clear; with that bit
            // set, any other bits pass this step.
            if ((_flagIds & BackupFlagId.UseBakFileFormat) != BackupFlagId.UseBakFileFormat)
            {
                // With UseBakFileFormat clear, only bits outside this mask may be set, or the
                // check fails with code "ABSN".
                ShipAssert.TestCode((_flagIds & (BackupFlagId)0xE7ff_ffff_ffff_ffffUL) == 0, "ABSN"); // "New flag(s) encountered, not available in old .bak format"
            }
            FlagIds = _flagIds;
        }

        /// <summary>
        /// Reads one ulong and chains to the checking constructor, so data from the stream is
        /// checked like any other value.
        /// </summary>
        internal BackupFlags(Stream stream, StreamUtil streamUtil) : this((BackupFlagId)streamUtil.ReadULong(stream)) { }

        internal void Save(Stream stream, StreamUtil streamUtil)
        {
            streamUtil.WriteULong(stream, (ulong)FlagIds);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal bool HasAllFlags(BackupFlagId _flagIds) => (FlagIds & _flagIds) == _flagIds;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal bool HasAnyFlags(BackupFlagId _flagIds) => (FlagIds & _flagIds) != 0;

        /// <summary>
        /// The int cast keeps only the low 32 bits of FlagIds and reads them as FileAttributes, so
        /// every higher flag is dropped.
        /// </summary>
        internal FileAttributes Selected_Attributes { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (FileAttributes)(int)FlagIds; }
        /// <summary>
        /// Takes bits 40 to 43 only: shift right by 40, then mask with 15. For example, with bit 41
        /// set the shift gives 2 and the mask keeps 2. The shift on long copies the sign bit, but
        /// the &amp; 15 discards those copied bits.
        /// </summary>
        internal AccessControlSections Selected_Rights { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (AccessControlSections)(15 & (int)((long)FlagIds >> 40)); }

        internal bool IsDefault    { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => FlagIds == BackupFlagId.None; }

        internal bool HasFlag_UseBakFileFormat  { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => HasAnyFlags(BackupFlagId.UseBakFileFormat); }
        
        internal bool HasFlag_Types_File        { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => HasAnyFlags(BackupFlagId.Types_File); }
        internal bool HasFlag_Types_Folder      { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => HasAnyFlags(BackupFlagId.Types_Folder); }
        /// <summary>
        /// True if any single type bit is set, not only when all of them are.
        /// </summary>
        internal bool HasFlag_Types_Any         { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => HasAnyFlags(BackupFlagId.Types_MaskAll); }
        
        internal bool HasFlag_Rights_Any        { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => HasAnyFlags(BackupFlagId.Rights_MaskAll); }

        internal bool HasFlag_Attributes_Any    { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => HasAnyFlags(BackupFlagId.Attr_MaskAll); }

        internal bool HasFlag_Times_Any         { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => HasAnyFlags(BackupFlagId.Times_MaskAll); }
        internal bool HasFlag_Times_Created     { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => HasAnyFlags(BackupFlagId.Times_Created); }
        internal bool HasFlag_Times_Accessed    { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => HasAnyFlags(BackupFlagId.Times_Accessed); }
        internal bool HasFlag_Times_Written     { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => HasAnyFlags(BackupFlagId.Times_Written); }

        internal bool HasFlag_FileContents      { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => HasAnyFlags(BackupFlagId.FileContents); }
        internal bool HasFlag_EmptyWhenMissing  { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => HasAnyFlags(BackupFlagId.EmptyWhenMissing); }

        internal bool HasFlag_RawEncData        { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => HasAnyFlags(BackupFlagId.RawEncData); }



        /// <summary>
        /// SetFlags and OrFlags both OR the bits in, so they give the same result.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal BackupFlags SetFlags(BackupFlagId _flagIds)
        {
            return new BackupFlags(FlagIds | _flagIds);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal BackupFlags ResetFlags(BackupFlagId _flagIds)
        {
            // Clears the given bits; the constructor checks the result again.
            return new BackupFlags(FlagIds & ~_flagIds);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal BackupFlags XorFlags(BackupFlagId _flagIds)
        {
            // Toggles the given bits; the result can fail the constructor checks even when this
            // value passed them.
            return new BackupFlags(FlagIds ^ _flagIds);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal BackupFlags AndFlags(BackupFlagId _flagIds)
        {
            return new BackupFlags(FlagIds & _flagIds);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal BackupFlags OrFlags(BackupFlagId _flagIds)
        {
            return new BackupFlags(FlagIds | _flagIds);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal BackupFlags SetFlags(BackupFlags _flags)
        {
            return SetFlags(_flags.FlagIds);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal BackupFlags ResetFlags(BackupFlags _flags)
        {
            return ResetFlags(_flags.FlagIds);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal BackupFlags XorFlags(BackupFlags _flags)
        {
            return XorFlags(_flags.FlagIds);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal BackupFlags AndFlags(BackupFlags _flags)
        {
            return AndFlags(_flags.FlagIds);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal BackupFlags OrFlags(BackupFlags _flags)
        {
            return OrFlags(_flags.FlagIds);
        }



        /// <summary>
        /// The Equals and operator overloads all compare the raw 64-bit values, so two instances
        /// are equal exactly when their bits match.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal bool Equals(BackupFlagId _flagIds)
        {
            return FlagIds == _flagIds;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal bool Equals(BackupFlags _flags)
        {
            return FlagIds == _flags.FlagIds;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator ==(BackupFlags _flags1, BackupFlags _flags2)
        {
            return _flags1.FlagIds == _flags2.FlagIds;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator !=(BackupFlags _flags1, BackupFlags _flags2)
        {
            return _flags1.FlagIds != _flags2.FlagIds;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator ==(BackupFlags _flags1, BackupFlagId _flags2)
        {
            return _flags1.FlagIds == _flags2;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator !=(BackupFlags _flags1, BackupFlagId _flags2)
        {
            return _flags1.FlagIds != _flags2;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator ==(BackupFlagId _flags1, BackupFlags _flags2)
        {
            return _flags2.FlagIds == _flags1;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator !=(BackupFlagId _flags1, BackupFlags _flags2)
        {
            return _flags2.FlagIds != _flags1;
        }

        public override bool Equals(object _obj)
        {
            // Accepts a boxed BackupFlagId as well as a boxed BackupFlags, so a flags value can
            // equal a raw id when their bits match.
            if (_obj is BackupFlags flags)
                return Equals(flags);
            if (_obj is BackupFlagId flagId)
                return Equals(flagId);
            return false;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override int GetHashCode()
        {
            // Hashes the same ulong that equality compares, so values that compare equal get the
            // same hash.
            return ((ulong)FlagIds).GetHashCode();
        }



    }
}
