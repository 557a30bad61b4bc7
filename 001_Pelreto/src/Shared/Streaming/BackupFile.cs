/*
 * Presents one file or folder as a forward-only stream in a backup format: a fixed 80-byte header,
 * then an optional binary security descriptor, then the file content. When reading, the
 * constructor inspects the item, builds the header and rights in memory, and GuardedRead serves
 * them before the content. Content comes from a FileStream or, for raw encrypted data, from a
 * worker thread that pumps ReadEncryptedFileRaw output through a SyncTunnelStream. When writing,
 * the constructor takes the header and rights from a Stream or byte list, checks their checksum
 * and creates the target; GuardedWrite then feeds the content. GuardedDispose applies the stored
 * security, encryption, compression, times and attributes. position and length include the header
 * and rights bytes, while contentPosition and contentLength count content only.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Threading;
using System.Threading.Tasks;

using Pelreto.Shared.ErrorHandling;
using Pelreto.Shared.FileSystem;

namespace Pelreto.Shared.Streaming
{
    // BackupFile represents a file or a folder as a stream in the backup format:
    //  a header (flags, times, attributes), optionally the security descriptor, then the content.
    // BackupFile allows to read and to write
    //  - file contents, attributes, times and rights
    //  - folders with their attributes, times and rights
    //  - raw encrypted data of encrypted files
    internal class BackupFile : DefaultStream
    {
        // Version is stored in the highest 16 bits of the first header word.
        private const ushort minVersion = 0x0100;
        /// <summary>
        /// minVersion and maxVersion are equal, so ReadBufferHeader accepts exactly one version
        /// value.
        /// </summary>
        private const ushort maxVersion = 0x0100;
        /// <summary>
        /// Low 48 bits of the first header word, compared by ReadBufferHeader after the version
        /// bits are masked off.
        /// </summary>
        private const ulong ulHeaderNoVer = 0x5258454B4142uL;
        /// <summary>
        /// The same 48-bit value with maxVersion placed in the top 16 bits; WriteHeader always
        /// emits this word.
        /// </summary>
        private const ulong ulHeaderWithMaxVer = 0x01005258454B4142uL;
        private const ulong ulSignature0 = 0x3BBF26A508DC4AF7uL;
        private const ulong ulSignature1 = 0xA1347A54FC3B9D64uL;
        /// <summary>
        /// Used as the FileStream buffer size and as the chunk buffer for raw encrypted transfers.
        /// In CopyEncryptedFileToAnotherBackupFile it is also the single hand-off buffer between
        /// the two threads.
        /// </summary>
        internal const int BuffSizeTemp = 131072; // allocated : must be divisible by 512
        /// <summary>
        /// 72 bytes of fields, followed by the 8-byte checksum at offset 72. The fields are the
        /// version/magic word, two signature words, flags, three times, 4-byte attributes, 8
        /// reserved bytes and the 4-byte rights length.
        /// </summary>
        internal const int BuffSizeHeader = 72 + 8;
        /// <summary>
        /// Returned from the raw export/import callbacks to stop the native transfer early; the
        /// caller then reports the non-success code as an IOException.
        /// </summary>
        private const int c_ERROR_NO_MORE_ITEMS = 0x103;

        private System.IO.FileStream fstream;
        /// <summary>
        /// Context from OpenEncryptedFileRawW. It is non-zero only in raw encrypted mode, is reset
        /// to zero when opening fails, and is closed in GuardedDispose.
        /// </summary>
        private IntPtr encryptedFile;
        /// <summary>
        /// Total stream size: header plus rights plus content. While writing it grows to the
        /// highest position reached.
        /// </summary>
        private long length;
        private long position;
        /// <summary>
        /// Content-only counterparts of length and position, i.e. the same values minus the header
        /// and rights bytes, never below zero.
        /// </summary>
        private long contentLength;
        private long contentPosition;
        private readonly byte[] buffTemp;
        private readonly byte[] buffHeader;
        /// <summary>
        /// Serialized security descriptor placed between header and content. It stays null when no
        /// rights flag is selected.
        /// </summary>
        private readonly byte[] buffRights;
        /// <summary>
        /// Set by the raw-data worker thread when it fails. It is rethrown on the reading or
        /// writing side and again at the end of GuardedDispose.
        /// </summary>
        private volatile Exception tunnelException;
        private readonly System.Security.AccessControl.FileSecurity secFile;
        private readonly System.Security.AccessControl.DirectorySecurity secFolder;
        private readonly string Path;
        private readonly BackupFlags flags;
        private readonly bool forWrite;
        /// <summary>
        /// Tunnel and worker thread are created together on first content access in raw encrypted
        /// mode, and stay null otherwise.
        /// </summary>
        private SyncTunnelStream tunnelStream;
        private Thread tunnelThread;
        /// <summary>
        /// Decided once in the constructor. True only for encrypted files whose content is
        /// transferred as raw encrypted data.
        /// </summary>
        private readonly bool? isRawEncData;
        /// <summary>
        /// Tri-state existence caches: null means not probed yet. Existence checks read them unless
        /// a refresh is forced or the constructor updates them after creating or deleting the item.
        /// </summary>
        private bool? exists_File;
        private bool? exists_Folder;
        /// <summary>
        /// Guards lstExceptions, which AddException creates lazily on the first recorded failure.
        /// </summary>
        private readonly object objInternalLock;
        private System.Collections.Generic.List<Exception> lstExceptions;

        static readonly bool? NullableFalse = new bool?(false);
        static readonly bool? NullableTrue = new bool?(true);

        private bool forRead { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return !forWrite; } }
        internal bool IsRawEncDataSet { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return isRawEncData.HasValue; } }
        /// <summary>
        /// Asserts that the mode has been decided before returning it.
        /// </summary>
        internal bool IsRawEncData { get { ShipAssert.TestCode(isRawEncData.HasValue, "ABDO"); return isRawEncData.Value; } }

        /// <summary>
        /// For reading, _headerSource must be null; for writing it must be a Stream or an
        /// IList&lt;byte&gt; holding the header followed by the rights bytes. Reading also requires
        /// a do-not-overwrite policy and no write-through. The path must be absolute.
        /// </summary>
        internal BackupFile(FlowController _flowCtrl, string _fileName, BackupFlags _flags, object _headerSource, bool _forWriting, FileSystem.OverwritePolicy _overwritePolicy, bool _writeThrough, bool _lockAccess)
            : base(_flowCtrl, !_forWriting, _forWriting, true, false)
        {
            objInternalLock = new object();
            ShipAssert.TestCode(_flags.HasFlag_UseBakFileFormat, "ABDN");
            ShipAssert.TestCode(_forWriting || _overwritePolicy.IsDoNotOverwrite, "ABDM");
            ShipAssert.TestCode(_forWriting || !_writeThrough, "ABDL");
            ShipAssert.TestCode(Win32Path.IsAbsolutePath_FileLevel(_fileName), "ABDK");
            // Writing and having a header source must go together: reading builds its own header,
            // while writing has to receive one.
            ShipAssert.TestCode(Equals(!_forWriting, _headerSource == null), "ABDJ");

            buffTemp = new byte[BuffSizeTemp];
            buffHeader = new byte[BuffSizeHeader];
            Path = _fileName;
            flags = _flags;
            forWrite = _forWriting;
            System.IO.FileStream fileStreamForCreation = null;
            FileAttributes fileAttributes = 0;

            if (forRead)
            {
                // With no type flag given, the type is taken from what exists on disk, and a file
                // wins over a folder.
                bool isToDetect = !flags.HasFlag_Types_Any;
                bool exists_File = Exists_File(false);
                // The folder probe is skipped when a file exists, so a path holding a file never
                // reports as a folder here.
                bool exists_Folder = !exists_File && Exists_Folder(false);

                if (isToDetect)
                {
                    if (exists_File)
                        flags = flags.SetFlags(BackupFlagId.Types_File);
                    else if (exists_Folder)
                        flags = flags.SetFlags(BackupFlagId.Types_Folder);
                    else
                        throw new System.IO.FileNotFoundException(StringLoader.GetString("Shared_Stream_FileNotFound", "File not found."), Path);
                }
                else
                {
                    // With an explicit type, the item must exist as that type. For example,
                    // Types_Folder on a path holding a file leaves exists_Folder false and throws
                    // DirectoryNotFoundException.
                    if (flags.HasFlag_Types_File && !exists_File)
                        throw new System.IO.FileNotFoundException(StringLoader.GetString("Shared_Stream_FileNotFound", "File not found."), Path);
                    else if (flags.HasFlag_Types_Folder && !exists_Folder)
                        throw new System.IO.DirectoryNotFoundException(String.Format(StringLoader.GetString("Shared_Stream_DirectoryNotFound", "Directory not found: {0}"), Path));
                }

                ShipAssert.TestCode(flags.HasFlag_Types_Any, "ABDI");
                DirectoryInfo ignoreDirectoryInfo;
                // The live attributes decide below whether the item can be read as raw encrypted
                // data.
                fileAttributes = Win32Path.GetAttributes(Path, flags.HasFlag_Types_Folder, out ignoreDirectoryInfo);

                // RawEncData is dropped for items that are not encrypted, so they are read as
                // plain content.
                if (((fileAttributes & FileAttributes.Encrypted) != FileAttributes.Encrypted) && flags.HasFlag_RawEncData)
                    flags = flags.ResetFlags(BackupFlagId.RawEncData);
            }
            else
            {
                System.IO.Stream streamHeader = _headerSource as System.IO.Stream;
                // A Stream source takes precedence; the list is only consulted when the source is
                // not a Stream.
                System.Collections.Generic.IList<byte> listHeader = (streamHeader == null) ? _headerSource as System.Collections.Generic.IList<byte> : null;
                ShipAssert.TestCode(streamHeader != null || listHeader != null, "ABDH");

                if (streamHeader != null)
                {
                    // A single Read call must return all 80 bytes, so a Stream that delivers fewer
                    // bytes at once is reported as an invalid header.
                    if (streamHeader.Read(buffHeader, 0, buffHeader.Length) != buffHeader.Length)
                        throw new UserException(StringLoader.GetString("Shared_BakExRawFile_InvalidHeader", "Invalid header in stream."));
                }
                else if (listHeader != null)
                {
                    // The list needs at least the 80 header bytes. Rights bytes, if any, follow at
                    // offset 80 and are checked below.
                    if (listHeader.Count < buffHeader.Length)
                        throw new UserException(StringLoader.GetString("Shared_BakExRawFile_InvalidHeader", "Invalid header in stream."));

                    for (int i = 0; i < buffHeader.Length; ++i)
                        buffHeader[i] = listHeader[i];
                }
                else
                    throw new CodeException("ABDG");

                // Moves position past the header so LeftInBufferHeader becomes 0, which later
                // assertions and GuardedWrite require.
                IncrementPosition(buffHeader.Length);
                BackupFlags _flagsRead;
                long lTimeCreated, lTimeLastAccess, lTimeLastWrite;
                int rightsLengthRead;
                ulong hashRead;
                ReadBufferHeader(out _flagsRead, out fileAttributes, out lTimeCreated, out lTimeLastAccess, out lTimeLastWrite, out rightsLengthRead, out hashRead);

                // The caller's type must agree with the stored type. A caller without type flags
                // accepts either.
                if ((flags.HasFlag_Types_File && _flagsRead.HasFlag_Types_Folder) || (flags.HasFlag_Types_Folder && _flagsRead.HasFlag_Types_File))
                    throw new UserException(StringLoader.GetString("Shared_BakStream_FileTypeMismatch", "File type mismatch."));

                // Result keeps only the flags set both in the header and by the caller, while the
                // type bits always come from the header. For example, header
                // FileContents|Times_Created|Types_File with caller FileContents gives
                // FileContents|Types_File.
                flags = _flagsRead.AndFlags(flags.FlagIds | BackupFlagId.Types_MaskAll);  // Currently just not reading all the rest flags
                // Exactly one of file or folder must remain.
                ShipAssert.TestCode((flags.HasFlag_Types_File || flags.HasFlag_Types_Folder) && !(flags.HasFlag_Types_File && flags.HasFlag_Types_Folder), "ABDF");

                // ReadBufferHeader already enforces that rights flags are set exactly when this
                // length is positive.
                if (rightsLengthRead > 0)
                {
                    buffRights = new byte[rightsLengthRead];

                    if (streamHeader != null)
                    {
                        if (streamHeader.Read(buffRights, 0, buffRights.Length) != buffRights.Length)
                            throw new UserException(StringLoader.GetString("Shared_BakExRawFile_InvalidHeader", "Invalid header in stream."));
                    }
                    else if (listHeader != null)
                    {
                        int _offset = buffHeader.Length;

                        if (listHeader.Count < (_offset + buffRights.Length))
                            throw new UserException(StringLoader.GetString("Shared_BakExRawFile_InvalidHeader", "Invalid header in stream."));

                        for (int i = 0; i < buffRights.Length; ++i)
                            buffRights[i] = listHeader[_offset + i];
                    }
                    else
                        throw new CodeException("ABDE");

                    // After this, position equals header plus rights length, the starting point
                    // for content writes.
                    IncrementPosition(buffRights.Length);
                }

                ShipAssert.TestCode(LeftInBufferHeader == 0 && LeftInBufferRights == 0, "ABDD");
                // The checksum chains the first 72 header bytes into the rights bytes, matching
                // how the reading side and ReadHeader produce it. With no rights, the second call
                // adds nothing.
                ulong hashVerify = _CalcCheck(buffHeader, 0, buffHeader.Length - 8 /* skipping hash itself */, 0);
                hashVerify = _CalcCheck(buffRights, 0, buffRights.SafeLength(), hashVerify);

                if (hashRead != hashVerify)
                    throw new UserException(StringLoader.GetString("Shared_BakExRawFile_InvalidHeader", "Invalid header in stream."));
            }

            // Raw mode needs an encrypted item and all four flags. An encrypted folder, or a file
            // without FileContents or RawEncData, is therefore handled as a normal file or folder.
            // When writing, fileAttributes are those stored in the header.
            isRawEncData = ((fileAttributes & FileAttributes.Encrypted) == FileAttributes.Encrypted) && flags.HasAllFlags(BackupFlagId.Attr_Encrypted | BackupFlagId.Types_File | BackupFlagId.FileContents | BackupFlagId.RawEncData) ? NullableTrue : NullableFalse;

            try
            {
                // When writing with rights, the stored descriptor is turned into a security object
                // now, restricted to the sections in Selected_Rights, so it can be applied both at
                // creation and at dispose.
                if (forWrite && flags.HasFlag_Rights_Any)
                {
                    if (flags.HasFlag_Types_Folder)
                    {
                        secFolder = new System.Security.AccessControl.DirectorySecurity();
                        secFolder.SetSecurityDescriptorBinaryForm(buffRights, flags.Selected_Rights);
                    }
                    else
                    {
                        secFile = new System.Security.AccessControl.FileSecurity();
                        secFile.SetSecurityDescriptorBinaryForm(buffRights, flags.Selected_Rights);
                    }
                }

                // Only file content writes delete an existing file up front, when the policy
                // allows overwriting. Overwrite_Any_All goes through Win32Path.ForceDeleteFile,
                // other overwrite policies through File.Delete.
                if (!forRead && flags.HasFlag_Types_File && flags.HasFlag_FileContents && _overwritePolicy.IsOverwrite_Any_Any && Exists_OfType(false))
                {
                    if (_overwritePolicy.IsOverwrite_Any_All)
                        Win32Path.ForceDeleteFile(Path);
                    else
                        System.IO.File.Delete(Path);

                    // Re-probes existence so later checks see the deleted state instead of the
                    // cached true.
                    Exists_OfType(true);
                }

                if (!IsRawEncData)
                {
                    if (forRead)
                    {
                        // Uses the cache filled during type detection, so no new probe happens
                        // here.
                        if (!Exists_OfType(false))
                        {
                            if (flags.HasFlag_Types_Folder)
                                throw new System.IO.DirectoryNotFoundException(String.Format(StringLoader.GetString("Shared_Stream_DirectoryNotFound", "Directory not found: {0}"), Path));
                            else if (flags.HasFlag_Types_File)
                                throw new System.IO.FileNotFoundException(StringLoader.GetString("Shared_Stream_FileNotFound", "File not found."), Path);
                            else
                                throw new CodeException("ABDC");
                        }

                        // With _lockAccess, other handles may only read while this stream is open;
                        // otherwise they may also write.
                        if (flags.HasFlag_Types_File && flags.HasFlag_FileContents)
                            fileStreamForCreation = new System.IO.FileStream(Path, System.IO.FileMode.Open, System.IO.FileAccess.Read, _lockAccess ? System.IO.FileShare.Read : (System.IO.FileShare.Read | System.IO.FileShare.Write), buffTemp.Length, System.IO.FileOptions.SequentialScan);
                    }
                    else if (flags.HasFlag_Types_Folder)
                    {
                        // Folders are only created when FileContents is selected. Rights are
                        // applied directly on the new folder.
                        if (flags.HasFlag_FileContents)
                        {
                            if (flags.HasFlag_Rights_Any)
                            {
                                ShipAssert.TestCode(secFolder != null, "ABDB");
                                System.IO.Directory.CreateDirectory(Path).SetAccessControl(secFolder);
                            }
                            else
                                System.IO.Directory.CreateDirectory(Path);

                            Exists_OfType(true);
                        }

                        // Encryption and compression are applied to an existing folder right at
                        // open time; GuardedDispose applies them again with the other metadata.
                        if (Exists_OfType(false))
                        {
                            this.CheckAndApplyEncryption(fileAttributes);
                            this.CheckAndApplyCompression(fileAttributes);
                        }
                    }
                    else
                    {
                        // Content writes use Create when overwriting is allowed, and CreateNew
                        // otherwise, which fails if the file exists. Metadata-only writes use
                        // Open, or OpenOrCreate when a missing file may be created empty.
                        System.IO.FileMode fileMode = 0;

                        if (flags.HasFlag_FileContents)
                            fileMode = _overwritePolicy.IsOverwrite_Any_Any ? System.IO.FileMode.Create : System.IO.FileMode.CreateNew;
                        else
                            fileMode = flags.HasFlag_EmptyWhenMissing ? System.IO.FileMode.OpenOrCreate : System.IO.FileMode.Open;

                        System.IO.FileOptions fileOptions = System.IO.FileOptions.SequentialScan | (_writeThrough ? System.IO.FileOptions.WriteThrough : System.IO.FileOptions.None);
                        // The file is created encrypted when the stored item was encrypted and
                        // that attribute is selected.
                        if (((fileAttributes & FileAttributes.Encrypted) == FileAttributes.Encrypted) && flags.HasAllFlags(BackupFlagId.Attr_Encrypted))
                            fileOptions |= System.IO.FileOptions.Encrypted;

                        // A handle is opened only to write content or to create a missing file as
                        // empty. In the empty case it is not kept and the finally block disposes
                        // it.
                        if (flags.HasFlag_FileContents || (flags.HasFlag_EmptyWhenMissing && !Exists_File(false)))
                        {
                            fileStreamForCreation = new System.IO.FileStream(Path, fileMode, System.IO.FileAccess.Write, _lockAccess ? System.IO.FileShare.None : (System.IO.FileShare.Read | System.IO.FileShare.Write), buffTemp.Length, fileOptions);
                            Exists_OfType(true);
                        }

                        // Rights go on the file as soon as it exists or has just been created.
                        if (flags.HasFlag_Rights_Any)
                        {
                            if (fileStreamForCreation != null || Exists_OfType(false))
                            {
                                ShipAssert.TestCode(secFile != null, "ABDA");
                                new FileInfo(Path).SetAccessControl(secFile);
                            }
                        }
                    }
                    if (flags.HasFlag_FileContents)
                    {
                        // Ownership moves to the field; clearing the local keeps the finally block
                        // from disposing the stream that is still in use.
                        this.fstream = fileStreamForCreation; fileStreamForCreation = null;
                    }
                }
                else
                {
                    // 1: CREATE_FOR_IMPORT, 2: CREATE_FOR_DIR, 4: OVERWRITE_HIDDEN
                    uint returnCode = Win32.OpenEncryptedFileRawW(Path, (forRead ? 0u : 1u)
                            | (_overwritePolicy.IsOverwrite_Any_Any ? 4u : 0u)
                            | ((flags.HasFlag_Types_Folder) ? 2u : 0u), out encryptedFile);

                    // The handle is zeroed before throwing so GuardedDispose does not try to close
                    // a context that was never opened.
                    if (returnCode != Win32.ERROR_SUCCESS)
                    {
                        encryptedFile = IntPtr.Zero;
                        Win32.ThrowIOExceptionFromWin32Error(null, "OpenEncryptedFileRawW failed: {0}", (int)returnCode);
                    }

                    // The raw import target gets its security right after opening, since the
                    // header and rights were already consumed above.
                    if (forWrite)
                        CheckAndApplySecurity();
                }

                if (forRead)
                {
                    // -1 marks that WriteHeader did not set a length; it only does so for files
                    // when some attribute or time flag is selected.
                    long lengthFile = -1;

                    // Rights are read from the live item, limited to the sections in
                    // Selected_Rights.
                    if (flags.HasFlag_Rights_Any)
                    {
                        if (flags.HasFlag_Types_Folder)
                        {
                            secFolder = new System.Security.AccessControl.DirectorySecurity(Path, flags.Selected_Rights);
                            buffRights = secFolder.GetSecurityDescriptorBinaryForm();
                        }
                        else if (flags.HasFlag_Types_File)
                        {
                            secFile = new System.Security.AccessControl.FileSecurity(Path, flags.Selected_Rights);
                            buffRights = secFile.GetSecurityDescriptorBinaryForm();
                        }
                        else
                            throw new CodeException("ABCZ");
                    }
                    // WriteHeader fills buffHeader in place. A MemoryStream over the fixed 80-byte
                    // array cannot grow, and the layout fits it exactly.
                    using (MemoryStream stream = new MemoryStream(buffHeader, true))
                        WriteHeader(Path, flags, buffRights.SafeLength(), stream, ref lengthFile);

                    // Same checksum scheme as the writing side checks: 72 header bytes, then
                    // rights, with the result stored at offset 72.
                    ulong hash = _CalcCheck(buffHeader, 0, buffHeader.Length - 8 /* skipping hash itself */, 0);
                    hash = _CalcCheck(buffRights, 0, buffRights.SafeLength(), hash);
                    StoreHash(hash, buffHeader, buffHeader.Length - 8);

                    // Without content the content length is 0; otherwise it falls back to the open
                    // stream or the file size.
                    if (lengthFile < 0 || !flags.HasFlag_FileContents)
                    {
                        if (flags.HasFlag_Types_Folder)
                            lengthFile = 0;
                        else if (flags.HasFlag_Types_File)
                            if (!flags.HasFlag_FileContents)
                                lengthFile = 0;
                            else if (this.fstream != null)
                                lengthFile = this.fstream.Length;
                            else lengthFile = new FileInfo(Path).Length;
                        else
                            throw new CodeException("ABCY");
                    }

                    contentLength = lengthFile;
                    // For example, a 1000-byte file with a 120-byte descriptor gives Length 80 +
                    // 120 + 1000 = 1200.
                    length = lengthFile + buffHeader.Length + buffRights.SafeLength();
                }
                else
                {
                    // ReadOnly is left out here so the item stays writable while content and the
                    // other metadata are applied; the full attributes follow in GuardedDispose.
                    if (forWrite && Exists_OfType(false))
                        CheckAndApplyAttributes((fileAttributes & ~FileAttributes.ReadOnly));

                    ShipAssert.TestCode(LeftInBufferHeader <= 0 && !(LeftInBufferRights > 0), "ABCX");
                }
            }
            finally
            {
                UpdateTestPosition();
                // Disposes a creation handle that was not handed to fstream, which also happens
                // when the constructor throws.
                Util.VerySafeDispose(ref fileStreamForCreation);
            }
        }

        /// <summary>
        /// Starts the worker lazily on the first content read or write in raw mode. Later calls,
        /// and all calls in normal mode, return at once.
        /// </summary>
        private void EnsureTunnelThreadIsRunningIfNeeded()
        {
            if (tunnelThread != null || !(this.IsRawEncData))
                return;

            ShipAssert.TestCode(tunnelStream == null, "ACCP");
            tunnelStream = new SyncTunnelStream(flowCtrl, -1, 524288);
            tunnelThread = new Thread(RawEncDataThreadProc, 524288);
            tunnelThread.Start(tunnelStream);
        }

        /// <summary>
        /// The worker runs the blocking native transfer. When reading, the export writes raw bytes
        /// into the tunnel for GuardedRead; when writing, the import pulls from the tunnel that
        /// GuardedWrite fills.
        /// </summary>
        private void RawEncDataThreadProc(object objParam)
        {
            SyncTunnelStream tunnelRef = null;

            try
            {
                Thread.MemoryBarrier();
                tunnelRef = objParam as SyncTunnelStream;
                ShipAssert.TestCode(tunnelRef != null, "ACCG");
                if (forRead)
                    CopyOnlyContentOfEncryptedFileTo(tunnelRef);
                else
                    CopyOnlyContentOfEncryptedFileFrom(tunnelRef);
            }
            catch (Exception exception)
            {
                // Only exceptions that must be rethrown end the thread with an exception; all
                // others are kept in tunnelException and surface on the caller's side.
                bool rethrow = Util.DoesInterpretedExceptionHaveToBeReThrown(ref exception);

                Thread.MemoryBarrier();
                tunnelException = exception;
                if (rethrow)
                    throw;
            }
            finally
            {
                // This thread's side of the tunnel is marked stopped whether the transfer
                // succeeded or failed, so the other side can tell that no more data will come.
                if (forRead)
                    tunnelRef.SetStoppedWriting();
                else
                    tunnelRef.SetStoppedReading();

                Thread.MemoryBarrier();
            }
        }

        /// <summary>
        /// Probes the disk only on first use or when forceRefresh is true, and otherwise returns
        /// the cached answer.
        /// </summary>
        internal bool Exists_File(bool forceRefresh = false)
        {
            ShipAssert.TestCode(!string.IsNullOrEmpty(Path), "ABCW");

            if (forceRefresh || !exists_File.HasValue)
                exists_File = System.IO.File.Exists(Path) ? NullableTrue : NullableFalse;

            return exists_File.Value;
        }
        internal bool Exists_Folder(bool forceRefresh = false)
        {
            ShipAssert.TestCode(!string.IsNullOrEmpty(Path), "ABCV");

            if (forceRefresh || !exists_Folder.HasValue)
                exists_Folder = System.IO.Directory.Exists(Path) ? NullableTrue : NullableFalse;

            return exists_Folder.Value;
        }
        /// <summary>
        /// Records existence without probing. The file flag is checked first, and a missing type
        /// flag is a code error.
        /// </summary>
        internal void SetExists_OfType(bool exists)
        {
            if (flags.HasFlag_Types_File)
                exists_File = exists ? NullableTrue : NullableFalse;
            else if (flags.HasFlag_Types_Folder)
                exists_Folder = exists ? NullableTrue : NullableFalse;
            else
                throw new CodeException("ABCU");
        }
        /// <summary>
        /// Dispatches on the type flag, with file taking precedence, so callers need not know the
        /// type.
        /// </summary>
        internal bool Exists_OfType(bool forceRefresh = false)
        {
            if (flags.HasFlag_Types_File)
                return Exists_File(forceRefresh);
            else if (flags.HasFlag_Types_Folder)
                return Exists_Folder(forceRefresh);
            else
                throw new CodeException("ABCT");
        }

        /// <summary>
        /// Parses buffHeader but does not verify the checksum; callers do that. It rejects a header
        /// unless the version, magic and both signatures match, reserved is 0, times and rights
        /// length are non-negative, and some but not all type bits are set. Each rights or time
        /// flag must be set exactly when its value is positive; for example, Times_Created with a
        /// creation time of 0 is rejected.
        /// </summary>
        private void ReadBufferHeader(out BackupFlags _flags, out FileAttributes _attributes, out long _timeCreated, out long _timeLastAccess, out long _timeLastWrite, out int _rightsLength, out ulong _hash)
        {
            using (var memStream = new MemoryStream(buffHeader, false))
            {
                StreamUtil reader = new StreamUtil();
                ulong u = reader.ReadULong(memStream);
                // The top 16 bits hold the version; the mask keeps the low 48 bits for the magic
                // comparison.
                ushort version = (ushort)(u >> 48);
                u &= 0xFFFFFFFFFFFFuL;

                // Short-circuit order means the two signature words are only read when version and
                // magic already match.
                if (version < minVersion || version > maxVersion || u != ulHeaderNoVer
                    || reader.ReadULong(memStream) != ulSignature0 || reader.ReadULong(memStream) != ulSignature1)
                    throw new ContentException(StringLoader.GetString("Shared_BakExRawFile_InvalidHeader", "Invalid header in stream."), Context.FilePos.None);

                _flags = new BackupFlags((BackupFlagId)reader.ReadULong(memStream));
                _timeCreated = reader.ReadLong(memStream);
                _timeLastAccess = reader.ReadLong(memStream);
                _timeLastWrite = reader.ReadLong(memStream);
                _attributes = (FileAttributes)reader.ReadInt(memStream);
                ulong reserved = reader.ReadULong(memStream);
                _rightsLength = reader.ReadInt(memStream);
                _hash = reader.ReadULong(memStream);

                if (reserved != 0ul || _timeCreated < 0 || _timeLastAccess < 0 || _timeLastWrite < 0 || _rightsLength < 0
                    || !_flags.HasFlag_Types_Any || _flags.HasAllFlags(BackupFlagId.Types_MaskAll)
                    || !Equals(_flags.HasFlag_Rights_Any, (_rightsLength > 0))
                    || !Equals(_flags.HasFlag_Times_Created, (_timeCreated > 0))
                    || !Equals(_flags.HasFlag_Times_Accessed, (_timeLastAccess > 0))
                    || !Equals(_flags.HasFlag_Times_Written, (_timeLastWrite > 0)))
                    throw new ContentException(StringLoader.GetString("Shared_BakExRawFile_InvalidHeader", "Invalid header in stream."), Context.FilePos.None);
            }
        }

        /// <summary>
        /// Order matters. Flushing comes first, then the tunnel is stopped and the worker joined so
        /// the native transfer ends before its context is closed, and the content handles are
        /// disposed. Metadata is applied only after that, so later content writes cannot change the
        /// applied times. A worker failure is rethrown last.
        /// </summary>
        protected override void GuardedDispose()
        {
            Flush();

            if (tunnelStream != null)
                tunnelStream.SignalStop();
            if (tunnelThread != null)
                tunnelThread.Join();
            
            Util.SafeDispose(ref tunnelStream);
            Util.SafeDispose(ref fstream);
            if (encryptedFile != IntPtr.Zero)
            {
                try
                {
                    Win32.CloseEncryptedFileRaw(encryptedFile);
                }
                finally
                {
                    encryptedFile = IntPtr.Zero;
                }
            }

            // Metadata is applied only when writing, when header and rights were fully received,
            // and when there is an item to apply it to.
            if (forWrite && LeftInBufferHeader <= 0 && LeftInBufferRights <= 0 && (flags.HasFlag_FileContents || flags.HasFlag_EmptyWhenMissing || Exists_OfType(false)))
            {
                BackupFlags flags2;
                FileAttributes attributes2;
                long lTimeCreated2, lTimeLastAccess2, lTimeLastWrite2;
                int rightsLength2;
                ulong hash2;
                // Times and attributes are not kept in fields, so they are parsed again from the
                // stored header.
                ReadBufferHeader(out flags2, out attributes2, out lTimeCreated2, out lTimeLastAccess2, out lTimeLastWrite2, out rightsLength2, out hash2);
                DebugAssert.TestCode(this.flags == flags2.AndFlags(flags), "ABCS");

                CheckAndApplySecurity();
                this.CheckAndApplyEncryption(attributes2);
                this.CheckAndApplyCompression(attributes2);
                this.CheckAndApplyFileTimes(lTimeCreated2, lTimeLastAccess2, lTimeLastWrite2);
                this.CheckAndApplyAttributes(attributes2); // applied last, so that read-only does not block the other changes
            }

            // The barrier pairs with the one in the worker before its exception is rethrown here.
            if (tunnelException != null)
            {
                Thread.MemoryBarrier();
                throw tunnelException;
            }
        }

        /// <summary>
        /// The CheckAndApply methods share one policy. In normal mode every failure propagates. In
        /// raw encrypted mode, failures that need not be rethrown are recorded through AddException
        /// under a resource name, and the copy goes on.
        /// </summary>
        private void CheckAndApplySecurity()
        {
            ShipAssert.TestCode(forWrite && LeftInBufferHeader <= 0 && LeftInBufferRights <= 0 && flags.HasFlag_Types_Any, "ABCR");

            // Folder security is passed unless the type is file, matching the object built for
            // that type in the constructor.
            try { Win32Path.CheckAndApplySecurity(Path, flags, !flags.HasFlag_Types_File ? (FileSystemSecurity)secFolder : (FileSystemSecurity)secFile, flags.HasFlag_Types_Folder); }
            catch (Exception ex)
            {
                Exception exInterpreted = ex;
                if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref exInterpreted) || !this.IsRawEncDataSet || !this.IsRawEncData)
                    throw;

                this.AddException(ex, "App_ioex_CannotSetRights");
            }
        }

        private void CheckAndApplyEncryption(FileAttributes _attributes)
        {
            ShipAssert.TestCode(forWrite && LeftInBufferHeader <= 0 && flags.HasFlag_Types_Any, "ABCQ");

            try { Win32Path.CheckAndApplyEncryption(Path, flags, _attributes, false, flags.HasFlag_Types_Folder); }
            catch (Exception ex)
            {
                Exception exInterpreted = ex;
                if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref exInterpreted) || !this.IsRawEncDataSet || !this.IsRawEncData)
                    throw;

                this.AddException(ex, "App_ioex_CannotSetEncryption");
            }
        }

        private void CheckAndApplyCompression(FileAttributes _attributes)
        {
            ShipAssert.TestCode(forWrite && LeftInBufferHeader <= 0 && flags.HasFlag_Types_Any, "ABCP");

            try { Win32Path.CheckAndApplyCompression(Path, flags, _attributes, false, flags.HasFlag_Types_Folder); }
            catch (Exception ex)
            {
                Exception exInterpreted = ex;
                if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref exInterpreted) || !this.IsRawEncDataSet || !this.IsRawEncData)
                    throw;

                this.AddException(ex, "App_ioex_CannotSetCompression");
            }
        }

        private void CheckAndApplyAttributes(FileAttributes _attributes)
        {
            ShipAssert.TestCode(forWrite && LeftInBufferHeader <= 0 && flags.HasFlag_Types_Any, "ABCO");

            try { Win32Path.CheckAndApplyAttributes(Path, flags, _attributes, flags.HasFlag_Types_Folder); }
            catch (Exception ex)
            {
                Exception exInterpreted = ex;
                if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref exInterpreted) || !this.IsRawEncDataSet || !this.IsRawEncData)
                    throw;

                this.AddException(ex, "App_ioex_CannotSetAttributes");
            }
        }

        private void CheckAndApplyFileTimes(long _timeCreated, long _timeLastAccess, long _timeLastWrite)
        {
            ShipAssert.TestCode(forWrite && LeftInBufferHeader <= 0 && flags.HasFlag_Types_Any, "ABCN");

            try { Win32Path.CheckAndApplyFileTimes(Path, flags, _timeCreated, _timeLastAccess, _timeLastWrite, flags.HasFlag_Types_Folder); }
            catch (Exception ex)
            {
                Exception exInterpreted = ex;
                if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref exInterpreted) || !this.IsRawEncDataSet || !this.IsRawEncData)
                    throw;

                this.AddException(ex, "App_ioex_CannotSetTimestamps");
            }
        }

        /// <summary>
        /// Content-only values; Length and Position below include the header and rights bytes.
        /// </summary>
        internal long ContentLength { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return contentLength; } }
        internal long ContentPosition { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return contentPosition; } }
        public override long Length { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return length; } }
        public override long Position
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return position; }
            // The stream cannot seek, so setting Position is accepted only when it names the
            // current position.
            set { if (position != value) throw new NotSupportedException(cstrCannotSeek); }
        }

        /// <summary>
        /// Only no-op seeks succeed. For example, Seek(0, Current) returns Position, while Seek(-1,
        /// Current) throws NotSupportedException. Overflowing offsets throw from the checked
        /// arithmetic.
        /// </summary>
        public override long Seek(long offset, SeekOrigin origin)
        {
            long seekPos = 0;
            if (origin == SeekOrigin.Begin)
                seekPos = offset;
            else if (origin == SeekOrigin.Current)
                seekPos = checked(Position + offset);
            else if (origin == SeekOrigin.End)
                seekPos = checked(Length + offset);
            else
                throw new ArgumentException();

            if (seekPos != Position)
                throw new NotSupportedException(cstrCannotSeek);
                
            return Position;
        }

        /// <summary>
        /// Header bytes not yet passed, clamped at 0. For example, position 50 leaves 30.
        /// </summary>
        private int LeftInBufferHeader
        {
            get
            {
                long left = checked(buffHeader.Length - position);
                if (left <= 0) return 0; else return (int)left;
            }
        }
        /// <summary>
        /// Counts from position to the end of the rights, so while still inside the header it
        /// includes the remaining header bytes. With 120 rights bytes at position 50 it gives 150,
        /// not 120, which is why GuardedRead uses it only after the header is consumed.
        /// </summary>
        private int LeftInBufferRights
        {
            get
            {
                long left = checked(buffHeader.Length + buffRights.SafeLength() - position);
                if (left <= 0) return 0; else return (int)left;
            }
        }

        /// <summary>
        /// In normal mode the FileStream's own position is authoritative, and the stream position
        /// adds the header and rights in front of it.
        /// </summary>
        private void UpdatePositionWithFile()
        {
            ShipAssert.TestCode(fstream != null && encryptedFile == IntPtr.Zero, "ABCL");

            contentPosition = fstream.Position;
            position = checked(buffHeader.Length + buffRights.SafeLength() + contentPosition);
            if (forWrite)
                UpdateLengthWhenWriting();
        }

        /// <summary>
        /// Raw mode has no file position to ask, so both positions advance by the bytes just
        /// transferred.
        /// </summary>
        private void UpdatePositionForRawEncFile(int offset)
        {
            ShipAssert.TestCode(fstream == null && encryptedFile != IntPtr.Zero, "ACCJ");

            contentPosition = checked(contentPosition + offset);
            position = checked(position + offset);
            if (forWrite)
                UpdateLengthWhenWriting();
        }

        /// <summary>
        /// Length only grows, to the highest position reached, and contentLength follows it.
        /// </summary>
        private void UpdateLengthWhenWriting()
        {
            ShipAssert.TestCode(forWrite, "ACCI");
            length = Math.Max(length, position);
            contentLength = Math.Max(0, checked(length - buffHeader.Length - buffRights.SafeLength()));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void IncrementPosition(int increment)
        {
            long posNew = checked(position + increment);
            ShipAssert.TestCode(posNew >= 0, "ABCK");

            position = posNew;
            contentPosition = Math.Max(0, checked(position - buffHeader.Length - buffRights.SafeLength()));

            if (forWrite)
            {
                length = Math.Max(length, position);
                contentLength = Math.Max(0, checked(length - buffHeader.Length - buffRights.SafeLength()));
            }
            else
                ShipAssert.TestCode(posNew <= length, "ABCJ");
        }

        /// <summary>
        /// Serves the rest of the header, then the rest of the rights, then content, returning
        /// early once count is used up. Folders and content-less items end after the rights, so the
        /// next read returns 0.
        /// </summary>
        protected override int GuardedRead(byte[] buffer, int offset, int count)
        {
            ShipAssert.TestCode(forRead && offset >= 0 && count >= 0 && !(offset + count > buffer.Length), "ABCI");
            if (count <= 0) return 0;
            int offsetStart = offset;

            int toRead = Math.Min(count, LeftInBufferHeader);
            if (toRead > 0)
            {
                Buffer.BlockCopy(buffHeader, (int)position, buffer, offset, toRead);
                offset += toRead;
                count -= toRead;
                IncrementPosition(toRead);
                if (count <= 0) return (offset - offsetStart);
            }

            toRead = Math.Min(count, LeftInBufferRights);
            if (toRead > 0)
            {
                // Offset into buffRights is the position minus the header size, since the header
                // is fully passed at this point.
                Buffer.BlockCopy(buffRights, (int)(position - buffHeader.Length), buffer, offset, toRead);
                offset += toRead;
                count -= toRead;
                IncrementPosition(toRead);
                if (count <= 0) return (offset - offsetStart);
            }

            if (!flags.HasFlag_FileContents || flags.HasFlag_Types_Folder)
                return (offset - offsetStart);

            ShipAssert.TestCode(LeftInBufferHeader == 0 && LeftInBufferRights == 0, "ABCH");
            int handledByStream = 0;

            if (!this.IsRawEncData)
            {
                ShipAssert.TestCode(encryptedFile == IntPtr.Zero && tunnelStream == null && tunnelThread == null && fstream != null, "ACBV");
                // The position is refreshed after every read from the file stream, so Position and
                // ContentPosition follow the bytes actually returned.
                handledByStream = fstream.Read(buffer, offset, count);
                UpdatePositionWithFile();
            }
            else
            {
                this.EnsureTunnelThreadIsRunningIfNeeded();
                ShipAssert.TestCode(encryptedFile != IntPtr.Zero && tunnelStream != null && tunnelThread != null && fstream == null, "ACBW");

                // Some excess code is here trying to avoid stopping when there are some data in buffers to read
                if ((tunnelException != null) && !tunnelThread.IsAlive)
                {
                    Thread.MemoryBarrier();
                    throw tunnelException;
                }

                // Checks data first, then whether the worker still runs, then data again, so bytes
                // pushed just before the worker exits are still read. If all three fail, 0 is
                // returned as end of stream.
                bool hasMore = tunnelStream.HasAvailable;
                if (!hasMore)
                    hasMore = tunnelThread.IsAlive;
                if (!hasMore)
                    hasMore = tunnelStream.HasAvailable;

                if (hasMore)
                    handledByStream = tunnelStream.Read(buffer, offset, count);
                else
                    ShipAssert.TestCode(!tunnelStream.HasAvailable && !tunnelThread.IsAlive, "ACCT");

                // A worker failure is raised only when this call got no data, so bytes buffered
                // before the failure are delivered first.
                if (handledByStream <= 0 && (tunnelException != null) && !tunnelThread.IsAlive)
                {
                    Thread.MemoryBarrier();
                    throw tunnelException;
                }

                UpdatePositionForRawEncFile(handledByStream);
            }
            offset += handledByStream;

            return (offset - offsetStart);
        }

        protected override void GuardedWrite(byte[] buffer, int offset, int count)
        {
            // Content may only be written to files, and only after the constructor consumed the
            // header and rights.
            ShipAssert.TestCode(forWrite && offset >= 0 && count >= 0 && !(offset + count > buffer.Length), "ABCG");
            if (count <= 0) return;
            ShipAssert.TestCode(flags.HasFlag_FileContents && flags.HasFlag_Types_File, "ABCF");
            // This is header checking for write mode, and it is OK to be here, no matter whether data were written or not
            ShipAssert.TestCode(LeftInBufferHeader == 0 && LeftInBufferRights == 0, "ABCE");

            if (!this.IsRawEncData)
            {
                ShipAssert.TestCode(encryptedFile == IntPtr.Zero && tunnelStream == null && tunnelThread == null && fstream != null, "ACBT");
                fstream.Write(buffer, offset, count);
                UpdatePositionWithFile();
                return;
            }

            this.EnsureTunnelThreadIsRunningIfNeeded();
            ShipAssert.TestCode(encryptedFile != IntPtr.Zero && tunnelStream != null && tunnelThread != null && fstream == null, "ACBU");

            // Once the worker has ended, nothing would read the tunnel, so its failure, or else an
            // IOException, is raised instead of writing.
            if (!tunnelThread.IsAlive)
            {
                Thread.MemoryBarrier(); // Reading/Copying thread ends

                if (tunnelException != null)
                    throw tunnelException;
                else
                    throw new IOException("SyncTunnelStream: Reading end was closed unexpectedly.");
            }

            tunnelStream.Write(buffer, offset, count);
            UpdatePositionForRawEncFile(count);
        }

        /// <summary>
        /// The second call also asks the OS to flush its buffers to disk. In raw mode fstream is
        /// null and nothing happens.
        /// </summary>
        public override void Flush()
        {
            fstream?.Flush();
            fstream?.Flush(true);
        }

        /// <summary>
        /// Copies header, rights and raw encrypted content straight to the destination on the
        /// calling thread, without the tunnel. It must start at position 0.
        /// </summary>
        internal void CopyFullEncryptedFileTo(Stream streamDst)
        {
            ShipAssert.TestCode(forRead && flags.HasFlag_FileContents && fstream == null && encryptedFile != IntPtr.Zero && IsRawEncDataSet && IsRawEncData && position == 0, "ABCD");
            ShipAssert.TestCode(!(streamDst is BackupFile), "ABCC");

            int remainingHeader = LeftInBufferHeader;
            if (remainingHeader > 0)
            {
                streamDst.Write(buffHeader, (int)position, remainingHeader);
                IncrementPosition(remainingHeader);
            }

            int remainingRights = LeftInBufferRights;
            if (remainingRights > 0)
            {
                streamDst.Write(buffRights, (int)(position - buffHeader.Length), remainingRights);
                IncrementPosition(remainingRights);
            }

            this.CopyOnlyContentOfEncryptedFileTo(streamDst);
        }

        /// <summary>
        /// The export callback may hand over large blocks, which are copied out in buffTemp-sized
        /// pieces. For example, 300000 bytes go out as 131072, 131072 and 37856.
        /// </summary>
        internal void CopyOnlyContentOfEncryptedFileTo(Stream streamDst)
        {
            ShipAssert.TestCode(forRead && flags.HasFlag_FileContents && fstream == null && encryptedFile != IntPtr.Zero && IsRawEncDataSet && IsRawEncData && LeftInBufferHeader == 0 && LeftInBufferRights == 0, "ACCF");
            ShipAssert.TestCode(!(streamDst is BackupFile), "ACCE");

            uint returnCode = Win32.ReadEncryptedFileRaw(
                new Win32.ExportCallback((pbData, pvCallbackContext, uiLength) =>
                {
                    CheckFlow();
                    try
                    {
                        while (uiLength > 0)
                        {
                            int nWriteNumber = (int)Math.Min(buffTemp.Length, uiLength);
                            if (nWriteNumber <= 0) break;

                            Marshal.Copy(pbData, buffTemp, 0, nWriteNumber);
                            streamDst.Write(buffTemp, 0, nWriteNumber);

                            pbData = IntPtr.Add(pbData, nWriteNumber);
                            uiLength -= (uint)nWriteNumber;
                        }

                        return Win32.ERROR_SUCCESS;
                    }
                    catch (Exception ex)
                    {
                        // Returning c_ERROR_NO_MORE_ITEMS stops the export, and the check below
                        // then raises the non-success result as an IOException.
                        if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex))
                            throw;
                        else
                            return c_ERROR_NO_MORE_ITEMS;
                    }
                }), IntPtr.Zero, encryptedFile);
            if (returnCode != Win32.ERROR_SUCCESS)
                Win32.ThrowIOExceptionFromWin32Error(null, "ReadEncryptedFileRaw failed: {0}", (int)returnCode);
        }

        /// <summary>
        /// The import callback is asked for up to uiLength bytes. It caps the request at buffTemp's
        /// size and makes one Read from the source; a short read is fine, and 0 bytes ends the
        /// import.
        /// </summary>
        internal void CopyOnlyContentOfEncryptedFileFrom(Stream streamSrc)
        {
            ShipAssert.TestCode(forWrite && flags.HasFlag_FileContents && fstream == null && encryptedFile != IntPtr.Zero && IsRawEncDataSet && IsRawEncData && LeftInBufferHeader == 0 && LeftInBufferRights == 0, "ABCB");
            ShipAssert.TestCode(!(streamSrc is BackupFile), "ABCA");

            uint returnCode = Win32.WriteEncryptedFileRaw(
                new Win32.ImportCallback((IntPtr pbData, IntPtr pvCallbackContext, ref uint uiLength) =>
                {
                    CheckFlow();

                    try
                    {
                        uiLength = Math.Min((uint)buffTemp.Length, uiLength);
                        uiLength = (uint)streamSrc.Read(buffTemp, 0, (int)uiLength);

                        if (uiLength > 0)
                            Marshal.Copy(buffTemp, 0, pbData, (int)uiLength);

                        return Win32.ERROR_SUCCESS;
                    }
                    catch (Exception ex)
                    {
                        if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex))
                            throw;
                        else
                            return c_ERROR_NO_MORE_ITEMS;
                    }
                }), IntPtr.Zero, encryptedFile);
            if (returnCode != Win32.ERROR_SUCCESS)
                Win32.ThrowIOExceptionFromWin32Error(null, "WriteEncryptedFileRaw failed: {0}", (int)returnCode);
        }

        /// <summary>
        /// Runs the export on this thread and the import on a task at the same time, with the
        /// source's buffTemp as the single hand-off buffer guarded by objLock. The producer fills
        /// it only when empty, and the consumer drains it and resets both counters when done.
        /// finished tells the consumer to end once the buffer is empty, stopMain tells the producer
        /// that the import ended, and stopTask cancels the consumer after a failure.
        /// </summary>
        internal void CopyEncryptedFileToAnotherBackupFile(BackupFile streamDst)
        {
            ShipAssert.TestCode(forRead && flags.HasFlag_FileContents && fstream == null && encryptedFile != IntPtr.Zero && IsRawEncDataSet && IsRawEncData && LeftInBufferHeader == 0 && LeftInBufferRights == 0, "ABBZ");
            ShipAssert.TestCode(streamDst != null && streamDst.forWrite && streamDst.fstream == null && streamDst.encryptedFile != IntPtr.Zero && streamDst.IsRawEncDataSet && streamDst.IsRawEncData && streamDst.LeftInBufferHeader == 0 && streamDst.LeftInBufferRights == 0, "ABBY");
            ShipAssert.TestCode(streamDst.flags.HasFlag_FileContents, "ABBX");

            object objLock = new object();
            Task taskRecv = null;
            uint returnCode = 0;
            bool stopTask = false;
            bool stopMain = false;
            bool finished = false;
            uint uiErrorRecv = 0;
            int iDataCount = 0;
            int iDataIndex = 0;
            long lSent = 0;
            long lRecv = 0;

            Volatile.Write(ref stopMain, false);
            Volatile.Write(ref stopTask, false);
            Volatile.Write(ref finished, false);

            try
            {
                taskRecv = Task.Run(() =>
                {
                    uiErrorRecv = Win32.WriteEncryptedFileRaw(new Win32.ImportCallback((IntPtr pbData, IntPtr pvCallbackContext, ref uint uiLength) =>
                    {
                        if (Volatile.Read(ref stopTask))
                        {
                            uiLength = 0;
                            return Win32.ERROR_SUCCESS;
                        }

                        // Keeps the request within int so the casts below stay positive.
                        if (uiLength > int.MaxValue)
                            uiLength = int.MaxValue;

                        bool isFirstIteration = true;

                        while (true)
                        {
                            if (Volatile.Read(ref stopTask))
                            {
                                uiLength = 0;
                                return Win32.ERROR_SUCCESS;
                            }

                            if (!isFirstIteration)
                                Thread.Sleep(0);
                            else
                                isFirstIteration = false;

                            lock (objLock)
                            {
                                if (Volatile.Read(ref stopTask))
                                {
                                    uiLength = 0;
                                    return Win32.ERROR_SUCCESS;
                                }

                                int iDataRest = iDataCount - iDataIndex;

                                if (iDataRest <= 0)
                                {
                                    if (Volatile.Read(ref finished))
                                    {
                                        uiLength = 0;
                                        return Win32.ERROR_SUCCESS;
                                    }
                                    // continue leaves the lock before the next pass, so the
                                    // producer can refill the buffer while the consumer yields.
                                    continue;
                                }

                                // For example, with 131072 bytes buffered and a 65536-byte
                                // request, the consumer takes 65536 and advances iDataIndex; the
                                // next request empties the buffer and resets the counters.
                                uiLength = (uint)Math.Min(iDataRest, (int)uiLength);

                                Marshal.Copy(buffTemp, iDataIndex, pbData, (int)uiLength);

                                iDataIndex += (int)uiLength;
                                lRecv += (int)uiLength;

                                if (iDataIndex >= iDataCount)
                                {
                                    iDataCount = 0;
                                    iDataIndex = 0;
                                }
                            }
                            break;
                        }

                        return Win32.ERROR_SUCCESS;
                    }), IntPtr.Zero, streamDst.encryptedFile);
                    Volatile.Write(ref stopMain, true);
                });

                returnCode = Win32.ReadEncryptedFileRaw(new Win32.ExportCallback((pbData, pvCallbackContext, uiLength) =>
                {
                    // Once the import has ended, the export is stopped with c_ERROR_NO_MORE_ITEMS,
                    // which also makes returnCode non-success.
                    if (taskRecv.IsCompleted || Volatile.Read(ref stopMain))
                        return c_ERROR_NO_MORE_ITEMS;

                    bool isFirstIteration = true;

                    while (uiLength > 0)
                    {
                        if (taskRecv.IsCompleted || Volatile.Read(ref stopMain))
                            return c_ERROR_NO_MORE_ITEMS;

                        if (!isFirstIteration)
                            Thread.Sleep(0);
                        else
                            isFirstIteration = false;

                        lock (objLock)
                        {
                            if (taskRecv.IsCompleted || Volatile.Read(ref stopMain))
                                return c_ERROR_NO_MORE_ITEMS;
                            // Waits, outside the lock, until the consumer has drained the previous
                            // chunk.
                            if (iDataCount > 0)
                                continue;

                            iDataCount = (int)Math.Min(buffTemp.Length, uiLength);
                            iDataIndex = 0;

                            if (iDataCount > 0)
                            {
                                Marshal.Copy(pbData, buffTemp, 0, iDataCount);
                                pbData = IntPtr.Add(pbData, iDataCount);
                                uiLength -= (uint)iDataCount;
                                lSent += iDataCount;
                            }
                        }
                    }

                    return Win32.ERROR_SUCCESS;
                }), IntPtr.Zero, encryptedFile);
            }
            catch (Exception)
            {
                // Stops the consumer so that the Wait in the finally block can return.
                Volatile.Write(ref stopTask, true);
                throw;
            }
            finally
            {
                // Signals end of data even after a normal export, so the consumer reports 0 bytes
                // once the buffer is drained.
                Volatile.Write(ref finished, true);
                taskRecv.Wait();
            }

            if (returnCode != Win32.ERROR_SUCCESS)
                Win32.ThrowIOExceptionFromWin32Error(null, "ReadEncryptedFileRaw failed: {0}", (int)returnCode);

            if (uiErrorRecv != Win32.ERROR_SUCCESS)
                Win32.ThrowIOExceptionFromWin32Error(null, "WriteEncryptedFileRaw failed: {0}", (int)uiErrorRecv);

            // Every byte handed over by the export must also have been passed to the import.
            ShipAssert.TestCode(lSent == lRecv, "ABBW");
        }

        /// <summary>
        /// Records a failure that is ignored instead of thrown. With a resource name, the exception
        /// is wrapped in a UserException whose message starts with the localized text followed by
        /// the original type and message. Messages equal apart from case are kept once, so a
        /// repeated failure is not recorded twice.
        /// </summary>
        private void AddException(Exception ex, string resName)
        {
            if (ex == null)
            {
                DebugAssert.TestCode(false, "ACEJ");
                return;
            }

            if (!string.IsNullOrEmpty(resName))
                ex = new UserException(Pelreto.Shared.StringLoader.GetString(resName) + "\r\n" + ex.GetType().Name + ": " + ex.Message, ex);

            lock (objInternalLock)
            {
                if (lstExceptions == null)
                    lstExceptions = new System.Collections.Generic.List<Exception>(16);

                for (int i = 0; i < lstExceptions.Count; ++i)
                {
                    if (string.Equals(ex.Message, lstExceptions[i]?.Message, StringComparison.InvariantCultureIgnoreCase))
                        return;
                }

                lstExceptions.Add(ex);
            }
        }

        internal bool HasIgnoredExceptions
        {
            get
            {
                lock (objInternalLock)
                    return lstExceptions.SafeCount() > 0;
            }
        }

        internal void IterateIgnoredExceptions_Locked(Action<Exception> dlgHandler)
        {
            lock (objInternalLock)
                IterateIgnoredExceptions_Helper(lstExceptions, dlgHandler);
        }

        /// <summary>
        /// The handler runs without objInternalLock held; only a memory barrier comes before
        /// reading the list.
        /// </summary>
        internal void IterateIgnoredExceptions_Unlocked(Action<Exception> dlgHandler)
        {
            Thread.MemoryBarrier();
            IterateIgnoredExceptions_Helper(lstExceptions, dlgHandler);
        }

        private static void IterateIgnoredExceptions_Helper(System.Collections.Generic.List<Exception> _lstExceptions, Action<Exception> _dlgHandler)
        {
            if (_lstExceptions != null)
            {
                for (int i = 0; i < _lstExceptions.Count; ++i)
                {
                    var ex = _lstExceptions[i];
                    if (ex != null)
                        _dlgHandler(ex);
                }
            }
        }

        /// <summary>
        /// Weighted sum: each byte is multiplied by a running factor that restarts at the same seed
        /// on every call and is multiplied by one of two constants, chosen by index parity. init
        /// carries a previous result, so header and rights chain into one checksum. With count 0,
        /// init is returned without touching rgb.
        /// </summary>
        private static ulong _CalcCheck(byte[] rgb, int start, int count, ulong init)
        {
            ulong hash = init;
            ulong prevHash = 2358661693UL;
            for (int i = 0; i < count; ++i)
            {
                hash += prevHash * rgb[start + i];
                prevHash *= ((i & 1) == 0) ? 6072993829309393639UL : 4871816690547377159UL;
            }

            return hash;
        }

        /// <summary>
        /// Builds the full header plus rights blob for a path without opening the item: 80 header
        /// bytes, then the rights, with the checksum at offset 72. A byte[] is an
        /// IList&lt;byte&gt;, so the layout matches what the writing constructor reads from a list
        /// source.
        /// </summary>
        internal static byte[] ReadHeader(string path, BackupFlags flags, ref long length)
        {
            byte[] buffRightsOutput = null;

            if (flags.HasFlag_Rights_Any)
            {
                if (flags.HasFlag_Types_Folder)
                    buffRightsOutput = new DirectorySecurity(path, flags.Selected_Rights).GetSecurityDescriptorBinaryForm();
                else if (flags.HasFlag_Types_File)
                    buffRightsOutput = new FileSecurity(path, flags.Selected_Rights).GetSecurityDescriptorBinaryForm();
                else
                    throw new CodeException("ABOJ");
            }

            // Sized exactly for header and rights, so the MemoryStream over it cannot grow past
            // the data written.
            byte[] buffHeaderOutput = new byte[BackupFile.BuffSizeHeader + buffRightsOutput.SafeLength()];
            using (var memStream = new MemoryStream(buffHeaderOutput, true))
            {
                WriteHeader(path, flags, buffRightsOutput.SafeLength(), memStream, ref length);
                if (buffRightsOutput != null)
                    memStream.Write(buffRightsOutput, 0, buffRightsOutput.Length);
            }

            ulong hash = _CalcCheck(buffHeaderOutput, 0, 72 /* skipping hash itself */, 0);
            hash = _CalcCheck(buffRightsOutput, 0, buffRightsOutput.SafeLength(), hash);
            StoreHash(hash, buffHeaderOutput, 72);
            return buffHeaderOutput;
        }

        /// <summary>
        /// Writes the 72 field bytes plus an 8-byte zero placeholder for the checksum. The item is
        /// only queried when some attribute or time flag is selected; otherwise times and
        /// attributes are written as 0. Each time stays 0 unless its own flag is set, as
        /// ReadBufferHeader requires.
        /// </summary>
        private static void WriteHeader(string path, BackupFlags flags, int rightsLen, Stream stream, ref long length)
        {
            StreamUtil writer = new StreamUtil();
            writer.WriteULong(stream, ulHeaderWithMaxVer);
            writer.WriteULong(stream, ulSignature0);
            writer.WriteULong(stream, ulSignature1);
            writer.WriteULong(stream, (ulong)flags.FlagIds);

            if (flags.HasAnyFlags(BackupFlagId.Attr_ReadOnly | BackupFlagId.Attr_Hidden | BackupFlagId.Attr_System | BackupFlagId.Attr_Archive
                | BackupFlagId.Attr_Compressed | BackupFlagId.Attr_NotContentIndexed | BackupFlagId.Attr_Encrypted
                | BackupFlagId.Times_Created | BackupFlagId.Times_Accessed | BackupFlagId.Times_Written))
            {
                FileSystemInfo fsi = !flags.HasFlag_Types_Folder ? (FileSystemInfo)new System.IO.FileInfo(path) : new System.IO.DirectoryInfo(path);

                writer.WriteLong(stream, flags.HasFlag_Times_Created ? fsi.CreationTimeUtc.ToFileTimeUtc() : 0);
                writer.WriteLong(stream, flags.HasFlag_Times_Accessed ? fsi.LastAccessTimeUtc.ToFileTimeUtc() : 0);
                writer.WriteLong(stream, flags.HasFlag_Times_Written ? fsi.LastWriteTimeUtc.ToFileTimeUtc() : 0);
                // Only attribute bits selected by the flags are stored.
                writer.WriteInt(stream, (int)flags.Selected_Attributes & (int)fsi.Attributes);

                var fsiFile = fsi as FileInfo;
                // length is set only for files in this branch; otherwise the caller's value, such
                // as -1, is left unchanged.
                if (fsiFile != null)
                    length = fsiFile.Length;
            }
            else
            {
                writer.WriteLong(stream, 0);
                writer.WriteLong(stream, 0);
                writer.WriteLong(stream, 0);
                writer.WriteInt(stream, 0);
            }

            // ReadBufferHeader rejects any non-zero value here.
            writer.WriteULong(stream, 0); // Reserved rights
            writer.WriteInt(stream, rightsLen);
            writer.WriteULong(stream, 0UL); // hash placeholder
        }

        /// <summary>
        /// Writes the checksum least significant byte first into dest at offset, overwriting the
        /// placeholder.
        /// </summary>
        private static void StoreHash(ulong hash, byte[] dest, int offset)
        {
            dest[offset + 0] = (byte)(hash);
            dest[offset + 1] = (byte)(hash >> 8);
            dest[offset + 2] = (byte)(hash >> 16);
            dest[offset + 3] = (byte)(hash >> 24);
            dest[offset + 4] = (byte)(hash >> 32);
            dest[offset + 5] = (byte)(hash >> 40);
            dest[offset + 6] = (byte)(hash >> 48);
            dest[offset + 7] = (byte)(hash >> 56);
        }
    }
}
