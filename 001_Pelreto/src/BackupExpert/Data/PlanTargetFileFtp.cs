using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Pelreto.Shared.Context;
using Pelreto.Shared.ErrorHandling;
using Pelreto.Shared.Streaming;
using Pelreto.Shared.FileSystem;
using Pelreto.Shared;

namespace Pelreto.BackupExpert.Data
{
	internal sealed class EmailAccount : SettingsNamedObject
	{
		private const UInt16 minVersion = 0x0100;
		private const UInt16 maxVersion = 0x0100;

		internal enum AccountType : byte
		{
			_INVALID = 0,

			Windows = 1,
			SMTP = 2,
			Oauth2 = 3,

			SendGrid = 4,
			MailJet = 5,

			_COUNT,
		}
		internal enum Oauth2Host : UInt16
		{
			_INVALID = 0,

			Google = 1,
			Yahoo = 2,
			MsLive = 3,
			Other = 4,

			_COUNT,
		}

		internal readonly AccountType EmailType;
		internal readonly Oauth2Host OAuth2Host;
		internal readonly string Server;
		internal readonly Int32 Port;
		internal readonly string Username;
		internal readonly string UserEmail;
		internal readonly string UserDisplayName;
		internal readonly string Password;
		internal readonly string OAuth2Reserved1;
		internal readonly string OAuth2Reserved2;
		internal readonly bool UseSsl;

		internal const Int32 MaxLen_Server = 4096;
		internal const Int32 MaxLen_Username = 4096;
		internal const Int32 MaxLen_UserEmail = 4096;
		internal const Int32 MaxLen_UserDisplayName = 1024;
		internal const Int32 MaxLen_Password = 4096;
		internal const Int32 MaxLen_OAuth2Reserved1 = 4096;
		internal const Int32 MaxLen_OAuth2Reserved2 = 4096;

		internal EmailAccount(IdManager idManager, string _name, string _description,
			AccountType _emailType,
			Oauth2Host _oAuth2Host, string _server, Int32 _port, string _username, string _userEmail, string _userDisplayName, string _password, string _oAuth2Reserved1, string _oAuth2Reserved2,
			bool _useSsl)
			: base(idManager, SettingsNamedObjectType.TargetEmailAccount, _name, _description, DefaultGroups)
		{
			EmailType = _emailType;
			OAuth2Host = _oAuth2Host;
			Server = _server;
			Port = _port;
			Username = _username;
			UserEmail = _userEmail;
			UserDisplayName = _userDisplayName;
			Password = _password;
			OAuth2Reserved1 = _oAuth2Reserved1;
			OAuth2Reserved2 = _oAuth2Reserved2;
			UseSsl = _useSsl;

			DoAssertValid();
		}
		private EmailAccount(EmailAccount _original)
			: base(_original)
		{
			EmailType = _original.EmailType;
			OAuth2Host = _original.OAuth2Host;
			Server = _original.Server;
			Port = _original.Port;
			Username = _original.Username;
			UserEmail = _original.UserEmail;
			UserDisplayName = _original.UserDisplayName;
			Password = _original.Password;
			OAuth2Reserved1 = _original.OAuth2Reserved1;
			OAuth2Reserved2 = _original.OAuth2Reserved2;
			UseSsl = _original.UseSsl;

			DoAssertValid();
		}
		/// <summary>
		/// Reads the fields in exactly the order Save writes them. Any change to one side must be
		/// mirrored in the other, and a new field layout needs a higher maxVersion.
		/// </summary>
		internal EmailAccount(Stream stream, StreamUtil streamUtil, FilePos pos)
			: base(stream, streamUtil, pos)
		{
			UInt16 version = streamUtil.ReadUShort(stream);
			ShipAssert.TestContent(version >= minVersion && version <= maxVersion, "EmailAccount: Unsupported version.", pos);

			// Stored as a 16-bit value for layout reasons but kept in a byte enum, so only the low
			// byte is used.
			EmailType = (AccountType)(Byte)streamUtil.ReadUShort(stream);
			OAuth2Host = (Oauth2Host)streamUtil.ReadUShort(stream);
			Server = streamUtil.ReadString(stream);
			Port = streamUtil.ReadInt(stream);
			Username = streamUtil.ReadString(stream);
			UserEmail = streamUtil.ReadString(stream);
			UserDisplayName = streamUtil.ReadString(stream);
			Password = streamUtil.ReadString(stream);
			OAuth2Reserved1 = streamUtil.ReadString(stream);
			OAuth2Reserved2 = streamUtil.ReadString(stream);
			UseSsl = streamUtil.ReadBool(stream);

			// Two 64-bit slots kept for later fields. They are always written as zero, so any
			// other value here means the data does not match this layout.
			UInt64 reserved1 = streamUtil.ReadULong(stream);
			UInt64 reserved2 = streamUtil.ReadULong(stream);
			ShipAssert.TestCode(reserved1 == 0 && reserved2 == 0, "AAOL");

			// Over-long strings from the stream are emptied rather than rejected, so a damaged
			// entry still loads and passes the length checks in AssertValid.
			Util.EmptyStringIfTooLong(ref Server, MaxLen_Server);
			Util.EmptyStringIfTooLong(ref Username, MaxLen_Username);
			Util.EmptyStringIfTooLong(ref UserEmail, MaxLen_UserEmail);
			Util.EmptyStringIfTooLong(ref UserDisplayName, MaxLen_UserDisplayName);
			Util.EmptyStringIfTooLong(ref Password, MaxLen_Password);
			Util.EmptyStringIfTooLong(ref OAuth2Reserved1, MaxLen_OAuth2Reserved1);
			Util.EmptyStringIfTooLong(ref OAuth2Reserved2, MaxLen_OAuth2Reserved2);

			DoAssertValid();
		}
		private EmailAccount(EmailAccount _original,
			string _name, string _description,
			AccountType _emailType,
			Oauth2Host _oAuth2Host, string _server, Int32 _port, string _username, string _userEmail, string _userDisplayName, string _password, string _oauth2Reserved1, string _oauth2Reserved2,
			bool _useSsl)
			: base(_original, _name, _description, _original.Groups)
		{
			EmailType = _emailType;
			OAuth2Host = _oAuth2Host;
			Server = _server;
			Port = _port;
			Username = _username;
			UserEmail = _userEmail;
			UserDisplayName = _userDisplayName;
			Password = _password;
			OAuth2Reserved1 = _oauth2Reserved1;
			OAuth2Reserved2 = _oauth2Reserved2;
			UseSsl = _useSsl;

			DoAssertValid();
		}

		#region AssertValid
		/// <summary>
		/// Lengths are only checked against their maxima. Null strings count as length zero through
		/// SafeLength, and the name must pass the id check.
		/// </summary>
		protected override void AssertValid()
		{
			ShipAssert.TestCode(
				Util.IsIdValid(Name, 1) &&
				Server.SafeLength() <= MaxLen_Server &&
				Username.SafeLength() <= MaxLen_Username &&
				UserEmail.SafeLength() <= MaxLen_UserEmail &&
				UserDisplayName.SafeLength() <= MaxLen_UserDisplayName &&
				Password.SafeLength() <= MaxLen_Password &&
				OAuth2Reserved1.SafeLength() <= MaxLen_OAuth2Reserved1 &&
				OAuth2Reserved2.SafeLength() <= MaxLen_OAuth2Reserved2 &&
				Port >= 0,
				"AABC");
		}
		#endregion

		/// <summary>
		/// Returns this unchanged when every value matches, so callers can spot a no-op edit by
		/// reference. Otherwise it builds a new copy that keeps the original's groups.
		/// </summary>
		internal EmailAccount SetData(string _name, string _description,
			AccountType _emailType,
			Oauth2Host _oAuth2Host, string _server, Int32 _port, string _username, string _userEmail, string _userDisplayName, string _password, string _oauth2Reserved1, string _oauth2Reserved2,
			bool _useSsl)
		{
			if (EmailType == _emailType &&
				OAuth2Host == _oAuth2Host &&
				Port == _port &&
				UseSsl == _useSsl &&
				String.Equals(Name, _name, StringComparison.Ordinal) &&
				String.Equals(Description, _description, StringComparison.Ordinal) &&
				String.Equals(Server, _server, StringComparison.Ordinal) &&
				String.Equals(Username, _username, StringComparison.Ordinal) &&
				String.Equals(UserEmail, _userEmail, StringComparison.Ordinal) &&
				String.Equals(UserDisplayName, _userDisplayName, StringComparison.Ordinal) &&
				String.Equals(Password, _password, StringComparison.Ordinal) &&
				String.Equals(OAuth2Reserved1, _oauth2Reserved1, StringComparison.Ordinal) &&
				String.Equals(OAuth2Reserved2, _oauth2Reserved2, StringComparison.Ordinal))
			{
				return this;
			}

			return new EmailAccount(this, _name, _description,
				_emailType,
				_oAuth2Host, _server, _port, _username, _userEmail, _userDisplayName, _password, _oauth2Reserved1, _oauth2Reserved2,
				_useSsl);
		}
		/// <summary>
		/// The reference check is a shortcut only. Every field, including the password, is compared
		/// ordinally.
		/// </summary>
		internal bool Equals(EmailAccount other)
		{
			if ((Object)this == (Object)other)
				return true;

			return EqualsBase(other) &&
				EmailType == other.EmailType &&
				OAuth2Host == other.OAuth2Host &&
				String.Equals(Server, other.Server, StringComparison.Ordinal) &&
				Port == other.Port &&
				String.Equals(Username, other.Username, StringComparison.Ordinal) &&
				String.Equals(UserEmail, other.UserEmail, StringComparison.Ordinal) &&
				String.Equals(UserDisplayName, other.UserDisplayName, StringComparison.Ordinal) &&
				String.Equals(Password, other.Password, StringComparison.Ordinal) &&
				String.Equals(OAuth2Reserved1, other.OAuth2Reserved1, StringComparison.Ordinal) &&
				String.Equals(OAuth2Reserved2, other.OAuth2Reserved2, StringComparison.Ordinal) &&
				Util.EqualsBool(UseSsl, other.UseSsl);
		}

		internal override void Save(Stream stream, StreamUtil streamUtil)
		{
			base.Save(stream, streamUtil);
			// Always writes the newest version, whatever version was read.
			streamUtil.WriteUShort(stream, maxVersion);

			// Written as a 16-bit value to match the read in the stream constructor.
			streamUtil.WriteUShort(stream, (byte)EmailType);
			streamUtil.WriteUShort(stream, (UInt16)OAuth2Host);
			streamUtil.WriteString(stream, Server);
			streamUtil.WriteInt(stream, Port);
			streamUtil.WriteString(stream, Username);
			streamUtil.WriteString(stream, UserEmail);
			streamUtil.WriteString(stream, UserDisplayName);
			streamUtil.WriteString(stream, Password);
			streamUtil.WriteString(stream, OAuth2Reserved1);
			streamUtil.WriteString(stream, OAuth2Reserved2);
			streamUtil.WriteBool(stream, UseSsl);

			// The reserved slots the reader requires to be zero.
			streamUtil.WriteULong(stream, 0);
			streamUtil.WriteULong(stream, 0);
		}

		#region Special functions
		internal bool IsSpecial_SendGrid
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			get { return EmailType == AccountType.SendGrid; }
		}
		internal bool IsSpecial_MailJet
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			get { return EmailType == AccountType.MailJet; }
		}
		#endregion
	}
	internal sealed class FtpConnection : SettingsNamedObject
	{
		private const UInt16 minVersion = 0x0100;
		private const UInt16 maxVersion = 0x0101;

		internal readonly string Server;
		internal readonly Int32 Port;
		internal readonly string Username;
		internal readonly string Password;

		internal readonly bool IsCaseSensitive;
		internal readonly bool AcceptsBackSlashToo;
		internal readonly bool UsePassive;
		internal readonly bool UseSsl;
		internal readonly bool Binary;

		internal const Int32 MaxLen_Server = 4096;
		internal const Int32 MaxLen_Username = 4096;
		internal const Int32 MaxLen_Password = 4096;

		internal FtpConnection(IdManager idManager, string _name, string _description,
			string _server, Int32 _port, string _username, string _password,
			bool _isCaseSensitive, bool _acceptsBackSlashToo,
			bool _usePassive, bool _useSsl, bool _binary)
			: base(idManager, SettingsNamedObjectType.TargetFtpConnection, _name, _description, DefaultGroups)
		{
			Server = _server;
			Port = _port;
			Username = _username;
			Password = _password;

			IsCaseSensitive = _isCaseSensitive;
			AcceptsBackSlashToo = _acceptsBackSlashToo;
			UsePassive = _usePassive;
			UseSsl = _useSsl;
			Binary = _binary;

			DoAssertValid();
		}
		private FtpConnection(FtpConnection _original)
			: base(_original)
		{
			Server = _original.Server;
			Port = _original.Port;
			Username = _original.Username;
			Password = _original.Password;

			IsCaseSensitive = _original.IsCaseSensitive;
			AcceptsBackSlashToo = _original.AcceptsBackSlashToo;
			UsePassive = _original.UsePassive;
			UseSsl = _original.UseSsl;
			Binary = _original.Binary;

			DoAssertValid();
		}
		/// <summary>
		/// The layout is the same for versions 0x0100 and 0x0101 as read here, so both load through
		/// one path.
		/// </summary>
		internal FtpConnection(Stream stream, StreamUtil streamUtil, FilePos pos)
			: base(stream, streamUtil, pos)
		{
			UInt16 version = streamUtil.ReadUShort(stream);
			ShipAssert.TestContent(version >= minVersion && version <= maxVersion, "FtpConnection: Unsupported version.", pos);

			// Field order must stay in step with Save.
			Server = streamUtil.ReadString(stream);
			Port = streamUtil.ReadInt(stream);
			Username = streamUtil.ReadString(stream);
			Password = streamUtil.ReadString(stream);

			IsCaseSensitive = streamUtil.ReadBool(stream);
			AcceptsBackSlashToo = streamUtil.ReadBool(stream);
			UsePassive = streamUtil.ReadBool(stream);
			UseSsl = streamUtil.ReadBool(stream);
			Binary = streamUtil.ReadBool(stream);

			UInt64 reserved1 = streamUtil.ReadULong(stream);
			UInt64 reserved2 = streamUtil.ReadULong(stream);
			ShipAssert.TestCode(reserved1 == 0 && reserved2 == 0, "AAOM");

			// Over-long values become empty so loading does not fail on them.
			Util.EmptyStringIfTooLong(ref Server, MaxLen_Server);
			Util.EmptyStringIfTooLong(ref Username, MaxLen_Username);
			Util.EmptyStringIfTooLong(ref Password, MaxLen_Password);

			DoAssertValid();
		}
		private FtpConnection(FtpConnection _original,
			string _name, string _description,
			string _server, Int32 _port, string _username, string _password,
			bool _isCaseSensitive, bool _acceptsBackSlashToo,
			bool _usePassive, bool _useSsl, bool _binary)
			: base(_original, _name, _description, _original.Groups)
		{
			Server = _server;
			Port = _port;
			Username = _username;
			Password = _password;

			IsCaseSensitive = _isCaseSensitive;
			AcceptsBackSlashToo = _acceptsBackSlashToo;
			UsePassive = _usePassive;
			UseSsl = _useSsl;
			Binary = _binary;

			DoAssertValid();
		}

		#region AssertValid
		protected override void AssertValid()
		{
			ShipAssert.TestCode(
				Util.IsIdValid(Name, 1) &&
				Server.SafeLength() <= MaxLen_Server &&
				Username.SafeLength() <= MaxLen_Username &&
				Password.SafeLength() <= MaxLen_Password &&
				Port >= 0,
				"AABD");
		}
		#endregion

		/// <summary>
		/// Returns this when nothing changed, and a new copy with the original's groups otherwise.
		/// </summary>
		internal FtpConnection SetData(string _name, string _description,
			string _server, Int32 _port, string _username, string _password,
			bool _isCaseSensitive, bool _acceptsBackSlashToo,
			bool _usePassive, bool _useSsl, bool _binary)
		{
			if (
				Port == _port &&
				Util.EqualsBool(IsCaseSensitive, _isCaseSensitive) &&
				Util.EqualsBool(AcceptsBackSlashToo, _acceptsBackSlashToo) &&
				Util.EqualsBool(UsePassive, _usePassive) &&
				Util.EqualsBool(UseSsl, _useSsl) &&
				Util.EqualsBool(Binary, _binary) &&
				String.Equals(Name, _name, StringComparison.Ordinal) &&
				String.Equals(Description, _description, StringComparison.Ordinal) &&
				String.Equals(Server, _server, StringComparison.Ordinal) &&
				String.Equals(Username, _username, StringComparison.Ordinal) &&
				String.Equals(Password, _password, StringComparison.Ordinal))
			{
				return this;
			}

			return new FtpConnection(this,
				_name, _description,
				_server, _port, _username, _password,
				_isCaseSensitive, _acceptsBackSlashToo,
				_usePassive, _useSsl, _binary);
		}
		internal bool Equals(FtpConnection other)
		{
			if ((Object)this == (Object)other)
				return true;

			return EqualsBase(other) &&
				String.Equals(Server, other.Server, StringComparison.Ordinal) &&
				Port == other.Port &&
				String.Equals(Username, other.Username, StringComparison.Ordinal) &&
				String.Equals(Password, other.Password, StringComparison.Ordinal) &&
				Util.EqualsBool(IsCaseSensitive, other.IsCaseSensitive) &&
				Util.EqualsBool(AcceptsBackSlashToo, other.AcceptsBackSlashToo) &&
				Util.EqualsBool(UsePassive, other.UsePassive) &&
				Util.EqualsBool(UseSsl, other.UseSsl) &&
				Util.EqualsBool(Binary, other.Binary);
		}

		internal override void Save(Stream stream, StreamUtil streamUtil)
		{
			base.Save(stream, streamUtil);
			// Saving always stamps 0x0101, so a file loaded as 0x0100 is upgraded on its next
			// save.
			streamUtil.WriteUShort(stream, maxVersion);

			streamUtil.WriteString(stream, Server);
			streamUtil.WriteInt(stream, Port);
			streamUtil.WriteString(stream, Username);
			streamUtil.WriteString(stream, Password);

			streamUtil.WriteBool(stream, IsCaseSensitive);
			streamUtil.WriteBool(stream, AcceptsBackSlashToo);
			streamUtil.WriteBool(stream, UsePassive);
			streamUtil.WriteBool(stream, UseSsl);
			streamUtil.WriteBool(stream, Binary);

			streamUtil.WriteULong(stream, 0);
			streamUtil.WriteULong(stream, 0);
		}

		internal static Uri BuildUri(
			string server, Int32 port, string filePath,
			bool useSsl,
			bool isCaseSensitive, bool acceptsBackSlashToo)
		{
			if (!server.StartsWith("ftp://", StringComparison.OrdinalIgnoreCase))
			{
				if (server.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
					server = server.Substring("http://".Length);
				else if (server.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
					server = server.Substring("https://".Length);

				server = "ftp://" + server;
			}

			if (port >= 0)
				server += ":" + port.ToStringInvariant();

			// A null or empty path yields the bare server address with no trailing slash.
			if (!String.IsNullOrEmpty(filePath))
			{
				filePath = UrlEncodeFtpSubPath(filePath, isCaseSensitive, acceptsBackSlashToo);
				server += "/" + filePath;
			}

			return new Uri(server, UriKind.Absolute);
		}
		/// <summary>
		/// Encodes each path segment on its own so the separators stay literal while spaces, '#',
		/// '?' and the like inside names are escaped.
		/// </summary>
		private static string UrlEncodeFtpSubPath(string subPath, bool isCaseSensitive, bool acceptsBackSlashToo)
		{
			PathUtil pathUtil = PathUtil.CloudGeneric(isCaseSensitive, acceptsBackSlashToo);

			// Separators are normalised first so the split below sees only the separators this
			// path style knows.
			subPath = pathUtil.FixSubPath(subPath);

			if (pathUtil.GetIndexOfFirstSeparator(subPath, 0) >= 0)
			{
				string[] subPathParts = subPath.Split(pathUtil.GetSepArray());
				// Room for half again the input length, since escaping makes the text grow.
				System.Text.StringBuilder sb = new System.Text.StringBuilder(subPath.Length * 3 / 2);
				for (Int32 i = 0; i < subPathParts.Length; ++i)
				{
					string tmp = WebUtility.UrlEncode(subPathParts[i]);
					// Empty segments are dropped, so leading, trailing or doubled separators
					// collapse: "/a//b/" becomes "a/b".
					if (!String.IsNullOrEmpty(tmp))
					{
						// The main separator goes only between kept segments, never at the start.
						if (sb.Length > 0)
							sb.Append(pathUtil.SepMainChar);

						sb.Append(tmp);
					}
				}
				subPath = sb.ToString();
			}
			else
			{
				subPath = WebUtility.UrlEncode(subPath);
			}

			// WebUtility.UrlEncode turns spaces into '+', which in an FTP path would be a literal
			// plus. Since a real '+' was already escaped to "%2B", every '+' left here is a space:
			// "a b/c" gives "a+b/c" and then "a%20b/c".
			subPath = subPath.Replace("+", "%20");

			return subPath;
		}
	}
	internal sealed class PreDefList : SettingsNamedObject
	{
		private const UInt16 minVersion = 0x0100;
		private const UInt16 maxVersion = 0x0100;

		internal readonly RoArr<string> Values;

		internal const Int32 MaxLen_List = 1048576;
		internal const Int32 MaxLen_ListItem = 1048576;

		internal PreDefList(IdManager idManager, string _name, string _description,
			RoArr<string> _values)
			: base(idManager, SettingsNamedObjectType.PreDefList, _name, _description, DefaultGroups)
		{
			Values = _values;

			DoAssertValid();
		}
		private PreDefList(PreDefList _original)
			: base(_original)
		{
			Values = _original.Values;

			DoAssertValid();
		}
		internal PreDefList(Stream stream, StreamUtil streamUtil, FilePos pos)
			: base(stream, streamUtil, pos)
		{
			UInt16 version = streamUtil.ReadUShort(stream);
			ShipAssert.TestContent(version >= minVersion && version <= maxVersion, "PreDefList: Unsupported version.", pos);

			// In this type the reserved slots come before the list, unlike the other two types,
			// and Save keeps the same order.
			UInt64 reserved1 = streamUtil.ReadULong(stream);
			UInt64 reserved2 = streamUtil.ReadULong(stream);
			ShipAssert.TestCode(reserved1 == 0 && reserved2 == 0, "AAOT");

			// A zero or negative count gives an empty list.
			Int32 n = streamUtil.ReadInt(stream);
			if (n <= 0)
			{
				Values = RoArrs<string>.Empty;
			}
			else
			{
				// The starting capacity is capped so a huge count read from the stream cannot
				// force a huge allocation.
				List<string> l = new List<string>(Math.Min(n, MaxLen_List));
				for (Int32 i = 0; i < n; ++i)
				{
					// Every item is still read even if it is going to be dropped, so the stream
					// stays positioned for whatever follows. Items past MaxLen_List and items over
					// MaxLen_ListItem characters are skipped.
					string s = streamUtil.ReadString(stream);
					if (l.Count < MaxLen_List && s.Length <= MaxLen_ListItem)
						l.Add(s);
				}
				Values = new RoArr<string>(l);
			}

			DoAssertValid();
		}
		private PreDefList(PreDefList _original,
			string _name, string _description,
			RoArr<string> _values)
			: base(_original, _name, _description, _original.Groups)
		{
			Values = _values;

			DoAssertValid();
		}

		#region AssertValid
		/// <summary>
		/// A null Values is allowed and skips the size checks. When Values is present, both the
		/// count and each item's length are bounded.
		/// </summary>
		protected override void AssertValid()
		{
			ShipAssert.TestCode(
				Util.IsIdValid(Name, 1),
				"AAOS");

			if (!Values.IsNull)
			{
				ShipAssert.TestCode(Values.Length <= MaxLen_List, "AABF");

				for (Int32 i = 0; i < Values.Length; ++i)
				{
					ShipAssert.TestCode(Values[i].SafeLength() <= MaxLen_ListItem, "AABE");
				}
			}
		}
		#endregion

		/// <summary>
		/// Two arrays count as equal when they are the same reference or match item by item. A null
		/// array matches only another null array. Any difference yields a new copy with the
		/// original's groups.
		/// </summary>
		internal PreDefList SetData(string _name, string _description,
			RoArr<string> _values)
		{
			if (String.Equals(Name, _name, StringComparison.Ordinal) &&
				String.Equals(Description, _description, StringComparison.Ordinal))
			{
				if (Values.IsNull == _values.IsNull &&
					Values.SafeLength == _values.SafeLength)
				{
					bool diff = false;
					if (!Values.IsNull && !Values.ReferenceEquals(_values))
					{
						for (Int32 i = 0; i < Values.Length; ++i)
						{
							if (!Values[i].Equals(_values[i]))
							{
								diff = true;
								break;
							}
						}
					}

					if (!diff)
						return this;
				}
			}

			return new PreDefList(this, _name, _description, _values);
		}
		/// <summary>
		/// A null list and an empty list are not equal here. Items are compared ordinally and in
		/// order.
		/// </summary>
		internal bool Equals(PreDefList other)
		{
			if ((Object)this == (Object)other)
				return true;

			if (!EqualsBase(other) ||
				!Util.EqualsBool(Values.IsNull, other.Values.IsNull) ||
				Values.SafeLength != other.Values.SafeLength)
				return false;

			if (!Values.IsNull)
			{
				for (Int32 i = 0; i < Values.Length; ++i)
				{
					if (!String.Equals(Values[i], other.Values[i], StringComparison.Ordinal))
						return false;
				}
			}

			return true;
		}

		internal override void Save(Stream stream, StreamUtil streamUtil)
		{
			base.Save(stream, streamUtil);
			streamUtil.WriteUShort(stream, maxVersion);

			streamUtil.WriteULong(stream, 0);
			streamUtil.WriteULong(stream, 0);

			// The list goes last, after the reserved slots, to match the stream constructor.
			streamUtil.WriteStringRoArr(stream, Values);
		}
	}
}
