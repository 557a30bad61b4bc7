/*
 * Prepares one backup target before anything is written to it. It checks that the license allows
 * the target kind and the features it uses, and looks up the connection settings for remote
 * targets. A local or network folder is created, and if it starts empty it may get OS encryption
 * or compression. Then the folder is either wiped or its existing content is recorded in dicFiles,
 * and FTP, S3, Azure and SFTP targets get the same wipe-or-record step through their own listings.
 * Email targets get an SMTP or SendGrid message ready, and archive targets get an open ZipArchive
 * over a target file or a temp file.
 */
using System;
using System.Net.Mail;
using System.Net;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Amazon.S3;
using Amazon.S3.Model;
using Renci.SshNet;
using Renci.SshNet.Sftp;
using SendGrid.Helpers.Mail;
using Pelreto.Shared;
using Encoding = System.Text.Encoding;

namespace Pelreto.BackupExpert.TaskManagement
{
    //---------------------------------------------------------------------------------------------
    internal sealed partial class TaskRun
    {
        //-----------------------------------------------------------------------------------------
        internal partial class TargetRun
        {
            /// <summary>
            /// hasPersonalData only matters for archives on targets that are not file systems,
            /// where it can turn on OS or app encryption of the temp archive. A failed license or
            /// configuration check throws UserException with a localized message. IO errors that
            /// need not be rethrown are passed to CheckLogException, and the work goes on. The
            /// fields set here (dictionaries, connections, message, zip streams) are the state the
            /// method leaves on this instance.
            /// </summary>
            internal void Init(bool hasPersonalData)
            {
                // This starts from the target's own flag. Each remote branch below ORs in its
                // connection's flag, so if any one side is case-sensitive, the listing dictionary
                // compares keys ordinally.
                bool isCaseSensitive = TaskTarget.IsCaseSensitive;

                // App-level encryption needs its own permission. It is checked before any
                // target-specific work, so nothing is created or listed when the permission is
                // missing.
                if (TaskTarget.EncryptedByBakEx && !Parent.License.HasAllPermission(Nmssl.NmsslPermissionId.HasEncryption))
                {
                    throw new Shared.ErrorHandling.UserException(BakExApplication.GetLocStr("Licensing_errCanEncryptByBakEx"));
                }

                // The path kind decides which permission is needed. The tests run in order: local
                // absolute path, network path, volume, physical drive. A path that matches an
                // earlier test never reaches the later ones.
                if (IsTargetFileSystem)
                {
                    if (Shared.FileSystem.Win32Path.IsAbsolutePath_Local(TargetFolder))
                    {
                        if (!Parent.License.HasAllPermission(Nmssl.NmsslPermissionId.Trg_LocalFiles))
                        {
                            throw new Shared.ErrorHandling.UserException(BakExApplication.GetLocStr("Licensing_errCanDstLocalFiles"));
                        }
                    }
                    else if (Shared.FileSystem.Win32Path.IsAbsolutePath_Network(TargetFolder))
                    {
                        if (!Parent.License.HasAllPermission(Nmssl.NmsslPermissionId.Trg_Network))
                        {
                            throw new Shared.ErrorHandling.UserException(BakExApplication.GetLocStr("Licensing_errCanDstNetwork"));
                        }
                    }
                    else if (IsTarget_Volume_Any)
                    {
                        if (!Parent.License.HasAllPermission(Nmssl.NmsslPermissionId.Trg_Volume_Any))
                        {
                            throw new Shared.ErrorHandling.UserException(BakExApplication.GetLocStr("Licensing_errCanDstPartition"));
                        }
                    }
                    else if (IsTarget_Drive_Physical)
                    {
                        if (!Parent.License.HasAllPermission(Nmssl.NmsslPermissionId.Trg_Drive_Physical))
                        {
                            throw new Shared.ErrorHandling.UserException(BakExApplication.GetLocStr("Licensing_errCanDstPhysicalDrive"));
                        }
                    }
                    else
                    {
                        // This path fits none of the four kinds. It is reported through a debug
                        // assertion rather than a user error.
                        Pelreto.Shared.ErrorHandling.DebugAssert.TestCode(false, "AAUL");
                    }

                    // Volumes and physical drives are accepted only with the overwrite-any-any
                    // policy. Any other policy stops the run with a user error.
                    if (IsTarget_Volume_Any || IsTarget_Drive_Physical)
                    {
                        if (!TaskTarget.OverwritePolicy.IsOverwrite_Any_Any)
                        {
                            throw new Shared.ErrorHandling.UserException(BakExApplication.GetLocStr("App_errVolumesDrivesOverwritePolicy"));
                        }
                    }

                    // The BAK file format needs its permission when either the file flags or the
                    // folder flags ask for it.
                    if (TaskTarget.FlagsFiles.HasFlag_UseBakFileFormat || TaskTarget.FlagsFolders.HasFlag_UseBakFileFormat)
                    {
                        if (!Parent.License.HasAllPermission(Nmssl.NmsslPermissionId.Trg_BakFileFormat))
                        {
                            throw new Shared.ErrorHandling.UserException(BakExApplication.GetLocStr("Licensing_errCanDstBakFileFormat"));
                        }
                    }

                    if (TaskTarget.DeleteNotInSource)
                    {
                        // Deleting items missing from the source is asserted to come only with no
                        // app compression and the overwrite-any-any policy. This is checked as an
                        // assertion, not reported to the user.
                        Pelreto.Shared.ErrorHandling.ShipAssert.TestCode(!TaskTarget.CompressedByBakEx && TaskTarget.OverwritePolicy.IsOverwrite_Any_Any, "ABRX");
                    }

                    // Only folder targets are created, wiped and listed here. Volumes and drives
                    // go to the else branch below.
                    if (!IsTarget_Volume_Any && !IsTarget_Drive_Physical)
                    {
                        var diTarget = new Shared.FileSystem.PelretoFolderInfo(TargetFolder);

                        MarkAsExisting(diTarget);
                        // isEmpty starts as the result of NeedsFileSystemProperties(true). Only
                        // when that is true is the folder checked for content, so a false result
                        // means no OS encryption or compression is applied below.
                        bool isEmpty = NeedsFileSystemProperties(true);

                        try
                        {
                            if (isEmpty && diTarget.Exists())
                            {
                                // The enumeration is lazy and at most one entry is taken, so empty
                                // is told from non-empty without listing the whole folder. A null
                                // enumerator counts as empty.
                                using (var eFSE = Directory.EnumerateFileSystemEntries(diTarget.FullPath, "*.*", SearchOption.TopDirectoryOnly)?.GetEnumerator())
                                {
                                    isEmpty = (eFSE == null || !eFSE.MoveNext());
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            if (Pelreto.Shared.Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex))
                            {
                                throw;
                            }
                            else
                            {
                                CheckLogException(ex);
                            }
                            // If the content check fails, the folder is treated as non-empty, so
                            // its attributes are not changed.
                            isEmpty = false;
                        }

                        // The folder is created after the check. A folder that did not exist yet
                        // keeps isEmpty true and gets the OS attributes below.
                        diTarget.Create();

                        if (isEmpty)
                        {
                            // Both OS options together are not expected. If both are set,
                            // encryption wins because it is tested first.
                            Pelreto.Shared.ErrorHandling.DebugAssert.TestCode(!TaskTarget.EncryptedByTheOs || !TaskTarget.CompressedByTheOs, "ACDI");

                            // If applying the attribute fails, the failure is logged and the run
                            // goes on without it, unless the exception must be rethrown.
                            try
                            {
                                if (TaskTarget.EncryptedByTheOs)
                                {
                                    Shared.FileSystem.Win32Path.CheckAndApplyEncryption(diTarget.FullPath, Shared.Streaming.BackupFlags.None, default(FileAttributes), true, true);
                                }
                                else if (TaskTarget.CompressedByTheOs)
                                {
                                    Shared.FileSystem.Win32Path.CheckAndApplyCompression(diTarget.FullPath, Shared.Streaming.BackupFlags.None, default(FileAttributes), true, true);
                                }
                            }
                            catch (Exception ex)
                            {
                                if (Pelreto.Shared.Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex))
                                {
                                    throw;
                                }
                                else
                                {
                                    CheckLogException(ex);
                                }
                            }
                        }

                        // Wipe-out removes subfolders first and then files. Each delete has its
                        // own try, so one failing item is logged and the rest are still deleted.
                        if (TaskTarget.WipeoutBeforeBackup)
                        {
                            var lst = diTarget.GetFoldersInfo(false);
                            // The list is sorted by path length and walked from the end, so the
                            // item the comparison places last is deleted first.
                            lst.Sort(Pelreto.Shared.FileSystem.PelretoFolderInfo.ComparisonByLen);

                            for (int c = lst.Count - 1; c >= 0; c--)
                            {
                                try
                                {
                                    var diSub = lst[c];
                                    diSub.Delete(null, TaskTarget.OverwritePolicy.IsOverwrite_Any_All);
                                }
                                catch (Exception ex)
                                {
                                    if (Pelreto.Shared.Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex))
                                    {
                                        throw;
                                    }
                                    else
                                    {
                                        CheckLogException(ex);
                                    }
                                }
                            }

                            var lsf = diTarget.GetFilesInfo(false);
                            lsf.Sort(Pelreto.Shared.FileSystem.PelretoFileInfo.ComparisonByLen);

                            for (int c = lsf.Count - 1; c >= 0; c--)
                            {
                                try
                                {
                                    var fiSub = lsf[c];
                                    fiSub.Delete(null, TaskTarget.OverwritePolicy.IsOverwrite_Any_All);
                                }
                                catch (Exception ex)
                                {
                                    if (Pelreto.Shared.Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex))
                                    {
                                        throw;
                                    }
                                    else
                                    {
                                        CheckLogException(ex);
                                    }
                                }
                            }
                        }
                        else if (TaskTarget.DeleteNotInSource)
                        {
                            // This is delete-not-in-source without wipe-out. Exactly one of the
                            // two dictionaries is created and dicFiles points to it; the number is
                            // only a starting capacity.
                            dicFilesCaseNone = !isCaseSensitive ? new Dictionary<string, TargetItem>(1027, StringComparer.OrdinalIgnoreCase) : null;
                            dicFilesCaseYes = isCaseSensitive ? new Dictionary<string, TargetItem>(1027, StringComparer.Ordinal) : null;
                            dicFiles = dicFilesCaseYes ?? dicFilesCaseNone;

                            var fdis = diTarget.GetFoldersInfo(true);

                            for (int f = 0; f < fdis.Count; f++)
                            {
                                string key = fdis[f].FullPath;

                                // Paths rejected by IsTargetFileKeyOk are left out of dicFiles.
                                // Keys here are full paths, unlike the remote branches, which pass
                                // keys through FixSubPath.
                                if (IsTargetFileKeyOk(key))
                                {
                                    dicFiles[key] = TargetItem.NewFolder();
                                }
                            }

                            // Folders are added before files, so if a file and a folder share a
                            // key, the file entry is the one kept.
                            var ffis = diTarget.GetFilesInfo(true);

                            for (int f = 0; f < ffis.Count; f++)
                            {
                                string key = ffis[f].FullPath;

                                if (IsTargetFileKeyOk(key))
                                {
                                    dicFiles[key] = TargetItem.NewFile();
                                }
                            }
                        }

                        // The root folder is registered under the empty key. The archive branch at
                        // the end reads it back from there.
                        dicTargetFolders.Clear();
                        dicTargetFolders[string.Empty] = diTarget;
                    }
                    else
                    {
                        if (TaskTarget.DeleteNotInSource)
                        {
                            // Deleting items missing from the source is not supported on volumes
                            // and drives, and is refused with a user error.
                            throw new Shared.ErrorHandling.UserException(BakExApplication.GetLocStr("TaskMgr_errTrgDelNotSupportedOnDrives"));
                        }
                    }
                }

                if (IsTargetFtp)
                {
                    if (!Parent.License.HasAllPermission(Nmssl.NmsslPermissionId.Trg_Ftp))
                    {
                        throw new Shared.ErrorHandling.UserException(BakExApplication.GetLocStr("Licensing_errCanDstFtp"));
                    }

                    // The connection is looked up by the target's DbObjectId. A missing entry is a
                    // user error.
                    ftpConnection = Parent.settings.TryGetObjectById<Data.FtpConnection>(TaskTarget.DbObjectId);

                    if (ftpConnection == null)
                    {
                        throw new Shared.ErrorHandling.UserException(BakExApplication.GetLocStr("TaskMgr_errNoFtp"));
                    }

                    // The server name may contain wild parts. They are resolved once here against
                    // Start, Parent.Drives and the settings.
                    ftpServer = Shared.WildPath.ResolveSingleWildPath(ftpConnection.Server, Start, Parent.Drives, Parent.settings, Pelreto.Shared.Context.FilePos.None);

                    isCaseSensitive |= ftpConnection.IsCaseSensitive;

                    // With delete-not-in-source, the FTP tree under TargetFullPath is listed. When
                    // wipe-out is also set, the items are deleted rather than recorded, and no
                    // dictionary is created.
                    if (TaskTarget.DeleteNotInSource)
                    {
                        if (!TaskTarget.WipeoutBeforeBackup)
                        {
                            dicFilesCaseNone = !isCaseSensitive ? new Dictionary<string, TargetItem>(1027, StringComparer.OrdinalIgnoreCase) : null;
                            dicFilesCaseYes = isCaseSensitive ? new Dictionary<string, TargetItem>(1027, StringComparer.Ordinal) : null;
                            dicFiles = dicFilesCaseYes ?? dicFilesCaseNone;
                        }

                        var lstFtp = new List<FtpFileWrapper>(256);
                        AppendFtpFilesAndFolders(lstFtp, TargetFullPath, true, true);

                        // The arguments are swapped (f2 before f1), which reverses
                        // ComparePathsByLen's order. When wiping, this reversed order is the order
                        // in which items are deleted.
                        lstFtp.Sort((FtpFileWrapper f1, FtpFileWrapper f2)
                            => Pelreto.Shared.FileSystem.PelretoItemInfo.ComparePathsByLen(f2.AbsolutePath, f1.AbsolutePath));

                        for (int i = 0; i < lstFtp.Count; i++)
                        {
                            var ftpItem = lstFtp[i];

                            if (TaskTarget.WipeoutBeforeBackup)
                            {
                                TryDeleteFtpFileOrFolder(ftpItem);
                            }
                            else
                            {
                                string key = ftpItem.AbsolutePath;

                                // Items with no path are skipped. The key goes through FixSubPath,
                                // but the entry keeps the raw AbsolutePath. Items whose type the
                                // listing could not tell become Unknown entries.
                                if (!string.IsNullOrEmpty(key))
                                {
                                    dicFiles[puTarget.FixSubPath(key)] = ftpItem.IsTypeKnown
                                        ? (ftpItem.IsTypeFolder ? TargetItem.NewFolder(ftpItem.AbsolutePath) : TargetItem.NewFile(ftpItem.AbsolutePath))
                                        : TargetItem.NewUnknown(ftpItem.AbsolutePath);
                                }
                            }
                        }
                    }
                }

                if (IsTargetAwsS3Bucket)
                {
                    if (!Parent.License.HasAllPermission(Nmssl.NmsslPermissionId.Trg_AwsS3))
                    {
                        throw new Shared.ErrorHandling.UserException(BakExApplication.GetLocStr("Licensing_errCanDstAwsS3"));
                    }

                    // This is the same lookup-or-fail step as for FTP, here for the bucket
                    // settings.
                    awsS3Bucket = Parent.settings.TryGetObjectById<Data.AwsS3Bucket>(TaskTarget.DbObjectId);

                    if (awsS3Bucket == null)
                    {
                        throw new Shared.ErrorHandling.UserException(BakExApplication.GetLocStr("TaskMgr_errNoS3Bucket"));
                    }

                    isCaseSensitive |= awsS3Bucket.IsCaseSensitive;

                    // When no app archive is built, the client is connected now. Otherwise it is
                    // only connected just before listing below, if delete-not-in-source needs it.
                    if (!IsTargetCompressedByBakEx)
                    {
                        InitS3ConnectionIfNeeded();
                    }

                    if (TaskTarget.DeleteNotInSource)
                    {
                        if (!TaskTarget.WipeoutBeforeBackup)
                        {
                            dicFilesCaseNone = !isCaseSensitive ? new Dictionary<string, TargetItem>(1027, StringComparer.OrdinalIgnoreCase) : null;
                            dicFilesCaseYes = isCaseSensitive ? new Dictionary<string, TargetItem>(1027, StringComparer.Ordinal) : null;
                            dicFiles = dicFilesCaseYes ?? dicFilesCaseNone;
                        }

                        var req = new ListObjectsV2Request();
                        ListObjectsV2Response resp = null;

                        req.BucketName = awsS3Bucket.BucketName;
                        // Pages hold at most 1000 keys. The loop follows NextContinuationToken
                        // while IsTruncated is true, so a bucket of any size is walked page by
                        // page.
                        req.MaxKeys = 1000;
                        // An empty target path leaves Prefix unset, so the whole bucket is listed.
                        // With '/' as the main separator, "bak/daily" and "bak/daily/" both give
                        // the prefix "bak/daily/", and a sibling "bak/daily2" is not matched.
                        if (!string.IsNullOrEmpty(TargetFullPath))
                        {
                            req.Prefix = puTarget.FastTrimSepEnd(TargetFullPath) + puTarget.SepMainStr;
                        }

                        InitS3ConnectionIfNeeded();

                        do
                        {
                            // The async call is waited on synchronously, so Init blocks for each
                            // page.
                            resp = awsS3Client.ListObjectsV2Async(req).GetAwaiter().GetResult();

                            var s3os = resp.S3Objects;

                            DeleteObjectsRequest delReq = null;

                            // In wipe-out mode each page becomes one Quiet batch delete. It is
                            // sent after the page is scanned and before the next page is
                            // requested.
                            if (TaskTarget.WipeoutBeforeBackup)
                            {
                                delReq = new DeleteObjectsRequest();
                                delReq.BucketName = awsS3Bucket.BucketName;
                                delReq.Quiet = true;
                                delReq.Objects = (delReq.Objects ?? new List<KeyVersion>(s3os.Count));
                            }

                            for (int i = 0; i < s3os.Count; i++)
                            {
                                string key = s3os[i]?.Key;

                                if (IsTargetFileKeyOk(key))
                                {
                                    // A key ending in a separator is an S3 folder marker and is
                                    // recorded as a folder. It is stored trimmed, as MarkAsExisting
                                    // looks it up, and carries its own key for the delete.
                                    bool isFolder = puTarget.IsSeparator(key.SafeLastOrZero());

                                    if (TaskTarget.WipeoutBeforeBackup)
                                    {
                                        delReq.Objects.Add(new KeyVersion() { Key = key });
                                    }
                                    else
                                    {
                                        dicFiles[puTarget.FastTrimSepEnd(key)] = (isFolder ? TargetItem.NewFolder(key) : TargetItem.NewFile(key));
                                    }
                                }
                            }

                            if (TaskTarget.WipeoutBeforeBackup)
                            {
                                TryDeleteAwsObjects(delReq);
                            }

                            // The token is copied for the next request. The last page has
                            // IsTruncated false, which ends the loop.
                            req.ContinuationToken = resp.NextContinuationToken;
                        }
                        while (resp.IsTruncated);
                    }
                }

                if (IsTargetAzureStorage)
                {
                    if (!Parent.License.HasAllPermission(Nmssl.NmsslPermissionId.Trg_Azure))
                    {
                        throw new Shared.ErrorHandling.UserException(BakExApplication.GetLocStr("Licensing_errCanDstAzure"));
                    }

                    // This is the same lookup-or-fail step, here for the Azure storage settings.
                    azureStorage = Parent.settings.TryGetObjectById<Data.AzureStorage>(TaskTarget.DbObjectId);

                    if (azureStorage == null)
                    {
                        throw new Shared.ErrorHandling.UserException(BakExApplication.GetLocStr("TaskMgr_errNoAzureStorage"));
                    }

                    isCaseSensitive |= azureStorage.IsCaseSensitive;

                    // As with S3, the connection is opened early only when no app archive is
                    // built.
                    if (!IsTargetCompressedByBakEx)
                    {
                        InitAzureConnectionIfNeeded();
                    }

                    if (TaskTarget.DeleteNotInSource)
                    {
                        if (!TaskTarget.WipeoutBeforeBackup)
                        {
                            dicFilesCaseNone = !isCaseSensitive ? new Dictionary<string, TargetItem>(1027, StringComparer.OrdinalIgnoreCase) : null;
                            dicFilesCaseYes = isCaseSensitive ? new Dictionary<string, TargetItem>(1027, StringComparer.Ordinal) : null;
                            dicFiles = dicFilesCaseYes ?? dicFilesCaseNone;
                        }

                        // Blob listing is flat because of the true argument, so every blob under
                        // the directory comes back directly. Blob storage records only file
                        // entries.
                        if (azureStorage.IsBlob)
                        {
                            var folder = azureBlobContainer.GetDirectoryReference(TargetFullPath);

                            foreach (var blobItem in folder.ListBlobs(true, Microsoft.Azure.Storage.Blob.BlobListingDetails.None, azureBlobOptions))
                            {
                                if (TaskTarget.WipeoutBeforeBackup)
                                {
                                    TryDeleteAzureBlob(blobItem);
                                }
                                else
                                {
                                    // The name is taken from CloudBlob, or failing that from
                                    // ICloudBlob. Listed items of other types give a null key. In
                                    // wipe-out mode every listed item, whatever its type, goes to
                                    // TryDeleteAzureBlob.
                                    string key = (blobItem as Microsoft.Azure.Storage.Blob.CloudBlob)?.Name ?? (blobItem as Microsoft.Azure.Storage.Blob.ICloudBlob)?.Name;

                                    if (IsTargetFileKeyOk(key))
                                    {
                                        dicFiles[puTarget.FixSubPath(key)] = TargetItem.NewFile(blobItem);
                                    }
                                }
                            }
                        }
                        else
                        {
                            var lstAzFile = new List<AzureFileWrapper>(256);
                            // For file shares, UploadAzureFile is called with the target path to
                            // get the target directory. The cast requires that call to return a
                            // CloudFileDirectory, which is then listed.
                            AppendAzureFilesAndFolders(lstAzFile, (Microsoft.Azure.Storage.File.CloudFileDirectory)UploadAzureFile(TargetFullPath, null, true), false);

                            // This uses the same reversed length order as the FTP branch.
                            lstAzFile.Sort((AzureFileWrapper f1, AzureFileWrapper f2)
                                => Pelreto.Shared.FileSystem.PelretoItemInfo.ComparePathsByLen(f2.AbsolutePath, f1.AbsolutePath));

                            for (int i = 0; i < lstAzFile.Count; i++)
                            {
                                var azureItem = lstAzFile[i];

                                if (TaskTarget.WipeoutBeforeBackup)
                                {
                                    TryDeleteAzureFile(azureItem.Value);
                                }
                                else
                                {
                                    bool isFolder;
                                    // AzureFileFullPath also reports whether the item is a
                                    // directory. Items with an empty path are skipped.
                                    string key = AzureFileFullPath(azureItem.Value, out isFolder);

                                    if (!string.IsNullOrEmpty(key))
                                    {
                                        dicFiles[puTarget.FixSubPath(key)] = isFolder ? TargetItem.NewFolder(azureItem.Value) : TargetItem.NewFile(azureItem.Value);
                                    }
                                }
                            }
                        }
                    }
                }

                if (IsTargetSftpServer)
                {
                    if (!Parent.License.HasAllPermission(Nmssl.NmsslPermissionId.Trg_Sftp))
                    {
                        throw new Shared.ErrorHandling.UserException(BakExApplication.GetLocStr("Licensing_errCanDstSftp"));
                    }

                    // This is the same lookup-or-fail step, here for the SFTP server settings.
                    sftpServer = Parent.settings.TryGetObjectById<Data.SftpServer>(TaskTarget.DbObjectId);

                    if (sftpServer == null)
                    {
                        throw new Shared.ErrorHandling.UserException(BakExApplication.GetLocStr("TaskMgr_errNoSftpServer"));
                    }

                    isCaseSensitive |= sftpServer.IsCaseSensitive;

                    if (!IsTargetCompressedByBakEx)
                    {
                        InitSftpConnectionIfNeeded();
                    }

                    if (TaskTarget.DeleteNotInSource)
                    {
                        if (!TaskTarget.WipeoutBeforeBackup)
                        {
                            dicFilesCaseNone = !isCaseSensitive ? new Dictionary<string, TargetItem>(1027, StringComparer.OrdinalIgnoreCase) : null;
                            dicFilesCaseYes = isCaseSensitive ? new Dictionary<string, TargetItem>(1027, StringComparer.Ordinal) : null;
                            dicFiles = dicFilesCaseYes ?? dicFilesCaseNone;
                        }

                        // The connection is ensured again here, because the call above is skipped
                        // when an app archive is built.
                        InitSftpConnectionIfNeeded();

                        // The working directory is joined in front of the target path for listing,
                        // and later cut off each returned name. For example, working directory
                        // "/home/u" and target "/bak" give "/home/u/bak".
                        string subRoot = sftpClient.WorkingDirectory ?? string.Empty;
                        string fullPath = null;

                        if (string.IsNullOrEmpty(subRoot))
                        {
                            fullPath = TargetFullPath;
                        }
                        else
                        {
                            fullPath = puTarget.FastTrimSepEnd(subRoot) + "/" + puTarget.FastTrimSepStart(TargetFullPath);
                        }

                        var lstSftp = new List<ISftpFile>(256);
                        AppendSftpFilesAndFolders(lstSftp, fullPath, ignoreErrors: true);

                        // This uses the same reversed length order as FTP and Azure, applied to
                        // FullName.
                        lstSftp.Sort((ISftpFile f1, ISftpFile f2)
                            => Pelreto.Shared.FileSystem.PelretoItemInfo.ComparePathsByLen(f2.FullName, f1.FullName));

                        for (int i = 0; i < lstSftp.Count; i++)
                        {
                            var sftpItem = lstSftp[i];

                            if (TaskTarget.WipeoutBeforeBackup)
                            {
                                TryDeleteSftpFile(sftpItem);
                            }
                            else
                            {
                                string key = sftpItem.FullName;

                                if (!string.IsNullOrEmpty(key))
                                {
                                    // With subRoot "/home/u", the name "/home/u/bak/a.txt" becomes
                                    // "/bak/a.txt". The assertion checks that the cut falls just
                                    // before a '/'. When subRoot is empty, the Substring call
                                    // leaves the key unchanged.
                                    if (subRoot.Length > 0 && subRoot.Length < key.Length)
                                    {
                                        Pelreto.Shared.ErrorHandling.ShipAssert.TestCode(key[subRoot.Length] == '/', "ABTH");
                                    }
                                    key = key.Substring(subRoot.Length);

                                    dicFiles[puTarget.FixSubPath(key)] = sftpItem.IsDirectory ? TargetItem.NewFolder(sftpItem) : TargetItem.NewFile(sftpItem);
                                }
                            }
                        }
                    }
                }

                if (IsTargetEmail)
                {
                    if (!Parent.License.HasAllPermission(Nmssl.NmsslPermissionId.Trg_Email))
                    {
                        throw new Shared.ErrorHandling.UserException(BakExApplication.GetLocStr("Licensing_errCanDstEmail"));
                    }

                    // This is the same lookup-or-fail step, here for the email account settings.
                    emailAccount = Parent.settings.TryGetObjectById<Data.EmailAccount>(TaskTarget.DbObjectId);

                    if (emailAccount == null)
                    {
                        throw new Shared.ErrorHandling.UserException(BakExApplication.GetLocStr("TaskMgr_errNoEmail"));
                    }

                    // Email targets are never listed, so no listing dictionary is expected to
                    // exist at this point.
                    Pelreto.Shared.ErrorHandling.ShipAssert.TestCode(dicFiles == null && dicFilesCaseYes == null && dicFilesCaseNone == null, "ABRU");

                    try
                    {
                        // Exactly one of isEmail_SendGrid and isEmail_Smtp is set, and every later
                        // step branches on these flags. The CodeException branches are reached
                        // only if neither is set.
                        if (emailAccount.IsSpecial_SendGrid)
                        {
                            isEmail_SendGrid = true;

                            sendGridMessage = new SendGridMessage();
                            sendGridMessage.From = new SendGrid.Helpers.Mail.EmailAddress(emailAccount.UserEmail, emailAccount.UserDisplayName);
                        }
                        else
                        {
                            isEmail_Smtp = true;

                            // The SMTP client takes the account's server, port, credentials and
                            // SSL flag. From and every recipient use UTF-8 for their display
                            // names.
                            mailClient = new SmtpClient(emailAccount.Server, emailAccount.Port);
                            mailClient.Credentials = new NetworkCredential(emailAccount.Username, emailAccount.Password);
                            mailClient.DeliveryMethod = SmtpDeliveryMethod.Network;
                            mailClient.EnableSsl = emailAccount.UseSsl;

                            mailMessage = new MailMessage();
                            mailMessage.From = new MailAddress(emailAccount.UserEmail, emailAccount.UserDisplayName, Encoding.UTF8);
                        }

                        // Recipients are split on CommonData.EmailAddrSplitter with empty entries
                        // removed, so a trailing splitter adds nothing. Each part is trimmed, and
                        // ParseRecipient splits it into address and display name. Cc and Bcc go
                        // through the same steps.
                        foreach (string ea in TargetFullPath.Split(CommonData.EmailAddrSplitter, StringSplitOptions.RemoveEmptyEntries))
                        {
                            string name = null;
                            string addr = ParseRecipient(ea.Trim(), out name);

                            if (isEmail_Smtp)
                            {
                                mailMessage.To.Add(new MailAddress(addr, name, Encoding.UTF8));
                            }
                            else if (isEmail_SendGrid)
                            {
                                sendGridMessage.AddTo(addr, name);
                            }
                            else
                            {
                                throw new Pelreto.Shared.ErrorHandling.CodeException("ABRT");
                            }
                        }

                        foreach (string ea in TargetFullPathCc.Split(CommonData.EmailAddrSplitter, StringSplitOptions.RemoveEmptyEntries))
                        {
                            string name = null;
                            string addr = ParseRecipient(ea.Trim(), out name);

                            if (isEmail_Smtp)
                            {
                                mailMessage.CC.Add(new MailAddress(addr, name, Encoding.UTF8));
                            }
                            else if (isEmail_SendGrid)
                            {
                                sendGridMessage.AddCc(addr, name);
                            }
                            else
                            {
                                throw new Pelreto.Shared.ErrorHandling.CodeException("ABRS");
                            }
                        }

                        foreach (string ea in TargetFullPathBcc.Split(CommonData.EmailAddrSplitter, StringSplitOptions.RemoveEmptyEntries))
                        {
                            string name = null;
                            string addr = ParseRecipient(ea.Trim(), out name);

                            if (isEmail_Smtp)
                            {
                                mailMessage.Bcc.Add(new MailAddress(addr, name, Encoding.UTF8));
                            }
                            else if (isEmail_SendGrid)
                            {
                                sendGridMessage.AddBcc(addr, name);
                            }
                            else
                            {
                                throw new Pelreto.Shared.ErrorHandling.CodeException("ABRR");
                            }
                        }

                        // The subject and the body are localized format strings, each taking the
                        // task name as its one argument.
                        string subj = string.Format(BakExApplication.GetLocStr("TaskMgr_emailSubject"), Parent.BakTask.Name);

                        if (isEmail_Smtp)
                        {
                            mailMessage.Subject = subj;
                        }
                        else if (isEmail_SendGrid)
                        {
                            sendGridMessage.Subject = subj;
                        }
                        else
                        {
                            throw new Pelreto.Shared.ErrorHandling.CodeException("ABRQ");
                        }

                        string body = string.Format(BakExApplication.GetLocStr("TaskMgr_emailBody"), Parent.BakTask.Name);

                        if (isEmail_Smtp)
                        {
                            mailMessage.Body = body;
                        }
                        else if (isEmail_SendGrid)
                        {
                            sendGridMessage.PlainTextContent = body;
                        }
                        else
                        {
                            throw new Pelreto.Shared.ErrorHandling.CodeException("ABRP");
                        }

                        // This list collects attachment streams. It starts empty with room for 64.
                        mailAttachments = new List<Stream>(64);
                    }
                    catch (Exception ex)
                    {
                        // Any other failure while building the message becomes a UserException. It
                        // names the exception type and message and keeps the original as the inner
                        // exception.
                        if (Pelreto.Shared.Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex))
                        {
                            throw;
                        }
                        else
                        {
                            throw new Shared.ErrorHandling.UserException(BakExApplication.GetLocStr("TaskMgr_errEmailInit", ex.GetType().Name, ex.Message), ex);
                        }
                    }

                    // After setup, email is asserted to have neither wipe-out nor
                    // delete-not-in-source.
                    Pelreto.Shared.ErrorHandling.ShipAssert.TestCode(!TaskTarget.DeleteNotInSource && !TaskTarget.WipeoutBeforeBackup, "ABRO");
                }

                if (IsTargetCompressedByBakEx)
                {
                    // An archive target is a single file, so wipe-out and delete-not-in-source are
                    // asserted off.
                    Pelreto.Shared.ErrorHandling.ShipAssert.TestCode(!TaskTarget.DeleteNotInSource && !TaskTarget.WipeoutBeforeBackup, "ABRN");

                    // File-system targets without app encryption write the zip straight into the
                    // target folder as TargetFile. All other targets build the archive in the temp
                    // folder. This branch relies on the root registered in dicTargetFolders above.
                    if (IsTargetFileSystem && !IsTargetEncryptedByBakEx)
                    {
                        var diTarget = dicTargetFolders[string.Empty];
                        var itmInfo = diTarget.TryGetItemInfo(TargetFile);

                        // A folder with the archive's name stops the run. An existing file is
                        // reused; otherwise a new file info is created in the target folder.
                        if (itmInfo.IsFolder)
                        {
                            throw new Shared.ErrorHandling.UserException(BakExApplication.GetLocStr("TaskMgr_errFolderExists"));
                        }

                        zipFileInfo = itmInfo.IsFile ? itmInfo.CheckedAsFile : diTarget.CreateFileInfo(TargetFile);
                    }
                    else
                    {
                        // The temp name is the prefix followed by the task's InternalId and the
                        // TargetIndex in hex. For example, id 26 and index 3 give prefix +
                        // "1a-3.zip". forceDeleteZipFile is set, and any file already at that name
                        // is deleted first.
                        forceDeleteZipFile = true;
                        zipFileInfo = Parent.TempFolder.CreateFileInfo(string.Format(@"{0}{1}-{2}.zip",
                            defaultTempArchiveFilePrefix,
                            Parent.BakTask.InternalId.ToStringInvariant("x"),
                            TargetIndex.ToStringInvariant("x")));

                        zipFileInfo.TryDelete(null, true);
                    }

                    bool isEncrypted = false;

                    // File-system targets follow the target's own OS encryption setting. Other
                    // targets, whose archive is a temp file, follow EncryptByTheOsTempData, or
                    // EncryptByTheOsPersData when hasPersonalData is true. & binds tighter than
                    // &&, so the last test reads (!IsTargetFileSystem & hasPersonalData) &&
                    // setting.
                    if (IsTargetFileSystem && TaskTarget.EncryptedByTheOs
                        || !IsTargetFileSystem && Parent.settings.EncryptByTheOsTempData
                        || !IsTargetFileSystem & hasPersonalData && Parent.settings.EncryptByTheOsPersData)
                    {
                        isEncrypted = true;
                    }

                    // In update mode an archive already there is opened for reading and writing, so its
                    // entries stay; the temp archives (app-encrypted or remote targets) never exist here.
                    zipFileStream = TaskTarget.ZipUpdateMode && zipFileInfo.Exists()
                        ? zipFileInfo.OpenStreamForWriting(Parent.flowCtrl, IsTargetFileSystem && TaskTarget.LockWhenWriting)
                        : zipFileInfo.CreateNewStream(Parent.flowCtrl, TaskTarget.OverwritePolicy, isEncrypted,
                        IsTargetFileSystem && TaskTarget.WriteThrough,
                        IsTargetFileSystem && TaskTarget.LockWhenWriting);

                    // The same three-way rule decides app encryption, using the app's settings.
                    // When it applies, the file stream is wrapped in an EncRndStream keyed by
                    // PersonalDataEncryption and four salts from EncSalting.GetSalt.
                    if (IsTargetFileSystem && IsTargetEncryptedByBakEx
                        || !IsTargetFileSystem && Parent.settings.EncryptByBakExTempData
                        || !IsTargetFileSystem & hasPersonalData && Parent.settings.EncryptByBakExPersData)
                    {
                        zipTempErs = Shared.Streaming.EncRndStream.CreateNew(Parent.flowCtrl, Parent.settings.PersonalDataEncryption, zipFileStream,
                            true, true, null, Shared.Streaming.EncSalting.GetSalt(26583142893ul), Shared.Streaming.EncSalting.GetSalt(17833142893ul), Shared.Streaming.EncSalting.GetSalt(19462845294ul), Shared.Streaming.EncSalting.GetSalt(29364826494ul));
                    }

                    // The archive writes through the encryption wrapper when there is one, so
                    // entries reach the file encrypted. leaveOpen is true, so disposing the
                    // archive does not close zipTempErs or zipFileStream. The archive mode follows
                    // ZipUpdateMode, as the stream choice above does.
                    zipArchive = new ZipArchive(zipTempErs ?? zipFileStream, TaskTarget.ZipUpdateMode ? ZipArchiveMode.Update : ZipArchiveMode.Create, true, Encoding.UTF8);
                }
            }
        }
    }
}
