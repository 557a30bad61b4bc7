/*
 * Implements an encrypted, hash-checked stream format and a blocking in-memory pipe between two
 * threads. EncSalting turns a 64-bit base value into a derived salt and shuffles password
 * characters, both driven by one table of constants. EncStream writes or reads an 8-byte header,
 * then stacks a hashing CryptoStream over an AES-CBC CryptoStream over the caller's stream, so
 * content is hashed as plaintext and encrypted below that. When EncStream is disposed, it pads to
 * a whole block, writes or checks the hash and closes the layers in order. SyncTunnelStream moves
 * bytes from a writing thread to a reading thread through a ring buffer, and each side spins until
 * there is room or data.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Pelreto.Shared.Context;
using Pelreto.Shared.ErrorHandling;

namespace Pelreto.Shared.Streaming
{
    /// <summary>
    /// Static helpers that mix a 64-bit base value or a password string with constants from
    /// SaltHelper.rgPrimes. Results depend only on the inputs, so the same base always gives the
    /// same salt and the same password and salt always give the same shuffled string.
    /// </summary>
    internal static class EncSalting
    {
        #region Predefined base salt values

        /// <summary>
        /// These are the base values that the GetDefaultSalt methods feed to GetSalt. Changing one
        /// changes what its method returns for every caller.
        /// </summary>
        private const ulong ulSalt1 = 3032758152994966829UL;
        private const ulong ulSalt2 = 12736489239156966721UL;
        private const ulong ulSalt3 = 12505656460613228926UL;
        private const ulong ulSalt4 = 12088258085418083435UL;
        
        #endregion

        #region Public methods

        /// <summary>
        /// Each GetDefaultSaltN runs its constant through GetSalt, so repeated calls return the
        /// same value.
        /// </summary>
        internal static ulong GetDefaultSalt1() => GetSalt(ulSalt1);

        internal static ulong GetDefaultSalt2() => GetSalt(ulSalt2);

        internal static ulong GetDefaultSalt3() => GetSalt(ulSalt3);

        internal static ulong GetDefaultSalt4() => GetSalt(ulSalt4);

        #endregion

        #region Helpers

        /// <summary>
        /// Holds only the lookup table that GetSalt and MixChars share.
        /// </summary>
        private static class SaltHelper
        {
            #region Data

            /// <summary>
            /// Entries are picked by a running value modulo the array length, so reordering, adding
            /// or removing an entry changes every salt and every shuffle. Each entry fits in a uint
            /// and is widened to ulong when combined.
            /// </summary>
            internal static readonly uint[] rgPrimes = new uint[]
            {
                1065202051,
                3229765339,
                1141287893,
                3153679471,
                1217373797,
                3077593621,
                1293459659,
                3001507783,
                1369545523,
                2925421927,
                1445631371,
                2849336081,
                1521717217,
                2773250201,
                1597803091,
                2697164341,
                1673888959,
                2621078441,
                1749974867,
                2544992581,
                1826060707,
                2468906731,
                1902146567,
                2392820887,
                1978232447,
                2316735023,
                2054318293,
                2240649163,
                2130404149,
                2164563293,
                2206489997,
                2088477379,
                2282575853,
                2012391539,
                2358661693,
                1936305673,
                2434747537,
                1860219817,
                2510833393,
                1784133977,
                2586919253,
                1708048117,
                2663005129,
                1631962253,
                1555876409,
                2815176817,
                1479790531,
                2891262683,
                1403704691,
                2967348539,
                1327618843,
                3043434379,
                1251532993,
                3119520233,
                1175447113,
                3195606079,
                1099361251,
                3271691921,
                1023275371,
                3347777803,
                947189533,
                3423863647,
                871103683,
                3499949533,
                795017837,
                3576035383,
                718931971,
                3652121227,
                642846091,
                3728207081,
                566760241,
                3804292931,
                490674389,
                3880378793,
                414588541,
                3956464661,
                338502673,
                4032550513,
                262416799,
                4108636351,
                186330941,
                4184722211,
                110245103
            };

            #endregion
        }

        /// <summary>
        /// Derives a salt by running a mixing loop over a value seeded from the bitwise complement
        /// of the base, then XORing the mixed value back into the base. The base itself picks the
        /// round count, so different bases can take different numbers of rounds.
        /// </summary>
        internal static ulong GetSalt(ulong ulBaseSalt)
        {
            // Modulo 8 plus 8 gives 8 to 15, and because the loop runs while the counter is zero
            // or above, that means 9 to 16 rounds. Example: if the product modulo 8 is 3, intRet
            // is 11 and the body runs 12 times.
            int intRet = (int)((ulBaseSalt * SaltHelper.rgPrimes[(int)(ulBaseSalt % (uint)SaltHelper.rgPrimes.Length)] % 8
                + 8));
            // The seed depends only on the base, and together with the loop below it fully
            // determines the result.
            ulong ulRet = ~ulBaseSalt * 380429251;
            while (intRet >= 0)
            {
                // Each step picks its table entry from the current value, so the entries used
                // depend on all earlier steps. Every round applies multiply, XOR and add in that
                // order.
                ulRet *= SaltHelper.rgPrimes[ulRet % (uint)SaltHelper.rgPrimes.Length];
                ulRet = ulRet ^ SaltHelper.rgPrimes[ulRet % (uint)SaltHelper.rgPrimes.Length];
                ulRet = ulRet + SaltHelper.rgPrimes[ulRet % (uint)SaltHelper.rgPrimes.Length];
                intRet--;
            }
            // XORing with the base makes the result depend on both the base and the mixed value.
            ulong ulSalt = ulBaseSalt ^ ulRet;
            return ulSalt;
        }

        /// <summary>
        /// Returns a permutation of the password: the result has the same length and the same
        /// characters, moved by a series of swaps whose positions come from a mixing loop seeded by
        /// the salt.
        /// </summary>
        internal static string MixChars(string strPassword, ulong ulBaseSalt)
        {
            // Takes the first index from the low 32 bits and the second from the high 32 bits,
            // each reduced modulo the current length. Example: ulIndices 0x0000000500000003 with
            // length 4 gives idxFirst 3 and idxSecond 1 (5 mod 4), so characters 3 and 1 trade
            // places. Equal indices leave the text unchanged.
            void Local_Swap(StringBuilder strb, ulong ulIndices)
            {
                int idxFirst = unchecked((int)((uint)ulIndices % (uint)strb.Length));
                int idxSecond = unchecked((int)((ulIndices >> 32) % (uint)strb.Length));
                char ch = strb[idxFirst];
                strb[idxFirst] = strb[idxSecond];
                strb[idxSecond] = ch;
            }

            // Null or empty input is returned as is, and this also keeps Local_Swap from taking a
            // modulo by zero.
            if (string.IsNullOrEmpty(strPassword))
                return strPassword;
            var strb = new StringBuilder(strPassword);
            // Modulo 32 plus 32 gives 32 to 63, so the loop runs 33 to 64 rounds of three swaps,
            // 99 to 192 swaps in all. A one-character password comes back unchanged because every
            // swap hits index 0.
            int intRet = (int)((ulBaseSalt * SaltHelper.rgPrimes[(int)(ulBaseSalt % (uint)SaltHelper.rgPrimes.Length)] % 32
                + 32));
            // The seed is the complement of the salt times a table constant, so the salt fixes the
            // whole swap sequence and thus the output.
            ulong ulRet = ~ulBaseSalt * 3576035383;
            while (intRet >= 0)
            {
                // Each of the three steps updates ulRet and then swaps, so every swap uses a fresh
                // value. The steps apply add, XOR and multiply in that order.
                ulRet += SaltHelper.rgPrimes[ulRet % (uint)SaltHelper.rgPrimes.Length];
                Local_Swap(strb, ulRet);
                ulRet = ulRet ^ SaltHelper.rgPrimes[ulRet % (uint)SaltHelper.rgPrimes.Length];
                Local_Swap(strb, ulRet);
                ulRet = ulRet * SaltHelper.rgPrimes[ulRet % (uint)SaltHelper.rgPrimes.Length];
                Local_Swap(strb, ulRet);
                intRet--;
            }
            return strb.ToString();
        }

        #endregion
    }

    /// <summary>
    /// Produces or consumes the layered format: 8 header bytes, then content that is hashed and,
    /// unless encryption is None, AES-CBC encrypted, then the digest, then pad bytes up to a whole
    /// block. The factories construct an instance and run Initialize once. The trailer is written
    /// or checked only in GuardedDispose, so a file is complete only after disposal.
    /// </summary>
    internal sealed class EncStream : DefaultStream
    {
        #region File format constants

        /// <summary>
        /// Encryption method constants.
        /// </summary>
        internal enum Encryption : byte
        {
            // Dummy values first
            _INVALID = 0,
            // Real values
            None = 1,
            /// <summary>
            /// These numbers are the bytes stored in the header, so they must keep their values.
            /// Initialize accepts only values strictly between _INVALID and _COUNT.
            /// </summary>
            AES128 = 2,
            AES192 = 3,
            AES256 = 4,
            // Keeps count of real values. NOTE: must be last!!!
            _COUNT,
        }

        /// <summary>
        /// Hashing constants.
        /// </summary>
        internal enum Hashing : byte
        {
            // Dummy values first
            _INVALID = 0,
            // Real values
            None = 1,
            /// <summary>
            /// Stored as the last header byte. GetHashSize maps these values to 32, 48 and 64
            /// bytes.
            /// </summary>
            SHA2_256 = 2,
            SHA2_384 = 3,
            SHA2_512 = 4,
            // Keeps count of real values. NOTE: must be last!!!
            _COUNT,
        }

        /// <summary>
        /// Five signature bytes, one version byte, one encryption byte and one hashing byte, as
        /// Initialize writes them; CalculateFullEncryptedLength adds this to every length.
        /// </summary>
        internal const int HeaderSize = 8;

        /// <summary>
        /// Key and IV lengths in bytes of AES-256 (GetEncKeySize and GetEncIVSize of AES256).
        /// </summary>
        internal const int ManagedAES256KeyLength = 32;
        /// <summary>
        /// Equals GetEncIVSize for every AES type, and GetEncKeySize of AES256 equals the key
        /// length above.
        /// </summary>
        internal const int ManagedAES256IVLength = 16;

        // Management bytes
        private const byte Header0 = 69;                 // ENCSG
        /// <summary>
        /// Initialize writes and expects Header0 to Header4 in this order as the first five bytes.
        /// Any mismatch on read raises ContentException.
        /// </summary>
        private const byte Header1 = 78;                 //
        private const byte Header2 = 67;                 //
        private const byte Header3 = 83;                 //
        private const byte Header4 = 71;                 //
        /// <summary>
        /// Readers accept MinVersion to MaxVersion, and writers always store MaxVersion. Both are
        /// 2, so only version 2 is read.
        /// </summary>
        private const byte MinVersion = 2;               // Format version
        private const byte MaxVersion = 2;               // Format version

        #endregion

        #region Local data

        /// <summary>
        /// Both start as _INVALID and are set only after Initialize has range-checked them.
        /// </summary>
        private Encryption encryption = Encryption._INVALID;
        private Hashing hashing = Hashing._INVALID;
        /// <summary>
        /// Set at the end of a successful Initialize and cleared in GuardedDispose's finally block.
        /// Initialize asserts it is false, so an instance cannot be initialized twice.
        /// </summary>
        private bool initialized;

        private bool readMode;
        private bool leaveOpen;
        /// <summary>
        /// Volatile, so a value set from another thread is seen by GuardedDispose. In read mode it
        /// skips the hash check and makes disposal swallow errors.
        /// </summary>
        private volatile bool dontCheckSignature;

        /// <summary>
        /// Used only to locate errors in the ContentException and UserException this class raises.
        /// </summary>
        private FilePos pos;

        private Stream baseStream;
        /// <summary>
        /// Outermost layer, which reads and writes go to. It is baseStream when there is neither
        /// encryption nor hashing, otherwise wrapEnc or csHash.
        /// </summary>
        private Stream topStream;

        private AesManaged encAlg;
        private ICryptoTransform encTrans;
        private CryptoStream csEnc;
        /// <summary>
        /// Sits between csEnc and csHash, and becomes topStream when hashing is None.
        /// </summary>
        private Streaming.Wrappers.StreamWrapper wrapEnc;

        private HashAlgorithm hash;
        /// <summary>
        /// Hashes every byte that passes through topStream. Because it sits above the cipher layer,
        /// the digest covers plaintext.
        /// </summary>
        private CryptoStream csHash;

        /// <summary>
        /// Counts bytes moved through this stream, plus the digest and trailing pad bytes added in
        /// GuardedDispose. All block padding is computed from it.
        /// </summary>
        private long position;

        internal Encryption EncryptionType => encryption;

        internal Hashing HashingType => hashing;

        /// <summary>
        /// The setter asserts the stream is initialized, so the flag can be set only between a
        /// factory call and disposal.
        /// </summary>
        internal bool DontCheckSignatureWhenDisposing
        {
            get
            {
                return dontCheckSignature;
            }
            set
            {
                ShipAssert.TestCode(initialized, "AAMB");
                dontCheckSignature = value;
            }
        }
        #endregion

        #region Creating and opening

        internal EncStream(FlowController _flowCtrl, bool isForReading) : 
            base(_flowCtrl, isForReading, !isForReading/*writing*/, false, false)
        { }

        /// <summary>
        /// Derives the key from salts 1 and 2 and the IV from salts 3 and 4, with lengths set by
        /// the encryption type. The lock on the shared EncUtil instance keeps the two derivations
        /// from interleaving with other callers. For Encryption.None the size lookups throw
        /// CodeException.
        /// </summary>
        internal static void GetKeyAndIV(Encryption _encryptionType, string _password, ulong _ulSalt1, ulong _ulSalt2,
                                         ulong _ulSalt3, ulong _ulSalt4,
                                         out byte[] _rgbyKey, out byte[] _rgbyIV)
        {
            var u = EncUtil.Singleton;
            lock (u)
            {
                _rgbyKey = u.DeriveBytes(GetEncKeySize(_encryptionType), _password, _ulSalt1, _ulSalt2);
                _rgbyIV = u.DeriveBytes(GetEncIVSize(_encryptionType), _password, _ulSalt3, _ulSalt4);
            }
        }

        /// <summary>
        /// Reads or writes the header, settles the key and IV, then stacks the crypto layers
        /// bottom-up over _stream and keeps the top one in topStream. In read mode the types come
        /// from the header, and the caller must pass _INVALID for both. On any exception the
        /// instance calls Dispose before rethrowing.
        /// </summary>
        private void Initialize(
            FlowController _flowCtrl,
            Encryption _encryptionType,
            Hashing _hashingType,
            Stream _stream,
            FilePos _pos,
            bool _readMode,
            bool _leaveOpen,
            byte[] _rgbyKey,
            byte[] _rgbyIV,
            string _password,
            ulong _ulSalt1,
            ulong _ulSalt2,
            ulong _ulSalt3,
            ulong _ulSalt4)
        {
            try
            {
                ShipAssert.TestCode(!initialized, "AAMA");
                var u = new StreamUtil();
                readMode = _readMode;
                leaveOpen = _leaveOpen;
                baseStream = _stream;
                pos = _pos;
                if (readMode)
                {
                    // Read mode takes both types from the header, so the assert rejects any other
                    // value passed in.
                    ShipAssert.TestCode(_encryptionType == Encryption._INVALID && _hashingType == Hashing._INVALID, "AALZ");
                    // Check header
                    if (u.ReadByte(baseStream) != Header0 ||
                        u.ReadByte(baseStream) != Header1 ||
                        u.ReadByte(baseStream) != Header2 ||
                        u.ReadByte(baseStream) != Header3 ||
                        u.ReadByte(baseStream) != Header4)
                        throw new ContentException(StringLoader.GetString("Shared_EncStream_InvalidHeader",
                                                                           "Invalid header in stream."),
                                                   _pos);

                    // Check version
                    byte byVersion = u.ReadByte(baseStream);
                    // Only versions from MinVersion to MaxVersion are read, and any other version
                    // raises ContentException.
                    if (byVersion < MinVersion || byVersion > MaxVersion)
                        throw new ContentException(StringLoader.GetString("Shared_EncStream_UnsupportedVersion",
                                                                           "Unsupported version in stream."),
                                                   _pos);

                    // Get encription algo
                    _encryptionType = (Encryption)u.ReadByte(baseStream);
                    _hashingType = (Hashing)u.ReadByte(baseStream);
                    // Checks the byte against the enum bounds, so a byte of 0 or 5 raises
                    // ContentException before it can reach the size lookups.
                    if (_encryptionType <= Encryption._INVALID || _encryptionType >= Encryption._COUNT)
                        throw new ContentException(StringLoader.GetString("Shared_EncStream_InvalidEncAlg",
                                                                           "Invalid encryption algorithm."),
                                                   _pos);
                    if (_hashingType <= Hashing._INVALID || _hashingType >= Hashing._COUNT)
                        throw new ContentException(StringLoader.GetString("Shared_EncStream_InvalidHashAlg",
                                                                           "Invalid hashing algorithm."),
                                                   _pos);
                }
                // Checked again for both modes, so a writer passing _INVALID or _COUNT fails here.
                ShipAssert.TestCode(_encryptionType > Encryption._INVALID && _encryptionType < Encryption._COUNT, "AALY");
                ShipAssert.TestCode(_hashingType > Hashing._INVALID && _hashingType < Hashing._COUNT, "AALX");
                encryption = _encryptionType;
                hashing = _hashingType;

                // Get key and IV
                if (_rgbyKey != null && _rgbyIV != null)
                {
                    // A supplied key and IV must match the sizes for the type, for example 32 and
                    // 16 bytes for AES256. With Encryption.None this branch throws, because the
                    // size lookups accept only AES types, so None works only when both arrays are
                    // null.
                    ShipAssert.TestCode(_rgbyKey.Length == GetEncKeySize(_encryptionType) &&
                                        _rgbyIV.Length == GetEncIVSize(_encryptionType), "AALW");
                }
                else if (_rgbyKey == null && _rgbyIV == null)
                {
                    // The password is used only when no key and IV are given and encryption is on.
                    // For None, nothing is derived.
                    if (_encryptionType != Encryption.None)
                        GetKeyAndIV(_encryptionType, _password, _ulSalt1, _ulSalt2, _ulSalt3, _ulSalt4, out _rgbyKey,
                                    out _rgbyIV);
                }
                else
                    throw new CodeException("AALV");

                // The same mode applies to both CryptoStreams created below.
                var m = (_readMode ? CryptoStreamMode.Read : CryptoStreamMode.Write);

                if (!readMode)
                {
                    // Signature
                    u.WriteByte(_stream, Header0);
                    // The header goes straight to _stream, below the crypto layers, so it is
                    // neither encrypted nor hashed. Its byte order must match the read branch
                    // above.
                    u.WriteByte(_stream, Header1);
                    u.WriteByte(_stream, Header2);
                    u.WriteByte(_stream, Header3);
                    u.WriteByte(_stream, Header4);
                    // Version
                    u.WriteByte(_stream, MaxVersion);
                    // Enc algo
                    u.WriteByte(_stream, (byte)encryption);
                    u.WriteByte(_stream, (byte)hashing);
                }

                // Starts at the bottom of the chain. Each layer added below wraps the current top,
                // giving hash over cipher over base.
                topStream = _stream;

                // With None there is no cipher layer and no block alignment, and GuardedDispose
                // pads only when csEnc exists.
                if (_encryptionType != Encryption.None)
                {
                    // Create encryption buffer stream
                    encAlg = new AesManaged
                             {
                                 KeySize = GetEncKeySize(_encryptionType) * 8,
                                 Mode = CipherMode.CBC,
                                 Padding = PaddingMode.None
                             };

                    // PaddingMode.None means the CryptoStream never adds or strips padding, so
                    // GuardedDispose pads to whole 16-byte blocks itself.
                    encTrans = readMode ? encAlg.CreateDecryptor(_rgbyKey, _rgbyIV)
                                   : encAlg.CreateEncryptor(_rgbyKey, _rgbyIV);

                    // The true argument leaves topStream open when csEnc is disposed, so
                    // GuardedDispose closes baseStream separately according to leaveOpen.
                    csEnc = new CryptoStream(topStream, encTrans, m, true);
                    wrapEnc = new Streaming.Wrappers.StreamWrapper(_flowCtrl, csEnc, false, true);
                    topStream = wrapEnc;
                }

                // The hashing type picks the SHA-2 variant, whose digest length must equal
                // GetHashSize, as GuardedDispose asserts.
                if (_hashingType != Hashing.None)
                {
                    // Create hash crypto stream and compute throughout reading/writing
                    if (_hashingType == Hashing.SHA2_256)
                    {
                        hash = new SHA256Managed();
                    }
                    else if (_hashingType == Hashing.SHA2_384)
                    {
                        hash = new SHA384Managed();
                    }
                    else if (_hashingType == Hashing.SHA2_512)
                    {
                        hash = new SHA512Managed();
                    }
                    else
                        throw new CodeException("AALU");

                    // This layer also leaves the one below open. The hash updates as bytes pass
                    // through in either mode.
                    csHash = new CryptoStream(topStream, hash, m, true);
                    topStream = csHash;
                }

                // Set last, so a failure anywhere above leaves the flag false.
                initialized = true;
            }
            catch (Exception)
            {
                // Releases the layers already created, since the instance is never returned and
                // nothing else would dispose it.
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Writes from the stream's current position. Because leaveOpen is false, disposal also
        /// closes the stream.
        /// </summary>
        internal static EncStream CreateNew(FlowController flowCtrl, Encryption encryptionType, Hashing hashingType,
                                            Stream stream, string password,
                                            ulong ulSalt1, ulong ulSalt2, ulong ulSalt3, ulong ulSalt4)
        {
            return CreateNew(flowCtrl, encryptionType, hashingType, stream, FilePos.None, false, password,
                             ulSalt1, ulSalt2, ulSalt3, ulSalt4);
        }

        internal static EncStream CreateNew(FlowController flowCtrl, Encryption encryptionType, Hashing hashingType,
                                            Stream stream, FilePos pos, bool leaveOpen, string password,
                                            ulong ulSalt1, ulong ulSalt2, ulong ulSalt3, ulong ulSalt4)
        {
            // Creates a write-mode instance, and Initialize writes the header at once.
            var strm = new EncStream(flowCtrl, false);
            strm.Initialize(flowCtrl, encryptionType, hashingType, stream, pos, false, leaveOpen, null, null, password,
                            ulSalt1, ulSalt2, ulSalt3, ulSalt4);
            return strm;
        }

        internal static EncStream CreateNew(FlowController flowCtrl, Encryption encryptionType, Hashing hashingType,
                                            string path, string password,
                                            ulong ulSalt1, ulong ulSalt2, ulong ulSalt3, ulong ulSalt4)
        {
            // Removes any existing file before creating a new, unshared one. The returned stream
            // owns the FileStream and closes it on disposal, including when Initialize fails.
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            return CreateNew(flowCtrl, encryptionType, hashingType, new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None),
                             password, ulSalt1, ulSalt2, ulSalt3, ulSalt4);
        }

        internal static EncStream CreateNew(FlowController flowCtrl, Encryption encryptionType, Hashing hashingType,
                                            Stream stream, byte[] rgKey, byte[] rgIV)
        {
            return CreateNew(flowCtrl, encryptionType, hashingType,
                             stream, FilePos.None, false, rgKey, rgIV);
        }

        /// <summary>
        /// Password and salts are unused here, so Initialize takes the explicit-key branch and
        /// checks the array lengths.
        /// </summary>
        internal static EncStream CreateNew(FlowController flowCtrl, Encryption encryptionType, Hashing hashingType,
                                            Stream stream, FilePos pos, bool leaveOpen, byte[] rgKey, byte[] rgIV)
        {
            var strm = new EncStream(flowCtrl, false);
            strm.Initialize(flowCtrl, encryptionType, hashingType, stream, pos, false, leaveOpen, rgKey, rgIV, null, 0, 0, 0, 0);
            return strm;
        }

        internal static EncStream CreateNew(FlowController flowCtrl, Encryption encryptionType, Hashing hashingType,
                                            string path, byte[] rgKey, byte[] rgIV)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            return CreateNew(flowCtrl, encryptionType, hashingType, new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None), rgKey, rgIV);
        }

        /// <summary>
        /// Passing _INVALID lets Initialize read both types from the header.
        /// </summary>
        internal static EncStream OpenForRead(FlowController flowCtrl, Stream stream, FilePos pos, bool leaveOpen, string password,
                                              ulong ulSalt1, ulong ulSalt2, ulong ulSalt3, ulong ulSalt4)
        {
            var strm = new EncStream(flowCtrl, true);
            strm.Initialize(flowCtrl, Encryption._INVALID, Hashing._INVALID, stream, pos, true, leaveOpen, null, null,
                            password, ulSalt1, ulSalt2, ulSalt3, ulSalt4);
            return strm;
        }

        internal static EncStream OpenForRead(FlowController flowCtrl, Stream stream, string password,
                                              ulong ulSalt1, ulong ulSalt2, ulong ulSalt3, ulong ulSalt4)
        {
            return OpenForRead(flowCtrl, stream, FilePos.None, false, password, ulSalt1, ulSalt2, ulSalt3, ulSalt4);
        }

        internal static EncStream OpenForRead(FlowController flowCtrl, string path, string password,
                                              ulong ulSalt1, ulong ulSalt2, ulong ulSalt3, ulong ulSalt4)
        {
            // Opens the file with FileShare.Read, while the key-based path overload below uses
            // FileShare.None.
            return OpenForRead(flowCtrl, new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read), password, ulSalt1, ulSalt2, ulSalt3, ulSalt4);
        }

        /// <summary>
        /// Initialize checks the key and IV lengths against the encryption type read from the
        /// header, and a mismatch fails assertion AALW.
        /// </summary>
        internal static EncStream OpenForRead(FlowController flowCtrl, Stream stream, FilePos pos, bool leaveOpen, byte[] rgKey, byte[] rgIV)
        {
            var strm = new EncStream(flowCtrl, true);
            strm.Initialize(flowCtrl, Encryption._INVALID, Hashing._INVALID, stream, pos, true, leaveOpen, rgKey, rgIV, null, 0, 0, 0, 0);
            return strm;
        }

        internal static EncStream OpenForRead(FlowController flowCtrl, Stream stream, bool leaveOpen, byte[] rgKey, byte[] rgIV)
        {
            return OpenForRead(flowCtrl, stream, FilePos.None, leaveOpen, rgKey, rgIV);
        }

        internal static EncStream OpenForRead(FlowController flowCtrl, string path, byte[] rgKey, byte[] rgIV)
        {
            return OpenForRead(flowCtrl, new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None), false, rgKey, rgIV);
        }

        /// <summary>
        /// Finishes the format and tears the chain down from the top. It pads content to a block,
        /// finalizes the hash, writes or verifies the digest, pads again, then disposes each layer
        /// and the base stream unless leaveOpen. A hash-check failure is held in exFirst so
        /// disposal continues; a failing Dispose call is rethrown at once unless disposal is
        /// silent.
        /// </summary>
        protected override void GuardedDispose()
        {
            try
            {
                // First let's remember what should have we thrown but we didn't because
                // something went wrong and we need to finalize the streams and free resources.
                Exception exFirst = null;

                // Silent disposal applies only to readers that skip the signature, so writers
                // always report errors.
                bool bSilent = readMode && dontCheckSignature;

                // Flush the remaining of the encryption stream
                if (csEnc != null)
                {
                    // At this point we need to fill-up the buffer so that it's full so
                    // that it ends with a whole block at which point it can be flushed
                    // down to the next stream (either csHash or baseStream)
                    // This must be done for both writing and reading.
                    int encBlockSize = GetEncBlockSize(encryption);
                    // Counts the bytes needed to reach the next block boundary. With 16-byte
                    // blocks, position 37 leaves 37 mod 16 = 5, so 11 bytes are needed, and
                    // position 48 gives (16 - 0) mod 16 = 0, so none.
                    int needSkipping = unchecked((encBlockSize - (int)(position % encBlockSize)) % encBlockSize);
                    for (int i = 0; i < needSkipping; i++)
                    {
                        // Pad bytes go through this stream's own ReadByte or WriteByte, the same
                        // path content takes on both sides. A writer stores the pad count in each
                        // byte, for example eleven bytes of 11.
                        if (readMode)
                            ReadByte();
                        else
                            WriteByte(unchecked((byte)needSkipping));
                    }
                }

                // Finalize hash crypto stream (calculate hash)
                SafeDispose(ref csHash, ref exFirst, bSilent);
                // csHash was disposed just above, before its digest is read, so the digest covers
                // only what passed through topStream. The digest bytes that follow bypass csHash
                // and are not hashed themselves.
                if (hash != null)
                {
                    var u = new StreamUtil();
                    if (readMode)
                    {
                        // Compare hash
                        if (!dontCheckSignature)
                        {
                            try
                            {
                                // Compares the computed digest byte by byte with the stored one,
                                // read from the cipher layer or, when unencrypted, from the base
                                // stream. The first mismatch raises UserException.
                                var rgbyHash = hash.SafeGetHash();
                                ShipAssert.TestCode(rgbyHash.Length == GetHashSize(hashing), "AALT");
                                var src = csEnc ?? baseStream;
                                for (int i = 0; i < rgbyHash.Length; ++i)
                                    if (rgbyHash[i] != u.ReadByte(src))
                                        throw new UserException(
                                            StringLoader.GetString("Shared_EncStream_InvalidSignature",
                                                                   "Signature is invalid (usually this is caused by an invalid password)."),
                                            pos);
                                // Counting the digest keeps the next block calculation in step
                                // with what the writer produced.
                                position += rgbyHash.Length;

                                // Skip the tail of the whole block which is the trailing padding.
                                if (csEnc != null)
                                {
                                    int encBlockSize = GetEncBlockSize(encryption);
                                    // The SHA-2 digests here are all multiples of 16, so if
                                    // position was aligned before the digest nothing is skipped.
                                    // For example, 48 content bytes plus 32 digest bytes give 80,
                                    // and 80 mod 16 = 0.
                                    int skipEnc = unchecked((encBlockSize - (int)(position % encBlockSize)) % encBlockSize);
                                    for (int i = 0; i < skipEnc; ++i)
                                    {
                                        // Reads straight from csEnc, bypassing csHash, which is
                                        // already disposed.
                                        csEnc.ReadByte();
                                        position += 1;
                                    }
                                }
                            }
                            catch (Exception exCheck)
                            {
                                // Kept rather than thrown, so the layers below are still disposed.
                                if (exFirst == null)
                                    exFirst = exCheck;
                            }
                        }
                    }
                    else
                    {
                        var rgbyHash = hash.SafeGetHash();
                        ShipAssert.TestCode(rgbyHash.Length == GetHashSize(hashing), "AALS");
                        // The digest is written below the hash layer, encrypted when csEnc exists,
                        // so it follows the content inside the same cipher stream.
                        var tgt = csEnc ?? baseStream;
                        tgt.Write(rgbyHash, 0, rgbyHash.Length);
                        position += rgbyHash.Length;

                        // Pad the tail up to a whole block.
                        if (csEnc != null)
                        {
                            int encBlockSize = GetEncBlockSize(encryption);
                            // Uses the same block arithmetic as the reader, so both sides agree on
                            // the trailer length, and each pad byte holds the pad count.
                            int neededPadding = unchecked((encBlockSize - (int)(position % encBlockSize)) % encBlockSize);
                            for (int i = 0; i < neededPadding; ++i)
                            {
                                csEnc.WriteByte(unchecked((byte)neededPadding));
                                position += 1;
                            }
                        }
                    }
                }
                // Disposes from the hash down to the algorithm object. Disposing csEnc in write
                // mode flushes its last block into baseStream, so it must come before baseStream
                // is closed.
                SafeDispose(ref hash, ref exFirst, bSilent);
                SafeDispose(ref wrapEnc, ref exFirst, bSilent);
                SafeDispose(ref csEnc, ref exFirst, bSilent);
                SafeDispose(ref encTrans, ref exFirst, bSilent);
                SafeDispose(ref encAlg, ref exFirst, bSilent);

                // With leaveOpen only the reference is dropped, and the caller's stream stays
                // open.
                if (!leaveOpen)
                {
                    SafeDispose(ref baseStream, ref exFirst, bSilent);
                }
                else
                {
                    baseStream = null;
                }

                // Check for pending exceptions
                if (!bSilent && exFirst != null)
                    throw exFirst;
            }
            finally
            {
                // Cleared even when an exception escapes, so DontCheckSignatureWhenDisposing can
                // no longer be set afterwards.
                initialized = false;
            }
        }

        /// <summary>
        /// Disposes one resource and always nulls the caller's reference, so a repeated
        /// GuardedDispose skips it. A failure is recorded in exFirst if none is yet. In silent mode
        /// the failure is then swallowed, except a ThreadAbortException; otherwise it is rethrown,
        /// which leaves GuardedDispose at that point apart from its finally block.
        /// </summary>
        private static void SafeDispose<T>(ref T tDisp, ref Exception exFirst, bool bSilent) where T : class, IDisposable
        {
            // See if it's even non-null
            if (tDisp == null)
                return;

            try
            {
                tDisp.Dispose();
            }
            catch (Exception exNext)
            {
                // Remember the first exception
                if (exFirst == null)
                    exFirst = exNext;
                // Skip the rest if silent.
                if (bSilent && !(exNext is System.Threading.ThreadAbortException))
                    return;
                throw;
            }
            finally
            {
                tDisp = null;
            }
        }

        /// <summary>
        /// Predicts the full stored size for a content length: header plus content rounded up to
        /// whole blocks plus the digest. Example: AES with SHA2_256 and 37 bytes gives 8 + 48 + 32
        /// = 88, and None with None gives 8 + 37 = 45. Since the digest sizes are multiples of 16,
        /// rounding before adding the digest matches the writer padding after it.
        /// </summary>
        internal static long CalculateFullEncryptedLength(Encryption _encryptionType, Hashing _hashingType,
                                                          long _unencryptedContentLength)
        {
            // 1. Header length

            // 2. Encrypted data - must be padded to the encryption block size
            int encBlockSize_Const = _encryptionType == Encryption.None ? 1
                                         : GetEncBlockSize(_encryptionType);

            // 3. Signature - of the constant hash size
            int encHashLength_Const = _hashingType == Hashing.None ? 0
                                          : GetHashSize(_hashingType);

            // (n + b - 1) / b * b rounds up to a whole number of blocks: 37 with b = 16 gives 52 /
            // 16 = 3 blocks, or 48 bytes, and 0 gives 0. A block size of 1 for None leaves n
            // unchanged, and checked turns overflow into OverflowException.
            return checked(HeaderSize +
                           ((_unencryptedContentLength + encBlockSize_Const - 1) / encBlockSize_Const) * encBlockSize_Const +
                           encHashLength_Const);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal long CalculateFullEncryptedLength(long _unencryptedContentLength)
            => CalculateFullEncryptedLength(encryption, hashing, _unencryptedContentLength);

        /// <summary>
        /// Throws CodeException for None, so callers must rule out None first.
        /// </summary>
        internal static int GetEncBlockSize(Encryption encryption)
        {
            if (encryption == Encryption.AES128 ||
                encryption == Encryption.AES192 ||
                encryption == Encryption.AES256)
                return 16;

            throw new CodeException("AALR");
        }

        internal static int GetEncKeySize(Encryption encryption)
        {
            if (encryption == Encryption.AES128)
                return 16;
            if (encryption == Encryption.AES192)
                return 24;
            if (encryption == Encryption.AES256)
                return 32;

            throw new CodeException("AALQ");
        }

        internal static int GetEncIVSize(Encryption encryption)
        {
            if (encryption == Encryption.AES128 ||
                encryption == Encryption.AES192 ||
                encryption == Encryption.AES256)
                return 16;

            throw new CodeException("AALP");
        }

        /// <summary>
        /// Returns the digest lengths in bytes of SHA-256, SHA-384 and SHA-512, all multiples of
        /// 16.
        /// </summary>
        internal static int GetHashSize(Hashing hashing)
        {
            if (hashing == Hashing.SHA2_256)
                return 32;
            if (hashing == Hashing.SHA2_384)
                return 48;
            if (hashing == Hashing.SHA2_512)
                return 64;

            throw new CodeException("AALO");
        }
        #endregion

        #region Stream overrides

        public override long Length
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                // Forwarded to the top layer, so with a CryptoStream on top this raises the
                // NotSupportedException that CryptoStream gives for Length.
                return topStream.Length;
            }
        }

        public override long Position
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                // Counts bytes moved through this stream. It cannot be set, because the chain
                // reads and writes strictly in sequence.
                return position;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                throw new NotSupportedException();
            }
        }

        public override void Flush()
        {
            // Flushes from the top layer down so buffered data moves toward the base stream;
            // Flush(true) on a FileStream also asks the OS to write to disk. Null-conditional
            // calls skip layers that were never created.
            topStream?.Flush();
            (topStream as System.IO.FileStream)?.Flush(true);
            csHash?.Flush();
            wrapEnc?.Flush();
            csEnc?.Flush();
            baseStream?.Flush();
            (baseStream as System.IO.FileStream)?.Flush(true);
        }

        protected override int GuardedRead(byte[] buffer, int offset, int count)
        {
            // With throwOnEndOfStream false, ReadAtLeast keeps reading until count bytes arrive or
            // the chain ends, so a short return means end of data even when a crypto layer hands
            // back fewer bytes per call.
            int ret = topStream.ReadAtLeast(new Span<byte>(buffer, offset, count), count, false);
            position += ret;
            return ret;
        }

        protected override void GuardedWrite(byte[] buffer, int offset, int count)
        {
            // position advances by the full count, since Write either stores every byte or throws.
            topStream.Write(buffer, offset, count);
            position += count;
        }

        #endregion
    }

    /// <summary>
    /// Connects a writing thread to a reading thread through a fixed ring buffer. GuardedWrite
    /// copies in at idxWrite and GuardedRead copies out at idxRead, and each side spins with
    /// Thread.Sleep(0) while the buffer is full or empty. Only GuardedWrite moves idxWrite and only
    /// GuardedRead moves idxRead, while the stop flags end the waits.
    /// </summary>
    internal sealed class SyncTunnelStream : DefaultStream
    {
        internal const string cstrStoppedReading = "SyncTunnelStream: Reading end was closed unexpectedly.";

        private readonly byte[] rgBuffer;
        private readonly int buffSize;
        /// <summary>
        /// Equal indices mean the buffer is empty. The writer stops one byte short of idxRead so a
        /// full buffer never looks empty, which means at most buffSize - 1 bytes are held.
        /// </summary>
        private volatile int idxRead;
        private volatile int idxWrite;
        /// <summary>
        /// Running totals, each updated only by its own side.
        /// </summary>
        internal long CountRead { get; private set; } = 0;
        internal long CountWrite { get; private set; } = 0;
        private volatile bool stoppedWriting;
        private volatile bool stoppedReading;
        /// <summary>
        /// A negative value means the length is unknown, and Length then throws.
        /// </summary>
        private readonly long length = -1;

        internal SyncTunnelStream(FlowController _flowCtrl, long _length = -1L,
                                  int _buffSize = 524288) : 
            base(_flowCtrl, true, true, false, false)
        {
            length = _length;
            // Sizes below 1024 are raised to 1024, and the default is 524288.
            buffSize = Math.Max(_buffSize, 1024);
            rgBuffer = new byte[buffSize];
        }

        /// <summary>
        /// Ends both waits: a waiting reader returns what is left, and a blocked writer or Flush
        /// throws IOException.
        /// </summary>
        internal void SignalStop()
        {
            stoppedReading = true;
            stoppedWriting = true;
        }

        /// <summary>
        /// Disposal only raises the stop flags, so a reader can still drain bytes already stored.
        /// </summary>
        protected override void GuardedDispose()
        {
            SignalStop();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal void SetStoppedReading() => stoppedReading = true;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal void SetStoppedWriting() => stoppedWriting = true;

        public override long Length
        {
            get
            {
                if (length < 0)
                    throw new NotSupportedException(cstrCannotSeek);
                return length;
            }
        }

        public override long Position
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                throw new NotSupportedException(cstrCannotSeek);
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                throw new NotSupportedException(cstrCannotSeek);
            }
        }
        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException(cstrCannotSeek);
        }

        /// <summary>
        /// True while unread bytes remain, though the answer can change at once as the other thread
        /// runs.
        /// </summary>
        internal bool HasAvailable
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => idxRead != idxWrite;
        }

        /// <summary>
        /// Copies up to count bytes and blocks while the buffer is empty. It returns fewer than
        /// count, possibly zero, only after the writer has stopped and the buffer has drained.
        /// </summary>
        protected override int GuardedRead(byte[] buffer, int offset, int count)
        {
            // Reader handles:
            // - Wrapping around at the end of the ring buffer
            // - After the writer has stopped, reads all remaining bytes until the buffer is empty.
            bool bExitWhenDataEmpties = false;
            int totalRead = 0;            
            int idxLRead = idxRead;
            while (count > 0)
            {
                CheckFlow(); // Propagate errors

                // The writer's index is read once per pass, so the checks and the copy below all
                // use one value.
                int idxLWrite = idxWrite;

                // Have caught up with the writer, see if the writer is done so exit.
                // Else busy wait since we're implementing a ring buffer.
                if (idxLRead == idxLWrite)
                {
                    if (stoppedWriting)
                    {
                        // The writer may have stored its last bytes just before signaling,
                        // so run through the loop once more before exiting. The total read
                        // can be less than the number of bytes requested.
                        if (bExitWhenDataEmpties)
                            break;
                        // The first empty pass after the stop re-reads idxWrite on the next
                        // iteration, and only a second empty pass exits.
                        bExitWhenDataEmpties = true;
                    }
                    else
                    {
                        Thread.Sleep(0);
                    }
                    continue;
                }

                // Copy up to the writer, or up to the end of the buffer if the data wraps around.
                int cnt = (idxLWrite > idxLRead ? idxLWrite : buffSize) - idxLRead;
                // cnt never reaches buffSize, because the writer always leaves one slot free.
                ShipAssert.TestCode(cnt > 0 && cnt < buffSize, "ACCD");
                cnt = Math.Min(cnt, count);

                // Memory barriers around the copy so that the indices and data are not cached.
                System.Threading.Thread.MemoryBarrier();
                Buffer.BlockCopy(rgBuffer, idxLRead, buffer, offset, cnt);
                System.Threading.Thread.MemoryBarrier();

                // Increase read HW pointer
                idxLRead = (idxLRead + cnt) % buffSize;

                // Update local data
                totalRead += cnt;
                offset += cnt;
                count -= cnt;
                // idxRead is stored only after the copy, so the writer reuses only slots whose
                // bytes have already been copied out.
                CountRead += cnt;

                // Volatile
                idxRead = idxLRead;
            }
            ShipAssert.TestCode(count >= 0, "ACCC");
            return totalRead;
        }

        /// <summary>
        /// Copies all count bytes and blocks while the buffer is full. If the reader has stopped
        /// and no room appears after one more pass, it throws IOException, and bytes already copied
        /// stay in the buffer.
        /// </summary>
        protected override void GuardedWrite(byte[] buffer, int offset, int count)
        {
            bool bExceptionDataNotStored = false;
            int totalWritten = 0;
            int idxLWrite = idxWrite;
            while (count > 0)
            {
                CheckFlow();    // Propagate errors

                // Example with buffSize 1024: idxRead 10 gives a limit of 9, so writing from 5 may
                // add 4 bytes. idxRead 0 gives a limit of 1023, so the last slot before the wrap
                // stays empty.
                int idxLRead = idxRead;

                // For the writer, the buffer's effective length is decremented by 1,
                // so that a full buffer can be told apart from an empty one.
                int idxWriteLimit = unchecked((idxLRead > 0 ? idxLRead : buffSize) - 1);

                // Have caught up with the reader, see if the reader is done. If yes, throw
                // (unlike Read(), which exits the loop), since not all data could be delivered.
                // Else busy-wait.
                if (idxLWrite == idxWriteLimit)
                {
                    if (stoppedReading)
                    {
                        // Check once more before throwing, in case the reader freed room
                        // just before it stopped.
                        if (bExceptionDataNotStored)
                            throw new System.IO.IOException(cstrStoppedReading);
                        // One more pass lets a reader that freed room just before stopping still
                        // take the data.
                        bExceptionDataNotStored = true;
                    }
                    else
                    {
                        Thread.Sleep(0);
                    }
                    continue;
                }

                // Copy up to the reader, or up to the end of the buffer if the data wraps around.
                int cnt = idxWriteLimit > idxLWrite ?
                                      idxWriteLimit : // The data will fit in one BlockCopy
                                      buffSize;  // Will require wrapping the buffer
                // Example: idxRead 10 and idxWrite 500 put the limit 9 below the write index, so
                // cnt is 1024 - 500 = 524 bytes to the end of the buffer. The next pass wraps to 0
                // and fills up to 9.
                cnt -= idxLWrite;                   // The data will fit in the available room
                ShipAssert.TestCode(cnt > 0 && cnt < buffSize, "ACCA");
                cnt = Math.Min(cnt, count);

                // The barrier must be before and after the block copy!!!
                System.Threading.Thread.MemoryBarrier();
                Buffer.BlockCopy(buffer, offset, rgBuffer, idxLWrite, cnt);
                System.Threading.Thread.MemoryBarrier();

                // Increase write HW pointer
                idxLWrite = unchecked((idxLWrite + cnt) % buffSize);

                // Update local data
                totalWritten += cnt;
                offset += cnt;
                count -= cnt;
                CountWrite += cnt;

                // Volatile
                idxWrite = idxLWrite;
            }
            ShipAssert.TestCode(count == 0, "ACBZ");
        }

        /// <summary>
        /// Blocks until the reader has consumed every written byte, and throws IOException if the
        /// reader stops first. CheckFlow runs on every pass, so its errors propagate here too.
        /// </summary>
        public override void Flush()
        {
            for (;;)
            {
                CheckFlow();    // Propagate errors
                if (idxRead == idxWrite)
                {
                    // Reader has caught up - wrote all available data
                    return;
                }

                if (stoppedReading)
                    throw new System.IO.IOException(cstrStoppedReading);
                Thread.Sleep(0);
            }
        }
    }
}
