/*
 * Holds the immutable settings of a bucket target: key name, key secret, region, bucket name and a
 * case-sensitivity switch. Each of the four strings has a length cap. An instance is built
 * directly, read from a stream, or produced by SetData, which returns the same object when nothing
 * differs and a new one otherwise. Every constructor ends in DoAssertValid, and AssertValid here
 * checks the name and the length caps. Save writes the fields in the exact order the stream
 * constructor reads them, after the base data, so the two must always be changed together.
 */
using System;
using System.IO;

using Pelreto.Shared;
using Pelreto.Shared.Context;
using Pelreto.Shared.ErrorHandling;
using Pelreto.Shared.Streaming;

namespace Pelreto.BackupExpert.Data
{
	internal sealed class AwsS3Bucket : SettingsNamedObject
	{
		/// <summary>
		/// Version range accepted on load. Both bounds are 0x100, so only that one layout loads,
		/// and Save always writes maxVersion.
		/// </summary>
		private const ushort minVersion = 0x100;
		private const ushort maxVersion = 0x100;

		/// <summary>
		/// Length caps checked in AssertValid and applied to loaded strings. Each is a multiple of
		/// Extensions.KB, for example 4 * KB for the key name.
		/// </summary>
		internal const int MaxLen_KeyName = 4 * Extensions.KB; // len
		internal const int MaxLen_KeySecret = 4 * Extensions.KB; // len
		internal const int MaxLen_RegionName = 1 * Extensions.KB; // len
		internal const int MaxLen_BucketName = 4 * Extensions.KB;

		internal readonly string KeyName;
		internal readonly string KeySecret;
		internal readonly string RegionName;
		internal readonly string BucketName;

		internal readonly bool IsCaseSensitive = false;


		// Constructors and standard functions

		internal AwsS3Bucket(IdManager idManager,
							 string _name, string _description,
							 string _keyName, string _keySecret, string _regionName, string _bucketName,
							 bool _isCaseSensitive)
			: base(idManager, SettingsNamedObjectType.TargetAwsS3Bucket, _name, _description, DefaultGroups)
		{
			this.KeyName = _keyName;
			this.KeySecret = _keySecret;
			this.RegionName = _regionName;
			this.BucketName = _bucketName;
			this.IsCaseSensitive = _isCaseSensitive;

			DoAssertValid();
		}


		private AwsS3Bucket(AwsS3Bucket _original)
			: base(_original)
		{
			this.KeyName = _original.KeyName;
			this.KeySecret = _original.KeySecret;
			this.RegionName = _original.RegionName;
			this.BucketName = _original.BucketName;
			this.IsCaseSensitive = _original.IsCaseSensitive;

			DoAssertValid();
		}

		internal AwsS3Bucket(Stream stream, StreamUtil streamUtil, FilePos pos)
			: base(stream, streamUtil, pos)
		{
			// Read
			ushort version = streamUtil.ReadUShort(stream);
			// A version outside the range is reported as a content error carrying the file
			// position, unlike the code assertions further down.
			ShipAssert.TestContent(version >= minVersion && version <= maxVersion, "AwsS3Bucket: Unsupported version.", pos);

			this.KeyName = streamUtil.ReadString(stream);
			this.KeySecret = streamUtil.ReadString(stream);
			this.RegionName = streamUtil.ReadString(stream);
			this.BucketName = streamUtil.ReadString(stream);
			this.IsCaseSensitive = streamUtil.ReadBool(stream);

			// Two reserved 64-bit words follow the fields. Save writes both as zero, and any other
			// value fails the assertion below.
			ulong prevFlags = streamUtil.ReadULong(stream);
			ulong nextFlags = streamUtil.ReadULong(stream);
			ShipAssert.TestCode(prevFlags == 0 && nextFlags == 0, "AANR");

			// Correct entries
			Util.EmptyStringIfTooLong(ref this.KeyName, MaxLen_KeyName);
			// Loaded strings are corrected against the same caps that AssertValid tests, before
			// the check below runs. Passing readonly fields by ref is allowed because this is
			// still inside the constructor.
			Util.EmptyStringIfTooLong(ref this.KeySecret, MaxLen_KeySecret);
			Util.EmptyStringIfTooLong(ref this.RegionName, MaxLen_RegionName);
			Util.EmptyStringIfTooLong(ref this.BucketName, MaxLen_BucketName);

			DoAssertValid();
		}


		/// <summary>
		/// Builds the replacement used by SetData. The base receives the original with the new name
		/// and description and keeps the original's Groups; every other field comes from the
		/// arguments.
		/// </summary>
		private AwsS3Bucket(AwsS3Bucket _original,
							string _name, string _description,
							string _keyName, string _keySecret, string _regionName, string _bucketName,
							bool _isCaseSensitive)
			: base(_original, _name, _description, _original.Groups)
		{
			this.KeyName = _keyName;
			this.KeySecret = _keySecret;
			this.RegionName = _regionName;
			this.BucketName = _bucketName;
			this.IsCaseSensitive = _isCaseSensitive;

			DoAssertValid();
		}

		// Smart constructors

		protected override void AssertValid() => ShipAssert.TestCode(Util.IsIdValid(Name, 1) && KeyName.SafeLength() <= MaxLen_KeyName && KeySecret.SafeLength() <= MaxLen_KeySecret && RegionName.SafeLength() <= MaxLen_RegionName && BucketName.SafeLength() <= MaxLen_BucketName, "AANQ");



		/// <summary>
		/// Returns this when every argument matches the current value under ordinal comparison, so
		/// a reference check tells the caller whether anything changed. Otherwise it returns a new
		/// instance, and the caller must keep that returned reference because the fields are
		/// readonly.
		/// </summary>
		internal AwsS3Bucket SetData(string _name, string _description,
									 string _keyName, string _keySecret, string _regionName, string _bucketName,
									 bool _isCaseSensitive)
		{
			if
			(
				   string.Equals(this.Name, _name, StringComparison.Ordinal)
				&& string.Equals(this.Description, _description, StringComparison.Ordinal)

				&& string.Equals(KeyName, _keyName, StringComparison.Ordinal)
				&& string.Equals(KeySecret, _keySecret, StringComparison.Ordinal)
				&& string.Equals(RegionName, _regionName, StringComparison.Ordinal)
				&& string.Equals(BucketName, _bucketName, StringComparison.Ordinal)
				&& Util.EqualsBool(IsCaseSensitive, _isCaseSensitive)
			)
				return this;
			return new AwsS3Bucket(this, _name, _description, _keyName, _keySecret, _regionName, _bucketName, _isCaseSensitive); // Change overrides everything and reassert rules
		}

		/// <summary>
		/// Reference-equal instances return true at once. Otherwise the base part is compared
		/// first, then each field ordinally, so "Bucket" and "bucket" differ even when
		/// IsCaseSensitive is false.
		/// </summary>
		internal bool Equals(AwsS3Bucket other)
		{
			if (ReferenceEquals(this, other)) return true;
			return
				EqualsBase(other)

				&& string.Equals(KeyName, other.KeyName, StringComparison.Ordinal)
				&& string.Equals(KeySecret, other.KeySecret, StringComparison.Ordinal)
				&& string.Equals(RegionName, other.RegionName, StringComparison.Ordinal)
				&& string.Equals(BucketName, other.BucketName, StringComparison.Ordinal)
				&& Util.EqualsBool(IsCaseSensitive, other.IsCaseSensitive);
		}


		// Save

		internal override void Save(Stream stream, StreamUtil streamUtil)
		{
			// Base data goes first because the stream constructor runs base(stream, ...) before it
			// reads the version.
			base.Save(stream, streamUtil);

			// The current maxVersion is written rather than the version that was loaded, so a
			// saved object is always in the newest layout.
			streamUtil.WriteUShort(stream, maxVersion);

			streamUtil.WriteString(stream, this.KeyName);
			streamUtil.WriteString(stream, this.KeySecret);
			streamUtil.WriteString(stream, this.RegionName);
			streamUtil.WriteString(stream, this.BucketName);
			streamUtil.WriteBool(stream, this.IsCaseSensitive);

			// Flags
			streamUtil.WriteULong(stream, 0);
			streamUtil.WriteULong(stream, 0);
		}
	}
}
