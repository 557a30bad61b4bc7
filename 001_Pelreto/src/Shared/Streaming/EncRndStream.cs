/*
 * Provides a seekable, readable and writable stream whose content is stored AES-encrypted in a
 * base stream. The base stream starts with a 16-byte header holding a tag, a format version, the
 * cipher type, a reserved byte and the plain data length at offset 8. The factory methods build an
 * instance and call Initialize. Initialize either validates an existing header or writes a new
 * one, then sets up the key and four 64-bit mixing values from the IV. Reads and writes go through
 * a cache of two 1024-byte plaintext pages chosen by least recent use, and a dirty page is
 * encrypted and written back when it is evicted, flushed or disposed. Each page is encrypted on
 * its own, so any page can be read or rewritten without touching its neighbours.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Pelreto.Shared.Context;
using Pelreto.Shared.ErrorHandling;
using System.Security.Cryptography;

namespace Pelreto.Shared.Streaming
{
   internal sealed class EncRndStream : DefaultStream
   {
      /// <summary>
      /// Pages are 2^10 = 1024 bytes. Every page starts at a multiple of this in the plain data,
      /// and at that offset plus HeaderSize in the base stream.
      /// </summary>
      private const int pageSizeBitCount = 10;
      private const int pageSize = 1 << pageSizeBitCount; // be flexible
      /// <summary>
      /// Clearing the low ten bits rounds a position down to its page start, e.g. 1500 becomes
      /// 1024.
      /// </summary>
      private const ulong pageStartMask = unchecked((ulong)(~(pageSize - 1)));
      /// <summary>
      /// Number of cached plaintext slots. pageDirtyMarker keeps one bit per slot, so this must
      /// stay at most 64.
      /// </summary>
      private const int pageCount = 2; // internal stream block page count

      /// <summary>
      /// Header length, which also equals the AES block size. The code uses it both as the data
      /// offset in the base stream and for block rounding and padding.
      /// </summary>
      private const int HeaderSize = 16;
      private const byte Header0 = (byte)'E';
      private const byte Header1 = (byte)'N';
      private const byte Header2 = (byte)'C';
      private const byte Header3 = (byte)'R';
      private const byte Header4 = (byte)'W';
      /// <summary>
      /// Only version 3 is accepted on open, and MaxVersion is what a new header records.
      /// </summary>
      private const byte MinVersion = 3;
      private const byte MaxVersion = 3;

      /// <summary>
      /// Stored as one byte in the header. Initialize rejects any value that is not strictly
      /// between _INVALID and _COUNT.
      /// </summary>
      internal enum Encryption : byte
      {
         _INVALID = 0,

         AES128 = 1,
         AES192 = 2,
         AES256 = 3,

         _COUNT,
      }

      internal Encryption EncryptionType
      {
         get
         {
            return encryption;
         }
      }
      private Encryption encryption;
      private bool initialized;
      private bool leaveOpen;
      private bool ignoreFlush;
      private bool readOnly;

      /// <summary>
      /// Cached length of the base stream, so CheckFlushPage need not query the real length on
      /// every write. Debug checks compare it with the real length.
      /// </summary>
      private long estBaseLen;
      private Stream baseStream;
      private AesManaged encAlg;
      private ICryptoTransform encryptor;
      private ICryptoTransform decryptor;

      /// <summary>
      /// Position and length in plain data, not counting the header or padding. _Flush writes
      /// dataLength to header offset 8.
      /// </summary>
      private long dataPosition;
      private long dataLength;

      /// <summary>
      /// Scratch buffers for one page. During encryption tempPage1 holds the chained input and
      /// tempPage2 the ciphertext; during decryption the roles swap.
      /// </summary>
      private readonly byte[] tempPage1 = new byte[pageSize];
      private readonly byte[] tempPage2 = new byte[pageSize];

      /// <summary>
      /// Plain-data start of the page in each slot. long.MaxValue marks an empty slot that no real
      /// position falls inside.
      /// </summary>
      private readonly long[] pagePositions = new long[pageCount];
      private readonly byte[][] pageData = new byte[pageCount][];
      /// <summary>
      /// Last-use stamps taken from pageUsageIdx; the slot with the smallest stamp is evicted.
      /// </summary>
      private readonly ushort[] pageUsage = new ushort[pageCount];
      private ushort pageUsageIdx;
      /// <summary>
      /// Bit i set means slot i has changes not yet encrypted into the base stream.
      /// </summary>
      private ulong pageDirtyMarker;

      private readonly StreamUtil streamUtil = new StreamUtil();
      /// <summary>
      /// Four values packed from the 32-byte IV and mixed into the first block of each page.
      /// </summary>
      private ulong ivRnd0, ivRnd1, ivRnd2, ivRnd3;

      /// <summary>
      /// Its only constructor throws, so creating an instance always fails.
      /// </summary>
      private class IRandomAccessStream
      {
         private IRandomAccessStream()
         {
            throw new CodeException("ABDR");
         }
      }

      /// <summary>
      /// Gives every slot the empty marker and its own page buffer. The instance is unusable until
      /// Initialize has run.
      /// </summary>
      internal EncRndStream(FlowController _flowCtrl)
         :base(_flowCtrl, true, true, true, false)
      {
         for(int i = 0; i < pagePositions.Length; ++i)
         {
            pagePositions[i] = long.MaxValue;
            pageData[i] = new byte[pageSize];
         }
      }

      /// <summary>
      /// With a password, the key and the 32-byte IV are derived from it: the first two salts feed
      /// the key and the last two the IV, so the same password and salts give the same key again.
      /// Without a password both are random, which only suits a new stream. The shared EncUtil is
      /// locked for the whole call.
      /// </summary>
      internal static void GetKeyAndIV(Encryption _encryptionType, string _password,
         ulong _ulSalt1, ulong _ulSalt2, ulong _ulSalt3, ulong _ulSalt4,
         out byte[] _rgbyKey, out byte[] _rgbyIV)
      {
         EncUtil encUtil = EncUtil.Singleton;
         lock(encUtil)
         {
            if(_password != null)
            {
               _rgbyKey = encUtil.DeriveBytes(GetEncKeySize(_encryptionType), _password, _ulSalt1, _ulSalt2);
               _rgbyIV = encUtil.DeriveBytes(32, _password, _ulSalt3, _ulSalt4);
            }
            else
            {
               _rgbyKey = new byte[GetEncKeySize(_encryptionType)];
               _rgbyIV = new byte[32];
               encUtil.RandBytes(_rgbyKey);
               encUtil.RandBytes(_rgbyIV);
            }
         }
      }

      /// <summary>
      /// Each factory calls this once. For a non-empty base stream the caller passes _INVALID and
      /// the cipher is read from the header; for an empty one the caller's cipher is used and a
      /// header is written. Key and IV must be both given or both null. Any failure disposes the
      /// instance before rethrowing.
      /// </summary>
      private void Initialize(Encryption _encryptionType, Stream _stream,
         bool _leaveOpen, bool _ignoreFlush, bool _readOnly, byte[] _rgbyKey, byte[] _rgbyIV,
         string _password, ulong _ulSalt1, ulong _ulSalt2, ulong _ulSalt3, ulong _ulSalt4)
      {
         try
         {
            ShipAssert.TestCode(!initialized, "AALN");
            FilePos fp = FilePos.None;

            leaveOpen = _leaveOpen;
            ignoreFlush = _ignoreFlush;
            readOnly = _readOnly;

            baseStream = _stream;
            estBaseLen = baseStream.Length;

            // A non-empty base stream is treated as existing content and must start with a valid
            // header, so the caller cannot choose the cipher here.
            if(estBaseLen != 0)
            {
               ShipAssert.TestCode(_encryptionType == Encryption._INVALID, "AALM");
               if(streamUtil.ReadByte(baseStream) != Header0 ||
                  streamUtil.ReadByte(baseStream) != Header1 ||
                  streamUtil.ReadByte(baseStream) != Header2 ||
                  streamUtil.ReadByte(baseStream) != Header3 ||
                  streamUtil.ReadByte(baseStream) != Header4)
               {
                  throw new ContentException(StringLoader.GetString("Shared_EncStream_InvalidHeader", "Invalid header in stream."), fp); // format damage
               }
               byte bVersion = streamUtil.ReadByte(baseStream);
               if(bVersion < MinVersion || bVersion > MaxVersion)
               {
                  throw new ContentException(StringLoader.GetString("Shared_EncStream_UnsupportedVersion", "Unsupported version in stream."), fp); // _FutureVersion
               }
               _encryptionType = (Encryption)streamUtil.ReadByte(baseStream);
               // Skips the reserved byte.
               streamUtil.ReadByte(baseStream);
               dataLength = streamUtil.ReadLong(baseStream);
               // The base length must be the data length rounded up to 16, plus the header. For
               // example, dataLength 1030 rounds to 1040 and needs a base length of 1056.
               ShipAssert.TestContent(unchecked((ulong)((dataLength + (HeaderSize - 1)) & ~(HeaderSize - 1)) + HeaderSize) == (ulong)estBaseLen, "Invalid file length.", fp); // format damage
            }
            DebugAssert.TestCode(estBaseLen == baseStream.Length, "AALL");
            ShipAssert.TestCode(_encryptionType > Encryption._INVALID && _encryptionType < Encryption._COUNT, "AALK");
            encryption = _encryptionType;

            // An explicit key must match the cipher's key size, and the IV must be 32 bytes.
            if(_rgbyKey != null && _rgbyIV != null)
            {
               ShipAssert.TestCode(_rgbyKey.Length == GetEncKeySize(_encryptionType) && _rgbyIV.Length == 32, "AALJ");
            }
            else if(_rgbyKey == null && _rgbyIV == null)
            {
               // A random key is allowed only for an empty stream, since existing content could
               // not be decrypted with it.
               ShipAssert.TestCode(_password != null || estBaseLen == 0, "AALI");
               GetKeyAndIV(_encryptionType, _password, _ulSalt1, _ulSalt2, _ulSalt3, _ulSalt4,
                  out _rgbyKey, out _rgbyIV);
            }
            else
            {
               throw new CodeException("AALH");
            }

            encAlg = new AesManaged();
            encAlg.KeySize = GetEncKeySize(_encryptionType) * 8;
            // ECB with no padding encrypts single 16-byte blocks. CheckFlushPage and LoadPage do
            // the chaining between blocks and the per-page first-block mask by hand, which is why
            // no IV is passed to the transforms.
            encAlg.Mode = CipherMode.ECB;
            encAlg.Padding = PaddingMode.None;
            encryptor = encAlg.CreateEncryptor(_rgbyKey, null);
            decryptor = encAlg.CreateDecryptor(_rgbyKey, null);
            // Each 8-byte run of the IV is combined by shifts into one of the four mixing values.
            ivRnd0 = ((ulong)_rgbyIV[0x00] | (ulong)_rgbyIV[0x01] << 8 | (ulong)_rgbyIV[0x02] << 16 | (ulong)_rgbyIV[0x03] << 24 |
               (ulong)_rgbyIV[0x04] << 32 | (ulong)_rgbyIV[0x05] << 40 | (ulong)_rgbyIV[0x06] << 48 | (ulong)_rgbyIV[0x07] << 58);
            ivRnd1 = ((ulong)_rgbyIV[0x08] | (ulong)_rgbyIV[0x09] << 8 | (ulong)_rgbyIV[0x0A] << 16 | (ulong)_rgbyIV[0x0B] << 24 |
               (ulong)_rgbyIV[0x0C] << 32 | (ulong)_rgbyIV[0x0D] << 40 | (ulong)_rgbyIV[0x0E] << 48 | (ulong)_rgbyIV[0x0F] << 58);
            ivRnd2 = ((ulong)_rgbyIV[0x10] | (ulong)_rgbyIV[0x11] << 8 | (ulong)_rgbyIV[0x12] << 16 | (ulong)_rgbyIV[0x13] << 24 |
               (ulong)_rgbyIV[0x14] << 32 | (ulong)_rgbyIV[0x15] << 40 | (ulong)_rgbyIV[0x16] << 48 | (ulong)_rgbyIV[0x17] << 58);
            ivRnd3 = ((ulong)_rgbyIV[0x18] | (ulong)_rgbyIV[0x19] << 8 | (ulong)_rgbyIV[0x1A] << 16 | (ulong)_rgbyIV[0x1B] << 24 |
               (ulong)_rgbyIV[0x1C] << 32 | (ulong)_rgbyIV[0x1D] << 40 | (ulong)_rgbyIV[0x1E] << 48 | (ulong)_rgbyIV[0x1F] << 58);

            // A new stream gets its header now, with data length 0; _Flush later overwrites that
            // length at offset 8.
            if(estBaseLen == 0)
            {
               DebugAssert.TestCode(estBaseLen == baseStream.Length, "AALG");

               streamUtil.WriteByte(_stream, Header0);
               streamUtil.WriteByte(_stream, Header1);
               streamUtil.WriteByte(_stream, Header2);
               streamUtil.WriteByte(_stream, Header3);
               streamUtil.WriteByte(_stream, Header4);
               streamUtil.WriteByte(_stream, MaxVersion);
               streamUtil.WriteByte(_stream, (byte)encryption);
               streamUtil.WriteByte(_stream, 0); // reserved
               streamUtil.WriteLong(_stream, 0); // dataLength

               estBaseLen = HeaderSize;
               DebugAssert.TestCode(estBaseLen == baseStream.Length, "AALF");
            }

            initialized = true;
            
         }
         catch(Exception)
         {
            Dispose();
            throw;
         }
         DebugAssert.TestCode(estBaseLen == baseStream.Length, "AALE");
      }

      /// <summary>
      /// By default the base stream is closed on dispose and Flush is honoured.
      /// </summary>
      internal static EncRndStream CreateNew(FlowController flowCtrl, Encryption encryptionType, Stream stream, string password,
         ulong ulSalt1, ulong ulSalt2, ulong ulSalt3, ulong ulSalt4)
      {
         return CreateNew(flowCtrl, encryptionType, stream, false, false, password, ulSalt1, ulSalt2, ulSalt3, ulSalt4);
      }

      internal static EncRndStream CreateNew(FlowController flowCtrl, Encryption encryptionType, Stream stream,
         bool leaveOpen, bool ignoreFlush, string password,
         ulong ulSalt1, ulong ulSalt2, ulong ulSalt3, ulong ulSalt4)
      {
         EncRndStream rndStream = new EncRndStream(flowCtrl);
         rndStream.Initialize(encryptionType, stream, leaveOpen, ignoreFlush, false, null, null, password, ulSalt1, ulSalt2, ulSalt3, ulSalt4);
         return rndStream;
      }

      /// <summary>
      /// Deletes any existing file and creates a new one owned by the stream. The base is therefore
      /// empty, and Initialize writes a new header.
      /// </summary>
      internal static EncRndStream CreateNew(FlowController flowCtrl, Encryption encryptionType, string path,
         bool ignoreFlush, string password,
         ulong ulSalt1, ulong ulSalt2, ulong ulSalt3, ulong ulSalt4)
      {
         if(File.Exists(path))
         {
            File.Delete(path);
         }
         return CreateNew(flowCtrl, encryptionType, new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None),
            false, ignoreFlush, password, ulSalt1, ulSalt2, ulSalt3, ulSalt4);
      }

      internal static EncRndStream CreateNew(FlowController flowCtrl, Encryption encryptionType, Stream stream,
         byte[] rgKey, byte[] rgIV)
      {
         return CreateNew(flowCtrl, encryptionType, stream, false, false, rgKey, rgIV);
      }

      internal static EncRndStream CreateNew(FlowController flowCtrl, Encryption encryptionType, Stream stream,
         bool leaveOpen, bool ignoreFlush,
         byte[] rgKey, byte[] rgIV)
      {
         EncRndStream rndStream = new EncRndStream(flowCtrl);
         rndStream.Initialize(encryptionType, stream, leaveOpen, ignoreFlush, false, rgKey, rgIV, null, 0, 0, 0, 0);
         return rndStream;
      }

      internal static EncRndStream CreateNew(FlowController flowCtrl, Encryption encryptionType, string path,
         bool ignoreFlush,
         byte[] rgKey, byte[] rgIV)
      {
         if(File.Exists(path))
         {
            File.Delete(path);
         }
         return CreateNew(flowCtrl, encryptionType, new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None),
            false, ignoreFlush, rgKey, rgIV);
      }

      /// <summary>
      /// Opens existing content read-only, with the cipher taken from the header, and _Write
      /// refuses writes. An empty stream fails Initialize, because no cipher is given.
      /// </summary>
      internal static EncRndStream OpenForRead(FlowController flowCtrl, Stream stream,
         bool leaveOpen, bool ignoreFlush, string password, ulong ulSalt1, ulong ulSalt2, ulong ulSalt3, ulong ulSalt4)
      {
         EncRndStream rndStream = new EncRndStream(flowCtrl);
         rndStream.Initialize(Encryption._INVALID, stream, leaveOpen, ignoreFlush, true, null, null, password, ulSalt1, ulSalt2, ulSalt3, ulSalt4);
         return rndStream;
      }
      internal static EncRndStream OpenForRead(FlowController flowCtrl, Stream stream,
         string password, ulong ulSalt1, ulong ulSalt2, ulong ulSalt3, ulong ulSalt4)
      {
         return OpenForRead(flowCtrl, stream, false, false, password, ulSalt1, ulSalt2, ulSalt3, ulSalt4);
      }
      /// <summary>
      /// The file is opened for reading only and is closed when the stream is disposed.
      /// </summary>
      internal static EncRndStream OpenForRead(FlowController flowCtrl, string path, string password,
         ulong ulSalt1, ulong ulSalt2, ulong ulSalt3, ulong ulSalt4)
      {
         return OpenForRead(flowCtrl, new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read),
            false, false, password, ulSalt1, ulSalt2, ulSalt3, ulSalt4);
      }

      internal static EncRndStream OpenForRead(FlowController flowCtrl, Stream stream,
         bool leaveOpen, bool ignoreFlush, byte[] rgKey, byte[] rgIV)
      {
         EncRndStream rndStream = new EncRndStream(flowCtrl);
         rndStream.Initialize(Encryption._INVALID, stream, leaveOpen, ignoreFlush, true, rgKey, rgIV, null, 0, 0, 0, 0);
         return rndStream;
      }
      internal static EncRndStream OpenForRead(FlowController flowCtrl, string path, byte[] rgKey, byte[] rgIV)
      {
         return OpenForRead(flowCtrl, new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read),
            false, false, rgKey, rgIV);
      }

      /// <summary>
      /// A writable stream first flushes its pages and length. Then the crypto objects, and the
      /// base stream unless leaveOpen is set, are disposed, and an exception gathered in dispEx is
      /// rethrown at the end. initialized is cleared even if something throws.
      /// </summary>
      protected override void GuardedDispose()
      {
         try
         {
            if(!readOnly)
            {
               _Flush(CancellationToken.None);
            }
            Exception dispEx = null;
            Util.VerySafeDisposeEx(ref decryptor, ref dispEx);
            Util.VerySafeDisposeEx(ref encryptor, ref dispEx);
            Util.VerySafeDisposeEx(ref encAlg, ref dispEx);
            if(!leaveOpen)
            {
               Util.VerySafeDisposeEx(ref baseStream, ref dispEx);
            }
            else
            {
               baseStream = null;
            }
            if(dispEx != null)
            {
               throw dispEx;
            }
         }
         finally
         {
            initialized = false;
         }
      }

      /// <summary>
      /// All three AES types use 16-byte blocks, the same value as HeaderSize; any other value
      /// throws.
      /// </summary>
      internal static int GetEncBlockSize(Encryption encryption)
      {
         switch(encryption)
         {
            case Encryption.AES128:
            case Encryption.AES192:
            case Encryption.AES256:
            {
               return HeaderSize;
            }
            default:
            {
               throw new ArgumentException("Invalid encryption.");
            }
         }
      }

      /// <summary>
      /// Key size in bytes; Initialize multiplies it by 8 for AesManaged.KeySize.
      /// </summary>
      internal static int GetEncKeySize(Encryption encryption)
      {
         switch(encryption)
         {
            case Encryption.AES128:
            {
               return 128 / 8;
            }
            case Encryption.AES192:
            {
               return 192 / 8;
            }
            case Encryption.AES256:
            {
               return 256 / 8;
            }
            default:
            {
               throw new ArgumentException("Invalid encryption.");
            }
         }
      }

      /// <summary>
      /// XORs the first 16-byte block of a page with a mask built from the page position and the
      /// four IV values, so equal plaintext in different pages gives different ciphertext. rnd
      /// mixes the page index and rnd2 the scrambled position, and even and odd pages combine the
      /// IV values in different orders. XOR with the same mask undoes itself, so the same routine
      /// also reverses it.
      /// </summary>
      private void InitializeFirstBlock(byte[] source, byte[] destination, long pagePosition)
      {
         ulong pp = unchecked((ulong)pagePosition >> pageSizeBitCount);
         ulong pp2 = unchecked((ulong)(pagePosition * -8086931070769997537L + 6300756415090763893L));
         ulong rnd = 0, rnd2 = 0;
         if((pp & 1) == 0)
         {
            rnd = ((pp + ivRnd0) * 357234931135846667UL) ^ ivRnd1;
            rnd2 = ((pp2 + ivRnd2) * 714469862271693329UL) ^ ivRnd3;
         }
         else
         {
            rnd = ((pp + ivRnd3) * 942232448053063591UL) ^ ivRnd2;
            rnd2 = ((pp2 + ivRnd1) * 584997516917216929UL) ^ ivRnd0;
         }
         destination[0x00] = (byte)(source[0x00] ^ (byte)rnd);
         destination[0x01] = (byte)(source[0x01] ^ (byte)(rnd >> 8));
         destination[0x02] = (byte)(source[0x02] ^ (byte)(rnd >> 16));
         destination[0x03] = (byte)(source[0x03] ^ (byte)(rnd >> 24));
         destination[0x04] = (byte)(source[0x04] ^ (byte)(rnd >> 32));
         destination[0x05] = (byte)(source[0x05] ^ (byte)(rnd >> 40));
         destination[0x06] = (byte)(source[0x06] ^ (byte)(rnd >> 48));
         destination[0x07] = (byte)(source[0x07] ^ (byte)(rnd >> 56));
         destination[0x08] = (byte)(source[0x08] ^ (byte)rnd2);
         destination[0x09] = (byte)(source[0x09] ^ (byte)(rnd2 >> 8));
         destination[0x0A] = (byte)(source[0x0A] ^ (byte)(rnd2 >> 16));
         destination[0x0B] = (byte)(source[0x0B] ^ (byte)(rnd2 >> 24));
         destination[0x0C] = (byte)(source[0x0C] ^ (byte)(rnd2 >> 32));
         destination[0x0D] = (byte)(source[0x0D] ^ (byte)(rnd2 >> 40));
         destination[0x0E] = (byte)(source[0x0E] ^ (byte)(rnd2 >> 48));
         destination[0x0F] = (byte)(source[0x0F] ^ (byte)(rnd2 >> 56));
      }

      /// <summary>
      /// Removing the mask is the same XOR, so this just calls InitializeFirstBlock.
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      private void UnInitializeFirstBlock(byte[] source, byte[] destination, long idxPage)
      {
         InitializeFirstBlock(source, destination, idxPage);
      }

      /// <summary>
      /// Encrypts a dirty slot and writes it to its place after the header; a clean slot is left
      /// alone.
      /// </summary>
      private void CheckFlushPage(int iPage)
      {
         if((pageDirtyMarker & ((ulong)1 << iPage)) == 0)
         {
            return;
         }

         byte[] curPage = pageData[iPage];
         int pagecontentLen = pageSize, padallLen = pageSize;
         // The last data page is padded up to a multiple of 16 with bytes equal to the pad count.
         // For example, 6 content bytes give padallLen 16 and ten bytes of value 10. A length
         // already on a 16-byte boundary gets no pad.
         if(dataLength < pagePositions[iPage] + pageSize)
         {
            pagecontentLen = (int)(dataLength - pagePositions[iPage]);
            padallLen = (pagecontentLen + (HeaderSize - 1)) & ~(HeaderSize - 1);
            byte padd = unchecked((byte)(padallLen - pagecontentLen));
            for(int i = pagecontentLen; i < padallLen; ++i)
            {
               curPage[i] = padd;
            }
         }

         // Chained encryption: InitializeFirstBlock masks block 0, and each later block is XORed
         // with the ciphertext of the block before it. Each result is then encrypted into
         // tempPage2.
         for(int i = 0; i < padallLen; i += HeaderSize)
         {
            if(i == 0)
            {
               InitializeFirstBlock(curPage, tempPage1, pagePositions[iPage]);
            }
            else
            {
               int i1 = i - HeaderSize;
               for(int j = 0; j < HeaderSize; ++j)
               {
                  tempPage1[i + j] = unchecked((byte)(curPage[i + j] ^ tempPage2[i1 + j]));
               }
            }
            encryptor.TransformBlock(tempPage1, i, HeaderSize, tempPage2, i);
         }

         long basePosition = HeaderSize + pagePositions[iPage];
         // When the page starts past the cached base length, the real length is read first. The
         // base is extended only if it is still too short.
         if(estBaseLen < basePosition)
         {
            estBaseLen = baseStream.Length;
            if(estBaseLen < basePosition) // whenever only using this, grow aggressively
            {
               baseStream.SetLength(basePosition);
               estBaseLen = basePosition;
            }
         }
         baseStream.SetPosition(basePosition);
         baseStream.Write(tempPage2, 0, padallLen);
         // Only the padded length is written, so the base stays the data length rounded up to 16
         // plus the header, as Initialize checks on open.
         estBaseLen = Math.Max(basePosition + padallLen, estBaseLen);
         pageDirtyMarker &= ~((ulong)1 << iPage);
      }

      /// <summary>
      /// Fills slot iPage with the decrypted page starting at position, first saving its old
      /// content if dirty. The position must be page-aligned and below dataLength, so at least one
      /// byte is loaded.
      /// </summary>
      private void LoadPage(int iPage, long position)
      {
         if((pageDirtyMarker & ((ulong)1 << iPage)) != 0)
         {
            CheckFlushPage(iPage);
         }

         ShipAssert.TestCode(position <= dataLength && ((unchecked((ulong)position)) & (pageSize - 1)) == 0, "AALD");
         int loadLen = (int)Math.Min(pageSize, dataLength - position);
         ShipAssert.TestCode(loadLen > 0, "AALC");
         baseStream.SetPosition(HeaderSize + position);
         pagePositions[iPage] = position;
         // Ciphertext is stored in whole blocks, so the read length is rounded up; e.g. 6 bytes of
         // data read 16.
         int padLen = (loadLen + (HeaderSize - 1)) & ~(HeaderSize - 1);
         ShipAssert.TestCode(baseStream.Read(tempPage2, 0, padLen) == padLen, "AALB");
         // Decryption leaves tempPage2 untouched, so each block's predecessor ciphertext is still
         // there for the XOR, while block 0 has its page mask removed instead. Padding lands in
         // the page buffer past the data end, but reads stop at dataLength and never return it.
         for(int i = padLen - HeaderSize; i >= 0; i -= HeaderSize)
         {
            decryptor.TransformBlock(tempPage2, i, HeaderSize, tempPage1, i);

            byte[] curPage = pageData[iPage];
            if(i == 0)
            {
               UnInitializeFirstBlock(tempPage1, curPage, pagePositions[iPage]);
            }
            else
            {
               int i1 = i - HeaderSize;
               for(int j = 0; j < HeaderSize; ++j)
               {
                  curPage[i + j] = unchecked((byte)(tempPage1[i + j] ^ tempPage2[i1 + j]));
               }
            }
         }
         pageDirtyMarker &= ~((ulong)1 << iPage); // just to be safe
      }

      /// <summary>
      /// Stamps the slot with the next counter value. When the ushort counter wraps to 0, all
      /// stamps are reset and counting restarts at 1, so the other slots become the oldest.
      /// </summary>
      private void MarkPageUsed(int iPage)
      {
         if(++pageUsageIdx == 0)
         {
            for(int i = 0; i < pageUsage.Length; ++i)
            {
               pageUsage[i] = 0;
            }
            pageUsageIdx = 1;
         }
         pageUsage[iPage] = pageUsageIdx;
      }

      /// <summary>
      /// Copies up to count bytes from dataPosition, clamped to the data end, loading pages on a
      /// miss. It returns how many bytes were copied, which is 0 at the end.
      /// </summary>
      private int _Read(byte[] buffer, int offset, int count,
         CancellationToken cancellationToken)
      {
         ShipAssert.TestCode(dataLength >= dataPosition, "AALA");
         long origPosition = dataPosition;

         bool cancelability = cancellationToken.CanBeCanceled;
         count = (int)Math.Min(count, dataLength - dataPosition);
         int prevCount1 = -1, prevCount2 = -1;
         while(count > 0)
         {
            if(cancelability && cancellationToken.IsCancellationRequested)
            {
               throw new TaskCanceledException();
            }
            // A miss loads a page without changing count, and the next pass must then copy. So if
            // count equals its value from two passes back, there has been no progress.
            ShipAssert.TestCode(count != prevCount2, "AAKZ"); // testing that we don't loop forever
            prevCount2 = prevCount1;
            prevCount1 = count;

            long position = dataPosition;

            bool bContinue = false;
            // On a hit, copies as much as fits before the page end and carries on with the rest.
            for(int i = 0; i < pagePositions.Length; ++i)
            {
               long pagePosition = pagePositions[i];
               if(position >= pagePosition &&
                  position < pagePosition + pageSize)
               {
                  int curLen = Math.Min(count, (int)(pagePosition + pageSize - position));
                  Buffer.BlockCopy(pageData[i], (int)(position - pagePosition), buffer, offset, curLen);
                  offset += curLen;
                  count -= curLen;
                  dataPosition += curLen;
                  MarkPageUsed(i);
                  bContinue = true;
                  break;
               }
            }
            if(bContinue)
            {
               continue;
            }

            // On a miss, evicts the least recently stamped slot and loads the page containing
            // dataPosition into it.
            ushort minval = pageUsage[0];
            int minidx = 0;
            for(int i = 1; i < pageUsage.Length; ++i)
            {
               ushort a1 = pageUsage[i];
               if(a1 < minval)
               {
                  minval = a1;
                  minidx = i;
               }
            }
            CheckFlushPage(minidx);
            LoadPage(minidx, unchecked((long)((ulong)dataPosition & pageStartMask)));
         }
         ShipAssert.TestCode(dataLength >= dataPosition, "AAKY");
         return (int)(dataPosition - origPosition);
      }

      /// <summary>
      /// Copies count bytes at dataPosition into cached pages, marking them dirty and raising
      /// dataLength when the write passes the end. The base stream is updated only when pages are
      /// flushed. Position cannot exceed dataLength, so data grows only by appending.
      /// </summary>
      private void _Write(byte[] buffer, int offset, int count,
         CancellationToken cancellationToken)
      {
         ShipAssert.TestCode(!readOnly && dataLength >= dataPosition, "AAKX");
         bool cancelability = cancellationToken.CanBeCanceled;
         int prevCount1 = -1, prevCount2 = -1;
         while(count > 0)
         {
            if(cancelability && cancellationToken.IsCancellationRequested)
            {
               throw new TaskCanceledException();
            }
            ShipAssert.TestCode(count != prevCount2, "AAKW"); // testing that we don't loop forever
            prevCount2 = prevCount1;
            prevCount1 = count;

            long position = dataPosition;
            
            bool bContinue = false;
            for(int i = 0; i < pagePositions.Length; ++i)
            {
               long pagePosition = pagePositions[i];
               if(position >= pagePosition &&
                  position < pagePosition + pageSize)
               {
                  int curLen = Math.Min(count, (int)(pagePosition + pageSize - position));
                  Buffer.BlockCopy(buffer, offset, pageData[i], (int)(position - pagePosition), curLen);
                  offset += curLen;
                  count -= curLen;
                  dataPosition += curLen;
                  dataLength = Math.Max(dataLength, dataPosition);
                  pageDirtyMarker |= ((ulong)1 << i);
                  MarkPageUsed(i);
                  bContinue = true;
                  break;
               }
            }
            if(bContinue)
            {
               continue;
            }
            
            ushort minval = pageUsage[0];
            int minidx = 0;
            for(int i = 1; i < pageUsage.Length; ++i)
            {
               ushort a1 = pageUsage[i];
               if(a1 < minval)
               {
                  minval = a1;
                  minidx = i;
               }
            }
            // Writes back the evicted slot if it has unsaved changes.
            if(pageData[minidx] != null) // prepared flushing/freeing before dequeuing?
            {
               CheckFlushPage(minidx);
            }
            else
            {
               pageData[minidx] = new byte[pageSize];
            }
            // A page-aligned write that is at the end of the data, or that covers a whole page,
            // needs no old content, so the slot is claimed without reading. For example, with
            // dataPosition 2048 equal to dataLength, a 100-byte write takes a new page at 2048.
            if((dataPosition & (pageSize - 1)) == 0 && (dataPosition == dataLength || count >= pageSize))
            {
               int curLen = Math.Min(count, pageSize);
               pagePositions[minidx] = dataPosition;
               Buffer.BlockCopy(buffer, offset, pageData[minidx], 0, curLen);
               offset += curLen;
               count -= curLen;
               dataPosition += curLen;
               dataLength = Math.Max(dataLength, dataPosition);
               pageDirtyMarker |= ((ulong)1 << minidx);
               MarkPageUsed(minidx);
               continue;
            }
            // Otherwise the old page is decrypted first, so the bytes not overwritten are kept.
            LoadPage(minidx, unchecked((long)((ulong)dataPosition & pageStartMask)));
         }
         ShipAssert.TestCode(dataLength >= dataPosition, "AAKV");
      }

      /// <summary>
      /// Writes back every dirty page, then the data length at header offset 8, then flushes the
      /// base. A FileStream is also asked to flush through to disk.
      /// </summary>
      private void _Flush(CancellationToken cancellationToken)
      {
         ShipAssert.TestCode(!readOnly, "AAKU");
         if(baseStream == null)
         {
            return;
         }
         bool cancelability = cancellationToken.CanBeCanceled;
         if(pageDirtyMarker != 0)
         {
            for(int i = 0; i < pagePositions.Length; ++i)
            {
               if(cancelability && cancellationToken.IsCancellationRequested)
               {
                  throw new TaskCanceledException();
               }
               if((pageDirtyMarker & ((ulong)1 << i)) != 0)
               {
                  CheckFlushPage(i);
               }
               if(pageDirtyMarker == 0)
               {
                  break;
               }
            }
            pageDirtyMarker = 0;
         }
         baseStream.SetPosition(8);
         streamUtil.WriteLong(baseStream, dataLength);
         baseStream.Flush();
         (baseStream as FileStream)?.Flush(true);
      }

      /// <summary>
      /// Flushes even when ignoreFlush is set.
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      internal void ForceFlush()
      {
         _Flush(CancellationToken.None);
      }

      /// <summary>
      /// Plain data length, without header or padding.
      /// </summary>
      public override long Length
      {
         get
         {
            return dataLength;
         }
      }
      public override long Position
      {
         get
         {
            ShipAssert.TestCode(dataPosition >= 0 && dataPosition <= dataLength, "ABVV");
            return dataPosition;
         }
         // Seeking is limited to 0 through Length, and SetTestPosition receives the new value.
         set
         {
            ShipAssert.TestCode(value >= 0 && value <= dataLength, "ABVU");
            ShipAssert.TestCode(dataPosition >= 0 && dataPosition <= dataLength, "AAKS");
            dataPosition = value;
            SetTestPosition(value);
         }
      }
      /// <summary>
      /// With ignoreFlush set this does nothing. Data then reaches the base only through
      /// ForceFlush, eviction or disposal.
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public override void Flush()
      {
         if(!ignoreFlush)
         {
            _Flush(CancellationToken.None);
         }
      }
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      protected override int GuardedRead(byte[] buffer, int offset, int count)
      {
         return _Read(buffer, offset, count, CancellationToken.None);
      }
      protected override void GuardedWrite(byte[] buffer, int offset, int count)
      {
         _Write(buffer, offset, count, CancellationToken.None);
      }
   }
}
