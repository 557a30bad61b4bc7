using System;
using System.Buffers.Binary;
using System.IO;
using Pelreto.Shared.Context;
using Pelreto.Shared.ErrorHandling;

namespace Pelreto.Shared.Streaming
{
    /// <summary>
    /// Little-endian binary reader and writer of the settings, state files and stream headers.
    /// Strings and byte arrays carry an Int32 length first (-1 for null); strings are UTF-16LE
    /// and their length counts chars. A DateTime is its ticks with its kind in the top two bits.
    /// Reading past the end of the stream throws EndOfStreamException.
    /// </summary>
    internal sealed class StreamUtil
    {
        private readonly byte[] buf = new byte[16];

        #region Static conversions

        private const ulong TicksMask = 0x3FFF_FFFF_FFFF_FFFFUL;

        internal static ulong DateTimeToULong(DateTime dt)
        {
            return (ulong)dt.Ticks | ((ulong)dt.Kind << 62);
        }

        internal static DateTime ULongToDateTime(ulong value)
        {
            long ticks = (long)(value & TicksMask);
            if (ticks > DateTime.MaxValue.Ticks)
                throw new ContentException(StringLoader.GetString("Shared_StreamUtil_InvalidDate", "Invalid date."), FilePos.None);
            return new DateTime(ticks, (DateTimeKind)(value >> 62));
        }

        #endregion

        #region Raw bytes

        private byte[] ReadExact(Stream stream, int count)
        {
            byte[] b = count <= buf.Length ? buf : new byte[count];
            int done = 0;
            while (done < count)
            {
                int n = stream.Read(b, done, count - done);
                if (n <= 0)
                    throw new EndOfStreamException();
                done += n;
            }
            return b;
        }

        internal byte ReadByte(Stream stream)
        {
            int b = stream.ReadByte();
            if (b < 0)
                throw new EndOfStreamException();
            return (byte)b;
        }

        internal void WriteByte(Stream stream, byte value)
        {
            stream.WriteByte(value);
        }

        #endregion

        #region Numbers

        internal bool ReadBool(Stream stream) => ReadByte(stream) != 0;
        internal void WriteBool(Stream stream, bool value) => WriteByte(stream, value ? (byte)1 : (byte)0);

        internal short ReadShort(Stream stream) => BinaryPrimitives.ReadInt16LittleEndian(ReadExact(stream, 2));
        internal ushort ReadUShort(Stream stream) => BinaryPrimitives.ReadUInt16LittleEndian(ReadExact(stream, 2));
        internal int ReadInt(Stream stream) => BinaryPrimitives.ReadInt32LittleEndian(ReadExact(stream, 4));
        internal uint ReadUInt(Stream stream) => BinaryPrimitives.ReadUInt32LittleEndian(ReadExact(stream, 4));
        internal long ReadLong(Stream stream) => BinaryPrimitives.ReadInt64LittleEndian(ReadExact(stream, 8));
        internal ulong ReadULong(Stream stream) => BinaryPrimitives.ReadUInt64LittleEndian(ReadExact(stream, 8));

        internal void WriteShort(Stream stream, short value) { BinaryPrimitives.WriteInt16LittleEndian(buf, value); stream.Write(buf, 0, 2); }
        internal void WriteUShort(Stream stream, ushort value) { BinaryPrimitives.WriteUInt16LittleEndian(buf, value); stream.Write(buf, 0, 2); }
        internal void WriteInt(Stream stream, int value) { BinaryPrimitives.WriteInt32LittleEndian(buf, value); stream.Write(buf, 0, 4); }
        internal void WriteUInt(Stream stream, uint value) { BinaryPrimitives.WriteUInt32LittleEndian(buf, value); stream.Write(buf, 0, 4); }
        internal void WriteLong(Stream stream, long value) { BinaryPrimitives.WriteInt64LittleEndian(buf, value); stream.Write(buf, 0, 8); }
        internal void WriteULong(Stream stream, ulong value) { BinaryPrimitives.WriteUInt64LittleEndian(buf, value); stream.Write(buf, 0, 8); }

        #endregion

        #region Dates, times and versions

        internal DateTime ReadDateTime(Stream stream) => ULongToDateTime(ReadULong(stream));
        internal void WriteDateTime(Stream stream, DateTime value) => WriteULong(stream, DateTimeToULong(value));

        internal TimeSpan ReadTimeSpan(Stream stream) => new TimeSpan(ReadLong(stream));
        internal void WriteTimeSpan(Stream stream, TimeSpan value) => WriteLong(stream, value.Ticks);

        /// <summary>
        /// Four Int32: major, minor, build, revision; a missing build or revision is -1.
        /// </summary>
        internal Version ReadVersion(Stream stream)
        {
            int major = ReadInt(stream), minor = ReadInt(stream), build = ReadInt(stream), revision = ReadInt(stream);
            if (major < 0 || minor < 0)
                throw new ContentException(StringLoader.GetString("Shared_StreamUtil_InvalidVersion", "Invalid version."), FilePos.None);
            if (build < 0)
                return new Version(major, minor);
            if (revision < 0)
                return new Version(major, minor, build);
            return new Version(major, minor, build, revision);
        }

        internal void WriteVersion(Stream stream, Version value)
        {
            WriteInt(stream, value.Major);
            WriteInt(stream, value.Minor);
            WriteInt(stream, value.Build);
            WriteInt(stream, value.Revision);
        }

        #endregion

        #region Strings and arrays

        internal string ReadString(Stream stream) => ReadString(stream, int.MaxValue);

        /// <summary>
        /// A stored string longer than maxLen chars is refused before it is read.
        /// </summary>
        internal string ReadString(Stream stream, int maxLen)
        {
            int len = ReadInt(stream);
            if (len == -1)
                return null;
            if (len < 0 || len > maxLen || len > int.MaxValue / 2)
                throw new ContentException(StringLoader.GetString("Shared_StreamUtil_InvalidString", "Invalid or too long string."), FilePos.None);
            if (len == 0)
                return string.Empty;
            byte[] b = ReadExact(stream, len * 2);
            char[] chars = new char[len];
            for (int i = 0; i < len; i++)
                chars[i] = (char)BinaryPrimitives.ReadUInt16LittleEndian(new ReadOnlySpan<byte>(b, i * 2, 2));
            return new string(chars);
        }

        internal void WriteString(Stream stream, string value)
        {
            if (value == null)
            {
                WriteInt(stream, -1);
                return;
            }
            WriteInt(stream, value.Length);
            byte[] b = new byte[value.Length * 2];
            for (int i = 0; i < value.Length; i++)
                BinaryPrimitives.WriteUInt16LittleEndian(new Span<byte>(b, i * 2, 2), value[i]);
            stream.Write(b, 0, b.Length);
        }

        internal byte[] ReadByteArray(Stream stream)
        {
            int len = ReadInt(stream);
            if (len == -1)
                return null;
            if (len < 0)
                throw new ContentException(StringLoader.GetString("Shared_StreamUtil_InvalidArray", "Invalid array length."), FilePos.None);
            byte[] b = new byte[len];
            if (len > 0)
                Buffer.BlockCopy(ReadExact(stream, len), 0, b, 0, len);
            return b;
        }

        internal void WriteByteArray(Stream stream, byte[] value)
        {
            if (value == null)
            {
                WriteInt(stream, -1);
                return;
            }
            WriteInt(stream, value.Length);
            stream.Write(value, 0, value.Length);
        }

        /// <summary>
        /// An Int32 count, then each string; read back item by item with ReadInt and ReadString.
        /// </summary>
        internal void WriteStringRoArr(Stream stream, RoArr<string> values)
        {
            int n = values.Count;
            WriteInt(stream, n);
            for (int i = 0; i < n; i++)
                WriteString(stream, values[i]);
        }

        #endregion
    }
}
