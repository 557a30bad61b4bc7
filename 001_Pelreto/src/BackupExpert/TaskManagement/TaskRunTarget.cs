/*
 * Holds the resolved settings and working state for one target of a TaskRun. Create checks the
 * target against its type, resolves its wildcard paths and derives the type flags, and the private
 * constructor only stores them. File-system targets get a folder cache; the remaining fields hold
 * per-target state for zip output, FTP, AWS S3, Azure Storage, SFTP and mail, plus a shared copy
 * buffer. The Parent run supplies the settings, drives and task that Create reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Mail;
using Amazon.S3;
using Amazon.S3.Transfer;
using Pelreto.BackupExpert.Data;
using Pelreto.Shared;
using Pelreto.Shared.ErrorHandling;
using Pelreto.Shared.FileSystem;
using Pelreto.Shared.Streaming;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Blob;
using Microsoft.Azure.Storage.File;
using Renci.SshNet;
using SendGrid;
using SendGrid.Helpers.Mail;

namespace Pelreto.BackupExpert.TaskManagement
{
  // ----------------------------------------------------------------------------- //

  internal sealed partial class TaskRun
  {
    internal partial class TargetRun
    {
      // Parent
      internal readonly TaskRun Parent;

      // Target
      internal readonly TaskTarget TaskTarget;

      // Fields
      internal readonly DateTimePair Start;
      /// <summary>
      /// For file-system targets these split the path into folder and file. Other target types
      /// leave both null and use TargetFullPath.
      /// </summary>
      internal readonly string TargetFolder;
      internal readonly string TargetFile;
      internal readonly string TargetFullPath;
      /// <summary>
      /// The Cc and Bcc lists are resolved only for email targets and are empty for all others.
      /// </summary>
      internal readonly string TargetFullPathCc;
      internal readonly string TargetFullPathBcc;
      /// <summary>
      /// This is the index of TaskTarget in the parent task's Targets array; Create asserts that
      /// they match.
      /// </summary>
      internal readonly int TargetIndex;
      internal readonly bool IsTargetSingleFile;
      internal readonly bool IsTargetCompressedByBakEx;
      internal readonly bool IsTargetEncryptedByBakEx;
      internal readonly bool IsTargetFileSystem;
      /// <summary>
      /// These are set only for file-system targets whose path names a volume or a physical drive
      /// instead of a folder.
      /// </summary>
      internal readonly bool IsTarget_Volume_Any;
      internal readonly bool IsTarget_Drive_Physical;
      internal readonly bool IsTargetFtp, IsTargetAwsS3Bucket, IsTargetAzureStorage, IsTargetSftpServer,
        IsTargetEmail;

      // Common Fields
      private volatile Exception exPrevLogged;
      /// <summary>
      /// This path utility decides separators and name comparison for the target. File-system
      /// targets require a Win32 one.
      /// </summary>
      private PathUtil puTarget;
      private long fileCounter;
      private bool isCaseSensitive;  // whether to create case-sensitive target files
      private Dictionary<string, TargetItem> dicFilesCaseNone;
      private Dictionary<string, TargetItem> dicFilesCaseYes;
      private Dictionary<string, TargetItem> dicFiles;  // target items under root

      // File System
      private readonly Dictionary<string, PelretoFolderInfo> dicTargetFolders;
      private PelretoFileInfo fileTempEncZip;
      private bool forceDeleteZipFile;
      private PelretoFileInfo zipFileInfo;
      private EncRndStream zipTempErs;   // incl. buffering
      private Stream zipFileStream;      // incl. buffering
      private ZipArchive zipArchive;
      private Dictionary<string, object> dicTargetSubFolders;

      // Ftp
      private FtpConnection ftpConnection;
      private string ftpServer;

      // -------------------- AWS S3 Bucket -------------------- //
      private AwsS3Bucket awsS3Bucket;
      private AmazonS3Client awsS3Client;
      private TransferUtility awsS3Trans;

      // -------------------- Azure Storage -------------------- //
      private AzureStorage azureStorage;
      private CloudFileShare azureCloudFileShare;
      private CloudBlobContainer azureBlobContainer;
      private FileRequestOptions azureFileOptions;
      private BlobRequestOptions azureBlobOptions;

      // -------------------- Sftp Server -------------------- //
      private SftpServer sftpServer;
      private SftpClient sftpClient;

      // Mail
      private SmtpClient mailClient;
      private MailMessage mailMessage;
      private List<Stream> mailAttachments;  // for disposal
      private SendGridClient sendGridClient;
      private SendGridMessage sendGridMessage;
      private EmailAccount emailAccount;
      private bool isEmail_Smtp, isEmail_SendGrid;

      // For temporary copying/decompressing data
      private byte[] rgTempBuffer_DontUseDirectly;
      /// <summary>
      /// One 256 KiB array is allocated on first use and reused for the life of this target run.
      /// Every caller gets the same array, so two uses must not overlap.
      /// </summary>
      private byte[] GetTempBuffer()
      {
        if (this.rgTempBuffer_DontUseDirectly == null)
        {
          int tmpLen = 262144;  // large buffer for faster copying
          this.rgTempBuffer_DontUseDirectly = new byte[tmpLen];
        }
        return this.rgTempBuffer_DontUseDirectly;
      }

      /// <summary>
      /// Stores the values that Create computed. Only file-system targets get the folder
      /// dictionary, keyed with the target's name comparer; it stays null for other types.
      /// </summary>
      private TargetRun(TaskRun _parent, PathUtil _puTarget, TaskTarget _taskTarget,
        DateTimePair _start, string _targetFolder, string _targetFile,
        string _targetFullPath, string _targetFullPathCc, string _targetFullPathBcc, int _targetIndex,
        bool _isTargetSingleFile, bool _isTargetCompressedByBakEx, bool _isTargetEncryptedByBakEx,
        bool _isTargetFileSystem, bool _isTarget_Volume_Any, bool _isTarget_Drive_Physical,
        bool _isTargetFtp, bool _isTargetAwsS3Bucket, bool _isTargetAzureStorage, bool _isTargetSftpServer,
        bool _isTargetEmail)
      {
        Parent = _parent;
        TaskTarget = _taskTarget;
        Start = _start;
        TargetFolder = _targetFolder;
        TargetFile = _targetFile;
        TargetFullPath = _targetFullPath;
        TargetFullPathCc = _targetFullPathCc;
        TargetFullPathBcc = _targetFullPathBcc;
        TargetIndex = _targetIndex;
        IsTargetSingleFile = _isTargetSingleFile;
        IsTargetCompressedByBakEx = _isTargetCompressedByBakEx;
        IsTargetEncryptedByBakEx = _isTargetEncryptedByBakEx;
        IsTargetFileSystem = _isTargetFileSystem;
        IsTarget_Volume_Any = _isTarget_Volume_Any;
        IsTarget_Drive_Physical = _isTarget_Drive_Physical;
        IsTargetFtp = _isTargetFtp;
        IsTargetAwsS3Bucket = _isTargetAwsS3Bucket;
        IsTargetAzureStorage = _isTargetAzureStorage;
        IsTargetSftpServer = _isTargetSftpServer;
        IsTargetEmail = _isTargetEmail;

        puTarget = _puTarget;
        if (IsTargetFileSystem)
        {
          DebugAssert.TestCode(puTarget.IsWin32, "ABXC");
          dicTargetFolders = new Dictionary<string, PelretoFolderInfo>(1027, puTarget.Comparer);
        }
      }

      internal static TargetRun Create(TaskRun _parent, PathUtil puTarget,
        TaskTarget target, int targetIndex, DateTimePair start)
      {
        // All flags start false. JustDelete passes the type check without setting any type flag.
        bool isTargetSingleFile = false;
        bool isTargetCompressedByBakEx = false;
        bool isTargetEncryptedByBakEx = false;
        bool isTargetFileSystem = false;
        bool isTarget_Volume_Any = false;
        bool isTarget_Drive_Physical = false;
        bool isTargetFtp = false;
        bool isTargetAwsS3Bucket = false;
        bool isTargetAzureStorage = false;
        bool isTargetSftpServer = false;
        bool isTargetEmail = false;

        // ------------------------- TargetType ------------------------- //

        if (target.TargetType == TargetType.FileSystem)
          isTargetFileSystem = true;
        else if (target.TargetType == TargetType.Ftp)
          isTargetFtp = true;
        else if (target.TargetType == TargetType.AwsS3Bucket)
          isTargetAwsS3Bucket = true;
        else if (target.TargetType == TargetType.AzureStorage)
          isTargetAzureStorage = true;
        else if (target.TargetType == TargetType.SftpServer)
          isTargetSftpServer = true;
        else if (target.TargetType == TargetType.Email)
          isTargetEmail = true;
        else if (target.TargetType == TargetType.JustDelete)
          { }
        else
          throw new CodeException("AAGV");

        // ----------------------------------------------------------------------------- //

        ShipAssert.TestCode(object.ReferenceEquals(target, _parent.BakTask.Targets[targetIndex]), "ABXR");

        // These three options are copied unchanged from the target settings.
        isTargetSingleFile = target.SingleFile;
        isTargetCompressedByBakEx = target.CompressedByBakEx;
        isTargetEncryptedByBakEx = target.EncryptedByBakEx;

        // ------------------------- ResolveSingleWildPath ------------------------- //

        string resolvedTargetFull = WildPath.ResolveSingleWildPath(target.BuildFullPath(_parent.settings),
          start, _parent.Drives, _parent.settings, Pelreto.Shared.Context.FilePos.None);
        // The Cc and Bcc paths are resolved only for email targets, so other types never fail on
        // them.
        string resolvedTargetItemCc = isTargetEmail
          ? WildPath.ResolveSingleWildPath(target.PathCc, start, _parent.Drives, _parent.settings, Pelreto.Shared.Context.FilePos.None) : string.Empty;
        string resolvedTargetItemBcc = isTargetEmail
          ? WildPath.ResolveSingleWildPath(target.PathBcc, start, _parent.Drives, _parent.settings, Pelreto.Shared.Context.FilePos.None) : string.Empty;

        // A null result from resolving means a path that could not be resolved. An empty path in
        // the settings gives no error here.
        if ((target.PathFolder.SafeLength() > 0 && resolvedTargetFull == null)
          || (target.PathFile.SafeLength() > 0 && resolvedTargetFull == null)
          || (target.PathCc.SafeLength() > 0 && resolvedTargetItemCc == null)
          || (target.PathBcc.SafeLength() > 0 && resolvedTargetItemBcc == null))
        {
          throw new UserException(BakExApplication.GetLocStr("TaskMgr_errInvalidTargetPath"));
        }

        // Email address lists keep their text as entered. Every other type passes through
        // FastTrimSepEnd.
        if (!isTargetEmail)
          resolvedTargetFull = puTarget.FastTrimSepEnd(resolvedTargetFull);

        // ---------------------------- Target paths ---------------------------- //

        string targetFolder = null;
        // Both stay null for every type except the file system.
        string targetFile = null;

        if (isTargetFileSystem)
        {
          // Relative target paths are rejected before any device checks.
          if (!puTarget.IsAbsolutePath(resolvedTargetFull))
            throw new UserException(BakExApplication.GetLocStr("TaskMgr_errNeedsAbsoluteTargetPath"));

          isTarget_Volume_Any = Win32Path.IsAbsolutePath_Volume(resolvedTargetFull);
          isTarget_Drive_Physical = Win32Path.IsAbsolutePath_Drive_Physical(resolvedTargetFull);

          // Writing to a shadow-copy volume is refused before any other device checks.
          if (isTarget_Volume_Any && Win32Path.IsAbsolutePath_Volume_Vss(resolvedTargetFull))
            throw new UserException(BakExApplication.GetLocStr("TaskMgr_errNoVssWriting"));  // optimization
          // Volume and physical-drive targets reject BakEx encryption, OS encryption, OS
          // compression and the bak file format; BakEx compression is rejected just below.
          if (isTargetEncryptedByBakEx && (isTarget_Volume_Any || isTarget_Drive_Physical))
            throw new UserException(BakExApplication.GetLocStr("TaskMgr_errNoEncryptedByBakExDrive"));
          if (target.EncryptedByTheOs && (isTarget_Volume_Any || isTarget_Drive_Physical))
            throw new UserException(BakExApplication.GetLocStr("TaskMgr_errNoEncryptedByTheOsDrive"));
          if (target.CompressedByTheOs && (isTarget_Volume_Any || isTarget_Drive_Physical))
            throw new UserException(BakExApplication.GetLocStr("TaskMgr_errNoCompressedByTheOsDrive"));

          if (target.FlagsFiles.HasFlag_UseBakFileFormat || target.FlagsFolders.HasFlag_UseBakFileFormat)
          {
            if (isTarget_Volume_Any || isTarget_Drive_Physical)
              throw new UserException(BakExApplication.GetLocStr("TaskMgr_errNoBakDetailsDrive"));
            ShipAssert.TestCode(!target.CompressedByBakEx, "AAUN");
          }

          if (isTarget_Volume_Any || isTarget_Drive_Physical)
          {
            if (isTargetCompressedByBakEx)
              throw new UserException(BakExApplication.GetLocStr("TaskMgr_errNoCompressedDrive"));
            // A device target is written as a whole, so its full path becomes the file and there
            // is no folder.
            targetFolder = null;
            targetFile = resolvedTargetFull;
          }
          else
          {
            if (isTargetSingleFile)
            {
              // For example, "D:\Out\a.zip" gives the folder "D:\Out" and the file "a.zip".
              // Math.Min keeps Substring in range when the parent is as long as the full path,
              // which gives an empty file name.
              targetFolder = puTarget.GetParentFromPartialPath(resolvedTargetFull);
              targetFile = resolvedTargetFull.Substring(Math.Min(targetFolder.Length + 1, resolvedTargetFull.Length));
            }
            else
            {
              // A folder target is asserted never to be compressed by BakEx; compressed output
              // goes through the single-file branch.
              ShipAssert.TestCode(!isTargetCompressedByBakEx, "AAUM");
              targetFolder = resolvedTargetFull;
              targetFile = null;
            }
          }
        }
        if (isTargetFtp || isTargetAwsS3Bucket || isTargetAzureStorage || isTargetSftpServer)
          resolvedTargetFull = puTarget.BuildSubPath(resolvedTargetFull, null);  // make sure of forward slash separators

        // ----------------------------------------------------------------------------- //

        return new TargetRun(_parent, puTarget, target, start, targetFolder, targetFile,
          resolvedTargetFull, resolvedTargetItemCc, resolvedTargetItemBcc, targetIndex, isTargetSingleFile,
          isTargetCompressedByBakEx, isTargetEncryptedByBakEx, isTargetFileSystem, isTarget_Volume_Any,
          isTarget_Drive_Physical, isTargetFtp, isTargetAwsS3Bucket, isTargetAzureStorage, isTargetSftpServer,
          isTargetEmail);
      }
    }
  }
}
