/*
 * Pairs a file or folder path with a packed 32-bit set of classification flags and keeps the
 * allowed combinations in check. NewFile and NewFolder make a path string absolute, classify it by
 * its path syntax into a location and detail kind, and build the item through a constructor that
 * checks both the flags and the path. TryGetItemInfo chooses between them by asking the file
 * system what exists. The nested Flags struct re-runs its validation whenever a value is built
 * through its constructor, including from each set or reset helper, so a bad combination is caught
 * where it is made. Typed views, existence checks and deletion are handed to PelretoFileInfo or
 * PelretoFolderInfo by the type bit, and a default instance, with a null path and no flags, serves
 * as the empty result.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

using Pelreto.Shared.ErrorHandling;
using Pelreto.Shared.FileSystem;

namespace Pelreto.Shared.FileSystem
{
    /// <summary>
    /// Value type whose path and flags are fixed at construction, so retyping an item means
    /// building a new one, as ForceAsFile and ForceAsFolder do.
    /// </summary>
    internal readonly struct PelretoItemInfo
    {
        /// <summary>
        /// Null only in a default instance, which IsNull reports; items from NewFile and NewFolder
        /// hold the absolute form produced by GetAbsolutePath.
        /// </summary>
        internal readonly string FullPath;

        /// <summary>
        /// Checked by AssertValid only when set through the private constructor; the two view
        /// constructors apply the plain File or Folder preset, which has no Location or Details.
        /// </summary>
        private readonly Flags flags;

        /// <summary>
        /// Bits form fields: Type in bits 0-1, Path in bits 2-3, Selected in bit 4, Location in
        /// bits 8-10, Details in bits 16-19 and Hint in bits 24-27. Type and Path are single bits,
        /// while Location, Details and Hint hold small numbers inside their field, so those are
        /// read by masking and comparing, not by testing single bits.
        /// </summary>
        [System.Flags]
        internal enum FlagIds : uint // *** NOTE ***  These flags are also used as masks. Then avoid using "1 << nn".
        {
            NONE = 0,

            Type_File = 0x00000001,           // 0000_0000 0000_0000 0000_0000 0000_0001
            Type_Folder = 0x00000002,       // 0000_0000 0000_0000 0000_0000 0000_0010

            Path_Absolute = 0x00000004,       // 0000_0000 0000_0000 0000_0000 0000_0100
            Path_Relative = 0x00000008,       // 0000_0000 0000_0000 0000_0000 0000_1000

            Selected = 0x00000010,            // 0000_0000 0000_0000 0000_0000 0001_0000

            Location_Local = 0x00000100,      // 0000_0000 0000_0000 0000_0001 0000_0000
            Location_Network = 0x00000200,    // 0000_0000 0000_0000 0000_0010 0000_0000
            /// <summary>
            /// Value 3 in the Location field carries both the Local and the Network bit, so
            /// HasFlagsAny(Location_Local) would also be true for it.
            /// </summary>
            Location_AgWin = 0x00000300,      // 0000_0000 0000_0000 0000_0011 0000_0000
            Location_Url = 0x00000400,        // 0000_0000 0000_0000 0000_0100 0000_0000

            /// <summary>
            /// Details values run from 1 to 12 inside the field and share bits, e.g.
            /// LogicalVolExtra 0x3 contains the bits of Classic 0x1 and LogicalVolBasic 0x2.
            /// </summary>
            Details_Local_Classic = 0x00010000,           // 0000_0000 0000_0001 0000_0000 0000_0000
            Details_Local_LogicalVolBasic = 0x00020000,   // 0000_0000 0000_0010 0000_0000 0000_0000
            Details_Local_LogicalVolExtra = 0x00030000,   // 0000_0000 0000_0011 0000_0000 0000_0000
            Details_Local_LogicalVolVss = 0x00040000,     // 0000_0000 0000_0100 0000_0000 0000_0000

            Details_Local_PhysicalVolume = 0x00050000,    // 0000_0000 0000_0101 0000_0000 0000_0000
            Details_Local_PhysicalDrive = 0x00060000,     // 0000_0000 0000_0110 0000_0000 0000_0000

            Details_Netwk_LogicalVolVss = 0x00070000,     // 0000_0000 0000_0111 0000_0000 0000_0000

            Details_AgWin_Classic = 0x00080000,           // 0000_0000 0000_1000 0000_0000 0000_0000
            Details_AgWin_LogicalVolBasic = 0x00090000,   // 0000_0000 0000_1001 0000_0000 0000_0000
            Details_AgWin_LogicalVolExtra = 0x000A0000,   // 0000_0000 0000_1010 0000_0000 0000_0000

            Details_AgWin_PhysicalVolume = 0x000B0000,    // 0000_0000 0000_1011 0000_0000 0000_0000
            Details_AgWin_PhysicalDrive = 0x000C0000,     // 0000_0000 0000_1100 0000_0000 0000_0000

            /// <summary>
            /// Every Hint value is odd inside its field, Agent being 1 and the cloud hints 3 to 13,
            /// so each cloud hint also carries the Agent bit.
            /// </summary>
            Hint_Agent = 0x01000000,                      // 0000_0001 0000_0000 0000_0000 0000_0000

            Hint_Cloud_Http = 0x03000000,                 // 0000_0011 0000_0000 0000_0000 0000_0000
            Hint_Cloud_Ftp = 0x05000000,                  // 0000_0101 0000_0000 0000_0000 0000_0000
            Hint_Cloud_Sftp = 0x07000000,                 // 0000_0111 0000_0000 0000_0000 0000_0000
            Hint_Cloud_Aws = 0x09000000,                  // 0000_1001 0000_0000 0000_0000 0000_0000
            Hint_Cloud_AzureBlob = 0x0B000000,            // 0000_1011 0000_0000 0000_0000 0000_0000
            Hint_Cloud_AzureShare = 0x0D000000,           // 0000_1101 0000_0000 0000_0000 0000_0000

            Type_MASK_ALL = Type_File | Type_Folder,   // 0000_0000 0000_0000 0000_0000 0000_0011
            Path_MASK_ALL = Path_Absolute | Path_Relative,  // 0000_0000 0000_0000 0000_0000 0000_1100
            /// <summary>
            /// Any non-zero value within one of these masks counts as known to the matching
            /// IsXxx_KNOWN property.
            /// </summary>
            Location_MASK_ALL = 0x00000700,   // MASK_ALL* 0000_0000 0000_0000 0000_0111 0000_0000
            Details_MASK_ALL = 0x000F0000,    // MASK_ALL* 0000_0000 0000_1111 0000_0000 0000_0000
            Hint_MASK_ALL = 0x0F000000,       // MASK_ALL* 0000_1111 0000_0000 0000_0000 0000_0000
        };

        /// <summary>
        /// Immutable wrapper around FlagIds; every helper that changes flags returns a new Flags
        /// built through the checking constructor.
        /// </summary>
        internal struct Flags
        {
            private readonly FlagIds flagIds;

            /// <summary>
            /// True when at least one given bit is set; for a field mask this says only that the
            /// field is non-zero.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)] internal bool HasFlagsAny(FlagIds _flags) { return (flagIds & _flags) != 0; }
            /// <summary>
            /// True when every given bit is set; the constructor uses it on Type_MASK_ALL and
            /// Path_MASK_ALL to reject both bits of a pair being set together.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)] internal bool HasFlagsAll(FlagIds _flags) { return (flagIds & _flags) == _flags; }

            internal bool IsType_File { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return HasFlagsAny(FlagIds.Type_File); } }
            internal bool IsType_Folder { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return HasFlagsAny(FlagIds.Type_Folder); } }
            /// <summary>
            /// True if either type bit is set; it does not rule out both, which the constructor
            /// checks separately.
            /// </summary>
            internal bool IsType_KNOWN { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return HasFlagsAny(FlagIds.Type_MASK_ALL); } }

            internal bool IsPath_Absolute { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return HasFlagsAny(FlagIds.Path_Absolute); } }
            internal bool IsPath_Relative { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return HasFlagsAny(FlagIds.Path_Relative); } }
            internal bool IsPath_KNOWN { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return HasFlagsAny(FlagIds.Path_MASK_ALL); } }

            internal bool IsLocation_KNOWN { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return HasFlagsAny(FlagIds.Location_MASK_ALL); } }

            internal bool IsDetails_KNOWN { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return HasFlagsAny(FlagIds.Details_MASK_ALL); } }
            internal bool IsHint_KNOWN { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return HasFlagsAny(FlagIds.Hint_MASK_ALL); } }

            internal bool IsSelected { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return HasFlagsAny(FlagIds.Selected); } }

            /// <summary>
            /// Masked equality picks exactly one field value: with AgWin 0x300 the masked field is
            /// 0x300, so IsLocation_Local is false even though bit 0x100 is set.
            /// </summary>
            internal bool IsLocation_Local { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return (flagIds & FlagIds.Location_MASK_ALL) == FlagIds.Location_Local; } }
            internal bool IsLocation_Network { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return (flagIds & FlagIds.Location_MASK_ALL) == FlagIds.Location_Network; } }
            internal bool IsLocation_AgWin { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return (flagIds & FlagIds.Location_MASK_ALL) == FlagIds.Location_AgWin; } }
            internal bool IsLocation_Url { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return (flagIds & FlagIds.Location_MASK_ALL) == FlagIds.Location_Url; } }

            /// <summary>
            /// e.g. flags 0x00030105 mask to 0x00030000, which matches LogicalVolExtra only and not
            /// Classic, although the Classic bit is among its bits.
            /// </summary>
            internal bool IsDetails_Local_Classic { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return (flagIds & FlagIds.Details_MASK_ALL) == FlagIds.Details_Local_Classic; } }
            internal bool IsDetails_Local_LogicalVolBasic { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return (flagIds & FlagIds.Details_MASK_ALL) == FlagIds.Details_Local_LogicalVolBasic; } }
            internal bool IsDetails_Local_LogicalVolExtra { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return (flagIds & FlagIds.Details_MASK_ALL) == FlagIds.Details_Local_LogicalVolExtra; } }
            internal bool IsDetails_Local_LogicalVolVss { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return (flagIds & FlagIds.Details_MASK_ALL) == FlagIds.Details_Local_LogicalVolVss; } }

            internal bool IsDetails_Local_PhysicalVolume { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return (flagIds & FlagIds.Details_MASK_ALL) == FlagIds.Details_Local_PhysicalVolume; } }
            internal bool IsDetails_Local_PhysicalDrive { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return (flagIds & FlagIds.Details_MASK_ALL) == FlagIds.Details_Local_PhysicalDrive; } }

            internal bool IsDetails_Netwk_LogicalVolVss { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return (flagIds & FlagIds.Details_MASK_ALL) == FlagIds.Details_Netwk_LogicalVolVss; } }

            internal bool IsDetails_AgWin_Classic { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return (flagIds & FlagIds.Details_MASK_ALL) == FlagIds.Details_AgWin_Classic; } }
            internal bool IsDetails_AgWin_LogicalVolBasic { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return (flagIds & FlagIds.Details_MASK_ALL) == FlagIds.Details_AgWin_LogicalVolBasic; } }
            internal bool IsDetails_AgWin_LogicalVolExtra { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return (flagIds & FlagIds.Details_MASK_ALL) == FlagIds.Details_AgWin_LogicalVolExtra; } }

            internal bool IsDetails_AgWin_PhysicalVolume { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return (flagIds & FlagIds.Details_MASK_ALL) == FlagIds.Details_AgWin_PhysicalVolume; } }
            internal bool IsDetails_AgWin_PhysicalDrive { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return (flagIds & FlagIds.Details_MASK_ALL) == FlagIds.Details_AgWin_PhysicalDrive; } }

            /// <summary>
            /// With Hint_Cloud_Http set, IsHint_Agent is false because the masked field is
            /// 0x03000000, not 0x01000000.
            /// </summary>
            internal bool IsHint_Agent { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return (flagIds & FlagIds.Hint_MASK_ALL) == FlagIds.Hint_Agent; } }

            internal bool IsHint_Cloud_Http { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return (flagIds & FlagIds.Hint_MASK_ALL) == FlagIds.Hint_Cloud_Http; } }
            internal bool IsHint_Cloud_Ftp { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return (flagIds & FlagIds.Hint_MASK_ALL) == FlagIds.Hint_Cloud_Ftp; } }
            internal bool IsHint_Cloud_Sftp { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return (flagIds & FlagIds.Hint_MASK_ALL) == FlagIds.Hint_Cloud_Sftp; } }
            internal bool IsHint_Cloud_Aws { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return (flagIds & FlagIds.Hint_MASK_ALL) == FlagIds.Hint_Cloud_Aws; } }
            internal bool IsHint_Cloud_AzureBlob { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return (flagIds & FlagIds.Hint_MASK_ALL) == FlagIds.Hint_Cloud_AzureBlob; } }
            internal bool IsHint_Cloud_AzureShare { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return (flagIds & FlagIds.Hint_MASK_ALL) == FlagIds.Hint_Cloud_AzureShare; } }

            /// <summary>
            /// Checks run in order: Type and Path may not have both bits of their pair; a known
            /// Location must be Local or Network, and Network allows only no Details or
            /// Netwk_LogicalVolVss; with no Location no Details may be set; AgWin Details are
            /// refused; the Hint field is tested last.
            /// </summary>
            internal Flags(FlagIds _flagIds)
            {
                this.flagIds = _flagIds;

                // An all-zero value is reported through DebugAssert and returned without any of
                // the field checks below.
                if (IsNone)
                {
                    DebugAssert.TestCode(false, "ABUQ");
                    return;
                }

                ShipAssert.TestCode(!HasFlagsAll(FlagIds.Type_MASK_ALL) && !HasFlagsAll(FlagIds.Path_MASK_ALL), "ABUP");

                if (IsLocation_KNOWN)
                {
                    // Only Local and Network get past this chain; AgWin 0x300, Url 0x400 and the
                    // unnamed field values 0x500 to 0x700 reach the CodeException.
                    if (IsLocation_Local)
                    {
                        // Do nothing.
                    }
                    else if (IsLocation_Network)
                    {
                        ShipAssert.TestCode(!IsDetails_KNOWN || IsDetails_Netwk_LogicalVolVss, "ABVS");
                    }
                    else
                        // All-cases handled above ..
                        //
                        throw new CodeException("ABVR");
                }
                else
                {
                    // A Details value describes a path form within a location, so Details without
                    // any Location is refused.
                    ShipAssert.TestCode(!IsDetails_KNOWN, "ABVQ");
                }

                if (IsDetails_KNOWN)
                {
                    // This applies to Local as well, e.g. Location_Local with
                    // Details_AgWin_Classic passes the location checks above but fails here.
                    ShipAssert.TestCode(!IsDetails_AgWin_Classic && !IsDetails_AgWin_LogicalVolBasic && !IsDetails_AgWin_LogicalVolExtra &&
                                        !IsDetails_AgWin_PhysicalVolume && !IsDetails_AgWin_PhysicalDrive, "ABVP");
                }

                if (IsHint_KNOWN)
                {
                    var hint = (uint)(flagIds) & (uint)FlagIds.Hint_MASK_ALL;       // hint != 0 at this point.
                    // Subtracting one and masking keeps only the field bits that lie above the
                    // lowest set bit of the hint.
                    var hintUpwards_INCLUSIVE = (FlagIds)((hint - 1) & (uint)FlagIds.Hint_MASK_ALL);

                    // The AND is zero only when the Hint field has exactly one set bit, e.g.
                    // Hint_Agent gives 0x01000000 - 1 = 0x00FFFFFF, masked to 0, so it passes.
                    ShipAssert.TestCode((hint & (uint)hintUpwards_INCLUSIVE) == 0, "ABWK");
                }
            }

            /// <summary>
            /// Preset combinations, each built through the checking constructor when Flags is first
            /// used; the Local and Network presets carry no Details value.
            /// </summary>
            internal static readonly Flags File_Local = new Flags((FlagIds.Type_File | FlagIds.Path_Absolute | FlagIds.Location_Local));
            internal static readonly Flags Folder_Local = new Flags((FlagIds.Type_Folder | FlagIds.Path_Absolute | FlagIds.Location_Local));
            internal static readonly Flags File_Network = new Flags((FlagIds.Type_File | FlagIds.Path_Absolute | FlagIds.Location_Network));
            internal static readonly Flags Folder_Network = new Flags((FlagIds.Type_Folder | FlagIds.Path_Absolute | FlagIds.Location_Network));

            /// <summary>
            /// No Location is set, so items typed through these presets answer false to every
            /// IsLocation_ property.
            /// </summary>
            internal static readonly Flags File = new Flags(FlagIds.Type_File | FlagIds.Path_Absolute);
            internal static readonly Flags Folder = new Flags(FlagIds.Type_Folder | FlagIds.Path_Absolute);

            // -----

            internal Flags None { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return new Flags(); } }
            /// <summary>
            /// True for default(Flags) and for the value returned by None, both of which bypass the
            /// constructor checks.
            /// </summary>
            internal bool IsNone { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return flagIds == FlagIds.NONE; } }

            /// <summary>
            /// OR only adds bits and clears nothing in a field, so setting Type_Folder on File
            /// flags leaves both type bits and fails the constructor check; ResetAndSetFlags avoids
            /// that.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)] internal Flags SetFlags(FlagIds _flagIds) { return new Flags(flagIds | _flagIds); }
            [MethodImpl(MethodImplOptions.AggressiveInlining)] internal Flags SetFlags(Flags _flags) { return new Flags(flagIds | _flags.flagIds); }

            /// <summary>
            /// Resetting every set bit yields NONE, which the constructor reports through
            /// DebugAssert.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)] internal Flags ResetFlags(FlagIds _flagIds) { return new Flags(flagIds & ~_flagIds); }
            [MethodImpl(MethodImplOptions.AggressiveInlining)] internal Flags ResetFlags(Flags _flags) { return new Flags(flagIds & ~_flags.flagIds); }

            /// <summary>
            /// Reset is applied after set, so a bit named in both arguments ends cleared.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)] internal Flags SetAndResetFlags(FlagIds _toSet, FlagIds _toReset) { return new Flags((flagIds | _toSet) & ~_toReset); }
            [MethodImpl(MethodImplOptions.AggressiveInlining)] internal Flags SetAndResetFlags(Flags _toSet, Flags _toReset) { return new Flags((flagIds | _toSet.flagIds) & ~_toReset.flagIds); }

            /// <summary>
            /// Set is applied last, so a bit named in both ends set; e.g. Folder_Local 0x106 less
            /// Type_MASK_ALL 0x3 is 0x104, and adding Type_File gives 0x105.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)] internal Flags ResetAndSetFlags(FlagIds _toReset, FlagIds _toSet) { return new Flags((flagIds & ~_toReset) | _toSet); }
            [MethodImpl(MethodImplOptions.AggressiveInlining)] internal Flags ResetAndSetFlags(Flags _toReset, Flags _toSet) { return new Flags((flagIds & ~_toReset.flagIds) | _toSet.flagIds); }
        };

        /// <summary>
        /// The only constructor that runs AssertValid; NewFile, NewFolder and the Force views go
        /// through it.
        /// </summary>
        private PelretoItemInfo(string _fullPath, Flags _flags) { FullPath = _fullPath; flags = _flags; AssertValid(); }

        /// <summary>
        /// Takes the path of the given view as it stands and applies the plain File preset, so the
        /// item has no Location or Details and AssertValid is not run.
        /// </summary>
        internal PelretoItemInfo(PelretoFileInfo _file) { FullPath = _file.FullPath; flags = Flags.File; }        // Possibly a typical case - at last for now.
        internal PelretoItemInfo(PelretoFolderInfo _folder) { FullPath = _folder.FullPath; flags = Flags.Folder; }

        /// <summary>
        /// Validates the item as a whole: a type and an absolute path form are set, any Location is
        /// Local or Network, the path is non-null without a trailing separator, and its form fits
        /// the type.
        /// </summary>
        private void AssertValid()
        {
            ShipAssert.TestCode(this.flags.IsType_KNOWN && this.flags.IsPath_Absolute, "ABVO");

            if (flags.IsLocation_KNOWN)
            {
                ShipAssert.TestCode((flags.IsLocation_Local || flags.IsLocation_Network), "ABVN");
            }

            // A path ending in a separator, such as C:\dir\, fails this check, so folder paths
            // must be given without one.
            ShipAssert.TestCode((FullPath != null) && !PathUtils.Windows.IsSeparator(FullPath.LastOrZero()), "ABBE");

            if (!PathUtils.Windows.StrStartsWithIgnoreSep(FullPath, "pelreto-bakex://"))
            {
                 ShipAssert.TestCode((FullPath.IndexOf('/') <= -1), "ACAY");
            }


            // Files and folders use different absolute-path tests:
            // PathUtils.Windows.IsAbsolutePath for files and Win32Path.IsAbsolutePath_FileLevel
            // for folders.
            if (flags.IsType_File)
            {
                ShipAssert.TestCode(PathUtils.Windows.IsAbsolutePath(FullPath), "ABAK");
            }
            else if (flags.IsType_Folder)
            {
                ShipAssert.TestCode(Win32Path.IsAbsolutePath_FileLevel(FullPath), "ABUF");
            }
            else
                // All cases are covered ..
                //
                throw new CodeException("ABVM");
        }

        // Initialized via default ctor (() or {}).
        internal bool IsNull { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return (this.FullPath == null); } }

        /// <summary>
        /// IsFile and IsFolder are both false for a default instance, which is why Exists returns
        /// false and the delete methods do nothing for it.
        /// </summary>
        internal bool IsFile { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return this.flags.IsType_File; } }

        internal bool IsFolder { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return this.flags.IsType_Folder; } }

        /// <summary>
        /// Gives default(PelretoFileInfo) for a folder or a default item instead of failing;
        /// CheckedAsFile is the asserting form.
        /// </summary>
        internal PelretoFileInfo TryAsFile { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return (flags.IsType_File ? new PelretoFileInfo(this) : default(PelretoFileInfo)); } }

        internal PelretoFolderInfo TryAsFolder { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return (flags.IsType_Folder ? new PelretoFolderInfo(this) : default(PelretoFolderInfo)); } }

        /// <summary>
        /// Keeps the path but retypes the item: a default item gives a default view, a file is
        /// wrapped as is, and a folder is rebuilt with its type bit swapped, which reruns
        /// AssertValid under the file rules for the same path.
        /// </summary>
        internal PelretoFileInfo ForceAsFile { get { return IsNull ? default(PelretoFileInfo) : new PelretoFileInfo(IsFile ? this : new PelretoItemInfo(FullPath, flags.ResetAndSetFlags(FlagIds.Type_MASK_ALL, FlagIds.Type_File))); } }
        internal PelretoFolderInfo ForceAsFolder { get { return IsNull ? default(PelretoFolderInfo) : new PelretoFolderInfo(IsFolder ? this : new PelretoItemInfo(FullPath, flags.ResetAndSetFlags(FlagIds.Type_MASK_ALL, FlagIds.Type_Folder))); } }

        /// <summary>
        /// Asserts the type through ShipAssert before wrapping, unlike TryAsFile, which returns a
        /// default view.
        /// </summary>
        internal PelretoFileInfo CheckedAsFile { get { ShipAssert.TestCode(flags.IsType_File, "ABUE"); return new PelretoFileInfo(this); } }
        internal PelretoFolderInfo CheckedAsFolder { get { ShipAssert.TestCode(flags.IsType_Folder, "ABUD"); return new PelretoFolderInfo(this); } }

        // -----

        internal static PelretoItemInfo NewFile(string _fullPath)
        {
            // Null or empty input gives a default item, whose IsNull is true, after a DebugAssert.
            if (string.IsNullOrEmpty(_fullPath))
            {
                DebugAssert.TestCode(false, "ABUC");
                return default(PelretoItemInfo);
            }

            // Normalised without the current directory, so the classification below sees the same
            // absolute form that is later stored in FullPath.
            _fullPath = PathUtils.Windows.GetAbsolutePath(_fullPath, useCurrentDirectory: false);

            var flagIds = FlagIds.NONE;

            // The tests run in order and the first match wins. Each branch sets the Details value
            // of its path form.
            if (Win32Path.IsAbsolutePath_Local(_fullPath))
            {
                flagIds |= FlagIds.Location_Local | FlagIds.Details_Local_Classic;
            }
            else if (Win32Path.IsAbsolutePath_Network(_fullPath))
            {
                // Classic network paths get no Details value, which the constructor's Network
                // check allows.
                flagIds |= FlagIds.Location_Network;
            }
            else if (Win32Path.IsAbsolutePath_Volume_Logical_Basic(_fullPath))
            {
                flagIds |= FlagIds.Location_Local | FlagIds.Details_Local_LogicalVolBasic;
            }
            else if (Win32Path.IsAbsolutePath_Volume_Logical_Extra(_fullPath))
            {
                flagIds |= FlagIds.Location_Local | FlagIds.Details_Local_LogicalVolExtra;
            }
            else if (Win32Path.IsAbsolutePath_Volume_Vss_NoOldShadow_Local(_fullPath))
            {
                flagIds |= FlagIds.Location_Local | FlagIds.Details_Local_LogicalVolVss;
            }
            else if (Win32Path.IsAbsolutePath_Volume_Vss_OldShadowCopy(_fullPath))
            {
                // Both VSS forms share one Details value, so the flags cannot tell them apart
                // afterwards.
                flagIds |= FlagIds.Location_Local | FlagIds.Details_Local_LogicalVolVss;
            }
            else if (Win32Path.IsAbsolutePath_Volume_Vss_NoOldShadow_Network(_fullPath))
            {
                // The only Details value the constructor accepts with Location_Network.
                flagIds |= FlagIds.Location_Network | FlagIds.Details_Netwk_LogicalVolVss;
            }
            else if (Win32Path.IsAbsolutePath_Volume_Physical(_fullPath))
            {
                flagIds |= FlagIds.Location_Local | FlagIds.Details_Local_PhysicalVolume;
            }
            else if (Win32Path.IsAbsolutePath_Drive_Physical(_fullPath))
            {
                flagIds |= FlagIds.Location_Local | FlagIds.Details_Local_PhysicalDrive;
            }
            else
                // All cases are covered ..
                //
                throw new CodeException("ABUB");

            // Type and path form are added last; the Flags constructor checks the fields first,
            // then the private constructor checks the path.
            var flags = new Flags(flagIds | FlagIds.Type_File | FlagIds.Path_Absolute);

            return new PelretoItemInfo(_fullPath, flags);
        }

        internal static PelretoItemInfo NewFolder(string _fullPath)
        {
            if (string.IsNullOrEmpty(_fullPath))
            {
                DebugAssert.TestCode(false, "ABUA");
                return default(PelretoItemInfo);
            }

            _fullPath = PathUtils.Windows.GetAbsolutePath(_fullPath, useCurrentDirectory: false);

            var flagIds = FlagIds.NONE;

            // Unlike NewFile, only the classic local and network forms are accepted; volume, VSS
            // and physical paths reach the CodeException.
            if (Win32Path.IsAbsolutePath_Local(_fullPath))
            {
                flagIds |= FlagIds.Location_Local | FlagIds.Details_Local_Classic;
            }
            else if (Win32Path.IsAbsolutePath_Network(_fullPath))
            {
                flagIds |= FlagIds.Location_Network;
            }
            else
                // All cases are covered ..
                //
                throw new CodeException("ABTZ");

            var flags = new Flags(flagIds | FlagIds.Type_Folder | FlagIds.Path_Absolute);

            return new PelretoItemInfo(_fullPath, flags);
        }

        // -----

        internal bool Exists()
        {
            // Dispatches on the type bit; a default item has neither bit and falls through to
            // false.
            if (IsFile)
            {
                return this.CheckedAsFile.Exists();
            }
            if (IsFolder)
            {
                return this.CheckedAsFolder.Exists();
            }
            return false;
        }


        // -----

        [MethodImpl(MethodImplOptions.AggressiveInlining)] public override string ToString() { return FullPath ?? string.Empty; }

        // -----

        // Avoid calling Path.GetFileName(..) multiple times. Avoid it internally as well. 
        //
        [MethodImpl(MethodImplOptions.AggressiveInlining)] internal string TryGetName() { return TryGetName(FullPath); }
        [MethodImpl(MethodImplOptions.AggressiveInlining)] internal PelretoFolderInfo TryGetParent() { return TryGetParent(FullPath); }

        /// <summary>
        /// Returns null for null or empty input; otherwise Path.GetFileName, e.g. C:\a\b.txt gives
        /// b.txt.
        /// </summary>
        internal static string TryGetName(string fullPath) { return (string.IsNullOrEmpty(fullPath) ? null : Path.GetFileName(fullPath)); }

        internal static PelretoFolderInfo TryGetParent(string fullPath)
        {
            if (!string.IsNullOrEmpty(fullPath))
            {
                // Path.GetDirectoryName returns null for a root such as C:\, so a root yields the
                // default view; C:\a\b.txt gives C:\a.
                fullPath = Path.GetDirectoryName(fullPath);

                if (!string.IsNullOrEmpty(fullPath))
                {
                    return new PelretoFolderInfo(fullPath);
                }
            }
            return default(PelretoFolderInfo);
        }

        //-----------
        // I/U/D

        internal void Delete(FlowController flowCtrl = null, bool force = false)
        {
            // Nothing happens for a default item, since neither type bit is set; TryDelete below
            // follows the same dispatch.
            if (IsFile) { CheckedAsFile.Delete(flowCtrl, force); }
            else if (IsFolder) { CheckedAsFolder.Delete(flowCtrl, force); }
        }

        internal void TryDelete(FlowController flowCtrl = null, bool force = false)
        {
            if (IsFile) { CheckedAsFile.TryDelete(flowCtrl, force); }
            else if (IsFolder) { CheckedAsFolder.TryDelete(flowCtrl, force); }
        }

        // -----

        internal static PelretoItemInfo TryGetItemInfo(string fullPath)
        {
            // The file test runs first, so a path naming an existing file becomes a file item; a
            // null path or one that exists as neither gives the default item. NewFile or NewFolder
            // can still throw for a path form they do not recognise.
            if (File.Exists(fullPath))
            {
                return NewFile(fullPath);
            }
            else if (Directory.Exists(fullPath))
            {
                return NewFolder(fullPath);
            }
            return default(PelretoItemInfo);
        }

        //-----------

        internal static readonly Comparison<PelretoItemInfo> ComparisonByLen = CompareByLen;

        /// <summary>
        /// Orders shorter paths first, so a parent sorts before its children; equal lengths fall
        /// back to PathUtils.WindowsComparer.
        /// </summary>
        internal static int CompareByLen(PelretoItemInfo i1, PelretoItemInfo i2) => ComparePathsByLen(i1.FullPath, i2.FullPath);

        internal static int ComparePathsByLen(string path1, string path2)
        {
            // e.g. C:\a (length 4) against C:\ab (length 5) gives -1 at once, and the comparer is
            // not consulted.
            var lenCmp = path1.SafeLength().CompareTo(path2.SafeLength());

            return (lenCmp != 0 ? lenCmp : PathUtils.WindowsComparer.Compare(path1, path2));
        }
    }
}
