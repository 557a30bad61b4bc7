/*
 * Holds the immutable settings of one backup destination: target kind, paths, OS and in-app
 * encryption and compression options, overwrite and deletion rules, and file and folder filters.
 * Every constructor checks the combination through AssertValid, so an instance never exists in an
 * inconsistent state. Changes never modify an instance; SetData and ClearDbObjectId return either
 * the same object when nothing differs or a new one built by the private copy-with-changes
 * constructor. Persistence is symmetric: Save writes fields in the exact order the stream
 * constructor reads them, after the base object's data. GetPathUtil and BuildFullPath turn the
 * stored folder and file into a path using the separator rules of the target's storage kind.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Pelreto.Shared;
using Pelreto.Shared.Context;
using Pelreto.Shared.ErrorHandling;
using Pelreto.Shared.FileSystem;
using Pelreto.Shared.Streaming;

namespace Pelreto.BackupExpert.Data
{
	internal sealed class TaskTarget : SettingsNamedObject
	{
		/// <summary>
		/// The stream constructor accepts only versions in this range and Save always writes
		/// maxVersion, so both must change together when the layout changes.
		/// </summary>
		const ushort minVersion = 0x100;
		const ushort maxVersion = 0x100;

		/// <summary>
		/// Upper limits checked by AssertValid; the stream constructor empties any longer path
		/// loaded from disk instead of failing on it.
		/// </summary>
		internal const int MaxLen_PathFolder = 16 * Extensions.KB;
		internal const int MaxLen_PathFile = 16 * Extensions.KB;
		internal const int MaxLen_PathCc = 16 * Extensions.KB;
		internal const int MaxLen_PathBcc = 16 * Extensions.KB;

		internal readonly TargetType TargetType;
		internal readonly string PathFolder, PathFile, PathCc, PathBcc;

		/// <summary>
		/// Id of the settings object (FTP connection, SFTP server, Azure storage, email account…)
		/// this target uses; 0 means none, which GetPathUtil tolerates.
		/// </summary>
		internal readonly UInt64 DbObjectId;

		internal readonly bool IsCaseSensitive, EncryptedByTheOs, CompressedByTheOs, WriteThrough, LockWhenWriting;

		internal readonly bool SingleFile, CompressedByBakEx, ZipUpdateMode, Incremental;
		internal readonly OverwritePolicy OverwritePolicy;
		internal readonly bool DeleteNotInSource, WipeoutBeforeBackup;

		internal readonly EncStream.Encryption EncAlgorithm;
		internal readonly EncStream.Hashing HashAlgorithm;
		internal readonly byte[]? EncKey, EncIV;

		internal readonly BackupFlags FlagsFiles, FlagsFolders; // filters

		/// <summary>
		/// In-app encryption is signalled only by the presence of a key, not by EncAlgorithm, which
		/// keeps its value even when no key is set.
		/// </summary>
		internal bool EncryptedByBakEx
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => EncKey != null;
		}

		/// <summary>
		/// True if any of the four encryption or compression layers applies, whether done by the OS
		/// or by the application.
		/// </summary>
		internal bool EncryptedOrCompressed => (EncryptedByBakEx || EncryptedByTheOs || CompressedByBakEx || CompressedByTheOs);

		/// <summary>
		/// The password, if given, is never stored; only the key and IV derived from it are kept.
		/// </summary>
		internal TaskTarget(IdManager idManager, TargetType _targetType, string _pathFolder, string _pathFile,
				string _pathCc, string _pathBcc, UInt64 _dbObjectId,
				bool _isCaseSensitive, bool _encryptedByTheOs, bool _compressedByTheOs, bool _writeThrough, bool _lockWhenWriting,
				bool _singleFile, bool _compressedByBakEx, bool _zipUpdateMode, bool _incremental,
				OverwritePolicy _overwritePolicy, bool _deleteNotInSource, bool _wipeoutBeforeBackup,
				EncStream.Encryption _encAlgorithm, EncStream.Hashing _hashAlgorithm, string? _password, byte[]? _encKey, byte[]? _encIV,
				BackupFlags _flagsFiles, BackupFlags _flagsFolders) :
				base(idManager, SettingsNamedObjectType.BackupTaskTarget, string.Empty, string.Empty, DefaultGroups)
		{
			// Runs before any field is set, so an invalid password, key and IV combination fails
			// before the object is built.
			AssertEncValid(_encAlgorithm, _hashAlgorithm, _password, _encKey, _encIV);
			TargetType = _targetType;
			PathFolder = _pathFolder; PathFile = _pathFile; PathCc = _pathCc; PathBcc = _pathBcc;
			DbObjectId = _dbObjectId;
			IsCaseSensitive = _isCaseSensitive; EncryptedByTheOs = _encryptedByTheOs; CompressedByTheOs = _compressedByTheOs; WriteThrough = _writeThrough; LockWhenWriting = _lockWhenWriting;
			SingleFile = _singleFile; CompressedByBakEx = _compressedByBakEx; ZipUpdateMode = _zipUpdateMode; Incremental = _incremental;
			OverwritePolicy = _overwritePolicy;
			DeleteNotInSource = _deleteNotInSource; WipeoutBeforeBackup = _wipeoutBeforeBackup;
			EncAlgorithm = _encAlgorithm; HashAlgorithm = _hashAlgorithm;
			FlagsFiles = _flagsFiles; FlagsFolders = _flagsFolders;

			// A password takes priority: the key and IV are derived from it with the four default
			// salts and any passed key or IV is ignored, which AssertEncValid only allows when at
			// most one of them is set.
			if (_password != null)
				EncStream.GetKeyAndIV(_encAlgorithm, _password, EncSalting.GetDefaultSalt1(), EncSalting.GetDefaultSalt2(), EncSalting.GetDefaultSalt3(),
						EncSalting.GetDefaultSalt4(), out EncKey, out EncIV);
			else
			{
				EncKey = _encKey; EncIV = _encIV;
			}

			// Checked last, once every field including the key and IV has its final value.
			this.DoAssertValid();
		}

		/// <summary>
		/// Clone
		/// </summary>
		private TaskTarget(TaskTarget _original) : base(_original)
		{
	        // Key and IV arrays are assigned by reference, so the clone and the original share the
	        // same byte arrays.
	        TargetType = _original.TargetType;
	        PathFolder = _original.PathFolder; PathFile = _original.PathFile; PathCc = _original.PathCc; PathBcc = _original.PathBcc;
			DbObjectId = _original.DbObjectId;
	        IsCaseSensitive = _original.IsCaseSensitive; EncryptedByTheOs = _original.EncryptedByTheOs; CompressedByTheOs = _original.CompressedByTheOs; WriteThrough = _original.WriteThrough; LockWhenWriting = _original.LockWhenWriting;
	        SingleFile = _original.SingleFile; CompressedByBakEx = _original.CompressedByBakEx; ZipUpdateMode = _original.ZipUpdateMode; Incremental = _original.Incremental;
	        OverwritePolicy = _original.OverwritePolicy;
	        DeleteNotInSource = _original.DeleteNotInSource; WipeoutBeforeBackup = _original.WipeoutBeforeBackup;
	        EncAlgorithm = _original.EncAlgorithm; HashAlgorithm = _original.HashAlgorithm;
	        EncKey = _original.EncKey; EncIV = _original.EncIV;
	        FlagsFiles = _original.FlagsFiles; FlagsFolders = _original.FlagsFolders;

			this.DoAssertValid();
        }

		/// <summary>
		/// The stream must be positioned right after the base object's data; pos is only used to
		/// report where unsupported content was found.
		/// </summary>
		internal TaskTarget(Stream stream, StreamUtil streamUtil, FilePos pos) : base(stream, streamUtil, pos)
		{
			ushort version = streamUtil.ReadUShort(stream);
			ShipAssert.TestContent(version >= minVersion && version <= maxVersion, "TaskTarget: Unsupported version.", pos);
			// Reads the overwrite policy as a raw id first and wraps it in an OverwritePolicy only
			// after the filters are read, keeping read order identical to Save.
			OverwritePolicyId overwritePolicyId = OverwritePolicyId.DoNotOverwrite; // needed to avoid message "uninitialized variable may have got used"

			// Save writes the type as an int holding a checked ushort value, so any value read
			// back fits a ushort.
			TargetType = (TargetType)streamUtil.ReadInt(stream);
			PathFolder = streamUtil.ReadString(stream);
			PathFile = streamUtil.ReadString(stream);
			PathCc = streamUtil.ReadString(stream);
			PathBcc = streamUtil.ReadString(stream);
			DbObjectId = streamUtil.ReadULong(stream);

			IsCaseSensitive = streamUtil.ReadBool(stream);
			EncryptedByTheOs = streamUtil.ReadBool(stream);
			CompressedByTheOs = streamUtil.ReadBool(stream);
			WriteThrough = streamUtil.ReadBool(stream);
			LockWhenWriting = streamUtil.ReadBool(stream);
			SingleFile = streamUtil.ReadBool(stream);
			CompressedByBakEx = streamUtil.ReadBool(stream);
			ZipUpdateMode = streamUtil.ReadBool(stream);
			Incremental = streamUtil.ReadBool(stream);
			overwritePolicyId = (OverwritePolicyId)streamUtil.ReadShort(stream);
			DeleteNotInSource = streamUtil.ReadBool(stream);
			WipeoutBeforeBackup = streamUtil.ReadBool(stream);
			// Save writes each algorithm as a byte widened to a ushort; the checked narrowing
			// throws an OverflowException if the stored value does not fit a byte.
			EncAlgorithm = (EncStream.Encryption)checked((byte)streamUtil.ReadUShort(stream));
			HashAlgorithm = (EncStream.Hashing)checked((byte)streamUtil.ReadUShort(stream));
			EncKey = streamUtil.ReadByteArray(stream);
			EncIV = streamUtil.ReadByteArray(stream);
			FlagsFiles = new BackupFlags(stream, streamUtil);
			FlagsFolders = new BackupFlags(stream, streamUtil);

			OverwritePolicy = new OverwritePolicy(overwritePolicyId);

			// Two 64-bit reserved slots must both be zero; Save always writes zeros there.
			UInt64 reserved1 = streamUtil.ReadULong(stream);
			UInt64 reserved2 = streamUtil.ReadULong(stream);
			ShipAssert.TestCode(reserved1 == 0 && reserved2 == 0, "AAQT");

			// Avoid an "assert" fail if -for any reason- any of the path sizes is too long
			Util.EmptyStringIfTooLong(ref PathFolder, MaxLen_PathFolder);
			// Emptying over-long paths here lets DoAssertValid below pass; the target is loaded
			// with an empty path rather than rejected.
			Util.EmptyStringIfTooLong(ref PathFile, MaxLen_PathFile);
			Util.EmptyStringIfTooLong(ref PathCc, MaxLen_PathCc);
			Util.EmptyStringIfTooLong(ref PathBcc, MaxLen_PathBcc);

			this.DoAssertValid();
		}

		/// <summary>
		/// "Copy Constructor with changes"
		/// </summary>
		private TaskTarget(TaskTarget _original, TargetType _targetType, string _pathFolder, string _pathFile,
				string _pathCc, string _pathBcc, UInt64 _dbObjectId,
				bool _isCaseSensitive, bool _encryptedByTheOs, bool _compressedByTheOs, bool _writeThrough, bool _lockWhenWriting,
				bool _singleFile, bool _compressedByBakEx, bool _zipUpdateMode, bool _incremental,
				OverwritePolicy _overwritePolicy, bool _deleteNotInSource, bool _wipeoutBeforeBackup,
				EncStream.Encryption _encAlgorithm, EncStream.Hashing _hashAlgorithm, string? _password, byte[]? _encKey, byte[]? _encIV,
				BackupFlags _flagsFiles, BackupFlags _flagsFolders) :
				base(_original)
		{
			// Unlike the public constructor, the base state is taken from the original object
			// rather than created fresh.
			AssertEncValid(_encAlgorithm, _hashAlgorithm, _password, _encKey, _encIV);
	        TargetType = _targetType;
	        PathFolder = _pathFolder; PathFile = _pathFile; PathCc = _pathCc; PathBcc = _pathBcc;
			DbObjectId = _dbObjectId;
	        IsCaseSensitive = _isCaseSensitive; EncryptedByTheOs = _encryptedByTheOs; CompressedByTheOs = _compressedByTheOs; WriteThrough = _writeThrough; LockWhenWriting = _lockWhenWriting;
	        SingleFile = _singleFile; CompressedByBakEx = _compressedByBakEx; ZipUpdateMode = _zipUpdateMode; Incremental = _incremental;
	        OverwritePolicy = _overwritePolicy;
	        DeleteNotInSource = _deleteNotInSource; WipeoutBeforeBackup = _wipeoutBeforeBackup;
	        EncAlgorithm = _encAlgorithm; HashAlgorithm = _hashAlgorithm;
	        FlagsFiles = _flagsFiles; FlagsFolders = _flagsFolders;

			// Same key derivation as the public constructor; SetData and ClearDbObjectId pass a
			// null password with a ready key and IV, so no derivation happens on those paths.
			if (_password != null)
				EncStream.GetKeyAndIV(_encAlgorithm, _password, EncSalting.GetDefaultSalt1(), EncSalting.GetDefaultSalt2(), EncSalting.GetDefaultSalt3(),
						EncSalting.GetDefaultSalt4(), out EncKey, out EncIV);
			else
			{
				EncKey = _encKey; EncIV = _encIV;
			}
			this.DoAssertValid();
        }

		/// <summary>
		/// Returns this when the new values equal the current ones, otherwise a new instance;
		/// callers must use the returned object, since this one never changes.
		/// </summary>
		internal TaskTarget SetData(TargetType _targetType, string _pathFolder, string _pathFile,
				string _pathCc, string _pathBcc, UInt64 _dbObjectId,
				bool _isCaseSensitive, bool _encryptedByTheOs, bool _compressedByTheOs, bool _writeThrough, bool _lockWhenWriting,
				bool _singleFile, bool _compressedByBakEx, bool _zipUpdateMode, bool _incremental,
				OverwritePolicy _overwritePolicy, bool _deleteNotInSource, bool _wipeoutBeforeBackup,
				EncStream.Encryption _encAlgorithm, EncStream.Hashing _hashAlgorithm, string? _password, byte[]? _encKey, byte[]? _encIV,
				BackupFlags _flagsFiles, BackupFlags _flagsFolders)
		{
			AssertEncValid(_encAlgorithm, _hashAlgorithm, _password, _encKey, _encIV);

			// All fields except the key and IV are compared first; the comparison of keys needs
			// the derived key when a password is given.
			bool differs = false;

			if (this.TargetType != _targetType || DbObjectId != _dbObjectId ||
					!Util.EqualsBool(IsCaseSensitive, _isCaseSensitive) || !Util.EqualsBool(EncryptedByTheOs, _encryptedByTheOs) ||
					!Util.EqualsBool(CompressedByTheOs, _compressedByTheOs) || !Util.EqualsBool(WriteThrough, _writeThrough) ||
					!Util.EqualsBool(LockWhenWriting, _lockWhenWriting) ||
					!Util.EqualsBool(SingleFile, _singleFile) || !Util.EqualsBool(CompressedByBakEx, _compressedByBakEx) ||
					!Util.EqualsBool(ZipUpdateMode, _zipUpdateMode) || !Util.EqualsBool(Incremental, _incremental) ||
					OverwritePolicy != _overwritePolicy || !Util.EqualsBool(DeleteNotInSource, _deleteNotInSource) ||
					!Util.EqualsBool(WipeoutBeforeBackup, _wipeoutBeforeBackup) ||
					EncAlgorithm != _encAlgorithm || HashAlgorithm != _hashAlgorithm ||
					!string.Equals(PathFolder, _pathFolder, StringComparison.Ordinal) ||
					!string.Equals(PathFile, _pathFile, StringComparison.Ordinal) ||
					!string.Equals(PathCc, _pathCc, StringComparison.Ordinal) || !string.Equals(PathBcc, _pathBcc, StringComparison.Ordinal) ||
					FlagsFiles != _flagsFiles || FlagsFolders != _flagsFolders)
				differs = true;

			// Replaces the caller's key and IV with those derived from the password, so a
			// re-entered unchanged password with the same algorithm yields equal bytes and no new
			// object.
			if (_password != null)
				EncStream.GetKeyAndIV(_encAlgorithm, _password, EncSalting.GetDefaultSalt1(), EncSalting.GetDefaultSalt2(), EncSalting.GetDefaultSalt3(),
						EncSalting.GetDefaultSalt4(), out _encKey, out _encIV);

			// Byte-by-byte key and IV comparison only runs when every other field already matches.
			if (!differs)
				differs = !EqualsKeyAndIV(_encKey, _encIV);

			if (!differs)
				return this;

			// The password is passed as null because _encKey and _encIV already hold the derived
			// values.
			return new TaskTarget(this, _targetType, _pathFolder, _pathFile, _pathCc, _pathBcc, _dbObjectId, _isCaseSensitive, _encryptedByTheOs,
					_compressedByTheOs, _writeThrough, _lockWhenWriting, _singleFile, _compressedByBakEx, _zipUpdateMode, _incremental,
					_overwritePolicy, _deleteNotInSource, _wipeoutBeforeBackup, _encAlgorithm, _hashAlgorithm, null, _encKey, _encIV,
					_flagsFiles, _flagsFolders);
		}

		/// <summary>
		/// Picks path rules from the target type; for Azure, FTP and SFTP it looks up the
		/// connection object by id to learn blob versus file storage, case sensitivity and
		/// backslash acceptance.
		/// </summary>
		internal static PathUtil GetPathUtil(TargetType targetType, Settings? settings, UInt64 dbObjectId)
		{
			// Only a debug check; in other builds a null settings falls through the ?. lookups and
			// the cloud branches use their not-found defaults.
			DebugAssert.TestCode(settings != null, "ABWA");

			if (targetType == TargetType.FileSystem)
				return PathUtils.Windows;

			if (targetType == TargetType.AwsS3Bucket)
				return PathUtils.AwsS3;

			if (targetType == TargetType.AzureStorage)
			{
				AzureStorage? azureStorage = settings?.TryGetObjectById<AzureStorage>(dbObjectId);
				DebugAssert.TestCode(dbObjectId == 0 || settings == null || azureStorage != null, "ABVZ");
				// When the storage object cannot be found, file-share rules are used, not blob
				// rules.
				return (azureStorage != null && azureStorage.IsBlob) ? PathUtils.MsAzureBlob : PathUtils.MsAzureFile;
			}

			if (targetType == TargetType.Ftp)
			{
				FtpConnection? fi = settings?.TryGetObjectById<FtpConnection>(dbObjectId);
				DebugAssert.TestCode(dbObjectId == 0 || settings == null || fi != null, "ABVY");

				// Example: an FTP target whose id is not found in settings gets
				// CloudGeneric(false, false), that is case-insensitive and no backslash
				// acceptance.
				return PathUtil.CloudGeneric(fi != null && fi.IsCaseSensitive, fi != null && fi.AcceptsBackSlashToo);
			}

			if (targetType == TargetType.SftpServer)
			{
				SftpServer? ss = settings?.TryGetObjectById<SftpServer>(dbObjectId);
				DebugAssert.TestCode(dbObjectId == 0 || settings == null || ss != null, "ABVX");

				return PathUtil.CloudGeneric(ss != null && ss.IsCaseSensitive, ss != null && ss.AcceptsBackSlashToo);
			}

			// In case of error, just return one of the most basic filesystem types
			return PathUtils.Windows;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal PathUtil GetPathUtil(Settings settings) => GetPathUtil(TargetType, settings, DbObjectId);

		/// <summary>
		/// Returns this unchanged when there is no id to clear; otherwise a copy identical except
		/// for a zero DbObjectId.
		/// </summary>
		internal TaskTarget ClearDbObjectId()
		{
			if (DbObjectId == 0)
				return this;

	        return new TaskTarget(this, TargetType, PathFolder, PathFile, PathCc, PathBcc, 0, IsCaseSensitive, EncryptedByTheOs,
					CompressedByTheOs, WriteThrough, LockWhenWriting, SingleFile, CompressedByBakEx, ZipUpdateMode, Incremental,
					OverwritePolicy, DeleteNotInSource, WipeoutBeforeBackup, EncAlgorithm, HashAlgorithm, null, EncKey, EncIV,
					FlagsFiles, FlagsFolders);
		}

	    /// <summary>
	    /// Compares base data and all fields; key and IV contents are compared last, only after
	    /// null-ness and lengths already match.
	    /// </summary>
	    internal bool Equals(TaskTarget other)
		{
			if (this == other)
				return true;

			if (!EqualsBase(other) || TargetType != other.TargetType ||

					!string.Equals(PathFolder, other.PathFolder, StringComparison.Ordinal) ||
					!string.Equals(PathFile, other.PathFile, StringComparison.Ordinal) ||
					!string.Equals(PathCc, other.PathCc, StringComparison.Ordinal) ||
					!string.Equals(PathBcc, other.PathBcc, StringComparison.Ordinal) ||

					DbObjectId != other.DbObjectId ||

					!Util.EqualsBool(IsCaseSensitive, other.IsCaseSensitive) || !Util.EqualsBool(EncryptedByTheOs, other.EncryptedByTheOs) ||
					!Util.EqualsBool(CompressedByTheOs, other.CompressedByTheOs) || !Util.EqualsBool(WriteThrough, other.WriteThrough) ||
					!Util.EqualsBool(LockWhenWriting, other.LockWhenWriting) ||
					!Util.EqualsBool(SingleFile, other.SingleFile) || !Util.EqualsBool(CompressedByBakEx, other.CompressedByBakEx) ||
					!Util.EqualsBool(ZipUpdateMode, other.ZipUpdateMode) || !Util.EqualsBool(Incremental, other.Incremental) ||
					OverwritePolicy != other.OverwritePolicy ||
					!Util.EqualsBool(DeleteNotInSource, other.DeleteNotInSource) || !Util.EqualsBool(WipeoutBeforeBackup, other.WipeoutBeforeBackup) ||
					EncAlgorithm != other.EncAlgorithm || HashAlgorithm != other.HashAlgorithm ||

					!Util.EqualsEqNull(EncKey, other.EncKey) || !Util.EqualsEqNull(EncIV, other.EncIV) ||
					EncKey.SafeLength() != other.EncKey.SafeLength() || EncIV.SafeLength() != other.EncIV.SafeLength() ||
					FlagsFiles != other.FlagsFiles || FlagsFolders != other.FlagsFolders)
				return false;

			// Reached only when everything else matches, so the byte loops run only for otherwise
			// equal targets.
			if (!EqualsKeyAndIV(other.EncKey, other.EncIV))
				return false;

			return true;
	    }

		/// <summary>
		/// Compares this target's key and IV with the given ones by content; two null arrays count
		/// as equal.
		/// </summary>
		internal bool EqualsKeyAndIV(byte[]? _encKey, byte[]? _encIV)
		{
			if (!Util.EqualsEqNull(EncKey, _encKey) || !Util.EqualsEqNull(EncIV, _encIV))
				return false;

			// The dereference of EncKey relies on the first check having matched null-ness of the
			// two keys.
			if (_encKey != null)
			{
				if (EncKey!.Length != _encKey.Length)
					return false;

				// The earlier length test guarantees both arrays have _encKey.Length bytes here.
				for (int b = 0; b < _encKey.Length; ++b)
					if (EncKey![b] != _encKey[b])
						return false;
			}

			if (_encIV != null)
			{
				if (EncIV!.Length != _encIV.Length)
					return false;

				for (int b = 0; b < _encIV.Length; ++b)
					if (EncIV![b] != _encIV[b])
						return false;
			}

			return true;
		}

		/// <summary>
		/// Enforces the allowed combinations: with a password, not both key and IV; with a key, an
		/// IV as well; with neither, no IV. Algorithms are only range-checked when encryption is
		/// requested.
		/// </summary>
		private static void AssertEncValid(EncStream.Encryption _encAlgorithm, EncStream.Hashing _hashAlgorithm, string? _password, byte[]? _encKey, byte[]? _encIV)
		{
			if (_password != null)
				ShipAssert.TestCode(_encKey == null || _encIV == null, "AAAY");
			else if (_encKey != null)
				ShipAssert.TestCode(_password == null || _encIV != null, "AAAX");
			else
				ShipAssert.TestCode(_encIV == null, "ABQJ");

			if (_password != null || _encKey != null)
				ShipAssert.TestCode(_encAlgorithm > 0 && _encAlgorithm < EncStream.Encryption._COUNT && _hashAlgorithm > 0 && _hashAlgorithm < EncStream.Hashing._COUNT, "AAAW");

			// The key and IV lengths must match the sizes EncStream reports for the chosen
			// algorithm, so a key for one algorithm cannot be combined with another.
			if (_encKey != null)
				ShipAssert.TestCode(_encKey.Length == EncStream.GetEncKeySize(_encAlgorithm) && _encIV!.Length == EncStream.GetEncIVSize(_encAlgorithm), "AAAV");
		}

		/// <summary>
		/// Option dependencies form chains: ZipUpdateMode requires CompressedByBakEx, which
		/// requires SingleFile; WipeoutBeforeBackup requires DeleteNotInSource.
		/// </summary>
		protected override void AssertValid()
		{
			if (CompressedByBakEx)
				ShipAssert.TestCode(SingleFile, "AAQS");

			if (ZipUpdateMode)
				ShipAssert.TestCode(CompressedByBakEx, "AAQR");

			// Debug-only, so release builds accept OS encryption and OS compression together.
			DebugAssert.TestCode(!EncryptedByTheOs || !CompressedByTheOs, "ACBR");

			if (WipeoutBeforeBackup)
				ShipAssert.TestCode(DeleteNotInSource, "ABQI");

			// Deleting at the target needs permission to overwrite and is refused for email
			// targets.
			if (WipeoutBeforeBackup || DeleteNotInSource)
			{
				ShipAssert.TestCode(OverwritePolicy != OverwritePolicy.DoNotOverwrite, "ABQH");
				ShipAssert.TestCode(TargetType != TargetType.Email, "ABSP");
			}

			// Zero and values from _COUNT upward are rejected.
			ShipAssert.TestCode(TargetType > 0 && TargetType < TargetType._COUNT, "AANI");
			ShipAssert.TestCode(PathFolder != null && PathFile != null && PathCc != null && PathBcc != null &&
					PathFolder.Length <= MaxLen_PathFolder && PathFile.Length <= MaxLen_PathFile &&
					PathCc.Length <= MaxLen_PathCc && PathBcc.Length <= MaxLen_PathBcc, "AANH");
			// A file name is present exactly when SingleFile is set; these two checks together
			// make the two conditions equivalent.
			if (!SingleFile)
				ShipAssert.TestCode(PathFile.Length == 0, "AAQQ");
			if  (PathFile.Length > 0)
				ShipAssert.TestCode(SingleFile, "AAQP");

			// Only email targets may have CC/BCC
			if (TargetType != TargetType.Email)
				ShipAssert.TestCode(string.IsNullOrEmpty(PathCc) && string.IsNullOrEmpty(PathBcc), "AANG");
		}

		/// <summary>
		/// Field order must stay identical to the stream constructor; the version written is always
		/// maxVersion.
		/// </summary>
		internal override void Save(Stream stream, StreamUtil streamUtil)
		{
	        base.Save(stream, streamUtil);

			streamUtil.WriteUShort(stream, maxVersion);
			streamUtil.WriteInt(stream, checked((ushort)TargetType));
			streamUtil.WriteString(stream, PathFolder);
			streamUtil.WriteString(stream, PathFile);
			streamUtil.WriteString(stream, PathCc);
			streamUtil.WriteString(stream, PathBcc);
			streamUtil.WriteULong(stream, DbObjectId);

			streamUtil.WriteBool(stream, IsCaseSensitive);
			streamUtil.WriteBool(stream, EncryptedByTheOs);
			streamUtil.WriteBool(stream, CompressedByTheOs);
			streamUtil.WriteBool(stream, WriteThrough);
			streamUtil.WriteBool(stream, LockWhenWriting);
			streamUtil.WriteBool(stream, SingleFile);
			streamUtil.WriteBool(stream, CompressedByBakEx);
			streamUtil.WriteBool(stream, ZipUpdateMode);
			streamUtil.WriteBool(stream, Incremental);
			// The policy is stored only by its id and rebuilt from that id when read.
			streamUtil.WriteShort(stream, (short)OverwritePolicy.Id);
			streamUtil.WriteBool(stream, DeleteNotInSource);
			streamUtil.WriteBool(stream, WipeoutBeforeBackup);
			// Written as a byte value inside a ushort; the reader narrows it back with a checked
			// cast.
			streamUtil.WriteUShort(stream, (byte)EncAlgorithm);
			streamUtil.WriteUShort(stream, (byte)HashAlgorithm);
			streamUtil.WriteByteArray(stream, EncKey);
			streamUtil.WriteByteArray(stream, EncIV);
			FlagsFiles.Save(stream, streamUtil);
			FlagsFolders.Save(stream, streamUtil);

			// Reserved space
			streamUtil.WriteULong(stream, 0);
			// Second reserved slot; the reader requires both to be zero.
			streamUtil.WriteULong(stream, 0);
		}

		/// <summary>
		/// Example for an FTP target whose connection object is named Srv: "&lt;FTP: Srv&gt;"
		/// followed by '/' and the full path; an email target gives "&lt;Email: Srv&gt; : " plus
		/// the address folder; a file-system target gives just the path.
		/// </summary>
		internal string BuildPreviewPath(Settings? settings)
		{
			StringBuilder sb = new StringBuilder(MaxLen_Name);
			// Unknown or zero ids, or null settings, leave s null and an empty name between the
			// brackets.
			SettingsNamedObject? s = settings?.TryGetObjectById<SettingsNamedObject>(DbObjectId);

			if (TargetType != TargetType.FileSystem)
			{
				// JustDelete shows only the localized delete label; BuildFullPath returns null for
				// it, so nothing more is appended.
				if (TargetType == TargetType.JustDelete)
					sb.Append(BakExApplication.GetLocStr("Page_Tasks_Delete"));
				else
				{
					sb.Append('<');
					if (TargetType == TargetType.Ftp) sb.Append("FTP");
					else if (TargetType == TargetType.SftpServer) sb.Append("SFTP");
					else if (TargetType == TargetType.AwsS3Bucket) sb.Append("AwsS3");
					else if (TargetType == TargetType.AzureStorage) sb.Append("MsAzure");
					else if (TargetType == TargetType.Email) sb.Append("Email");

					sb.Append(": ");
					sb.Append(s?.Name ?? string.Empty);
					sb.Append('>');
					// Email targets use " : " before the path instead of the '/' used below.
					if (TargetType == TargetType.Email) sb.Append(" : ");
				}
			}

			string? path = BuildFullPath(settings);
			if (!string.IsNullOrEmpty(path))
			{
				// The '/' separator follows the bracketed label only for cloud and FTP-style
				// targets.
				if (TargetType != TargetType.FileSystem && TargetType != TargetType.JustDelete && TargetType != TargetType.Email)
					sb.Append('/');
				sb.Append(path);
			}

			return sb.ToString();
	    }

		/// <summary>
		/// Returns null for JustDelete, the raw PathFolder for email, and otherwise folder and file
		/// joined by the path rules of the target's storage kind.
		/// </summary>
		internal string? BuildFullPath(Settings? settings)
		{
			if (TargetType == TargetType.JustDelete)
				return null;

			if (TargetType == TargetType.Email)
				return PathFolder;

			// With SingleFile unset PathFile is empty, so the result is effectively the folder
			// path.
			return GetPathUtil(settings!).PermissiveSafeConcat(PathFolder, PathFile);
		}

		/// <summary>
		/// Maps the settings type of a connection object to the matching target type; file-system
		/// and delete-only targets have no connection object and throw.
		/// </summary>
		internal static TargetType TargetTypeFromTargetObjectType(SettingsNamedObjectType targetObjectType)
		{
			switch (targetObjectType)
			{
				case SettingsNamedObjectType.TargetFtpConnection: return TargetType.Ftp;
				case SettingsNamedObjectType.TargetAwsS3Bucket: return TargetType.AwsS3Bucket;
				case SettingsNamedObjectType.TargetAzureStorage: return TargetType.AzureStorage;
				case SettingsNamedObjectType.TargetSftpServer: return TargetType.SftpServer;
				case SettingsNamedObjectType.TargetEmailAccount: return TargetType.Email;
				default: throw new CodeException("AAQO");
			}
		}

		/// <summary>
		/// Inverse of TargetTypeFromTargetObjectType; FileSystem and JustDelete have no matching
		/// object type and throw.
		/// </summary>
		internal static SettingsNamedObjectType TargetObjectTypeFromTargetType(TargetType targetType)
		{
			switch (targetType)
			{
				case TargetType.Ftp: return SettingsNamedObjectType.TargetFtpConnection;
				case TargetType.AwsS3Bucket: return SettingsNamedObjectType.TargetAwsS3Bucket;
				case TargetType.AzureStorage: return SettingsNamedObjectType.TargetAzureStorage;
				case TargetType.SftpServer: return SettingsNamedObjectType.TargetSftpServer;
				case TargetType.Email: return SettingsNamedObjectType.TargetEmailAccount;
				default: throw new CodeException("AAQN");
			}
		}
	}
}
