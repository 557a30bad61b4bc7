/*
 * Describes a backup source as an immutable object holding three switches, two BackupFlags values
 * and a read-only array of SourcePath entries. A source gets either a given name or a generated
 * hidden name built from the IdManager's next internal id. It can be loaded from a stream,
 * duplicated with fresh SourcePath copies, or replaced through SetData and SetPaths, which return
 * the same object when nothing differs. Path comparison is ordered and element by element. Save
 * writes the path count and the paths after the reserved flag words, matching the stream
 * constructor's read order.
 */
using System;
using System.IO;

using Pelreto.Shared;
using Pelreto.Shared.Context;
using Pelreto.Shared.ErrorHandling;
using Pelreto.Shared.Streaming;

namespace Pelreto.BackupExpert.Data
{
	internal sealed class BackupSource : SettingsNamedObject
	{
		private const ushort minVersion = 0x100;
		private const ushort maxVersion = 0x100;

		internal readonly bool IsCaseSensitive = false;
		internal readonly bool PersonalData = false;
		internal readonly bool LockWhenReading = false;
		/// <summary>
		/// The first BackupFlags value is saved and read before the second. Their relative order in
		/// the stream must stay fixed.
		/// </summary>
		internal readonly BackupFlags FlagsFiles;
		internal readonly BackupFlags FlagsFolders;
		/// <summary>
		/// AssertValid requires a non-null array, which may still be empty.
		/// </summary>
		internal readonly RoArr<SourcePath> Paths;


		// Constructors and standard functions

		internal BackupSource(IdManager idManager,
							  string _name, string _description,
							  bool _isCaseSensitive, bool _personalData, bool _lockWhenReading,
							  BackupFlags _flagsFiles, BackupFlags _flagsFolders, RoArr<SourcePath> _paths)
			: base(idManager, SettingsNamedObjectType.BackupSource, _name, _description, DefaultGroups)
		{
			this.FlagsFiles = _flagsFiles;
			this.FlagsFolders = _flagsFolders;
			this.IsCaseSensitive = _isCaseSensitive;
			this.PersonalData = _personalData;
			this.LockWhenReading = _lockWhenReading;
			this.Paths = _paths;

			DoAssertValid();
		}

		/// <summary>
		/// Builds a source whose name is a fixed text followed by one more than the IdManager's
		/// current internal id. With a current id of 41, the name ends in "_42". The description is
		/// empty.
		/// </summary>
		internal BackupSource(IdManager idManager, bool _isCaseSensitive, bool _personalData, bool _lockWhenReading, BackupFlags _flagsFiles, BackupFlags _flagsFolders, RoArr<SourcePath> _paths)
			: base(idManager, SettingsNamedObjectType.BackupSource, "hidden_name_0667e4ba_8001_4b42_b81e_bcc9d875abea_9f86bda1_40ee_41e7_95d0_7729ae0c2424_" + (idManager.GetCurrentInternalId() + 1).ToStringInvariant(), string.Empty, DefaultGroups)
		{
			this.IsCaseSensitive = _isCaseSensitive;
			this.PersonalData = _personalData;
			this.LockWhenReading = _lockWhenReading;
			this.FlagsFiles = _flagsFiles;
			this.FlagsFolders = _flagsFolders;
			this.Paths = _paths;

			DoAssertValid();
		}


		private BackupSource(BackupSource _original)
			: base(_original)
		{
			this.IsCaseSensitive = _original.IsCaseSensitive;
			this.PersonalData = _original.PersonalData;
			this.LockWhenReading = _original.LockWhenReading;
			this.FlagsFiles = _original.FlagsFiles;
			this.FlagsFolders = _original.FlagsFolders;
			this.Paths = _original.Paths;

			DoAssertValid();
		}

		internal BackupSource(Stream stream, StreamUtil streamUtil, FilePos pos)
			: base(stream, streamUtil, pos)
		{
			// Read
			ushort version = streamUtil.ReadUShort(stream);
			ShipAssert.TestContent(version >= minVersion && version <= maxVersion, "BackupSource: Unsupported version.", pos);

			this.IsCaseSensitive = streamUtil.ReadBool(stream);
			this.PersonalData = streamUtil.ReadBool(stream);
			this.LockWhenReading = streamUtil.ReadBool(stream);
			// BackupFlags reads its own encoding from the stream, and the order must match
			// BackupFlags.Save.
			this.FlagsFiles = new BackupFlags(stream, streamUtil);
			this.FlagsFolders = new BackupFlags(stream, streamUtil);

			ulong prevFlags = streamUtil.ReadULong(stream);
			ulong nextFlags = streamUtil.ReadULong(stream);
			ShipAssert.TestCode(prevFlags == 0 && nextFlags == 0, "AANX");

			// The path count comes after the reserved words. Each SourcePath reads itself from the
			// stream and receives the same file position for error reports. A negative count makes
			// the array allocation throw.
			var _paths = new SourcePath[streamUtil.ReadInt(stream)];
			for (var i = 0; i < _paths.Length; i++)
				_paths[i] = new SourcePath(stream, streamUtil, pos);
			this.Paths = new RoArr<SourcePath>(_paths);

			DoAssertValid();
		}


		private BackupSource(BackupSource _original,
							 string _name, string _description,
							 bool _isCaseSensitive, bool _personalData, bool _lockWhenReading,
							 BackupFlags _flagsFiles, BackupFlags _flagsFolders, RoArr<SourcePath> _paths)
			: base(_original, _name, _description, _original.Groups)
		{
			this.IsCaseSensitive = _isCaseSensitive;
			this.PersonalData = _personalData;
			this.LockWhenReading = _lockWhenReading;
			this.FlagsFiles = _flagsFiles;
			this.FlagsFolders = _flagsFolders;
			this.Paths = _paths;

			DoAssertValid();
		}

		// Duplication
		internal override SettingsNamedObject Duplicate(IdManager idManager, string newName)
		{
			var _paths = new SourcePath[Paths.Length];
			for (var i = 0; i < Paths.Length; i++)
				_paths[i] = (SourcePath)Paths[i].Duplicate(idManager, string.Empty);
			return new BackupSource(idManager, newName, Description, IsCaseSensitive, PersonalData, LockWhenReading, FlagsFiles, FlagsFolders, new RoArr<SourcePath>(_paths));
		}

		internal BackupSource Duplicate(IdManager idManager)
		{
			// The nameless duplicate is allowed only for a source with no description and exactly
			// one path; otherwise the code assertion fails.
			ShipAssert.TestCode(string.IsNullOrEmpty(this.Description) && Paths.Length == 1, "AANW");

			var _paths = new SourcePath[Paths.Length];
			for (var i = 0; i < Paths.Length; i++)
				_paths[i] = (SourcePath)Paths[i].Duplicate(idManager, string.Empty);
			// Uses the hidden-name constructor. Its id-based name is computed after the path
			// duplicates above, which also go through the IdManager.
			return new BackupSource(idManager, IsCaseSensitive, PersonalData, LockWhenReading, FlagsFiles, FlagsFolders, new RoArr<SourcePath>(_paths));
		}


		// Smart constructors

		protected override void AssertValid()
		{
			ShipAssert.TestCode(Util.IsIdValid(Name, 1), "AANV");
			// Only null is rejected here; an empty path list passes.
			ShipAssert.TestCode(!Paths.IsNull, "AANU");
		}



		internal BackupSource SetData(string _name, string _description,
									  bool _isCaseSensitive, bool _personalData, bool _lockWhenReading,
									  BackupFlags _flagsFiles, BackupFlags _flagsFolders, RoArr<SourcePath> _paths)
		{
			// The path count is compared first as a cheap test before EqualsPaths walks the
			// elements. BackupFlags values are compared with their == operator.
			if
			(
				   this.Paths.SafeLength == _paths.SafeLength
				&& this.FlagsFiles == _flagsFiles
				&& this.FlagsFolders == _flagsFolders
				&& Util.EqualsBool(this.IsCaseSensitive, _isCaseSensitive)
				&& Util.EqualsBool(this.PersonalData, _personalData)
				&& Util.EqualsBool(this.LockWhenReading, _lockWhenReading)
				&& string.Equals(this.Name, _name, StringComparison.Ordinal)
				&& string.Equals(this.Description, _description, StringComparison.Ordinal)

				&& EqualsPaths(_paths)
			)
				return this;
			return new BackupSource(this, _name, _description, _isCaseSensitive, _personalData, _lockWhenReading, _flagsFiles, _flagsFolders, _paths); // Change overrides everything and reassert rules
		}

		/// <summary>
		/// Replaces only the paths and keeps the name, description, switches and flags. An equal
		/// array returns this.
		/// </summary>
		internal BackupSource SetPaths(RoArr<SourcePath> _paths)
		{
			if
			(
				this.Paths.SafeLength == _paths.SafeLength && EqualsPaths(_paths)
			)
				return this;
			return new BackupSource(this, Name, Description, IsCaseSensitive, PersonalData, LockWhenReading, FlagsFiles, FlagsFolders, _paths); // Change overrides everything and reassert rules
		}

		internal bool Equals(BackupSource other)
		{
			if (ReferenceEquals(this, other)) return true;

			return
				EqualsBase(other)

				&& Util.EqualsBool(this.IsCaseSensitive, other.IsCaseSensitive)
				&& Util.EqualsBool(this.PersonalData, other.PersonalData)
				&& Util.EqualsBool(this.LockWhenReading, other.LockWhenReading)
				&& this.FlagsFiles == other.FlagsFiles
				&& this.FlagsFolders == other.FlagsFolders

				&& EqualsPaths(other.Paths);
		}

		/// <summary>
		/// Comparison is order-sensitive, so the same paths in a different order count as unequal.
		/// Two nulls are equal and a single null is not. A differing SafeLength returns false
		/// before any element is compared.
		/// </summary>
		internal bool EqualsPaths(RoArr<SourcePath> _paths)
		{
			if ((Paths.IsNull && !_paths.IsNull) || (!Paths.IsNull && _paths.IsNull) || Paths.SafeLength != _paths.SafeLength)
				return false;
			if (!Paths.IsNull)
			{
				for (var i = 0; i < Paths.Length; i++)
					if (!Paths[i].Equals(_paths[i]))
						return false;
			}
			return true;
		}

		/// <summary>
		/// Returns true as soon as any path reports the list name as used. An empty Paths gives
		/// false.
		/// </summary>
		internal bool IsListUsed(string listName)
		{
			for (var i = 0; i < Paths.Length; i++)
				if (Paths[i].IsListUsed(listName))
					return true;
			return false;
		}


		// Save

		internal override void Save(Stream stream, StreamUtil streamUtil)
		{
			base.Save(stream, streamUtil);

			streamUtil.WriteUShort(stream, maxVersion);

			streamUtil.WriteBool(stream, this.IsCaseSensitive);
			streamUtil.WriteBool(stream, this.PersonalData);
			streamUtil.WriteBool(stream, this.LockWhenReading);
			this.FlagsFiles.Save(stream, streamUtil);
			this.FlagsFolders.Save(stream, streamUtil);

			// Flags
			streamUtil.WriteULong(stream, 0);
			streamUtil.WriteULong(stream, 0);

			// The count is written before the entries so the reader can size its array before
			// reading each SourcePath.
			streamUtil.WriteInt(stream, Paths.Length);
			for (var i = 0; i < Paths.Length; i++)
				Paths[i].Save(stream, streamUtil);
		}
	}
}
