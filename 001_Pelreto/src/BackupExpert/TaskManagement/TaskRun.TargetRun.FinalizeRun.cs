/*
 * Finishes one backup target's run once its archive has been built. FinalizeRun closes the zip,
 * rewinds the archive stream and, when the target deletes items missing from the source, collects
 * the target items not seen as existing. It then either writes an encrypted final file and deletes
 * missing items locally, or delivers the archive by SMTP, SendGrid, FTP, S3, Azure or SFTP and
 * deletes the missing remote items. Cleanup members release the run's streams and clients and
 * remove staging files. The helpers read in chunks with progress accounting, create parent folders
 * recursively through a cache, build FTP requests, parse mail recipients and create S3, Azure and
 * SFTP clients lazily.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using Pelreto.BackupExpert.Data;
using Pelreto.Shared;
using Pelreto.Shared.ErrorHandling;
using Pelreto.Shared.FileSystem;
using Pelreto.Shared.Streaming;
using Pelreto.Shared.Streaming.Wrappers;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Auth;
using Microsoft.Azure.Storage.Blob;
using Microsoft.Azure.Storage.File;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;
using SendGrid;
using SendGrid.Helpers.Mail;

namespace Pelreto.BackupExpert.TaskManagement {
    internal sealed partial class TaskRun {
        internal partial class TargetRun {
            /// <summary>
            /// Must run after all items were written to the archive and existence marks were set in
            /// dicFiles, because it reads both. For file-system targets it returns early; for every
            /// other target it uploads or sends the archive and then removes the missing items.
            /// </summary>
            internal void FinalizeRun() {
                // Disposing the ZipArchive writes its remaining data, including the central
                // directory, into the underlying stream, so this must come before that stream is
                // read.
                Util.SafeDispose(ref this.zipArchive);
                // The temporary stream takes precedence over the zip file stream; when neither
                // exists there is no archive to deliver, and later branches only delete items.
                Stream baseStreamForEncryption = this.zipTempErs ?? (Stream)this.zipFileStream;
                // Rewinds so every consumer below reads the archive from its first byte.
                if (baseStreamForEncryption != null)
                    baseStreamForEncryption.SetPosition(0);
                List<KeyValuePair<string, TaskRun.TargetItem>> lstItemsToDelete = null;
                // Wiping out before backup already empties the target, so there is nothing to
                // delete by comparison in that case.
                if (this.dicFiles != null && this.TaskTarget.DeleteNotInSource && !this.TaskTarget.WipeoutBeforeBackup) {
                    int numExist = 0;

                    // look for files to delete
                    foreach (KeyValuePair<string, TaskRun.TargetItem> kvp in this.dicFiles) {
                        TaskRun.TargetItem trgItem = kvp.Value;
                        // An item is missing when its known type was not marked as existing, or,
                        // for an unknown type, when nothing at all was marked as existing for it.
                        if ((trgItem.IsTypeFile && !trgItem.ExistsFile) || (trgItem.IsTypeFolder && !trgItem.ExistsFolder) || (!trgItem.IsTypeKnown && !trgItem.ExistsAny)) {
                            // The list is allocated lazily at the first missing item, so it stays
                            // null when nothing is missing and all later branches skip deletion.
                            // Its capacity is the number of entries not yet found existing: with
                            // 10 entries and 3 found existing before the first missing one,
                            // capacity is 7.
                            if (lstItemsToDelete == null)
                                lstItemsToDelete = new List<KeyValuePair<string, TaskRun.TargetItem>>(this.dicFiles.Count - numExist);

                            lstItemsToDelete.Add(kvp);
                        }
                        else {
                            // Counts existing items only to size the deletion list above; the
                            // checked block turns an overflow into an exception.
                            checked { numExist++; }
                        }
                    }

                    // order items to delete by longest full path to the shortest
                    lstItemsToDelete?.Sort((i1, i2) => PelretoItemInfo.ComparePathsByLen(i2.Key, i1.Key));
                }

                // check if attachment, and post process it
                if (this.IsTargetFileSystem) {
                    // if target must be written, do it now during finalization
                    if (this.IsTargetCompressedByBakEx && this.IsTargetEncryptedByBakEx) {
                        // Compressed and encrypted file-system targets must have staged the
                        // archive in the temporary stream.
                        ShipAssert.TestCode(this.zipTempErs != null);
                        // Passing a default source info skips copying file-system properties,
                        // since the archive has no source file.
                        this.CreateEncryptedFinalFile(baseStreamForEncryption, default(PelretoFileInfo), new PelretoFileInfo(this.TargetFullPath), this.TaskTarget.EncryptedByTheOs, this.TaskTarget.WriteThrough, this.TaskTarget.LockWhenWriting);
                    }

                    // delete missing items
                    if (lstItemsToDelete != null) {
                        ShipAssert.TestCode(this.TaskTarget.DeleteNotInSource && !this.TaskTarget.WipeoutBeforeBackup);
                        // The overwrite policy is also what decides whether a target item may be
                        // removed.
                        bool overwrite = this.TaskTarget.OverwritePolicy.IsOverwrite_Any_All;
                        for (int i = 0; i < lstItemsToDelete.Count; i = checked(i + 1)) {
                            KeyValuePair<string, TaskRun.TargetItem> kvp = lstItemsToDelete[i];
                            // Items in this list were selected because they were not seen, so any
                            // that exists indicates an inconsistent dictionary.
                            ShipAssert.TestCode(!kvp.Value.ExistsAny);
                            // Anything not typed as a file, including items of unknown type, is
                            // deleted as a folder.
                            if (kvp.Value.IsTypeFile) {
                                PelretoFileInfo fileToDelete = new PelretoFileInfo(kvp.Key);
                                fileToDelete.Delete(null, overwrite);
                            }
                            else {
                                PelretoFolderInfo folderToDelete = new PelretoFolderInfo(kvp.Key);
                                folderToDelete.Delete(null, overwrite);
                            }
                        }
                    }
                    // File-system targets end here, so the staging temp file and the remote
                    // delivery code below are never used for them.
                    return;
                }
                else if (baseStreamForEncryption != null && this.IsTargetEncryptedByBakEx && !this.IsTargetFtp) {
                    // For compressed targets no encrypted temp file may exist yet, so one is not
                    // overwritten.
                    ShipAssert.TestCode(!this.IsTargetCompressedByBakEx || this.fileTempEncZip.IsNull);
                    // Encrypts the archive into a temp file before delivery, without
                    // write-through. FTP is excluded and instead encrypts in flight through
                    // GetTargetStream during its upload.
                    this.fileTempEncZip = this.CreateEncryptedFinalTempFile(baseStreamForEncryption, this.TaskTarget.EncryptedByTheOs, false, this.TaskTarget.LockWhenWriting);
                }

                // get final stream for attachments and non-fs file; the temporary file is already
                // encrypted, so only the plain archive is encrypted in flight below.
                using (Stream finalStream = this.fileTempEncZip.IsNull ? null : this.fileTempEncZip.OpenStreamForReading(this.Parent.flowCtrl, true)) {
                    // The encrypted temp file is used when it exists; otherwise the plain archive
                    // stream is used, which may be null when no archive was produced.
                    Stream finalBaseStream = finalStream ?? baseStreamForEncryption;
                    if (this.IsTargetEmail) {
                        try {
                            // An encrypting wrapper is only requested for the plain archive; with
                            // a temp file or no archive the stream is null and finalBaseStream (or
                            // nothing) is used instead.
                            using (Stream stream = (finalBaseStream == null || finalStream != null) ? null : this.GetSourceEncStreamWhenNeeded(finalBaseStream, true)) {
                                // The message is still sent when there is no archive, just without
                                // an attachment.
                                if (baseStreamForEncryption != null) {
                                    // The attachment name reflects whether the archive is
                                    // encrypted.
                                    string fileName = this.IsTargetEncryptedByBakEx ? defaultEncryptedArchiveFileName : defaultArchiveFileName;

                                    // add attachment
                                    if (this.isEmail_Smtp)
                                        this.mailMessage.Attachments.Add(new System.Net.Mail.Attachment(stream ?? finalBaseStream, fileName));
                                    else if (this.isEmail_SendGrid)
                                        this.sendGridMessage.AddAttachment(fileName, Convert.ToBase64String(this.ReadFileAsByteArray(stream ?? finalBaseStream)));
                                    else
                                        throw new CodeException();
                                }

                                // email it
                                if (this.isEmail_Smtp)
                                    this.mailClient.Send(this.mailMessage);
                                else if (this.isEmail_SendGrid) {
                                    // The client is created once and reused, using the account
                                    // password as its key.
                                    if (this.sendGridClient == null)
                                        this.sendGridClient = new SendGridClient(this.emailAccount.Password);
                                    // The async send is waited on synchronously for up to two
                                    // hours; a send that has not completed by then becomes a
                                    // TimeoutException.
                                    Response result = null;
                                    using (Task<Response> task = this.sendGridClient.SendEmailAsync(this.sendGridMessage)) {
                                        if (task.Wait(TimeSpan.FromHours(2)) && task.IsCompleted)
                                            result = task.Result;
                                        else
                                            throw new TimeoutException();
                                    }

                                    // check that succeded
                                    if (result == null || result.StatusCode < HttpStatusCode.OK || result.StatusCode >= HttpStatusCode.Ambiguous) {
                                        // This text is used when the response, or its body, is
                                        // unavailable.
                                        string strRespBody = "N/A";
                                        try {
                                            // With a null result or body the null-conditional
                                            // yields a null task, which the using statement
                                            // accepts and the check below skips.
                                            using (Task<string> task = result?.Body?.ReadAsStringAsync()) {
                                                if(task != null) {
                                                    if (task.Wait(TimeSpan.FromSeconds(30)) && task.IsCompleted)
                                                        strRespBody = task.Result;
                                                    else
                                                        throw new TimeoutException();
                                                }
                                            }
                                        }
                                        catch (Exception ex) {
                                            // Failures while reading the body are not propagated
                                            // except those the helper requires; their message
                                            // replaces the body text.
                                            if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex))
                                                throw;
                                            strRespBody = ex?.Message ?? string.Empty;
                                        }
                                        // Any status outside 200–299 fails the send, because
                                        // Ambiguous is 300; e.g. 202 passes, while 400 or a null
                                        // result raise the response text.
                                        throw new UserException(strRespBody);
                                    }
                                }
                                else
                                    throw new CodeException();
                            }
                        }
                        catch (Exception ex) {
                            if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex))
                                throw;
                            // All other failures, including the UserException above, are wrapped
                            // in a localized email error carrying the exception type name and
                            // message.
                            throw new UserException(BakExApplication.GetLocStr("TaskMgr_errEmailOperation", ex.GetType().Name, ex.Message), ex);
                        }
                    }
                    else if (this.IsTargetFtp) {
                        // upload new files
                        if (baseStreamForEncryption != null) {
                            // Upload errors are wrapped in a localized FTP error unless the helper
                            // says they must be rethrown unchanged.
                            try {
                                // create request
                                FtpWebRequest request = this.CreateFtpRequest(this.TargetFullPath, false);
                                // GetTargetStream wraps the FTP request stream and receives the
                                // source stream; disposing it closes the request stream before the
                                // response is read.
                                using (Stream trgStream = this.GetTargetStream(request.GetRequestStream(), finalBaseStream)) {
                                    // copy stream
                                    byte[] tempBuffer = this.GetTempBuffer();
                                    while (true) {
                                        // Checking the flow control before every chunk lets a
                                        // pause or stop take effect during a long upload.
                                        this.Parent.flowCtrl.CheckFlow();
                                        // Reads until Read returns zero, at the end of the
                                        // archive.
                                        int readed = finalBaseStream.Read(tempBuffer, 0, tempBuffer.Length);
                                        if (readed <= 0)
                                            break;
                                        trgStream.Write(tempBuffer, 0, readed);
                                    }
                                }

                                // close request
                                using ((FtpWebResponse)request.GetResponse()) {
                                }
                            }
                            catch (Exception ex) {
                                if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex))
                                    throw;
                                throw new UserException(BakExApplication.GetLocStr("TaskMgr_errFtpOperation", ex.GetType().Name, ex.Message), ex);
                            }
                        }

                        // delete missing items
                        if (lstItemsToDelete != null) {
                            ShipAssert.TestCode(this.TaskTarget.DeleteNotInSource && !this.TaskTarget.WipeoutBeforeBackup);
                            for (int i = 0; i < lstItemsToDelete.Count; i = checked(i + 1)) {
                                KeyValuePair<string, TaskRun.TargetItem> kvp = lstItemsToDelete[i];
                                ShipAssert.TestCode(!kvp.Value.ExistsAny);
                                // For FTP, the item's object holds the remote path, and its known
                                // type and folder flags tell the wrapper how to delete it.
                                FtpFileWrapper fileToDelete = new FtpFileWrapper((string)kvp.Value.Object, kvp.Value.IsTypeKnown, kvp.Value.IsTypeFolder);
                                this.TryDeleteFtpFileOrFolder(fileToDelete);
                            }
                        }
                    }
                    else if (this.IsTargetAwsS3Bucket) {
                        // upload new files
                        if (baseStreamForEncryption != null) {
                            // Creates the S3 client and transfer utility only on first use; later
                            // calls reuse them.
                            this.InitS3ConnectionIfNeeded();

                            // upload stream
                            try {
                                // An encrypting wrapper is only needed for the plain archive; an
                                // already encrypted temp file is uploaded as is.
                                using (Stream stream = finalStream != null ? null : this.GetSourceEncStreamWhenNeeded(finalBaseStream, true)) {
                                    // Uploads to the bucket with the target full path as the
                                    // object key.
                                    this.awsS3Trans.Upload(stream ?? finalBaseStream, this.awsS3Bucket.BucketName, this.TargetFullPath);
                                }
                            }
                            catch (Exception ex) {
                                if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex))
                                    throw;
                                throw new UserException(BakExApplication.GetLocStr("TaskMgr_errAwsOperation", ex.GetType().Name, ex.Message), ex);
                            }
                        }

                        // delete missing items
                        if (lstItemsToDelete != null) {
                            ShipAssert.TestCode(this.TaskTarget.DeleteNotInSource && !this.TaskTarget.WipeoutBeforeBackup);

                            // init
                            this.InitS3ConnectionIfNeeded();

                            // create delete request
                            DeleteObjectsRequest deleteRequest = new DeleteObjectsRequest {
                                BucketName = this.awsS3Bucket.BucketName,
                                Quiet = true
                            };
                            // The list is created only if the request does not already provide
                            // one, sized for one full batch.
                            deleteRequest.Objects = deleteRequest.Objects ?? new List<KeyVersion>(1000);

                            // fill request
                            for (int i = 0; i < lstItemsToDelete.Count; i = checked(i + 1)) {
                                // add to delete list
                                KeyValuePair<string, TaskRun.TargetItem> kvp = lstItemsToDelete[i];
                                ShipAssert.TestCode(!kvp.Value.ExistsAny);
                                // The listed object key is preferred; the dictionary key is used
                                // when the item's object is not a string.
                                deleteRequest.Objects.Add(new KeyVersion() { Key = (kvp.Value.Object as string) ?? kvp.Key });

                                // to avoid deleting too many objects in a single request
                                if (deleteRequest.Objects.Count >= 1000) {
                                    // S3 accepts at most 1000 keys per DeleteObjects request, so
                                    // the batch is sent as soon as it reaches that size.
                                    this.TryDeleteAwsObjects(deleteRequest);
                                    // The same request object is reused for the next batch after
                                    // clearing its keys.
                                    deleteRequest.Objects.Clear();
                                }
                            }

                            // send delete request
                            if (deleteRequest.Objects.Count > 0) {
                                // Sends the last partial batch; with 2500 items, two batches of
                                // 1000 were sent in the loop and 500 remain here.
                                this.TryDeleteAwsObjects(deleteRequest);
                            }
                        }
                    }
                    else if (this.IsTargetAzureStorage) {
                        // upload new files
                        if (baseStreamForEncryption != null) {
                            // Azure uploads are not wrapped in a try/catch here; errors from them
                            // propagate as thrown.
                            string finalFullPath = this.TargetFullPath;

                            // init
                            this.InitAzureConnectionIfNeeded();

                            // upload stream
                            using (Stream stream = finalStream != null ? null : this.GetSourceEncStreamWhenNeeded(finalBaseStream, true)) {
                                // The account setting chooses between uploading to a file share
                                // and uploading to a blob container.
                                if (!this.azureStorage.IsBlob)
                                    this.UploadAzureFile(finalFullPath, stream ?? finalBaseStream, false);
                                else
                                    this.UploadAzureBlob(finalFullPath, stream ?? finalBaseStream);
                            }
                        }

                        // delete missing items
                        if (lstItemsToDelete != null) {
                            // The connection is initialized again in case no upload happened
                            // above, for example when there was no archive.
                            ShipAssert.TestCode(this.TaskTarget.DeleteNotInSource && !this.TaskTarget.WipeoutBeforeBackup);

                            // init
                            this.InitAzureConnectionIfNeeded();

                            // delete items
                            for (int i = 0; i < lstItemsToDelete.Count; i = checked(i + 1)) {
                                KeyValuePair<string, TaskRun.TargetItem> kvp = lstItemsToDelete[i];
                                ShipAssert.TestCode(!kvp.Value.ExistsAny);
                                // The listing object stored for each item has the type matching
                                // the storage kind, so it is cast accordingly.
                                if (this.azureStorage.IsBlob)
                                    this.TryDeleteAzureBlob((IListBlobItem)kvp.Value.Object);
                                else
                                    this.TryDeleteAzureFile((IListFileItem)kvp.Value.Object);
                            }
                        }
                    }
                    else if (this.IsTargetSftpServer) {
                        // upload new files
                        if (baseStreamForEncryption != null) {
                            // init
                            this.InitSftpConnectionIfNeeded();

                            // upload stream
                            try {
                                // The same encrypt-only-when-needed rule as the other uploads
                                // applies.
                                using (Stream stream = finalStream != null ? null : this.GetSourceEncStreamWhenNeeded(finalBaseStream, true)) {
                                    // Uploads to the target full path.
                                    this.UploadSftpFile(this.TargetFullPath, stream ?? finalBaseStream, false);
                                }
                            }
                            catch (Exception ex) {
                                if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex))
                                    throw;
                                throw new UserException(BakExApplication.GetLocStr("TaskMgr_errSftpOperation", ex.GetType().Name, ex.Message), ex);
                            }
                        }

                        // delete missing items
                        if (lstItemsToDelete != null) {
                            ShipAssert.TestCode(this.TaskTarget.DeleteNotInSource && !this.TaskTarget.WipeoutBeforeBackup);

                            // init
                            this.InitSftpConnectionIfNeeded();

                            // delete items
                            for (int i = 0; i < lstItemsToDelete.Count; i = checked(i + 1)) {
                                KeyValuePair<string, TaskRun.TargetItem> kvp = lstItemsToDelete[i];
                                ShipAssert.TestCode(!kvp.Value.ExistsAny);
                                // The item's object is the remote SFTP file entry obtained when
                                // the target was listed.
                                this.TryDeleteSftpFile((ISftpFile)kvp.Value.Object);
                            }
                        }
                    }
                }
            }
            /// <summary>
            /// On failure the partially written zip file is removed so it is not kept as a valid
            /// archive.
            /// </summary>
            internal void OnException() {
                this.zipFileInfo.TryDelete(null, true);
            }
            /// <summary>
            /// Each resource is passed with the shared exGlobal reference. The archive goes before
            /// the streams below it, and the S3 transfer utility before the client it was built
            /// from.
            /// </summary>
            internal void DisposeResources(ref Exception exGlobal) {
                Util.VerySafeDisposeEx(ref this.zipArchive, ref exGlobal);
                Util.VerySafeDisposeEx(ref this.zipTempErs, ref exGlobal);
                Util.VerySafeDisposeEx(ref this.zipFileStream, ref exGlobal);
                Util.VerySafeDisposeEx(ref this.mailMessage, ref exGlobal);
                Util.VerySafeDisposeEx(ref this.mailClient, ref exGlobal);
                Util.VerySafeDisposeEx(ref this.awsS3Trans, ref exGlobal);
                Util.VerySafeDisposeEx(ref this.awsS3Client, ref exGlobal);
                Util.VerySafeDisposeEx(ref this.sftpClient, ref exGlobal);

                // Attachment streams are disposed one by one through a local copy, so the list
                // entries themselves are left as they are.
                if (this.mailAttachments != null) {
                    for (int i = 0; i < this.mailAttachments.Count; i = checked(i + 1)) {
                        Stream attachmentStream = this.mailAttachments[i];
                        Util.VerySafeDisposeEx(ref attachmentStream, ref exGlobal);
                    }
                }
            }
            /// <summary>
            /// The zip file is kept for file-system targets, where it is the backup itself, unless
            /// forced; the encrypted temp file is always removed.
            /// </summary>
            internal void DeleteStagingFiles() {
                if (!this.zipFileInfo.IsNull) {
                    if (this.forceDeleteZipFile || !this.IsTargetFileSystem)
                        this.zipFileInfo.TryDelete(null, true);
                }
                this.fileTempEncZip.TryDelete(null, true);
            }

            // auxiliary functions:
            private long GetProcessedItemSize(PelretoItemInfo item, Stream streamForPostion) {
                // Callers must pass a real item.
                ShipAssert.TestCode(!item.IsNull);
                // Folders and other non-file items contribute no size.
                if (!item.IsFile)
                    return 0;
                // The size is taken from the stream position, so it reflects bytes actually
                // processed rather than the size on disk.
                try {
                    if (streamForPostion != null) {
                        // BackupFile reports its content position and EncReader the position of
                        // its base stream, so these are preferred over the outer Position.
                        BackupFile grpStream = streamForPostion as BackupFile;
                        if (grpStream != null)
                            return grpStream.ContentPosition;
                        else {
                            EncReader encStream = streamForPostion as EncReader;
                            if (encStream != null)
                                return encStream.BaseStreamPosition;
                            else
                                return streamForPostion.Position;
                        }
                    }
                }
                catch (Exception ex) {
                    // A failure to read the position is logged and, unless it must be rethrown,
                    // falls through to the size on disk.
                    this.CheckLogException(ex);
                    if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex))
                        throw;
                }
                // Also reached when no stream was given; the size is read through the parent's
                // drive list.
                return item.CheckedAsFile.GetFileSize(this.Parent.Drives);
            }
            /// <summary>
            /// Converts a path from one separator convention to another. For example, if the old
            /// utility has main '\' and secondary '/', and the new main is '/', the first
            /// replacement is skipped and "a\b/c" becomes "a/b/c".
            /// </summary>
            private static string FixPathSeparators(string path, PathUtil oldPathUtil, PathUtil newPathUtil) {
                // Empty paths and identical conventions need no change.
                if (string.IsNullOrEmpty(path) || oldPathUtil == newPathUtil)
                    return path;
                // The secondary separator is replaced first, and only when it differs from the new
                // main separator.
                if (oldPathUtil.HasSepSecondary && oldPathUtil.SepSecondaryChar != newPathUtil.SepMainChar)
                    path = path.Replace(oldPathUtil.SepSecondaryChar, newPathUtil.SepMainChar);
                return path.Replace(oldPathUtil.SepMainChar, newPathUtil.SepMainChar);
            }
            /// <summary>
            /// Copies srcStream through GetTargetStream into a newly created target file, counting
            /// progress as it goes, and deletes the target if anything fails after it was created.
            /// </summary>
            private void CreateEncryptedFinalFile(Stream srcStream, PelretoFileInfo srcInfo, PelretoFileInfo trgInfo, bool encryptedByTheOs, bool writeThrough, bool trgLock) {
                // Declared outside the using so the catch block can tell whether the target file
                // was created before the failure.
                Stream dstStream = null;
                try {
                    // The overwrite policy and the OS-encryption, write-through and lock options
                    // are applied when the target is created.
                    using (dstStream = trgInfo.CreateNewStream(this.Parent.flowCtrl, this.TaskTarget.OverwritePolicy, encryptedByTheOs, writeThrough, trgLock)) {
                        // Properties are copied only from a real source file and never to volume
                        // or physical-drive targets.
                        if (!srcInfo.IsNull && !this.IsTarget_Volume_Any && !this.IsTarget_Drive_Physical && this.NeedsFileSystemProperties(false)) {
                            // set attributes till the file is empty
                            Win32Path.CheckAndApplyFileSystemProperties(srcInfo.FullPath, trgInfo.FullPath, this.TaskTarget.FlagsFiles, false, true, this.TaskTarget.EncryptedByTheOs, this.TaskTarget.CompressedByTheOs);
                        }

                        // copy to tempFile stream
                        using (Stream trgStream = this.GetTargetStream(dstStream, srcStream)) {
                            // Rewinds the source, since it may have been read already.
                            srcStream.SetPosition(0);
                            BackupFile grpStreamSrc = srcStream as BackupFile;
                            byte[] tempBuffer = this.GetTempBuffer();
                            while (true) {
                                this.Parent.flowCtrl.CheckFlow();
                                // For a BackupFile, progress counts the content consumed, not the
                                // raw bytes read; the difference of content positions gives it,
                                // clamped to zero.
                                long contentPositionBefore = grpStreamSrc != null ? grpStreamSrc.ContentPosition : 0;
                                int readed = srcStream.Read(tempBuffer, 0, tempBuffer.Length);
                                if (readed <= 0)
                                    break;
                                trgStream.Write(tempBuffer, 0, readed);
                                if (grpStreamSrc != null)
                                    readed = checked((int)Math.Max(0, grpStreamSrc.ContentPosition - contentPositionBefore));
                                if (readed >= 0)
                                    this.Parent.Progress.AddProcessedBytes(readed);
                            }
                        }
                    }
                }
                catch (Exception ex) {
                    // The exception is logged, the partial target removed, and the original
                    // exception rethrown unchanged.
                    this.CheckLogException(ex);
                    if (dstStream != null)
                        // delete tempFile
                        trgInfo.TryDelete(null, false);
                    throw;
                }
            }
            /// <summary>
            /// Creates an encrypted copy of srcStream in the parent's temp folder. The name
            /// combines the task id and the target index, so each target of a task gets its own
            /// file. The caller owns the returned file and is responsible for deleting it.
            /// </summary>
            private PelretoFileInfo CreateEncryptedFinalTempFile(Stream srcStream, bool encryptedByTheOs, bool writeThrough, bool trgLock) {
                PelretoFileInfo ret = this.Parent.TempFolder.CreateFileInfo($"{defaultTempArchiveFilePrefix}{this.Parent.BakTask.InternalId.ToStringInvariant("x")}-{this.TargetIndex.ToStringInvariant("x")}.bakex-encd");
                this.CreateEncryptedFinalFile(srcStream, default(PelretoFileInfo), ret, encryptedByTheOs, writeThrough, trgLock);
                return ret;
            }
            /// <summary>
            /// Reads srcStream in buffer-sized chunks and passes each chunk to handler with the raw
            /// byte count and the content byte count. The length limit of a Win32FileStreamWrapper
            /// and a retry on read errors apply.
            /// </summary>
            private void ReadBinaryFile(Stream srcStream, Action<byte[], int, int> handler) {
                byte[] tempBuffer = this.GetTempBuffer();
                int maxBuffSizeToRead = tempBuffer.Length;

                // get init data
                bool streamCanSeek = srcStream.CanSeek;
                // Defaults mean reading runs to the end of the stream; -1 marks an unknown size.
                bool withoutLimits = true;
                long itemSizeLeft = -1;

                Win32FileStreamWrapper win32SrcStream = srcStream as Win32FileStreamWrapper;
                // A non-negative LengthLimit bounds the read, and only this bounded mode can retry
                // on IOException.
                if (win32SrcStream != null && win32SrcStream.LengthLimit >= 0) {
                    ShipAssert.TestCode(streamCanSeek == win32SrcStream.CanSeek);
                    withoutLimits = false;
                    itemSizeLeft = win32SrcStream.LengthLimit;
                    // For seekable streams the limit is counted from the current position: a limit
                    // of 1000 at position 400 leaves 600 to read.
                    if (streamCanSeek)
                        itemSizeLeft = checked(itemSizeLeft - win32SrcStream.Position);
                    // Nothing left to read, so the handler is never called.
                    if (itemSizeLeft <= 0)
                        return;
                }

                // read until everything is read
                BackupFile grpStreamSrc = srcStream as BackupFile;
                while (true) {
                    this.Parent.flowCtrl.CheckFlow();
                    long contentPositionBefore = grpStreamSrc != null ? grpStreamSrc.ContentPosition : 0;
                    int readed = 0;
                    if (withoutLimits)
                        readed = srcStream.Read(tempBuffer, 0, maxBuffSizeToRead);
                    else {
                        // Saved so a failed read can be retried from the same place.
                        long srcPosBeforeRead = streamCanSeek ? srcStream.Position : -1;
                        try {
                            // The chunk never exceeds what is left: with 600 left and a 4096-byte
                            // buffer, 600 bytes are requested.
                            int buffSizeToRead = itemSizeLeft < 0 ? maxBuffSizeToRead : checked((int)Math.Min(maxBuffSizeToRead, itemSizeLeft));
                            readed = srcStream.Read(tempBuffer, 0, buffSizeToRead);
                        }
                        catch (IOException ex) {
                            this.CheckLogException(ex);

                            // some disk sectors cannot be read by the OS (Windows7 and others)
                            if (streamCanSeek && maxBuffSizeToRead > 1) {
                                // Each failure halves the chunk size and retries from the saved
                                // position, e.g. 4096, 2048, down to 1. The smaller size stays in
                                // effect for the rest of the read.
                                maxBuffSizeToRead = Math.Max(maxBuffSizeToRead / 2, 1);
                                srcStream.SetPosition(srcPosBeforeRead);
                                continue;
                            }
                            // A failure at a one-byte chunk, or on a stream that cannot seek, ends
                            // the read silently after logging.
                            break;
                        }
                    }

                    // check and update size left to read
                    if (itemSizeLeft >= 0) {
                        DebugAssert.TestCode(itemSizeLeft >= readed);
                        // Clamped at zero so a stream returning more than the limit still ends the
                        // loop.
                        itemSizeLeft = Math.Max(checked(itemSizeLeft - readed), 0);
                    }

                    // check if position can change in reader also
                    int contentDiff = readed;
                    // For a BackupFile, the content bytes consumed may differ from the bytes
                    // returned, and the handler receives both.
                    if (grpStreamSrc != null)
                        contentDiff = checked((int)Math.Max(0, grpStreamSrc.ContentPosition - contentPositionBefore));

                    // if data available, send it to the hendler
                    if (readed > 0)
                        handler(tempBuffer, readed, contentDiff);

                    // check if all item has been read
                    if (itemSizeLeft == 0 || readed <= 0)
                        break;
                }
            }
            /// <summary>
            /// Copies through ReadBinaryFile and adds content bytes to progress. For an aggregate
            /// target the bytes are multiplied by its last aggregate count, e.g. 4096 content bytes
            /// with a count of 3 add 12288.
            /// </summary>
            private void CopyBinaryFile(Stream srcStream, Stream trgStream) {
                // check if it is an aggregate background stream
                AggregateStreamWrapper aggDest = trgStream as AggregateStreamWrapper;

                // read the file
                this.ReadBinaryFile(srcStream, (tempBuffer, size, contentSize) => {
                    // write 
                    trgStream.Write(tempBuffer, 0, size);
                    if (contentSize > 0)
                        this.Parent.Progress.AddProcessedBytes(checked((long)contentSize * (aggDest != null ? aggDest.LastAggCount : 1)));
                });
            }

            /// <summary>
            /// Created lazily with an ordinal comparer, so folder paths are cached
            /// case-sensitively.
            /// </summary>
            private Dictionary<string, object> GetDicTargetSubFolders() {
                if (this.dicTargetSubFolders == null)
                    this.dicTargetSubFolders = new Dictionary<string, object>(131, StringComparer.Ordinal);
                return this.dicTargetSubFolders;
            }
            /// <summary>
            /// Returns the folder object for the parent of finalPath, creating missing ancestors
            /// top-down through dlgCreateTargetFolder and caching each one. For "a/b/c.txt" it
            /// recurses to "a", creates "a" under the root, then "b" under "a".
            /// </summary>
            private object GetTargetParentFolder(string finalPath, object rootFolder, Func<object, string, object> dlgCreateTargetFolder) {
                // get parent path
                finalPath = this.puTarget.FixSubPath(finalPath);
                int idxLastSep = this.puTarget.GetIndexOfLastSeparator(finalPath);
                // A path with no separator lives directly in the root.
                if (idxLastSep < 0)
                    return rootFolder;
                string parentPath = finalPath.Substring(0, idxLastSep);

                // mark as existing, for deletion purpose
                this.MarkAsExisting(parentPath, true);

                // if exists already, return it
                object parentFolder;
                // Cached folders end the recursion without calling the delegate.
                if (this.GetDicTargetSubFolders().TryGetValue(parentPath, out parentFolder))
                    return parentFolder;

                // create parent folder of parent path
                object grandparentFolder = this.GetTargetParentFolder(parentPath, rootFolder, dlgCreateTargetFolder);

                // create parent folder
                string parentName = this.puTarget.GetLastSegmentFromSubPath(parentPath);
                parentFolder = dlgCreateTargetFolder(grandparentFolder, parentName);

                // add folder to cache
                this.GetDicTargetSubFolders()[parentPath] = parentFolder;
                return parentFolder;
            }
            /// <summary>
            /// Issues an FTP MKD for folderName under parent and returns the folder's path string,
            /// which then serves as the parent object for its children. A null parent means the
            /// root.
            /// </summary>
            private object CreateFtpFolder(object parent, string folderName) {
                ShipAssert.TestCode(this.ftpConnection != null);

                // compose url for request
                string filePath = parent != null ? this.puTarget.BuildSubPath((string)parent, folderName) : this.puTarget.FixSubPath(folderName);

                // create request
                FtpWebRequest request = (FtpWebRequest)WebRequest.Create(FtpConnection.BuildUri(this.ftpServer, this.ftpConnection.Port, filePath, this.ftpConnection.UseSsl, this.ftpConnection.IsCaseSensitive, this.ftpConnection.AcceptsBackSlashToo));
                // Credentials and transfer settings come from the FTP connection; the request
                // times out after 60 seconds.
                request.Credentials = new NetworkCredential(this.ftpConnection.Username, this.ftpConnection.Password);
                request.Method = "MKD";
                request.UseBinary = this.ftpConnection.Binary;
                request.UsePassive = this.ftpConnection.UsePassive;
                request.EnableSsl = this.ftpConnection.UseSsl;
                request.KeepAlive = true;
                request.Timeout = 60000;

                // close request
                try {
                    // The request is sent and the MKD completes when the response is obtained; the
                    // response is disposed at once.
                    using ((FtpWebResponse)request.GetResponse()) {
                    }
                }
                catch (Exception ex) {
                    if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex))
                        throw;
                    // WebExceptions are ignored without logging, and other errors are only logged,
                    // so the path is returned whether or not MKD succeeded.
                    if (!(ex is WebException))
                        this.CheckLogException(ex);
                }
                return filePath;
            }
            /// <summary>
            /// Ensures all parent folders exist, then returns an unsent STOR request for filePath;
            /// the caller writes the data and reads the response.
            /// </summary>
            private FtpWebRequest CreateFtpRequest(string filePath, bool keepAlive) {
                ShipAssert.TestCode(this.ftpConnection != null);

                // make sure all the parent folders exist
                this.GetTargetParentFolder(filePath, null, this.CreateFtpFolder);

                // create file
                FtpWebRequest ftpRequest = (FtpWebRequest)WebRequest.Create(FtpConnection.BuildUri(this.ftpServer, this.ftpConnection.Port, filePath, this.ftpConnection.UseSsl, this.ftpConnection.IsCaseSensitive, this.ftpConnection.AcceptsBackSlashToo));
                ftpRequest.Credentials = new NetworkCredential(this.ftpConnection.Username, this.ftpConnection.Password);

                // config as requested
                ftpRequest.Method = "STOR";
                ftpRequest.UseBinary = this.ftpConnection.Binary;
                ftpRequest.UsePassive = this.ftpConnection.UsePassive;
                ftpRequest.EnableSsl = this.ftpConnection.UseSsl;
                ftpRequest.KeepAlive = keepAlive;
                ftpRequest.Timeout = 60000;
                return ftpRequest;
            }
            /// <summary>
            /// Splits a recipient into address and display name when it holds exactly one '&lt;'
            /// before exactly one '&gt;': "Name &lt;addr&gt;" yields "addr" with display name
            /// "Name". Any other form is returned trimmed with an empty display name.
            /// </summary>
            private static string ParseRecipient(string recipient, out string displayName) {
                // search for display name
                int startA = recipient.IndexOf('<');
                int finalA = recipient.LastIndexOf('<');
                int startB = recipient.IndexOf('>');
                int finalB = recipient.LastIndexOf('>');
                if (startA == finalA && startB == finalB && startA >= 0 && startA < startB) {
                    displayName = recipient.Substring(0, startA).Trim();
                    return recipient.Substring(startA + 1, startB - startA - 1).Trim();
                }

                // en email without display name?
                displayName = string.Empty;
                return recipient.Trim();
            }
            /// <summary>
            /// The display name is encoded as UTF-8 in the resulting MailAddress.
            /// </summary>
            private static MailAddress ParseRecipient(string recipient) {
                string displayName;
                recipient = ParseRecipient(recipient, out displayName);
                return new MailAddress(recipient, displayName, Encoding.UTF8);
            }

            /// <summary>
            /// Creates the S3 client from the bucket's key pair and region name, and a transfer
            /// utility over it, each only if not yet created. Errors become a localized AWS init
            /// error unless they must be rethrown.
            /// </summary>
            private void InitS3ConnectionIfNeeded() {
                try {
                    // create client
                    if (this.awsS3Client == null)
                        this.awsS3Client = new AmazonS3Client(this.awsS3Bucket.KeyName, this.awsS3Bucket.KeySecret, RegionEndpoint.GetBySystemName(this.awsS3Bucket.RegionName));

                    // create transferer
                    if (this.awsS3Trans == null)
                        this.awsS3Trans = new TransferUtility(this.awsS3Client);
                }
                catch (Exception ex) {
                    if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex))
                        throw;
                    throw new UserException(BakExApplication.GetLocStr("TaskMgr_errAwsInit", ex.GetType().Name, ex.Message), ex);
                }
            }
            /// <summary>
            /// Sets up either the file share or the blob container, depending on the storage kind,
            /// and creates it if absent. It returns at once when the object for that kind already
            /// exists, so repeated calls are cheap.
            /// </summary>
            private void InitAzureConnectionIfNeeded() {
                try {
                    if (!this.azureStorage.IsBlob && this.azureCloudFileShare != null || this.azureStorage.IsBlob && this.azureBlobContainer != null)
                        return;

                    // create credentials (account, key)
                    StorageCredentials azureAccessCredentials = string.IsNullOrEmpty(this.azureStorage.KeyName)
                        ? new StorageCredentials(this.azureStorage.AccountName, this.azureStorage.KeyValue)
                        : new StorageCredentials(this.azureStorage.AccountName, this.azureStorage.KeyValue, this.azureStorage.KeyName);

                    // create storage url
                    CloudStorageAccount azureStorageAccount = new CloudStorageAccount(azureAccessCredentials, true);

                    if (!this.azureStorage.IsBlob) {
                        // set connection timeout to 60 minutes
                        this.azureFileOptions = new FileRequestOptions {
                            ServerTimeout = TimeSpan.FromHours(1)
                        };

                        // create client
                        CloudFileClient cloudFileClient = new CloudFileClient(azureStorageAccount.FileStorageUri, azureAccessCredentials);

                        // Create a reference to the storage share
                        this.azureCloudFileShare = cloudFileClient.GetShareReference(this.azureStorage.ShareName);
                        // Creating the share if absent lets a new share name be used without
                        // preparing it first; requests get a one-hour server timeout.
                        this.azureCloudFileShare.CreateIfNotExists(this.azureFileOptions);
                    }
                    else {
                        // set connection timeout to 60 minutes
                        this.azureBlobOptions = new BlobRequestOptions {
                            ServerTimeout = TimeSpan.FromHours(1)
                        };

                        // create client
                        CloudBlobClient cloudBlobClient = new CloudBlobClient(azureStorageAccount.BlobStorageUri, azureAccessCredentials);

                        // Create a reference to the storage container
                        this.azureBlobContainer = cloudBlobClient.GetContainerReference(this.azureStorage.ShareName);
                        // Same as for the share: the container is created if absent, with a
                        // one-hour server timeout.
                        this.azureBlobContainer.CreateIfNotExists(this.azureBlobOptions);
                    }
                }
                catch (Exception ex) {
                    if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex))
                        throw;
                    throw new UserException(BakExApplication.GetLocStr("TaskMgr_errAzureInit", ex.GetType().Name, ex.Message), ex);
                }
            }

            /// <summary>
            /// Creates the SFTP client once, preferring a private key over the password, and
            /// connects it whenever it is not connected, so a dropped connection is reopened on the
            /// next call.
            /// </summary>
            private void InitSftpConnectionIfNeeded() {
                try {
                    // create client
                    if (this.sftpClient == null) {
                        PrivateKeyFile pkFile = this.sftpServer.GetPrivateKeyIfSet();
                        this.sftpClient = pkFile != null
                            ? new SftpClient(this.sftpServer.ServerUrl, this.sftpServer.ServerPort, this.sftpServer.UserName, pkFile)
                            : new SftpClient(this.sftpServer.ServerUrl, this.sftpServer.ServerPort, this.sftpServer.UserName, this.sftpServer.UserPassword);
                    }

                    // connect
                    if (!this.sftpClient.IsConnected)
                        this.sftpClient.Connect();
                }
                catch (Exception ex) {
                    if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex))
                        throw;
                    throw new UserException(BakExApplication.GetLocStr("TaskMgr_errSftpInit", ex.GetType().Name, ex.Message), ex);
                }
            }
        }
    }
}
