/*
 * Holds the immutable settings of a file-transfer server target: URL, port, user name, password
 * and three switches. When IsPrivateKey is set, the password field carries a private key stored as
 * one line. PrivateKeyToPassword encodes a key into that form by adding a prefix and replacing
 * each line break with a marker. IsPasswordAPrivateKey recognises the form, and
 * ConvertPasswordToPrivateKey restores the line breaks and parses the key with SSH.NET's
 * PrivateKeyFile. Construction, loading and SetData all end in DoAssertValid, which enforces the
 * length caps and, for keys, the encoded form. Save mirrors the stream constructor field by field.
 */
using System;
using System.IO;
using Renci.SshNet;

using Pelreto.Shared;
using Pelreto.Shared.Context;
using Pelreto.Shared.ErrorHandling;
using Pelreto.Shared.Streaming;

namespace Pelreto.BackupExpert.Data
{
	internal sealed class SftpServer : SettingsNamedObject
	{
		private const ushort minVersion = 0x100;
		/// <summary>
		/// Versions 0x100 and 0x101 are both accepted and read with the same field layout. Save
		/// always writes 0x101.
		/// </summary>
		private const ushort maxVersion = 0x101;

		internal const int MaxLen_ServerUrl = 16 * Extensions.KB; // len
		internal const int MaxLen_UserName = 4 * Extensions.KB; // len
		/// <summary>
		/// The password cap is much larger than the other caps because the field may hold an
		/// encoded private key.
		/// </summary>
		internal const int MaxLen_UserPassword = 256 * Extensions.KB; // len

		/// <summary>
		/// This token replaces each line break when a private key is stored as a single-line
		/// password.
		/// </summary>
		internal const string cstrPrivateKeyNewLine = @"-N**#990E4372A94C4B6490411E50285B9CD66136E7F278B1466F995E505CDD40D961#**L-";
		/// <summary>
		/// This prefix marks UserPassword as an encoded private key. IsPasswordAPrivateKey tests
		/// for it and ConvertPasswordToPrivateKey strips it.
		/// </summary>
		private const string cstrPrivateKeyPrefix = @"{500F9F2F-A725-46E5-B37F-3E39AAD8A2BB}{284F05AD-44AC-40AD-8A49-1C2ACC6FACB1}";


		internal readonly string ServerUrl;
		/// <summary>
		/// The port is stored and compared as given, and AssertValid puts no range on it.
		/// </summary>
		internal readonly int ServerPort;
		internal readonly string UserName;
		internal readonly string UserPassword;
		/// <summary>
		/// When true, UserPassword must be in the encoded key form, which AssertValid checks.
		/// </summary>
		internal readonly bool IsPrivateKey = false;
		internal readonly bool IsCaseSensitive = false;
		internal readonly bool AcceptsBackSlashToo = false;


		// Constructors and standard functions

		internal SftpServer(IdManager idManager,
							string _name, string _description,
							string _serverUrl, int _serverPort, string _userName, string _userPassword, bool _isPrivateKey, bool _isCaseSensitive, bool _acceptsBackSlashToo)
			: base(idManager, SettingsNamedObjectType.TargetSftpServer, _name, _description, DefaultGroups)
		{
			this.ServerUrl = _serverUrl;
			this.ServerPort = _serverPort;
			this.UserName = _userName;
			this.UserPassword = _userPassword;
			this.IsPrivateKey = _isPrivateKey;
			this.IsCaseSensitive = _isCaseSensitive;
			this.AcceptsBackSlashToo = _acceptsBackSlashToo;

			DoAssertValid();
		}


		private SftpServer(SftpServer _original)
			: base(_original)
		{
			this.ServerUrl = _original.ServerUrl;
			this.ServerPort = _original.ServerPort;
			this.UserName = _original.UserName;
			this.UserPassword = _original.UserPassword;
			this.IsPrivateKey = _original.IsPrivateKey;
			this.IsCaseSensitive = _original.IsCaseSensitive;
			this.AcceptsBackSlashToo = _original.AcceptsBackSlashToo;

			DoAssertValid();
		}

		internal SftpServer(Stream stream, StreamUtil streamUtil, FilePos pos)
			: base(stream, streamUtil, pos)
		{
			// Read
			ushort version = streamUtil.ReadUShort(stream);
			ShipAssert.TestContent(version >= minVersion && version <= maxVersion, "SftpServer: Unsupported version.", pos);

			this.ServerUrl = streamUtil.ReadString(stream);
			this.ServerPort = streamUtil.ReadInt(stream);
			this.UserName = streamUtil.ReadString(stream);
			this.UserPassword = streamUtil.ReadString(stream);
			this.IsPrivateKey = streamUtil.ReadBool(stream);
			this.IsCaseSensitive = streamUtil.ReadBool(stream);
			this.AcceptsBackSlashToo = streamUtil.ReadBool(stream);

			ulong prevFlags = streamUtil.ReadULong(stream);
			ulong nextFlags = streamUtil.ReadULong(stream);
			// Both reserved words must read as zero, matching what Save writes.
			ShipAssert.TestCode(prevFlags == 0 && nextFlags == 0, "AAQJ");

			// Correct entries
			Util.EmptyStringIfTooLong(ref this.ServerUrl, MaxLen_ServerUrl);
			// Loaded strings are corrected to their caps before validation. A private-key password
			// is not re-encoded here, so the IsPrivateKey check below applies to the stored text
			// as it is.
			Util.EmptyStringIfTooLong(ref this.UserName, MaxLen_UserName);
			Util.EmptyStringIfTooLong(ref this.UserPassword, MaxLen_UserPassword);

			DoAssertValid();
		}


		private SftpServer(SftpServer _original,
						   string _name, string _description,
						   string _serverUrl, int _serverPort, string _userName, string _userPassword, bool _isPrivateKey, bool _isCaseSensitive, bool _acceptsBackSlashToo)
			: base(_original, _name, _description, _original.Groups)
		{
			this.ServerUrl = _serverUrl;
			this.ServerPort = _serverPort;
			this.UserName = _userName;
			this.UserPassword = _userPassword;
			this.IsPrivateKey = _isPrivateKey;
			this.IsCaseSensitive = _isCaseSensitive;
			this.AcceptsBackSlashToo = _acceptsBackSlashToo;

			DoAssertValid();
		}


		// Smart constructors
		protected override void AssertValid()
		{
			ShipAssert.TestCode(Util.IsIdValid(Name, 1) && ServerUrl.SafeLength() <= MaxLen_ServerUrl && UserName.SafeLength() <= MaxLen_UserName && UserPassword.SafeLength() <= MaxLen_UserPassword, "AAQI");

			// With IsPrivateKey set, raw key text or a plain password fails here. Callers must
			// pass the output of PrivateKeyToPassword.
			if (IsPrivateKey)
				ShipAssert.TestCode(IsPasswordAPrivateKey(this.UserPassword), "AAQH");
		}



		internal SftpServer SetData(string _name, string _description,
									string _serverUrl, int _serverPort, string _userName, string _userPassword, bool _isPrivateKey, bool _isCaseSensitive, bool _acceptsBackSlashToo)
		{
			// The port is compared first, then the strings ordinally and then the switches. Full
			// equality returns this; otherwise a new validated instance is returned.
			if
			(
				   this.ServerPort == _serverPort
				&& string.Equals(this.Name, _name, StringComparison.Ordinal)
				&& string.Equals(this.Description, _description, StringComparison.Ordinal)

				&& string.Equals(this.ServerUrl, _serverUrl, StringComparison.Ordinal)
				&& string.Equals(this.UserName, _userName, StringComparison.Ordinal)
				&& string.Equals(this.UserPassword, _userPassword, StringComparison.Ordinal)
				&& Util.EqualsBool(this.IsPrivateKey, _isPrivateKey)
				&& Util.EqualsBool(this.IsCaseSensitive, _isCaseSensitive)
				&& Util.EqualsBool(this.AcceptsBackSlashToo, _acceptsBackSlashToo)
			)
				return this;
			return new SftpServer(this, _name, _description, _serverUrl, _serverPort, _userName, _userPassword, _isPrivateKey, _isCaseSensitive, _acceptsBackSlashToo); // Change overrides everything and reassert rules
		}

		internal bool Equals(SftpServer other)
		{
			if (ReferenceEquals(this, other)) return true;
			return
				EqualsBase(other)

				&& string.Equals(this.ServerUrl, other.ServerUrl, StringComparison.Ordinal)
				&& this.ServerPort == other.ServerPort
				&& string.Equals(this.UserName, other.UserName, StringComparison.Ordinal)
				&& string.Equals(this.UserPassword, other.UserPassword, StringComparison.Ordinal)
				&& Util.EqualsBool(this.IsPrivateKey, other.IsPrivateKey)
				&& Util.EqualsBool(this.IsCaseSensitive, other.IsCaseSensitive)
				&& Util.EqualsBool(this.AcceptsBackSlashToo, other.AcceptsBackSlashToo);
		}


		// Save

		internal override void Save(Stream stream, StreamUtil streamUtil)
		{
			base.Save(stream, streamUtil);

			streamUtil.WriteUShort(stream, maxVersion);

			streamUtil.WriteString(stream, this.ServerUrl);
			streamUtil.WriteInt(stream, this.ServerPort);
			streamUtil.WriteString(stream, this.UserName);
			streamUtil.WriteString(stream, this.UserPassword);
			streamUtil.WriteBool(stream, this.IsPrivateKey);
			streamUtil.WriteBool(stream, this.IsCaseSensitive);
			streamUtil.WriteBool(stream, this.AcceptsBackSlashToo);

			// Flags
			streamUtil.WriteULong(stream, 0);
			streamUtil.WriteULong(stream, 0);
		}


		// Support functions
		internal static string PrivateKeyToPassword(string pkey)
		{
			// Rejects null and any key that already contains the marker, because the marker would
			// turn into an extra line break when the key is converted back.
			ShipAssert.TestCode(pkey != null && pkey.IndexOf(cstrPrivateKeyNewLine, StringComparison.Ordinal) < 0, "AAQG");
			// CRLF is replaced first so each pair becomes a single marker, and lone LF and CR are
			// replaced after that. For example, "A\r\nB\nC" becomes prefix + "A" + marker + "B" +
			// marker + "C", which converts back to "A\r\nB\r\nC".
			return cstrPrivateKeyPrefix + pkey.Replace("\r\n", cstrPrivateKeyNewLine).Replace("\n", cstrPrivateKeyNewLine).Replace("\r", cstrPrivateKeyNewLine);
		}

		/// <summary>
		/// The encoded form contains no CR or LF at all and starts with the prefix, so key text
		/// that still has line breaks is rejected.
		/// </summary>
		internal static bool IsPasswordAPrivateKey(string password) => password != null && password.IndexOf('\r') < 0 && password.IndexOf('\n') < 0 && password.StartsWith(cstrPrivateKeyPrefix, StringComparison.Ordinal);

		/// <summary>
		/// Returns null when IsPrivateKey is false; otherwise it returns the key parsed from
		/// UserPassword.
		/// </summary>
		internal PrivateKeyFile GetPrivateKeyIfSet()
		{
			if (!IsPrivateKey)
				return null;
			return ConvertPasswordToPrivateKey(UserPassword);
		}

		internal static PrivateKeyFile ConvertPasswordToPrivateKey(string password)
		{
			ShipAssert.TestCode(IsPasswordAPrivateKey(password), "AAQF");

			// The capacity argument is only an initial size, and the MemoryStream grows to fit the
			// key text.
			using (MemoryStream stream = new MemoryStream(MaxLen_UserName))
			{
				// Disposing the writer flushes the text into the stream. leaveOpen keeps the
				// MemoryStream usable afterwards.
				using (StreamWriter writer = new StreamWriter(stream, System.Text.Encoding.UTF8, MaxLen_Description, leaveOpen: true)) // writer.Dispose() == Warning CA1513
					writer.Write(password.Substring(cstrPrivateKeyPrefix.Length).Replace(cstrPrivateKeyNewLine, "\r\n")); // PEM (base 64) encoding is from ascii (7 bit) characters by specs, so this is 100 % correct
				// Rewinds the stream so PrivateKeyFile reads the key from its first byte.
				stream.SetPosition(0);
				// PrivateKeyFile parses the key inside the using block, and the stream is disposed
				// once it returns.
				return new PrivateKeyFile(stream);
			}
		}
	}
}
