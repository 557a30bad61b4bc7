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
}
