/*
 * Carries single 64-bit values between processes through a named Windows mailslot. A server
 * instance creates the mailslot and polls it, and a client instance opens it for writing and
 * sends. The handle is created in the constructor or lazily on the first read or send, and a
 * failed send drops it so the next call reopens it. The role is fixed at construction, and
 * GetNextMessage and SendMessage each assert the role they need. Both ends encode the value as
 * eight little-endian bytes in one buffer that every call on the instance reuses.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Pelreto.Shared;
using Pelreto.Shared.ErrorHandling;
using Microsoft.Win32.SafeHandles;
//---------------------------------------------------------------------------------------------------------------------
namespace Pelreto.Shared
{
    internal class MailslotReInit : IDisposable
    {
        /// <summary>
        /// Prefix for local mailslot names; the constructor appends the caller's suffix to it.
        /// </summary>
        internal const string MailslotNamePrefix = @"\\.\mailslot\";
        //-------------------------------------------------------------------------------------------------------------
        private readonly byte[] buffer = new byte[8];
        //-------------------------------------------------------------------------------------------------------------
        private SafeFileHandle handle;
        internal readonly string Name;
        /// <summary>
        /// Chooses between creating the mailslot to read from it and opening an existing one to
        /// write to it.
        /// </summary>
        internal readonly bool IsServer;
        //-------------------------------------------------------------------------------------------------------------
        internal MailslotReInit(string _nameSuffix, bool _isServer, bool _createNow)
        {
            Name = MailslotNamePrefix + _nameSuffix;
            IsServer = _isServer;
            if (_createNow)
            {
                TryInitialize();
            }
        }
        //-------------------------------------------------------------------------------------------------------------
        private bool TryInitialize()
        {
            try
            {
                // Any previous handle is released first, so re-initialising never holds two
                // handles.
                _Dispose();
                if (IsServer)
                {
                    // The maximum message size is 8 bytes, matching the single ulong each message
                    // carries. A read timeout of 0 makes reads return at once instead of blocking
                    // when the mailslot is empty.
                    handle = Win32.CreateMailslotW(Name, 8u, 0u, IntPtr.Zero);
                }
                else
                {
                    // FileMode.Open fails until a server has created the mailslot. The invalid
                    // handle is then disposed in finally and the call reports false, which leaves
                    // a retry to the next SendMessage.
                    handle = Win32.CreateFileW(
                        Name,
                        Win32.EFileAccess.Write,
                        FileShare.Read,
                        IntPtr.Zero,
                        FileMode.Open,
                        FileAttributes.Normal,
                        IntPtr.Zero);
                }
            }
            catch (Exception)
            {
                _Dispose();
                throw;
            }
            finally
            {
                // Win32 failures return an invalid handle rather than throwing. Disposing it here
                // lets IsAlive, which only checks the field for non-null, report the failure.
                if (handle != null && handle.IsInvalid)
                {
                    _Dispose();
                }
            }
            return IsAlive;
        }
        //-------------------------------------------------------------------------------------------------------------
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Dispose()
        {
            _Dispose();
        }
        //-------------------------------------------------------------------------------------------------------------
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void _Dispose()
        {
            // The field is passed by ref so the helper can release the handle and also reset the
            // field that IsAlive tests.
            Util.VerySafeDispose(ref handle);
        }
        //-------------------------------------------------------------------------------------------------------------
        internal bool IsAlive
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return handle != null; }
        }
        //-------------------------------------------------------------------------------------------------------------
        internal bool GetNextMessage(out ulong ulValue)
        {
            ShipAssert.TestCode(IsServer, "ABTT");
            ulValue = 0u;
            if (handle == null)
            {
                if (!TryInitialize())
                {
                    return false;
                }
            }
            uint nextMessageSize = 0u, numberOfMessages = 0u;
            // When the mailslot is empty, GetMailslotInfo reports a next-message size other than
            // 8, so the method returns false without reading. A pending message of any size other
            // than 8 is likewise not read.
            if (!Win32.GetMailslotInfo(
                handle, IntPtr.Zero, out nextMessageSize, out numberOfMessages, IntPtr.Zero) ||
                numberOfMessages == uint.MaxValue ||
                nextMessageSize != 8u)
            {
                return false;
            }
            uint bytesRead = 0u;
            // ReadFile must deliver exactly 8 bytes; a failed or shorter read returns false with
            // ulValue left at 0.
            if (!Win32.ReadFile(handle, buffer, 8u, out bytesRead, IntPtr.Zero) || bytesRead != 8u)
            {
                return false;
            }
            // Little-endian decode: buffer bytes 01 02 00 00 00 00 00 00 give 0x0201, which is
            // 513.
            ulValue =
                ((ulong)unchecked(buffer[0u])) |
                (((ulong)unchecked(buffer[1u])) << 8) |
                (((ulong)unchecked(buffer[2u])) << 16) |
                (((ulong)unchecked(buffer[3u])) << 24) |
                (((ulong)unchecked(buffer[4u])) << 32) |
                (((ulong)unchecked(buffer[5u])) << 40) |
                (((ulong)unchecked(buffer[6u])) << 48) |
                (((ulong)unchecked(buffer[7u])) << 56);
            return true;
        }
        //-------------------------------------------------------------------------------------------------------------
        internal bool SendMessage(ulong ulValue)
        {
            ShipAssert.TestCode(!IsServer, "ABTS");
            if (handle == null)
            {
                if (!TryInitialize())
                {
                    return false;
                }
            }
            // Little-endian encode, the inverse of the decode in GetNextMessage: 513 (0x0201)
            // becomes bytes 01 02 followed by six zeros. The narrowing casts before shifting give
            // the same bytes as shifting the full ulong.
            unchecked
            {
                buffer[0u] = (byte)ulValue;
                buffer[1u] = (byte)(((ushort)ulValue) >> 8);
                buffer[2u] = (byte)(((uint)ulValue) >> 16);
                buffer[3u] = (byte)(((uint)ulValue) >> 24);
                buffer[4u] = (byte)(ulValue >> 32);
                buffer[5u] = (byte)(ulValue >> 40);
                buffer[6u] = (byte)(ulValue >> 48);
                buffer[7u] = (byte)(ulValue >> 56);
            }
            uint bytesWritten = 0u;
            // A failed or short write releases the handle, so the next SendMessage reopens the
            // mailslot, for example after the server has recreated it.
            if (!Win32.WriteFile(handle, buffer, 8u, out bytesWritten, IntPtr.Zero) || bytesWritten != 8u)
            {
                // handle !=null && handle.IsInvalid==false
                _Dispose();
                return false;
            }
            return true;
        }
        //-------------------------------------------------------------------------------------------------------------
    }
}
//---------------------------------------------------------------------------------------------------------------------
