/*
 * Holds the immutable settings of a storage-account target: account name, key name, key value,
 * share name, a case-sensitivity switch and a blob switch. The four strings share one length cap
 * each. Construction, stream loading and SetData all finish in DoAssertValid. SetData hands back
 * the same object when nothing differs. The stream constructor and Save mirror each other field by
 * field, including two reserved zero words and the two booleans in the order case-sensitive then
 * blob.
 */
using System;
using System.IO;

using Pelreto.Shared;
using Pelreto.Shared.Context;
using Pelreto.Shared.ErrorHandling;
using Pelreto.Shared.Streaming;

namespace Pelreto.BackupExpert.Data
{
	internal sealed class AzureStorage : SettingsNamedObject
	{
		/// <summary>
		/// Only version 0x100 is accepted on load, since minimum and maximum are equal. Save writes
		/// that same value.
		/// </summary>
		private const ushort minVersion = 0x100;
		private const ushort maxVersion = 0x100;

		/// <summary>
		/// Each string is capped at 16 * Extensions.KB characters. The same cap bounds loaded
		/// values and is asserted in AssertValid.
		/// </summary>
		internal const int MaxLen_AccountName = 16 * Extensions.KB; // len
		internal const int MaxLen_KeyName = 16 * Extensions.KB; // len
		internal const int MaxLen_KeyValue = 16 * Extensions.KB; // len
		internal const int MaxLen_ShareName = 16 * Extensions.KB; // len

		internal readonly string AccountName;
		internal readonly string KeyName;
		internal readonly string KeyValue;
		internal readonly string ShareName;
		/// <summary>
		/// Both switches default to false, but every constructor assigns them explicitly.
		/// </summary>
		internal readonly bool IsCaseSensitive = false;
		internal readonly bool IsBlob = false;


		// Constructors and standard functions

		internal AzureStorage(IdManager idManager,
							  string _name, string _description,
							  string _accountName, string _keyName, string _keyValue, string _shareName,
							  bool _isCaseSensitive, bool _isBlob)
			: base(idManager, SettingsNamedObjectType.TargetAzureStorage, _name, _description, DefaultGroups)
		{
			this.AccountName = _accountName;
			this.KeyName = _keyName;
			this.KeyValue = _keyValue;
			this.ShareName = _shareName;
			this.IsCaseSensitive = _isCaseSensitive;
			this.IsBlob = _isBlob;

			DoAssertValid();
		}


		private AzureStorage(AzureStorage _original)
			: base(_original)
		{
			this.AccountName = _original.AccountName;
			this.KeyName = _original.KeyName;
			this.KeyValue = _original.KeyValue;
			this.ShareName = _original.ShareName;
			this.IsCaseSensitive = _original.IsCaseSensitive;
			this.IsBlob = _original.IsBlob;

			DoAssertValid();
		}

		internal AzureStorage(Stream stream, StreamUtil streamUtil, FilePos pos)
			: base(stream, streamUtil, pos)
		{
			// Read
			ushort version = streamUtil.ReadUShort(stream);
			// An unsupported version fails as a content error with the position in the file.
			ShipAssert.TestContent(version >= minVersion && version <= maxVersion, "AzureStorage: Unsupported version.", pos);

			this.AccountName = streamUtil.ReadString(stream);
			this.KeyName = streamUtil.ReadString(stream);
			this.KeyValue = streamUtil.ReadString(stream);
			this.ShareName = streamUtil.ReadString(stream);
			this.IsCaseSensitive = streamUtil.ReadBool(stream);
			// IsBlob is read after IsCaseSensitive. Save writes them in the same order, and
			// swapping either side would silently exchange the two values.
			this.IsBlob = streamUtil.ReadBool(stream);

			// Reserved words must both be zero on load. Save always writes zeros here.
			ulong prevFlags = streamUtil.ReadULong(stream);
			ulong nextFlags = streamUtil.ReadULong(stream);
			ShipAssert.TestCode(prevFlags == 0 && nextFlags == 0, "AANT");

			// Correct entries
			Util.EmptyStringIfTooLong(ref this.AccountName, MaxLen_AccountName);
			// Over-long loaded strings are corrected to respect the caps before DoAssertValid
			// checks them. Assigning readonly fields through ref is legal only in a constructor.
			Util.EmptyStringIfTooLong(ref this.KeyName, MaxLen_KeyName);
			Util.EmptyStringIfTooLong(ref this.KeyValue, MaxLen_KeyValue);
			Util.EmptyStringIfTooLong(ref this.ShareName, MaxLen_ShareName);

			DoAssertValid();
		}


		/// <summary>
		/// SetData's replacement keeps the original's Groups through the base constructor and takes
		/// every other value from the arguments.
		/// </summary>
		private AzureStorage(AzureStorage _original,
							 string _name, string _description,
							 string _accountName, string _keyName, string _keyValue, string _shareName,
							 bool _isCaseSensitive, bool _isBlob)
			: base(_original, _name, _description, _original.Groups)
		{
			this.AccountName = _accountName;
			this.KeyName = _keyName;
			this.KeyValue = _keyValue;
			this.ShareName = _shareName;
			this.IsCaseSensitive = _isCaseSensitive;
			this.IsBlob = _isBlob;

			DoAssertValid();
		}

		// Smart constructors

		protected override void AssertValid() => ShipAssert.TestCode(Util.IsIdValid(Name, 1) && AccountName.SafeLength() <= MaxLen_AccountName && KeyName.SafeLength() <= MaxLen_KeyName && KeyValue.SafeLength() <= MaxLen_KeyValue && ShareName.SafeLength() <= MaxLen_ShareName, "AANS");



		/// <summary>
		/// An unchanged call, where all six values and both switches match ordinally, returns this.
		/// Any difference creates a new validated instance that the caller must use in place of the
		/// old one.
		/// </summary>
		internal AzureStorage SetData(string _name, string _description,
									  string _accountName, string _keyName, string _keyValue, string _shareName,
									  bool _isCaseSensitive, bool _isBlob)
		{
			if
			(
				   string.Equals(this.Name, _name, StringComparison.Ordinal)
				&& string.Equals(this.Description, _description, StringComparison.Ordinal)

				&& string.Equals(AccountName, _accountName, StringComparison.Ordinal)
				&& string.Equals(KeyName, _keyName, StringComparison.Ordinal)
				&& string.Equals(KeyValue, _keyValue, StringComparison.Ordinal)
				&& string.Equals(ShareName, _shareName, StringComparison.Ordinal)
				&& Util.EqualsBool(IsCaseSensitive, _isCaseSensitive)
				&& Util.EqualsBool(IsBlob, _isBlob)
			)
				return this;
			return new AzureStorage(this, _name, _description, _accountName, _keyName, _keyValue, _shareName, _isCaseSensitive, _isBlob); // Change overrides everything and reassert rules
		}

		/// <summary>
		/// Returns true for the same reference. Otherwise it compares the base first and then every
		/// field ordinally.
		/// </summary>
		internal bool Equals(AzureStorage other)
		{
			if (ReferenceEquals(this, other)) return true;
			return
				EqualsBase(other)

				&& string.Equals(AccountName, other.AccountName, StringComparison.Ordinal)
				&& string.Equals(KeyName, other.KeyName, StringComparison.Ordinal)
				&& string.Equals(KeyValue, other.KeyValue, StringComparison.Ordinal)
				&& string.Equals(ShareName, other.ShareName, StringComparison.Ordinal)
				&& Util.EqualsBool(IsCaseSensitive, other.IsCaseSensitive)
				&& Util.EqualsBool(IsBlob, other.IsBlob);
		}


		// Save

		internal override void Save(Stream stream, StreamUtil streamUtil)
		{
			// The base is written first to match the base(stream, ...) call that starts loading.
			base.Save(stream, streamUtil);

			streamUtil.WriteUShort(stream, maxVersion);

			streamUtil.WriteString(stream, this.AccountName);
			streamUtil.WriteString(stream, this.KeyName);
			streamUtil.WriteString(stream, this.KeyValue);
			streamUtil.WriteString(stream, this.ShareName);
			streamUtil.WriteBool(stream, this.IsCaseSensitive);
			streamUtil.WriteBool(stream, this.IsBlob);

			// Flags
			streamUtil.WriteULong(stream, 0);
			streamUtil.WriteULong(stream, 0);
		}
	}
}
