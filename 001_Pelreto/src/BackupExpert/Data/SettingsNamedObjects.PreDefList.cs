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
