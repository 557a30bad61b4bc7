/*
 * Defines an immutable backup-task settings record and the nested parts it is built from. Those
 * parts are per-event notification rules, source entries that either embed one path inline or
 * refer to a separately stored backup source by id, a 256-bit task identifier, and the flag set
 * that drives notifications. Each type reads itself from a versioned binary stream through
 * StreamUtil, and its Save writes the same fields in the same order, so a constructor and its Save
 * must change together. Edits never mutate an instance: SetData and SetArrays return the same
 * object when nothing differs, and otherwise build a copy that keeps the task Uid. Source lists
 * pass through FixSources on every construction and edit path. ClearDbObjectIdIfUsed removes or
 * clears references to another settings object, found by its internal id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using Pelreto.Shared;
using Pelreto.Shared.Context;
using Pelreto.Shared.ErrorHandling;
using Pelreto.Shared.Streaming;

namespace Pelreto.BackupExpert.Data
{
    /// <summary>
    /// <para>
    /// Immutable.
    /// </para>
    /// </summary>
    internal sealed class BackupTask : SettingsNamedObject
    {
        /// <summary>
        /// Holds the toast and email rules plus the email addressing for one moment of a task run;
        /// a task keeps one for start and one for finish. All fields are readonly, so an edit goes
        /// through SetData, which yields a new instance.
        /// </summary>
        internal class Notification
        {
            #region CONSTANTS

            /// <summary>
            /// Accepted version range for the stream constructor. Save always writes maxVersion, so
            /// with both set to 256 exactly one layout is readable and writable.
            /// </summary>
            private const ushort minVersion = 256;
            private const ushort maxVersion = 256;

            /// <summary>
            /// Length limits applied to the email strings only after reading from a stream; the
            /// plain constructor does not check them.
            /// </summary>
            internal const int MaxLen_EmailTo      = 16384;
            internal const int MaxLen_EmailCc      = 16384;
            internal const int MaxLen_EmailBcc     = 16384;
            internal const int MaxLen_EmailSubject = 16384;
            #endregion

            /// <summary>
            /// Outcomes that trigger a toast; ShouldShowToast reads this through ShouldNotify.
            /// </summary>
            internal readonly NotificationFlags ToastFlags;
            /// <summary>
            /// Outcomes that trigger an email; ShouldSendEmail reads this through ShouldNotify.
            /// </summary>
            internal readonly NotificationFlags EmailFlags;
            /// <summary>
            /// Stored, saved and compared like the other fields, but none of the notify checks in
            /// this class consults it.
            /// </summary>
            internal readonly NotificationFlags EmailInclude;
            /// <summary>
            /// Zero means no account. TryGetEmailAccount returns null for zero without querying the
            /// settings.
            /// </summary>
            internal readonly ulong EmailAccountId;
            internal readonly string EmailTo;
            internal readonly string EmailCc;
            internal readonly string EmailBcc;
            internal readonly string EmailSubject;
            
            /// <summary>
            /// Assigns the values field by field. Unlike the stream constructor, it neither trims
            /// nor length-checks the strings.
            /// </summary>
            internal Notification(NotificationFlags _toastFlags,
                                  NotificationFlags _emailFlags,
                                  NotificationFlags _emailInclude,
                                  ulong _emailAccountId,
                                  string _emailTo,
                                  string _emailCc,
                                  string _emailBcc,
                                  string _emailSubject)
            {
                ToastFlags = _toastFlags;
                EmailFlags = _emailFlags;
                EmailInclude = _emailInclude;
                EmailAccountId = _emailAccountId;
                EmailTo = _emailTo;
                EmailCc = _emailCc;
                EmailBcc = _emailBcc;
                EmailSubject = _emailSubject;
                AssertValid();
            }

            /// <summary>
            /// Private copy constructor that gives an equal but separate instance.
            /// </summary>
            private Notification(Notification _original)
            {
                ToastFlags = _original.ToastFlags;
                EmailFlags = _original.EmailFlags;
                EmailInclude = _original.EmailInclude;
                EmailAccountId = _original.EmailAccountId;
                EmailTo = _original.EmailTo;
                EmailCc = _original.EmailCc;
                EmailBcc = _original.EmailBcc;
                EmailSubject = _original.EmailSubject;
                AssertValid();
            }

            /// <summary>
            /// Reads the fields in the order Save writes them: version, three flag words, account
            /// id, four strings, then two reserved ulongs.
            /// </summary>
            internal Notification(Stream stream, StreamUtil streamUtil, FilePos pos)
            {
                //Misc.
                ulong u0;

                //Read stream & assign readonly fields.
                ushort v = streamUtil.ReadUShort(stream);
                // A version outside minVersion..maxVersion stops loading through
                // ShipAssert.TestContent, with pos passed along.
                ShipAssert.TestContent(v >= minVersion && v <= maxVersion, "BackupTask.Notification: Unsupported version.", pos);
                // Flag words are stored as uint and cast back to NotificationFlags with no check
                // for undefined bits.
                ToastFlags = (NotificationFlags)streamUtil.ReadUInt(stream);
                EmailFlags = (NotificationFlags)streamUtil.ReadUInt(stream);
                EmailInclude = (NotificationFlags)streamUtil.ReadUInt(stream);
                EmailAccountId = streamUtil.ReadULong(stream);
                EmailTo = streamUtil.ReadString(stream);
                EmailCc = streamUtil.ReadString(stream);
                EmailBcc = streamUtil.ReadString(stream);
                EmailSubject = streamUtil.ReadString(stream);
                
                //Reserved
                u0 = streamUtil.ReadULong(stream);
                // ORing the two reserved words lets a single check require both to be zero; any
                // set bit fails the code assertion.
                u0 |= streamUtil.ReadULong(stream);
                ShipAssert.TestCode(u0 == 0, "ABQF");

                //Extra:
                Util.EmptyStringIfTooLong(ref EmailTo, MaxLen_EmailTo);
                // Each email string is passed by reference, with its MaxLen_ limit, to
                // Util.EmptyStringIfTooLong. Passing a readonly field by ref is only allowed
                // inside a constructor, which is why these calls sit here after the reads.
                Util.EmptyStringIfTooLong(ref EmailCc, MaxLen_EmailCc);
                Util.EmptyStringIfTooLong(ref EmailBcc, MaxLen_EmailBcc);
                Util.EmptyStringIfTooLong(ref EmailSubject, MaxLen_EmailSubject);
                AssertValid();
            }

            /// <summary>
            /// Returns this when every argument equals the current value (flags and id by value,
            /// strings ordinally), so a caller can detect "no change" by reference comparison. Any
            /// difference builds a fresh instance through the public constructor.
            /// </summary>
            internal Notification SetData(NotificationFlags _toastFlags,
                                          NotificationFlags _emailFlags,
                                          NotificationFlags _emailInclude,
                                          ulong _emailAccountId,
                                          string _emailTo,
                                          string _emailCc,
                                          string _emailBcc,
                                          string _emailSubject)
            {
                if (ToastFlags == _toastFlags &&
                    EmailFlags == _emailFlags &&
                    EmailInclude == _emailInclude &&
                    EmailAccountId == _emailAccountId &&
                    string.Equals(EmailTo, _emailTo, StringComparison.Ordinal) &&
                    string.Equals(EmailCc, _emailCc, StringComparison.Ordinal) &&
                    string.Equals(EmailBcc, _emailBcc, StringComparison.Ordinal) &&
                    string.Equals(EmailSubject, _emailSubject, StringComparison.Ordinal))
                {
                    return this;
                }

                return new Notification(_toastFlags,
                                        _emailFlags,
                                        _emailInclude,
                                        _emailAccountId,
                                        _emailTo,
                                        _emailCc,
                                        _emailBcc,
                                        _emailSubject);
            }

            internal EmailAccount TryGetEmailAccount(Settings settings)
            {
                // An id of zero means unset and yields null; any other id is looked up with
                // settings.TryGetObjectById, and that result is returned as is.
                return EmailAccountId == 0 ? null : settings.TryGetObjectById<EmailAccount>(EmailAccountId);
            }

            internal void Save(Stream stream, StreamUtil streamUtil)
            {
                // Always writes maxVersion, so a saved file loads only while minVersion still
                // admits that value.
                streamUtil.WriteUShort(stream, maxVersion);
                streamUtil.WriteUInt(stream, (uint)ToastFlags);
                streamUtil.WriteUInt(stream, (uint)EmailFlags);
                streamUtil.WriteUInt(stream, (uint)EmailInclude);
                streamUtil.WriteULong(stream, (uint)EmailAccountId);
                // The four strings go out in the same order the stream constructor reads them
                // back: To, Cc, Bcc, Subject.
                streamUtil.WriteString(stream, EmailTo);
                streamUtil.WriteString(stream, EmailCc);
                streamUtil.WriteString(stream, EmailBcc);
                streamUtil.WriteString(stream, EmailSubject);

                //Reserved.
                streamUtil.WriteULong(stream, 0);
                streamUtil.WriteULong(stream, 0);
            }

            /// <summary>
            /// Contains no checks, so a Notification accepts any flag values and any strings, null
            /// included.
            /// </summary>
            protected void AssertValid()
            {
            }

            /// <summary>
            /// Field-wise equality with ordinal string comparison. A same-reference argument
            /// returns true before any field is read.
            /// </summary>
            internal bool Equals(Notification other)
            {
                if (ReferenceEquals(this, other))
                {
                    return true;
                }

                return other.ToastFlags == ToastFlags &&
                       other.EmailFlags == EmailFlags &&
                       other.EmailInclude == EmailInclude &&
                       other.EmailAccountId == EmailAccountId &&
                       string.Equals(other.EmailTo, EmailTo, StringComparison.Ordinal) &&
                       string.Equals(other.EmailCc, EmailCc, StringComparison.Ordinal) &&
                       string.Equals(other.EmailBcc, EmailBcc, StringComparison.Ordinal) &&
                       string.Equals(other.EmailSubject, EmailSubject, StringComparison.Ordinal);
            }

            /// <summary>
            /// Passes true for all three outcomes, so this is true whenever ToastFlags has any of
            /// its four bits set; only Never (0) gives false.
            /// </summary>
            internal bool WillShowToastAlways
            {
                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                get { return ShouldShowToast(true, true, true); }
            }

            /// <summary>
            /// Same rule as WillShowToastAlways, applied to EmailFlags: true for any non-zero flag
            /// set.
            /// </summary>
            internal bool WillSendEmailAlways
            {
                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                get { return ShouldSendEmail(true, true, true); }
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            internal bool ShouldShowToast(bool hasInformation, bool hasWarnings, bool hasErrors)
            {
                return ShouldNotify(ToastFlags, hasInformation, hasWarnings, hasErrors);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            internal bool ShouldSendEmail(bool hasInformation, bool hasWarnings, bool hasErrors)
            {
                return ShouldNotify(EmailFlags, hasInformation, hasWarnings, hasErrors);
            }

            /// <summary>
            /// AllTheTime fires whatever the outcome. Otherwise an outcome fires only when its own
            /// bit is set. Example: flags WhenErrorsOrWarnings (3) with only hasInformation true
            /// gives false, because 3 &amp; 4 is 0. With hasWarnings true it gives true, because 3
            /// &amp; 2 equals 2.
            /// </summary>
            private static bool ShouldNotify(NotificationFlags flags, bool hasInformation, bool hasWarnings, bool hasErrors)
            {
                if ((flags & NotificationFlags.AllTheTime) == NotificationFlags.AllTheTime ||
                    (hasInformation && (flags & NotificationFlags.WhenInformation) == NotificationFlags.WhenInformation) ||
                    (hasWarnings && (flags & NotificationFlags.WhenWarnings) == NotificationFlags.WhenWarnings) ||
                    (hasErrors && (flags & NotificationFlags.WhenErrors) == NotificationFlags.WhenErrors))
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// One entry in a task's source list. SourceId zero marks a simple path whose BackupSource
        /// is stored inline in BkSource. Any other id refers to a BackupSource kept elsewhere in
        /// Settings, and BkSource is then null. Subfolder is a name without path separators
        /// attached to the entry.
        /// </summary>
        internal class Source : SettingsNamedObject
        {
            #region CONSTANTS

            private const ushort minVersion = 256;
            private const ushort maxVersion = 256;

            /// <summary>
            /// Upper length for Subfolder. IsSubfolderValid enforces it, and the stream constructor
            /// applies it after reading.
            /// </summary>
            internal const int MaxLen_Subfolder = 4096;
            #endregion

            /// <summary>
            /// Zero selects the inline form; non-zero must be at least IdManager.MinInternalId, as
            /// AssertValid requires.
            /// </summary>
            internal readonly ulong SourceId;
            /// <summary>
            /// Present only for simple paths and null for references, matching the two shapes
            /// AssertValid accepts.
            /// </summary>
            internal readonly BackupSource BkSource;
            internal readonly string Subfolder;

            /// <summary>
            /// Simple-path state depends on SourceId alone; AssertValid is what ties BkSource to
            /// that state.
            /// </summary>
            internal bool IsSimplePath
            {
                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                get { return (SourceId == 0); }
            }

            /// <summary>
            /// Builds a new entry with empty name and description and DefaultGroups, passing
            /// idManager to the base constructor.
            /// </summary>
            internal Source(IdManager idManager, ulong _sourceId, BackupSource _bkSource, string _subfolder)
                : base(idManager, SettingsNamedObjectType.BackupTaskSource,
                       string.Empty, string.Empty, DefaultGroups)
            {
                SourceId = _sourceId;
                BkSource = _bkSource;
                Subfolder = _subfolder;
                DoAssertValid();
            }

            /// <summary>
            /// Copies the three data fields and, through the base copy constructor, the base state
            /// of _original.
            /// </summary>
            private Source(Source _original) : base(_original)
            {
                SourceId = _original.SourceId;
                BkSource = _original.BkSource;
                Subfolder = _original.Subfolder;
                DoAssertValid();
            }

            /// <summary>
            /// Built from _original through the base copy constructor while taking the three new
            /// data values. SetData uses this, so an edited entry keeps the base state of the one
            /// it replaces.
            /// </summary>
            internal Source(Source _original, ulong _sourceId, BackupSource _bkSource, string _subfolder)
                : base(_original)
            {
                SourceId = _sourceId;
                BkSource = _bkSource;
                Subfolder = _subfolder;
                DoAssertValid();
            }

            /// <summary>
            /// Reads base data, version, SourceId and Subfolder, then the inline source when
            /// present, then two reserved words, in the order Save writes them.
            /// </summary>
            internal Source(Stream stream, StreamUtil streamUtil, FilePos pos) : base(stream, streamUtil, pos)
            {
                //Misc.
                ulong u0;

                //Read stream & assign readonly fields.
                {
                    ushort v = streamUtil.ReadUShort(stream);
                    // Rejects any version outside minVersion..maxVersion, passing pos to the
                    // assertion.
                    ShipAssert.TestContent(v >= minVersion && v <= maxVersion, "BackupTask.Source: Unsupported version.", pos);
                }
                SourceId = streamUtil.ReadULong(stream);
                Subfolder = streamUtil.ReadString(stream);
                // The inline BackupSource is in the stream only for simple paths, so SourceId must
                // be read first to know whether to read it. This mirrors the conditional write in
                // Save.
                BkSource = (SourceId == 0) ? new BackupSource(stream, streamUtil, pos) : null;

                //Reserved
                u0 = streamUtil.ReadULong(stream);
                u0 |= streamUtil.ReadULong(stream);
                // Both reserved words must be zero; ORing them lets one check cover both.
                ShipAssert.TestCode(u0 == 0, "AAOK");

                //Extra:
                Util.EmptyStringIfTooLong(ref Subfolder, MaxLen_Subfolder);
                // Runs after the length adjustment, so an overlong subfolder from a file does not
                // fail IsSubfolderValid here.
                DoAssertValid();
            }

            /// <summary>
            /// Ignores newName. The copy gets a new base object from idManager and, for a simple
            /// path, its own duplicated BackupSource, so the two entries share no inline source. A
            /// referencing entry keeps its SourceId and still points at the same stored source.
            /// </summary>
            internal override SettingsNamedObject Duplicate(IdManager idManager, string newName)
            {
                return new Source(idManager, SourceId, (BkSource == null) ? null : BkSource.Duplicate(idManager), Subfolder);
            }

            /// <summary>
            /// Returns this only when the id, the presence of BkSource, the subfolder (ordinal) and
            /// the BkSource contents all match. Any change produces a new Source through the
            /// constructor that keeps the base state.
            /// </summary>
            internal Source SetData(ulong _sourceId, BackupSource _bkSource, string _subfolder)
            {
                if (_sourceId == SourceId &&
                    (_bkSource == null) == (BkSource == null) &&
                    String.Equals(_subfolder, Subfolder, StringComparison.Ordinal) &&
                    ((_bkSource != null && _bkSource.Equals(BkSource)) ||
                     (_bkSource == null && BkSource == null)))
                {
                    return this;
                }

                return new Source(this, _sourceId, _bkSource, _subfolder);
            }

            /// <summary>
            /// Changes only Subfolder and keeps the rest; returns this when newSubfolder already
            /// equals the current one.
            /// </summary>
            internal Source SetSubfolder(string newSubfolder)
            {
                return SetData(SourceId, BkSource, newSubfolder);
            }

            internal BackupSource TryGetBackupSource(Settings settings)
            {
                // A simple path answers from the inline BkSource. A reference looks up SourceId in
                // settings and returns whatever that lookup yields.
                return IsSimplePath ? BkSource : settings.TryGetObjectById<BackupSource>(SourceId);
            }

            internal override void Save(Stream stream, StreamUtil streamUtil)
            {
                base.Save(stream, streamUtil);
                // After the base data: version, id and subfolder, in the order the stream
                // constructor reads them.
                streamUtil.WriteUShort(stream, maxVersion);
                streamUtil.WriteULong(stream, SourceId);
                streamUtil.WriteString(stream, Subfolder);
                if (SourceId == 0)
                {
                    // Written only when SourceId is zero; AssertValid guarantees BkSource is
                    // non-null in that case.
                    BkSource.Save(stream, streamUtil);
                }
                streamUtil.WriteULong(stream, 0); // Reserved.
                streamUtil.WriteULong(stream, 0); // Reserved.
            }

            /// <summary>
            /// Enforces the two shapes. A simple path needs an inline source holding exactly one
            /// path. A reference needs no inline source and an id of at least
            /// IdManager.MinInternalId. Example: SourceId 0 with a BackupSource of two paths fails
            /// the first check.
            /// </summary>
            protected override void AssertValid()
            {
                if (SourceId == 0)
                {
                    ShipAssert.TestCode(BkSource != null && BkSource.Paths.SafeLength == 1, "AAOJ");
                }
                else
                {
                    ShipAssert.TestCode(BkSource == null && SourceId >= IdManager.MinInternalId, "AAOI");
                }

                // Subfolder must pass IsSubfolderValid, so null or a name containing a separator
                // fails here, while the empty string passes.
                ShipAssert.TestCode(IsSubfolderValid(Subfolder), "AAAZ");
            }

            /// <summary>
            /// Compares base state, id, the subfolder ordinally and, when present, the inline
            /// source contents.
            /// </summary>
            internal bool Equals(Source other)
            {
                if (ReferenceEquals(this, other))
                    return true;

                return EqualsBase(other) &&
                       SourceId == other.SourceId &&
                       Util.EqualsEqNull(BkSource, other.BkSource) &&
                       string.Equals(Subfolder, other.Subfolder, StringComparison.Ordinal) &&
                       ((BkSource == null) || BkSource.Equals(other.BkSource));
            }

            /// <summary>
            /// Accepts the empty string. Rejects null, anything longer than MaxLen_Subfolder, and
            /// any string containing one of the eight characters tested below. Example: "logs"
            /// passes, while "logs/old" fails on the slash.
            /// </summary>
            internal static bool IsSubfolderValid(string subfolder)
            {
                if (subfolder == null || subfolder.Length > MaxLen_Subfolder)
                {
                    return false;
                }

                for (int idx = 0; idx < subfolder.Length; ++idx)
                {
                    char c = subfolder[idx];
                    // Only these eight characters are rejected; anything else, such as ':' or
                    // control characters, passes.
                    if (c == '\\' || c == '/' || c == '<' || c == '>' || c == '?' || c == '*' || c == '|' || c == '\"')
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// 256-bit identifier held as four ulongs. Its text form is 64 lowercase hex digits, 16 per
        /// field, in field order.
        /// </summary>
        internal struct Uid
        {
            /// <summary>
            /// Four fields times 16 hex digits each.
            /// </summary>
            internal const int LengthAsString = 64;

            internal readonly ulong ul00;
            internal readonly ulong ul01;
            internal readonly ulong ul10;
            internal readonly ulong ul11;

            // ReSharper disable once UnusedParameter.Local
            private Uid(bool dummy)
            {
                // Two fresh GUIDs supply 32 bytes. The bool parameter only gives this constructor
                // a signature distinct from the default struct constructor, and NewUid is the
                // entry point to it.
                byte[] bytes1 = System.Guid.NewGuid().ToByteArray();
                byte[] bytes2 = System.Guid.NewGuid().ToByteArray();

                // Bytes are packed little-endian: byte 0 becomes the lowest 8 bits and byte 7 the
                // highest. ul00 and ul01 come from the first GUID, and ul10 and ul11 from the
                // second.
                ul00 = (ulong)bytes1[0] | ((ulong)bytes1[1] << 8) | ((ulong)bytes1[2] << 16) | ((ulong)bytes1[3] << 24) |
                       ((ulong)bytes1[4] << 32) | ((ulong)bytes1[5] << 40) | ((ulong)bytes1[6] << 48) | ((ulong)bytes1[7] << 56);
                ul01 = (ulong)bytes1[8] | ((ulong)bytes1[9] << 8) | ((ulong)bytes1[10] << 16) | ((ulong)bytes1[11] << 24) |
                       ((ulong)bytes1[12] << 32) | ((ulong)bytes1[13] << 40) | ((ulong)bytes1[14] << 48) | ((ulong)bytes1[15] << 56);
                ul10 = (ulong)bytes2[0] | ((ulong)bytes2[1] << 8) | ((ulong)bytes2[2] << 16) | ((ulong)bytes2[3] << 24) |
                       ((ulong)bytes2[4] << 32) | ((ulong)bytes2[5] << 40) | ((ulong)bytes2[6] << 48) | ((ulong)bytes2[7] << 56);
                ul11 = (ulong)bytes2[8] | ((ulong)bytes2[9] << 8) | ((ulong)bytes2[10] << 16) | ((ulong)bytes2[11] << 24) |
                       ((ulong)bytes2[12] << 32) | ((ulong)bytes2[13] << 40) | ((ulong)bytes2[14] << 48) | ((ulong)bytes2[15] << 56);
            }

            /// <summary>
            /// Rebuilds a Uid from four known field values without generating anything.
            /// </summary>
            internal Uid(ulong _ul00, ulong _ul01, ulong _ul10, ulong _ul11)
            {
                ul00 = _ul00;
                ul01 = _ul01;
                ul10 = _ul10;
                ul11 = _ul11;
            }

            internal Uid(string str, int iOffset)
            {
                // Needs at least 64 characters from iOffset. Example: a 63-character string with
                // iOffset 0 fails the assertion before any parsing.
                ShipAssert.TestCode(str != null && str.Length >= iOffset + LengthAsString, "AABA");

                // The four 16-character groups map to the fields in order, so this reads back
                // exactly what ToString writes.
                ul00 = ParseULongHex(str, iOffset);
                ul01 = ParseULongHex(str, iOffset + 16);
                ul10 = ParseULongHex(str, iOffset + 32);
                ul11 = ParseULongHex(str, iOffset + 48);
            }

            internal Uid(Stream stream, StreamUtil streamUtil)
            {
                // Four ulongs in field order, the same order Save writes.
                ul00 = streamUtil.ReadULong(stream);
                ul01 = streamUtil.ReadULong(stream);
                ul10 = streamUtil.ReadULong(stream);
                ul11 = streamUtil.ReadULong(stream);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            internal static Uid NewUid()
            {
                // The argument value is ignored; only the overload choice matters.
                return new Uid(false);
            }

            public override string ToString()
            {
                // ReSharper disable once UseStringInterpolation
                return string.Format("{0:x16}{1:x16}{2:x16}{3:x16}", ul00, ul01, ul10, ul11);
            }

            /// <summary>
            /// Equal only when all four fields match.
            /// </summary>
            internal bool Equals(Uid uid)
            {
                return (ul00 == uid.ul00) &&
                       (ul01 == uid.ul01) &&
                       (ul10 == uid.ul10) &&
                       (ul11 == uid.ul11);
            }

            internal void Save(Stream stream, StreamUtil streamUtil)
            {
                streamUtil.WriteULong(stream, ul00);
                streamUtil.WriteULong(stream, ul01);
                streamUtil.WriteULong(stream, ul10);
                streamUtil.WriteULong(stream, ul11);
            }

            /// <summary>
            /// Builds a value from 16 hex characters, most significant first. The character at idx
            /// lands in bits 60..63 and the one at idx+15 in bits 0..3. Example: "000000000000001f"
            /// gives 31.
            /// </summary>
            private static ulong ParseULongHex(string str, int idx)
            {
                return ((ulong)Util.ParseHexChar(str[idx + 0]) << 60) |
                       ((ulong)Util.ParseHexChar(str[idx + 1]) << 56) |
                       ((ulong)Util.ParseHexChar(str[idx + 2]) << 52) |
                       ((ulong)Util.ParseHexChar(str[idx + 3]) << 48) |
                       ((ulong)Util.ParseHexChar(str[idx + 4]) << 44) |
                       ((ulong)Util.ParseHexChar(str[idx + 5]) << 40) |
                       ((ulong)Util.ParseHexChar(str[idx + 6]) << 36) |
                       ((ulong)Util.ParseHexChar(str[idx + 7]) << 32) |
                       ((ulong)Util.ParseHexChar(str[idx + 8]) << 28) |
                       ((ulong)Util.ParseHexChar(str[idx + 9]) << 24) |
                       ((ulong)Util.ParseHexChar(str[idx + 10]) << 20) |
                       ((ulong)Util.ParseHexChar(str[idx + 11]) << 16) |
                       ((ulong)Util.ParseHexChar(str[idx + 12]) << 12) |
                       ((ulong)Util.ParseHexChar(str[idx + 13]) << 8) |
                       ((ulong)Util.ParseHexChar(str[idx + 14]) << 4) |
                       (byte)Util.ParseHexChar(str[idx + 15]);
            }

            /// <summary>
            /// Concatenates the base-36 forms of ul00 and ul01 (13 characters each) with the last
            /// four base-36 digits of postfix, for 30 characters in all. Example: postfix 1 becomes
            /// "0000000000001", and Substring(9) keeps "0001". Only postfix modulo 36^4 (1679616)
            /// affects the result.
            /// </summary>
            internal string GetLogFileId(ulong postfix)
            {
                return ULongToUidString(ul00) + ULongToUidString(ul01) + ULongToUidString(postfix).Substring(9);
            }

            /// <summary>
            /// Writes value in base 36 with exactly 13 digits, using lowercase letters for 10
            /// through 35. The divisor starts at 36^12, the largest power of 36 that fits a ulong,
            /// so the leading digit is at most 3 and stays within the table.
            /// </summary>
            private static string ULongToUidString(ulong value)
            {
                StringBuilder sb = new StringBuilder(13);
                const string c_letters = "0123456789abcdefghijklmnopqrstuvwxyz";

                // 36*36*36*36 is computed in int (1679616) and widened to ulong before the further
                // multiplications, so the product 36^12 is formed in ulong without int overflow.
                for (ulong div = (ulong)(36*36*36*36)*(36*36*36*36)*(36*36*36*36); div > 0; div /= 36)
                {
                    int digit = (int)(value/div);
                    sb.Append(c_letters[digit]);
                    // Subtracting digit*div leaves the remainder for the next smaller power. Once
                    // div has gone from 1 to 0, the loop ends having written 13 digits.
                    value -= ((ulong)digit)*div;
                }

                return sb.ToString();
            }
        }

        /// <summary>
        /// Lets Uid serve as a key in hashed collections: the hash XORs the four field hashes, and
        /// equality goes through Uid.Equals.
        /// </summary>
        internal sealed class UidComparer : IEqualityComparer<Uid>
        {
            public int GetHashCode(Uid uid)
            {
                return uid.ul00.GetHashCode() ^ uid.ul01.GetHashCode() ^ uid.ul10.GetHashCode() ^ uid.ul11.GetHashCode();
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public bool Equals(Uid uid1, Uid uid2)
            {
                return uid1.Equals(uid2);
            }
        }

        /// <summary>
        /// Bit flags stored as uint in Notification streams. Each outcome has its own bit, and the
        /// combined members are unions of those bits.
        /// </summary>
        [Flags]
        internal enum NotificationFlags : uint
        {
            Never = 0,
            WhenErrors = 1,
            WhenWarnings = 2,
            WhenInformation = 4,
            /// <summary>
            /// ShouldNotify checks this first; it fires regardless of the outcome.
            /// </summary>
            AllTheTime = 8,

            WhenErrorsOrWarnings = WhenErrors | WhenWarnings,
            WhenErrorsOrWarningsOrInformation = WhenErrors | WhenWarnings | WhenInformation
        }

        #region CONSTANTS

        /// <summary>
        /// Version range accepted by the task stream constructor; Save writes maxVersion.
        /// </summary>
        private const ushort minVersion = 256;
        private const ushort maxVersion = 256;

        internal const int MaxLen_TargetPath   = 16384;
        internal const int MaxLen_TargetPathCc = 16384;
        internal const int MaxLen_TargetPathBcc = 16384;

        internal const uint Default_RetryFile  =  4000;
        internal const uint Default_RetryTotal = 30000;
        #endregion

        /// <summary>
        /// Gets a fresh random value only in the idManager constructor, so Duplicate yields a new
        /// id. The copy and edit constructors carry it over, so an edited task keeps the id that
        /// GetLogFileId builds on.
        /// </summary>
        internal readonly Uid TaskUid;
        /// <summary>
        /// AssertValid requires its byte value to lie in 1..4. Streams store it as a ushort.
        /// </summary>
        internal readonly TaskAction.DtChoice DateAndTime;
        internal readonly uint MsKeepTryingFile;
        internal readonly uint MsKeepTryingTotal;
        /// <summary>
        /// AssertValid requires zero or more.
        /// </summary>
        internal readonly long MaxFailCount;
        internal readonly bool Enabled;
        internal readonly bool InJumpList;
        internal readonly bool DeleteAfterBackup;
        internal readonly bool AccurateProgress;
        /// <summary>
        /// IsDbObjectUsed also scans its interval ids as references.
        /// </summary>
        internal readonly Timing Timing;
        internal readonly Notification NotifOnStart;
        internal readonly Notification NotifOnFinish;

        //!!!IMPORTANT!!!
        //If we have just one item in Sources, and this single item has Subfolder not empty, we have a problem.
        //The reason being:
        //If in the UI we just have one source selected, then how do we know if the sub-folder should also be accounted for?
        //This is why we never set Subfolder on a single-source, but keep this presentation until we add more than one source.
        //Once more than one source exists, Subfolder is displayed if not empty.

        internal readonly RoArr<Source> Sources;
        /// <summary>
        /// Entries whose TaskId can point at another task. ClearDbObjectIdIfUsed removes such
        /// entries from this list and from ActionsAfter.
        /// </summary>
        internal readonly RoArr<TaskAction> ActionsBefore;
        internal readonly RoArr<TaskAction> ActionsAfter;
        /// <summary>
        /// A target may hold a DbObjectId of a stored connection or account. ClearDbObjectIdIfUsed
        /// resets that id rather than removing the target.
        /// </summary>
        internal readonly RoArr<TaskTarget> Targets;

        internal BackupTask(IdManager idManager,
                            string _name,
                            string _description,
                            TaskAction.DtChoice _dateAndTime,
                            uint _msKeepTryingFile,
                            uint _msKeepTryingTotal,
                            long _maxFailCount,
                            bool _enabled,
                            bool _inJumpList,
                            bool _deleteAfterBackup,
                            bool _accurateProgress,
                            Timing _timing,
                            Notification _notifOnStart,
                            Notification _notifOnFinish,
                            RoArr<string> _groups,
                            RoArr<Source> _sources,
                            RoArr<TaskAction> _actionsBefore,
                            RoArr<TaskAction> _actionsAfter,
                            RoArr<TaskTarget> _targets)
            : base(idManager, SettingsNamedObjectType.BackupTask,
                   _name, _description, _groups)
        {
            // Normalized before anything is assigned, so Sources already obeys the single-source
            // rule when DoAssertValid runs.
            _sources = FixSources(_sources);

            // Every task built through this constructor gets a new random Uid.
            TaskUid = Uid.NewUid();
            DateAndTime = _dateAndTime;
            MsKeepTryingFile = _msKeepTryingFile;
            MsKeepTryingTotal = _msKeepTryingTotal;
            MaxFailCount = _maxFailCount;
            Enabled = _enabled;
            InJumpList = _inJumpList;
            DeleteAfterBackup = _deleteAfterBackup;
            AccurateProgress = _accurateProgress;
            Timing = _timing;
            NotifOnStart = _notifOnStart;
            NotifOnFinish = _notifOnFinish;
            Sources = _sources;
            ActionsBefore = _actionsBefore;
            ActionsAfter = _actionsAfter;
            Targets = _targets;
            DoAssertValid();
        }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        private BackupTask(BackupTask _original) : base(_original)
        {
            // Shares every field with _original, including TaskUid and the array references.
            TaskUid = _original.TaskUid;
            DateAndTime = _original.DateAndTime;
            MsKeepTryingFile = _original.MsKeepTryingFile;
            MsKeepTryingTotal = _original.MsKeepTryingTotal;
            MaxFailCount = _original.MaxFailCount;
            Enabled = _original.Enabled;
            InJumpList = _original.InJumpList;
            DeleteAfterBackup = _original.DeleteAfterBackup;
            AccurateProgress = _original.AccurateProgress;
            Timing = _original.Timing;
            NotifOnStart = _original.NotifOnStart;
            NotifOnFinish = _original.NotifOnFinish;
            Sources = _original.Sources;
            ActionsBefore = _original.ActionsBefore;
            ActionsAfter = _original.ActionsAfter;
            Targets = _original.Targets;
            DoAssertValid();
        }

        /// <summary>
        /// Reads in Save's order: base data, version, Uid, scalars, Timing, the two notifications,
        /// two reserved zeros, then four counted arrays and a final reserved zero.
        /// </summary>
        internal BackupTask(Stream stream, StreamUtil streamUtil, FilePos pos) : base(stream, streamUtil, pos)
        {
            //Misc.
            int i;
            ulong u0;
            ulong u1;

            //Read stream & assign readonly fields.
            {
                ushort v = streamUtil.ReadUShort(stream);
                ShipAssert.TestContent(v >= minVersion && v <= maxVersion, "BackupTask: Unsupported version.", pos);
            }
            TaskUid = new Uid(stream, streamUtil);
            // Stored as a ushort but must fit a byte: the checked cast throws OverflowException
            // above 255. AssertValid enforces 1..4 later.
            DateAndTime = (TaskAction.DtChoice)checked((byte)streamUtil.ReadUShort(stream));
            MsKeepTryingFile = streamUtil.ReadUInt(stream);
            MsKeepTryingTotal = streamUtil.ReadUInt(stream);
            MaxFailCount = streamUtil.ReadLong(stream);
            Enabled = streamUtil.ReadBool(stream);
            InJumpList = streamUtil.ReadBool(stream);
            DeleteAfterBackup = streamUtil.ReadBool(stream);
            AccurateProgress = streamUtil.ReadBool(stream);
            // Timing and both notifications read their own versioned blocks in place, so their
            // order here must match Save.
            Timing = new Timing(stream, streamUtil, pos);
            NotifOnStart = new Notification(stream, streamUtil, pos);
            NotifOnFinish = new Notification(stream, streamUtil, pos);

            //Reserved.
            u0 = streamUtil.ReadULong(stream);
            u1 = streamUtil.ReadULong(stream);
            // Both reserved words must be zero.
            ShipAssert.TestCode(u0 == 0 && u1 == 0, "AAOH");
            
            {
                Source[] sources;
                // Each list is a signed count followed by that many items. A negative count makes
                // the array allocation throw.
                i = streamUtil.ReadInt(stream);
                sources = new Source[i];
                for (int x = 0; x < i; ++x)
                    sources[x] = new Source(stream, streamUtil, pos);
                // Loaded sources also pass through FixSources, so a file holding a lone source
                // with a subfolder loads with that subfolder cleared.
                Sources = FixSources(new RoArr<Source>(sources));
            }
            {
                TaskAction[] actions;
                i = streamUtil.ReadInt(stream);
                actions = new TaskAction[i];
                for (int x = 0; x < i; ++x)
                    actions[x] = new TaskAction(stream, streamUtil, pos);
                ActionsBefore = new RoArr<TaskAction>(actions);
            }
            {
                TaskAction[] actions;
                i = streamUtil.ReadInt(stream);
                actions = new TaskAction[i];
                for (int x = 0; x < i; ++x)
                    actions[x] = new TaskAction(stream, streamUtil, pos);
                ActionsAfter = new RoArr<TaskAction>(actions);
            }
            {
                TaskTarget[] targets;
                i = streamUtil.ReadInt(stream);
                targets = new TaskTarget[i];
                for (int x = 0; x < i; ++x)
                    targets[x] = new TaskTarget(stream, streamUtil, pos);
                Targets = new RoArr<TaskTarget>(targets);
            }

            //Reserved.
            ShipAssert.TestCode(streamUtil.ReadULong(stream) == 0, "AAOG");

            DoAssertValid();
        }

        /// <summary>
        /// Used by SetData and SetArrays. The base copy constructor receives the new name,
        /// description and groups, TaskUid is carried over from _original, and every other field
        /// takes the passed value after source normalization.
        /// </summary>
        private BackupTask(BackupTask _original,
                           string _name,
                           string _description,
                           TaskAction.DtChoice _dateAndTime,
                           uint _msKeepTryingFile,
                           uint _msKeepTryingTotal,
                           long _maxFailCount,
                           bool _enabled,
                           bool _inJumpList,
                           bool _deleteAfterBackup,
                           bool _accurateProgress,
                           Timing _timing,
                           Notification _notifOnStart,
                           Notification _notifOnFinish,
                           RoArr<string> _groups,
                           RoArr<Source> _sources,
                           RoArr<TaskAction> _actionsBefore,
                           RoArr<TaskAction> _actionsAfter,
                           RoArr<TaskTarget> _targets) : base(_original, _name, _description, _groups)
        {
            _sources = FixSources(_sources);

            TaskUid = _original.TaskUid;
            DateAndTime = _dateAndTime;
            MsKeepTryingFile = _msKeepTryingFile;
            MsKeepTryingTotal = _msKeepTryingTotal;
            MaxFailCount = _maxFailCount;
            Enabled = _enabled;
            InJumpList = _inJumpList;
            DeleteAfterBackup = _deleteAfterBackup;
            AccurateProgress = _accurateProgress;
            Timing = _timing;
            NotifOnStart = _notifOnStart;
            NotifOnFinish = _notifOnFinish;
            Sources = _sources;
            ActionsBefore = _actionsBefore;
            ActionsAfter = _actionsAfter;
            Targets = _targets;
            DoAssertValid();
        }

        /// <summary>
        /// Deep-copies every source, action and target and the Timing, each with an empty name,
        /// then calls the idManager constructor, so the copy gets a new TaskUid. The two
        /// Notification objects are passed as they are; they have only readonly fields.
        /// </summary>
        internal override SettingsNamedObject Duplicate(IdManager idManager, string newName)
        {
            Source[] sourcesDest = new Source[Sources.Length];
            TaskAction[] actionsBeforeDest = new TaskAction[ActionsBefore.Length];
            TaskAction[] actionsAfterDest = new TaskAction[ActionsAfter.Length];
            TaskTarget[] targetsDest = new TaskTarget[Targets.Length];

            for (int x = 0; x < sourcesDest.Length; ++x)
                sourcesDest[x] = (Source)Sources[x].Duplicate(idManager, string.Empty);
            for (int x = 0; x < actionsBeforeDest.Length; ++x)
                actionsBeforeDest[x] = (TaskAction)ActionsBefore[x].Duplicate(idManager, string.Empty);
            for (int x = 0; x < actionsAfterDest.Length; ++x)
                actionsAfterDest[x] = (TaskAction)ActionsAfter[x].Duplicate(idManager, string.Empty);
            for (int x = 0; x < targetsDest.Length; ++x)
                targetsDest[x] = (TaskTarget)Targets[x].Duplicate(idManager, string.Empty);

            return new BackupTask(idManager, newName, Description, DateAndTime, MsKeepTryingFile, MsKeepTryingTotal,
                                  MaxFailCount, Enabled, InJumpList, DeleteAfterBackup, AccurateProgress, (Timing)Timing.Duplicate(idManager, string.Empty),
                                  NotifOnStart, NotifOnFinish, Groups, new RoArr<Source>(sourcesDest),
                                  new RoArr<TaskAction>(actionsBeforeDest), new RoArr<TaskAction>(actionsAfterDest), new RoArr<TaskTarget>(targetsDest));
        }

        /// <summary>
        /// Compares in two stages. First come the scalars, array lengths, Timing, notifications,
        /// name and description. Only when all of those match are the array contents compared
        /// element by element. Returns this when nothing differs, so an unchanged edit keeps object
        /// identity.
        /// </summary>
        internal BackupTask SetData(string _name,
                                    string _description,
                                    TaskAction.DtChoice _dateAndTime,
                                    uint _msKeepTryingFile,
                                    uint _msKeepTryingTotal,
                                    long _maxFailCount,
                                    bool _enabled,
                                    bool _inJumpList,
                                    bool _deleteAfterBackup,
                                    bool _accurateProgress,
                                    Timing _timing,
                                    Notification _notifOnStart,
                                    Notification _notifOnFinish,
                                    RoArr<string> _groups,
                                    RoArr<Source> _sources,
                                    RoArr<TaskAction> _actionsBefore,
                                    RoArr<TaskAction> _actionsAfter,
                                    RoArr<TaskTarget> _targets)
        {
            bool differences = false;

            if (DateAndTime != _dateAndTime ||
                MsKeepTryingFile != _msKeepTryingFile ||
                MsKeepTryingTotal != _msKeepTryingTotal ||
                MaxFailCount != _maxFailCount ||
                !Util.EqualsBool(Enabled, _enabled) ||
                !Util.EqualsBool(InJumpList, _inJumpList) ||
                !Util.EqualsBool(DeleteAfterBackup, _deleteAfterBackup) || 
                !Util.EqualsBool(AccurateProgress, _accurateProgress) ||
                !Groups.SafeLength.Equals(_groups.SafeLength) ||
                !Sources.SafeLength.Equals(_sources.SafeLength) ||
                !ActionsBefore.SafeLength.Equals(_actionsBefore.SafeLength) ||
                !ActionsAfter.SafeLength.Equals(_actionsAfter.SafeLength) ||
                !Targets.SafeLength.Equals(_targets.SafeLength) ||
                !Timing.Equals(_timing) ||
                !NotifOnStart.Equals(_notifOnStart) ||
                !NotifOnFinish.Equals(_notifOnFinish) ||
                !string.Equals(Name, _name, StringComparison.Ordinal) ||
                !string.Equals(Description, _description, StringComparison.Ordinal))
            {
                differences = true;
            }

            // Normalizing before the element comparison lets a lone source whose subfolder would
            // be cleared anyway compare equal to the stored one, instead of counting as a change.
            _sources = FixSources(_sources);

            if (!differences)
            {
                differences = !EqualsGroups(_groups) ||
                              !EqualsSources(_sources) ||
                              !EqualsActionsBefore(_actionsBefore) ||
                              !EqualsActionsAfter(_actionsAfter) ||
                              !EqualsTargets(_targets);
            }

            // Both stages found no difference, so the current instance is returned unchanged.
            if (!differences)
            {
                return this;
            }

            return new BackupTask(this, _name, _description, _dateAndTime, _msKeepTryingFile, _msKeepTryingTotal,
                                  _maxFailCount, _enabled, _inJumpList, _deleteAfterBackup, _accurateProgress, _timing,
                                  _notifOnStart, _notifOnFinish, _groups, _sources,
                                  _actionsBefore, _actionsAfter, _targets);
        }

        /// <summary>
        /// Replaces only the five arrays and keeps every other field. Returns this when all five
        /// match after source normalization.
        /// </summary>
        internal BackupTask SetArrays(RoArr<string> _groups,
                                      RoArr<Source> _sources,
                                      RoArr<TaskAction> _actionsBefore,
                                      RoArr<TaskAction> _actionsAfter,
                                      RoArr<TaskTarget> _targets)
        {
            _sources = FixSources(_sources);

            if (EqualsGroups(_groups) &&
                EqualsSources(_sources) &&
                EqualsActionsBefore(_actionsBefore) &&
                EqualsActionsAfter(_actionsAfter) &&
                EqualsTargets(_targets))
            {
                return this;
            }

            return new BackupTask(this, Name, Description, DateAndTime, MsKeepTryingFile, MsKeepTryingTotal,
                                  MaxFailCount, Enabled, InJumpList, DeleteAfterBackup, AccurateProgress, Timing,
                                  NotifOnStart, NotifOnFinish, _groups, _sources, _actionsBefore, _actionsAfter, _targets);
        }

        /// <summary>
        /// Runs on every construction and edit path, so the single-source rule holds for every
        /// stored task. Lists of zero, two or more entries pass through unchanged. A null Subfolder
        /// on a lone entry is replaced by empty as well.
        /// </summary>
        private static RoArr<Source> FixSources(RoArr<Source> _sources)
        {
            //Simplify whenever possible.

            // We have a backup task with only one source.
            // If the source has a subfolder, the code below makes it so the subfolder becomes empty.
            if (_sources.SafeLength == 1 && (_sources[0].Subfolder == null || _sources[0].Subfolder.Length > 0))
            {
                // This code makes sure the subfolder becomes empty.
                _sources = new RoArr<Source>(new Source[] { _sources[0].SetSubfolder(string.Empty) });
            }

            return _sources;
        }

        /// <summary>
        /// Returns this when obj has id zero or nothing in the task references it. Otherwise
        /// obj.Type decides the handling: backup sources are removed from Sources, tasks are
        /// removed from both action lists, and target-type objects are cleared inside the matching
        /// targets.
        /// </summary>
        internal BackupTask ClearDbObjectIdIfUsed(SettingsNamedObject obj)
        {
            if (obj.InternalId == 0 || !IsDbObjectUsed(obj.InternalId))
            {
                return this;
            }

            if (obj.Type == SettingsNamedObjectType.BackupSource)
            {
                List<Source> sources = new List<Source>(Sources);
                // Walks backwards so RemoveAt does not shift entries still to be checked.
                // Simple-path entries are skipped, since their SourceId is zero.
                for (int idx = sources.Count - 1; idx >= 0; --idx)
                {
                    if (!sources[idx].IsSimplePath && sources[idx].SourceId == obj.InternalId)
                        sources.RemoveAt(idx);
                }
                // A single remaining source loses its subfolder, the same result FixSources inside
                // SetArrays gives. The list may also end up empty.
                if (sources.Count == 1)
                {
                    sources[0] = sources[0].SetSubfolder(string.Empty);
                }
                return SetArrays(Groups, new RoArr<Source>(sources), ActionsBefore, ActionsAfter, Targets);
            }
            if (obj.Type == SettingsNamedObjectType.BackupTask)
            {
                BackupTask task = this;
                // Removes every action whose TaskId is the cleared task, in both lists, walking
                // backwards so removals do not skip entries.
                List<TaskAction> preActions = new List<TaskAction>(ActionsBefore);
                for (int idx = preActions.Count - 1; idx >= 0; --idx)
                {
                    if (preActions[idx].TaskId == obj.InternalId)
                        preActions.RemoveAt(idx);
                }
                List<TaskAction> postActions = new List<TaskAction>(ActionsAfter);
                for (int idx = postActions.Count - 1; idx >= 0; --idx)
                {
                    if (postActions[idx].TaskId == obj.InternalId)
                        postActions.RemoveAt(idx);
                }
                // A single SetArrays call with both filtered lists returns this if neither list
                // actually changed.
                task = task.SetArrays(task.Groups, task.Sources, new RoArr<TaskAction>(preActions), new RoArr<TaskAction>(postActions), task.Targets);

                return task;
            }

            if (    obj.Type == SettingsNamedObjectType.TargetFtpConnection
                ||  obj.Type == SettingsNamedObjectType.TargetAwsS3Bucket
                ||  obj.Type == SettingsNamedObjectType.TargetAzureStorage
                ||  obj.Type == SettingsNamedObjectType.TargetSftpServer
                ||  obj.Type == SettingsNamedObjectType.TargetEmailAccount
               )
            {
                // Targets keep their positions. Only targets whose DbObjectId matches are replaced
                // through ClearDbObjectId, and SetArrays still returns this if nothing compares
                // different.
                if (Targets.Length > 0)
                {
                    TaskTarget[] targets = new TaskTarget[Targets.Length];
                    for (int idx = 0; idx < Targets.Length; ++idx)
                    {
                        TaskTarget tg = Targets[idx];
                        if (tg.DbObjectId == obj.InternalId)
                        {
                            tg = tg.ClearDbObjectId();
                        }
                        targets[idx] = tg;
                    }
                    return SetArrays(Groups, Sources, ActionsBefore, ActionsAfter, new RoArr<TaskTarget>(targets));
                }
                return this;
            }

            // Reached only for a referenced object whose type matches none of the branches above.
            throw new CodeException("AAOF");
        }

        /// <summary>
        /// Includes TaskUid, so a duplicate with identical settings is still unequal to its source.
        /// </summary>
        internal bool Equals(BackupTask other)
        {
            if (ReferenceEquals(this, other))
                return true;

            if (!EqualsBase(other) ||
                !TaskUid.Equals(other.TaskUid) ||
                DateAndTime != other.DateAndTime ||
                MsKeepTryingFile != other.MsKeepTryingFile ||
                MsKeepTryingTotal != other.MsKeepTryingTotal ||
                MaxFailCount != other.MaxFailCount ||
                !Util.EqualsBool(Enabled, other.Enabled) ||
                !Util.EqualsBool(InJumpList, other.InJumpList) ||
                !Util.EqualsBool(DeleteAfterBackup, other.DeleteAfterBackup) ||
                !Util.EqualsBool(AccurateProgress, other.AccurateProgress) ||
                !Timing.Equals(other.Timing) ||
                !NotifOnStart.Equals(other.NotifOnStart) ||
                !NotifOnFinish.Equals(other.NotifOnFinish))
            {
                return false;
            }

            // Array contents are compared only after every scalar field matches, and order matters
            // in every list.
            return EqualsSources(other.Sources) &&
                   EqualsActionsBefore(other.ActionsBefore) &&
                   EqualsActionsAfter(other.ActionsAfter) &&
                   EqualsTargets(other.Targets);
        }

        /// <summary>
        /// Two null arrays are equal, and a null and a non-null are not. Otherwise the lengths must
        /// match, and items are compared pairwise with Source.Equals in order.
        /// </summary>
        private bool EqualsSources(RoArr<Source> _sources)
        {
            if (Sources.IsNull && !_sources.IsNull || !Sources.IsNull && _sources.IsNull ||
                !Sources.IsNull && Sources.SafeLength != _sources.SafeLength)
            {
                return false;
            }

            if (!Sources.IsNull)
            {
                for (int x = 0; x < Sources.Length; ++x)
                    if (!Sources[x].Equals(_sources[x]))
                        return false;
            }

            return true;
        }

        private bool EqualsActionsBefore(RoArr<TaskAction> _actions)
        {
            return EqualsActions(ActionsBefore, _actions);
        }
        
        private bool EqualsActionsAfter(RoArr<TaskAction> _actions)
        {
            return EqualsActions(ActionsAfter, _actions);
        }

        /// <summary>
        /// Same rule as EqualsSources, shared by both action lists: null only equals null, then
        /// equal length, then pairwise TaskAction.Equals in order.
        /// </summary>
        private static bool EqualsActions(RoArr<TaskAction> _actions1, RoArr<TaskAction> _actions2)
        {
            if (_actions1.IsNull && !_actions2.IsNull || (!_actions1.IsNull && _actions2.IsNull) ||
                (!_actions1.IsNull && _actions1.SafeLength != _actions2.SafeLength))
            {
                return false;
            }

            if (!_actions1.IsNull)
            {
                for (int x = 0; x < _actions1.Length; ++x)
                    if (!_actions1[x].Equals(_actions2[x]))
                        return false;
            }

            return true;
        }

        /// <summary>
        /// Same rule for targets: null only equals null, then equal length, then pairwise
        /// TaskTarget.Equals in order.
        /// </summary>
        private bool EqualsTargets(RoArr<TaskTarget> _targets)
        {
            if (Targets.IsNull && !_targets.IsNull || (!Targets.IsNull && _targets.IsNull) ||
                (!Targets.IsNull && Targets.SafeLength != _targets.SafeLength))
            {
                return false;
            }

            if (!Targets.IsNull)
            {
                for (int x = 0; x < Targets.Length; ++x)
                    if (!Targets[x].Equals(_targets[x]))
                        return false;
            }

            return true;
        }

        protected override void AssertValid()
        {
            ShipAssert.TestCode(Util.IsIdValid(Name, 1), "AAOE");
            // Zero is allowed.
            ShipAssert.TestCode(MaxFailCount >= 0, "AAOD");
            // Casting to byte and requiring 1..4 rejects zero and every value from 5 up.
            ShipAssert.TestCode((byte)DateAndTime > 0 && (byte)DateAndTime < 5, "AAOC");
            // Quick test for valid Sources/TaskActions/Targets.
            ShipAssert.TestCode(!Sources.IsNull && !ActionsBefore.IsNull && !ActionsAfter.IsNull && !Targets.IsNull, "AAOB");
        }

        internal override void Save(Stream stream, StreamUtil streamUtil)
        {
            //Misc.
            int i;

            base.Save(stream, streamUtil);
            streamUtil.WriteUShort(stream, maxVersion);
            TaskUid.Save(stream, streamUtil);
            // Written as a ushort holding the byte value, matching the checked read in the stream
            // constructor.
            streamUtil.WriteUShort(stream, (byte)DateAndTime);
            streamUtil.WriteUInt(stream, MsKeepTryingFile);
            streamUtil.WriteUInt(stream, MsKeepTryingTotal);
            streamUtil.WriteLong(stream, MaxFailCount);
            streamUtil.WriteBool(stream, Enabled);
            streamUtil.WriteBool(stream, InJumpList);
            streamUtil.WriteBool(stream, DeleteAfterBackup);
            streamUtil.WriteBool(stream, AccurateProgress);
            // Timing and the two notifications write their own versioned blocks here, in the order
            // the stream constructor reads them.
            Timing.Save(stream, streamUtil);
            NotifOnStart.Save(stream, streamUtil);
            NotifOnFinish.Save(stream, streamUtil);

            //Reserved.
            streamUtil.WriteULong(stream, 0); // Reserved.
            streamUtil.WriteULong(stream, 0); // Reserved.

            // Each array is written as its Length followed by its items. AssertValid guarantees
            // none of the four arrays is null.
            i = Sources.Length;
            streamUtil.WriteInt(stream, i);
            for (int x = 0; x < i; ++x)
                Sources[x].Save(stream, streamUtil);

            i = ActionsBefore.Length;
            streamUtil.WriteInt(stream, i);
            for (int x = 0; x < i; ++x)
                ActionsBefore[x].Save(stream, streamUtil);

            i = ActionsAfter.Length;
            streamUtil.WriteInt(stream, i);
            for (int x = 0; x < i; ++x)
                ActionsAfter[x].Save(stream, streamUtil);

            i = Targets.Length;
            streamUtil.WriteInt(stream, i);
            for (int x = 0; x < i; ++x)
                Targets[x].Save(stream, streamUtil);

            //Reserved.
            streamUtil.WriteULong(stream, 0); // Reserved.
        }

        /// <summary>
        /// Zero never counts as a reference, which also stops simple-path sources (SourceId 0) from
        /// matching. Otherwise the search checks source ids, action task ids, target object ids and
        /// Timing interval ids, in that order, and stops at the first match.
        /// </summary>
        internal bool IsDbObjectUsed(ulong internalId)
        {
            if (internalId == 0)
            {
                return false;
            }

            for (int idx = 0; idx < Sources.Length; ++idx)
            {
                if (Sources[idx].SourceId == internalId)
                {
                    return true;
                }
            }
            for (int idx = 0; idx < ActionsBefore.Length; ++idx)
            {
                if (ActionsBefore[idx].TaskId == internalId)
                {
                    return true;
                }
            }
            for (int idx = 0; idx < ActionsAfter.Length; ++idx)
            {
                if (ActionsAfter[idx].TaskId == internalId)
                {
                    return true;
                }
            }
            for (int idx = 0; idx < Targets.Length; ++idx)
            {
                if (Targets[idx].DbObjectId == internalId)
                {
                    return true;
                }
            }
            Timing timing = Timing;
            // A null Timing is skipped, so only the four arrays are searched.
            if (timing != null)
            {
                for (int idx = 0; idx < timing.Intervals.Length; ++idx)
                {
                    if (timing.Intervals[idx].InternalId == internalId)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Combines the TaskUid, which stays the same across edits, with this object's InternalId
        /// through Uid.GetLogFileId. Only the last four base-36 digits of InternalId appear in the
        /// result.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal string GetLogFileId()
        {
            return TaskUid.GetLogFileId(InternalId);
        }
    }
}
