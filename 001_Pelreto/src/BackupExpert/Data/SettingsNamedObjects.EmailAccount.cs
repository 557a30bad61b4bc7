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
}
