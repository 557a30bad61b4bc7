/*
 * Uploads files and creates folders on SFTP servers, Azure file shares and Azure blob containers,
 * lists what already exists on Azure file, FTP and SFTP targets, and marks known target items and
 * their ancestors as existing in dicFiles. The three folder creators share the shape (parent,
 * name) to folder object, so each upload method passes GetTargetParentFolder the matching creator
 * along with that backend's root, then works on the last path segment under the parent it gets
 * back. Upload and listing methods first pass each exception to
 * Util.DoesInterpretedExceptionHaveToBeReThrown. After that, uploads wrap what remains in a
 * localized UserException, while listings either rethrow it or drop it when told to ignore errors.
 * The listing methods recurse depth-first into subfolders and append into one shared result list.
 * GetMimeType supplies blob content types, and ReadFileAsByteArray reads a stream's remaining
 * bytes into one array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Pelreto.BackupExpert.Data;
using Pelreto.Shared;
using Pelreto.Shared.ErrorHandling;
using Pelreto.Shared.FileSystem;
using Renci.SshNet.Sftp;

#pragma warning disable CA1031 // Do not catch general exception types

namespace Pelreto.BackupExpert.TaskManagement
{
    internal sealed partial class TaskRun
    {
        internal partial class TargetRun
        {
            #region Create and Upload folder/file / Special overrides / Helpers

            /// <summary>
            /// Returns the folder's full target path as a string, and that string is the parent
            /// handle this creator hands out, so the next call for a deeper level gets it back and
            /// casts it straight to string. A null parent stands for the target root, which matches
            /// UploadSftpFile passing null as GetTargetParentFolder's root.
            /// </summary>
            private object CreateSftpFolder(object parent, string folderName)
            {
                // Fails the ship assertion when no SFTP client is set up, before any path is
                // built.
                ShipAssert.TestCode(sftpClient != null, "ABSV");

                // With parent "backup" and name "logs", BuildSubPath joins the two. With no
                // parent, FixSubPath normalizes the bare name as a path from the target root.
                string newFolderFullPath = parent != null
                    ? puTarget.BuildSubPath((string)parent, folderName)
                    : puTarget.FixSubPath(folderName);

                // The existence check lets the same folder be requested many times: an existing
                // folder is reused, and its path is returned exactly as a new one would be.
                if (!sftpClient.Exists(newFolderFullPath))
                {
                    try
                    {
                        sftpClient.CreateDirectory(newFolderFullPath);
                    }
                    catch (Exception exc)
                    {
                        // Failures the interpreter does not mark for rethrow are swallowed, so the
                        // path is returned even when creation failed.
                        if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref exc))
                            throw;
                    }
                }

                return newFolderFullPath;
            }

            /// <summary>
            /// Creates a subdirectory under an Azure file share directory when it is missing, and
            /// returns its CloudFileDirectory reference. parent must be a non-null
            /// CloudFileDirectory, because the cast below throws for any other object, such as the
            /// path strings the SFTP creator works with.
            /// </summary>
            private object CreateAzureFileFolder(object parent, string folderName)
            {
                ShipAssert.TestCode(azureCloudFileShare != null, "AATU");

                Microsoft.Azure.Storage.File.CloudFileDirectory parentTypedRef = (Microsoft.Azure.Storage.File.CloudFileDirectory)parent;

                Microsoft.Azure.Storage.File.CloudFileDirectory newFolderTypedRef
                    = parentTypedRef.GetDirectoryReference(folderName);

                // CreateIfNotExists makes repeated calls for the same folder harmless: an existing
                // directory is left as it is, and the reference is returned either way.
                newFolderTypedRef.CreateIfNotExists(azureFileOptions);

                return newFolderTypedRef;
            }

            /// <summary>
            /// Only extends a CloudBlobDirectory reference by one name. Nothing is sent to storage
            /// here, and the reference just lengthens the prefix that blobs uploaded below it will
            /// carry. parent must be a CloudBlobDirectory for the cast to succeed.
            /// </summary>
            private object CreateAzureBlobFolder(object parent, string folderName)
            {
                ShipAssert.TestCode(azureBlobContainer != null, "AATT");

                Microsoft.Azure.Storage.Blob.CloudBlobDirectory parentTypedRef = (Microsoft.Azure.Storage.Blob.CloudBlobDirectory)parent;

                Microsoft.Azure.Storage.Blob.CloudBlobDirectory newFolderTypedRef
                    = parentTypedRef.GetDirectoryReference(folderName);

                //Blob folders are virtual and cannot be created on their own
                return newFolderTypedRef;
            }

            /// <summary>
            /// Creates a folder when srcStream is null, or uploads a file when it is set, at
            /// trgSubPath on the Azure file share, and returns the directory or file reference. The
            /// first assertion requires isFolder to be true exactly when srcStream is null, so the
            /// two arguments can never disagree.
            /// </summary>
            private Microsoft.Azure.Storage.File.IListFileItem UploadAzureFile(string trgSubPath, Stream srcStream, bool isFolder)
            {
                ShipAssert.TestCode(Util.EqualsBool(isFolder, srcStream == null), "ABRD");

                try
                {
                    // The path is normalized first, so GetTargetParentFolder and
                    // GetLastSegmentFromSubPath both see the same form of it.
                    trgSubPath = puTarget.FixSubPath(trgSubPath);

                    // The share's root directory is the starting point, and CreateAzureFileFolder
                    // is the callback GetTargetParentFolder gets for folder levels. Its object
                    // result is cast back to the directory type that callback returns.
                    Microsoft.Azure.Storage.File.CloudFileDirectory azureParentTypedRef
                        = (Microsoft.Azure.Storage.File.CloudFileDirectory)GetTargetParentFolder(trgSubPath, azureCloudFileShare.GetRootDirectoryReference(), CreateAzureFileFolder);

                    // finalName is the file or folder to handle under azureParentTypedRef; the
                    // folder branch below also handles it being empty.
                    string finalName = puTarget.GetLastSegmentFromSubPath(trgSubPath);

                    if (isFolder)
                    {
                        ShipAssert.TestCode(srcStream == null, "ABRC");
                        // An empty last segment means the path names the parent itself, so that
                        // directory is returned without creating anything. Otherwise the named
                        // subfolder is created or reused, and its reference is returned as an
                        // IListFileItem.
                        return string.IsNullOrEmpty(finalName)
                            ? (Microsoft.Azure.Storage.File.IListFileItem)azureParentTypedRef
                            : (Microsoft.Azure.Storage.File.IListFileItem)CreateAzureFileFolder(azureParentTypedRef, finalName);
                    }
                    else
                    {
                        ShipAssert.TestCode(srcStream != null, "ABRB");

                        // GetFileReference only builds a reference; the content is written by one
                        // of the two calls below.
                        Microsoft.Azure.Storage.File.CloudFile azureCloudFile
                            = azureParentTypedRef.GetFileReference(finalName);

                        // UploadFromStream refuses a stream that can't seek (EncReader, MultiReader's
                        // readers); such a stream is written through the file's own write stream.
                        if (srcStream.CanSeek)
                            azureCloudFile.UploadFromStream(srcStream, null, azureFileOptions);
                        else
                            using (Stream trgStream = azureCloudFile.OpenWrite(srcStream.Length, null, azureFileOptions))
                                srcStream.CopyTo(trgStream);
                        return azureCloudFile;
                    }
                }
                catch (Exception exc)
                {
                    // Exceptions the interpreter marks for rethrow go out unchanged. Every other
                    // failure is wrapped in a UserException whose localized text carries the
                    // exception's type name and message, with the original kept as the inner
                    // exception.
                    if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref exc))
                        throw;

                    throw new UserException(
                        BakExApplication.GetLocStr("TaskMgr_errAzureOperation", exc.GetType().Name, exc.Message),
                        exc);
                }
            }

            /// <summary>
            /// Uploads srcStream as a block blob at trgSubPath. Unlike UploadAzureFile, there is no
            /// folder mode, no seek check and no return value, and the stream goes straight to
            /// UploadFromStream.
            /// </summary>
            private void UploadAzureBlob(string trgSubPath, Stream srcStream)
            {
                try
                {
                    trgSubPath = puTarget.FixSubPath(trgSubPath);

                    // The container's directory reference for an empty prefix serves as the root,
                    // and the callback CreateAzureBlobFolder only extends references without
                    // calling the service.
                    Microsoft.Azure.Storage.Blob.CloudBlobDirectory azureParentTypedRef
                        = (Microsoft.Azure.Storage.Blob.CloudBlobDirectory)GetTargetParentFolder(trgSubPath, azureBlobContainer.GetDirectoryReference(string.Empty), CreateAzureBlobFolder);

                    string finalName = puTarget.GetLastSegmentFromSubPath(trgSubPath);

                    Microsoft.Azure.Storage.Blob.CloudBlockBlob blob
                        = azureParentTypedRef.GetBlockBlobReference(finalName);

                    // The content type comes from the file extension alone. For example, a path
                    // ending in ".json" gets "application/json", and an unlisted extension gets
                    // "application/octet-stream".
                    blob.Properties.ContentType = GetMimeType(trgSubPath);

                    // HTML pages also get an inline content disposition, which asks a browser
                    // opening the blob to show the page rather than save it. The test is
                    // case-insensitive, so ".HTML" qualifies, while ".xhtml" gets its content type
                    // but not this header.
                    if (trgSubPath.EndsWith(".html", StringComparison.OrdinalIgnoreCase)
                        || trgSubPath.EndsWith(".htm", StringComparison.OrdinalIgnoreCase))
                    {
                        blob.Properties.ContentDisposition = "inline";
                    }

                    // The properties assigned above go out with this upload, so they must be set
                    // before this call.
                    blob.UploadFromStream(srcStream, null, azureBlobOptions);
                }
                catch (Exception exc)
                {
                    if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref exc))
                        throw;

                    // Same wrapping as in UploadAzureFile, with the same Azure message key.
                    throw new UserException(
                        BakExApplication.GetLocStr("TaskMgr_errAzureOperation", exc.GetType().Name, exc.Message),
                        exc);
                }
            }

            /// <summary>
            /// Creates a folder or uploads a file on the SFTP target. It uses the same isFolder and
            /// srcStream pairing rule as UploadAzureFile but returns nothing.
            /// </summary>
            private void UploadSftpFile(string trgSubPath, Stream srcStream, bool isFolder)
            {
                ShipAssert.TestCode(Util.EqualsBool(isFolder, srcStream == null), "ABVJ");

                try
                {
                    // Normalized once, so the parent lookup, the last segment and the upload path
                    // all come from the same string.
                    trgSubPath = puTarget.FixSubPath(trgSubPath);

                    // A null root is what CreateSftpFolder reads as the target root. The result, a
                    // path string or null, is only used by the folder branch below.
                    object sftpParentFolder = GetTargetParentFolder(trgSubPath, null, CreateSftpFolder);

                    string finalName = puTarget.GetLastSegmentFromSubPath(trgSubPath);

                    if (isFolder)
                    {
                        ShipAssert.TestCode(srcStream == null, "ABSU");
                        // The folder is made under its parent's path; a folder in the target
                        // root has no parent, and CreateSftpFolder then takes finalName from the
                        // root.
                        CreateSftpFolder(sftpParentFolder, finalName);
                    }
                    else
                    {
                        ShipAssert.TestCode(srcStream != null, "ABST");

                        // The file is written to the full normalized trgSubPath, not under
                        // sftpParentFolder. The overwrite argument of the SSH.NET call comes from
                        // the task's IsOverwrite_Any_Any policy, and no progress callback is
                        // passed.
                        sftpClient.UploadFile(
                            srcStream,
                            trgSubPath,
                            TaskTarget.OverwritePolicy.IsOverwrite_Any_Any,
                            null);
                    }
                }
                catch (Exception exc)
                {
                    // Same wrapping as the Azure uploads, but with the SFTP message key, so the
                    // user sees which kind of target failed.
                    if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref exc))
                        throw;

                    throw new UserException(
                        BakExApplication.GetLocStr("TaskMgr_errSftpOperation", exc.GetType().Name, exc.Message),
                        exc);
                }
            }

            /// <summary>
            /// Maps a path's extension to a MIME type. It first measures the extension, then tests
            /// only the candidates of that length, case-insensitively, and returns
            /// "application/octet-stream" for anything not matched.
            /// </summary>
            private static string GetMimeType(string path)
            {
                // targetLen counts the characters after the last dot. For "backup/data.json" that
                // is 16 - 11 - 1 = 4. With no dot, LastIndexOf gives -1, so targetLen is the whole
                // path length. A dot only in a folder name, as in "v1.2/readme", gives 8, which
                // has no case, and a trailing dot gives 0; both reach the default.
                int targetLen = checked(path.Length - path.LastIndexOf('.') - 1);

                switch (targetLen)
                {
                    // Two-character extensions. The .ts entry is mapped to the MPEG transport
                    // stream video type here.
                    case 2:
                        if (path.EndsWith(".bz", StringComparison.OrdinalIgnoreCase))
                            return "application/x-bzip"; //https://www.iana.org/assignments/media-types/application/x-bzip
                        else if (path.EndsWith(".gz", StringComparison.OrdinalIgnoreCase))
                            return "application/gzip"; //https://www.iana.org/assignments/media-types/application/gzip
                        else if (path.EndsWith(".js", StringComparison.OrdinalIgnoreCase))
                            return "text/javascript"; //https://www.iana.org/assignments/media-types/text/javascript
                        else if (path.EndsWith(".sh", StringComparison.OrdinalIgnoreCase))
                            return "application/x-sh"; //https://www.iana.org/assignments/media-types/application/x-sh
                        else if (path.EndsWith(".ts", StringComparison.OrdinalIgnoreCase))
                            return "video/mp2t"; //https://en.wikipedia.org/wiki/MPEG_transport_stream
                        else if (path.EndsWith(".7z", StringComparison.OrdinalIgnoreCase))
                            return "application/x-7z-compressed"; //https://www.iana.org/assignments/media-types/application/x-7z-compressed
                        // A length that matches but has no listed ending leaves the switch and
                        // reaches the default return.
                        break;

                    // Three-character extensions. The case value is the length after the last dot,
                    // so ".bz2" and ".3gp" sit here beside the three-letter names. ".htm" and
                    // ".jpg" give the same types that ".html" and ".jpeg" give in the
                    // four-character case.
                    case 3:
                        if (path.EndsWith(".aac", StringComparison.OrdinalIgnoreCase))
                            return "audio/aac"; //https://www.iana.org/assignments/media-types/audio/aac
                        else if (path.EndsWith(".abw", StringComparison.OrdinalIgnoreCase))
                            return "application/x-abiword"; //https://www.iana.org/assignments/media-types/application/x-abiword
                        else if (path.EndsWith(".arc", StringComparison.OrdinalIgnoreCase))
                            return "application/x-freearc";
                        else if (path.EndsWith(".avi", StringComparison.OrdinalIgnoreCase))
                            return "video/x-msvideo"; //https://www.iana.org/assignments/media-types/video/x-msvideo
                        else if (path.EndsWith(".azw", StringComparison.OrdinalIgnoreCase))
                            return "application/vnd.amazon.ebook"; //https://www.iana.org/assignments/media-types/application/vnd.amazon.ebook
                        else if (path.EndsWith(".bin", StringComparison.OrdinalIgnoreCase))
                            return "application/octet-stream"; //https://www.iana.org/assignments/media-types/application/octet-stream
                        else if (path.EndsWith(".bmp", StringComparison.OrdinalIgnoreCase))
                            return "image/bmp"; //https://www.iana.org/assignments/media-types/image/bmp
                        else if (path.EndsWith(".bz2", StringComparison.OrdinalIgnoreCase))
                            return "application/x-bzip2"; //https://www.iana.org/assignments/media-types/application/x-bzip2
                        else if (path.EndsWith(".csh", StringComparison.OrdinalIgnoreCase))
                            return "application/x-csh"; //https://www.iana.org/assignments/media-types/application/x-csh
                        else if (path.EndsWith(".css", StringComparison.OrdinalIgnoreCase))
                            return "text/css"; //https://www.iana.org/assignments/media-types/text/css
                        else if (path.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                            return "text/csv"; //https://www.iana.org/assignments/media-types/text/csv
                        else if (path.EndsWith(".doc", StringComparison.OrdinalIgnoreCase))
                            return "application/msword"; //https://www.iana.org/assignments/media-types/application/msword
                        else if (path.EndsWith(".eot", StringComparison.OrdinalIgnoreCase))
                            return "application/vnd.ms-fontobject"; //https://www.w3.org/TR/WOFF2/#IANA-mimetype
                        else if (path.EndsWith(".gif", StringComparison.OrdinalIgnoreCase))
                            return "image/gif"; //https://www.iana.org/assignments/media-types/image/gif
                        else if (path.EndsWith(".htm", StringComparison.OrdinalIgnoreCase))
                            return "text/html"; //https://www.iana.org/assignments/media-types/text/html
                        else if (path.EndsWith(".ico", StringComparison.OrdinalIgnoreCase))
                            return "image/vnd.microsoft.icon";
                        else if (path.EndsWith(".ics", StringComparison.OrdinalIgnoreCase))
                            return "text/calendar"; //https://www.iana.org/assignments/media-types/text/calendar
                        else if (path.EndsWith(".jar", StringComparison.OrdinalIgnoreCase))
                            return "application/java-archive"; //https://www.iana.org/assignments/media-types/application/java-archive
                        else if (path.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase))
                            return "image/jpeg"; //https://www.iana.org/assignments/media-types/image/jpeg
                        else if (path.EndsWith(".mid", StringComparison.OrdinalIgnoreCase))
                            return "audio/midi"; //https://www.iana.org/assignments/media-types/audio/midi
                        else if (path.EndsWith(".mjs", StringComparison.OrdinalIgnoreCase))
                            return "text/javascript"; //https://www.iana.org/assignments/media-types/text/javascript
                        else if (path.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase))
                            return "audio/mpeg"; //https://www.iana.org/assignments/media-types/audio/mpeg
                        else if (path.EndsWith(".odp", StringComparison.OrdinalIgnoreCase))
                            return "application/vnd.oasis.opendocument.presentation"; //https://www.iana.org/assignments/media-types/application/vnd.oasis.opendocument.presentation
                        else if (path.EndsWith(".ods", StringComparison.OrdinalIgnoreCase))
                            return "application/vnd.oasis.opendocument.spreadsheet"; //https://www.iana.org/assignments/media-types/application/vnd.oasis.opendocument.spreadsheet
                        else if (path.EndsWith(".odt", StringComparison.OrdinalIgnoreCase))
                            return "application/vnd.oasis.opendocument.text"; //https://www.iana.org/assignments/media-types/application/vnd.oasis.opendocument.text
                        else if (path.EndsWith(".oga", StringComparison.OrdinalIgnoreCase))
                            return "audio/ogg"; //https://www.iana.org/assignments/media-types/audio/ogg
                        else if (path.EndsWith(".ogv", StringComparison.OrdinalIgnoreCase))
                            return "video/ogg";
                        else if (path.EndsWith(".ogx", StringComparison.OrdinalIgnoreCase))
                            return "application/ogg";
                        else if (path.EndsWith(".otf", StringComparison.OrdinalIgnoreCase))
                            return "font/otf";
                        else if (path.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                            return "image/png"; //https://www.iana.org/assignments/media-types/image/png
                        else if (path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                            return "application/pdf"; //https://www.iana.org/assignments/media-types/application/pdf
                        else if (path.EndsWith(".php", StringComparison.OrdinalIgnoreCase))
                            return "application/x-httpd-php"; //https://www.iana.org/assignments/media-types/application/x-httpd-php
                        else if (path.EndsWith(".ppt", StringComparison.OrdinalIgnoreCase))
                            return "application/vnd.ms-powerpoint"; //https://www.iana.org/assignments/media-types/application/vnd.ms-powerpoint
                        else if (path.EndsWith(".rar", StringComparison.OrdinalIgnoreCase))
                            return "application/vnd.rar"; //https://www.iana.org/assignments/media-types/application/vnd.rar
                        else if (path.EndsWith(".rtf", StringComparison.OrdinalIgnoreCase))
                            return "application/rtf"; //https://www.iana.org/assignments/media-types/application/rtf
                        else if (path.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
                            return "image/svg+xml"; //https://www.iana.org/assignments/media-types/image/svg+xml
                        else if (path.EndsWith(".swf", StringComparison.OrdinalIgnoreCase))
                            return "application/x-shockwave-flash";
                        else if (path.EndsWith(".tar", StringComparison.OrdinalIgnoreCase))
                            return "application/x-tar"; //https://www.iana.org/assignments/media-types/application/x-tar
                        else if (path.EndsWith(".tif", StringComparison.OrdinalIgnoreCase))
                            return "image/tiff"; //https://www.iana.org/assignments/media-types/image/tiff
                        else if (path.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase))
                            return "font/ttf";
                        else if (path.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                            return "text/plain"; //https://www.iana.org/assignments/media-types/text/plain
                        else if (path.EndsWith(".vsd", StringComparison.OrdinalIgnoreCase))
                            return "application/vnd.visio"; //https://www.iana.org/assignments/media-types/application/vnd.visio
                        else if (path.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
                            return "audio/wav"; //https://www.iana.org/assignments/media-types/audio/wav
                        else if (path.EndsWith(".xls", StringComparison.OrdinalIgnoreCase))
                            return "application/vnd.ms-excel";
                        else if (path.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                            return "application/xml"; //https://en.wikipedia.org/wiki/XML#Internet_media_type,_file_extension,_and_Uniform_Type_Identifier
                        else if (path.EndsWith(".xul", StringComparison.OrdinalIgnoreCase))
                            return "application/vnd.mozilla.xul+xml"; //https://www.iana.org/assignments/media-types/application/vnd.mozilla.xul+xml
                        else if (path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                            return "application/zip"; //https://www.iana.org/assignments/media-types/application/zip
                        else if (path.EndsWith(".3gp", StringComparison.OrdinalIgnoreCase))
                            return "video/3gpp"; //https://www.iana.org/assignments/media-types/video/3gpp
                        else if (path.EndsWith(".3g2", StringComparison.OrdinalIgnoreCase))
                            return "video/3gpp2"; //https://www.iana.org/assignments/media-types/video/3gpp2
                        // Leaves the switch for an unlisted three-character extension.
                        break;

                    // Four-character extensions, including the Office Open XML document,
                    // presentation and spreadsheet formats.
                    case 4:
                        if (path.EndsWith(".docx", StringComparison.OrdinalIgnoreCase))
                            return "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
                        else if (path.EndsWith(".epub", StringComparison.OrdinalIgnoreCase))
                            return "application/epub+zip"; //https://www.iana.org/assignments/media-types/application/epub+zip
                        else if (path.EndsWith(".html", StringComparison.OrdinalIgnoreCase))
                            return "text/html"; //https://www.iana.org/assignments/media-types/text/html
                        else if (path.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase))
                            return "image/jpeg"; //https://www.iana.org/assignments/media-types/image/jpeg
                        else if (path.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                            return "application/json"; //https://www.iana.org/assignments/media-types/application/json
                        else if (path.EndsWith(".midi", StringComparison.OrdinalIgnoreCase))
                            return "audio/x-midi"; //https://www.iana.org/assignments/media-types/audio/x-midi
                        else if (path.EndsWith(".mpeg", StringComparison.OrdinalIgnoreCase))
                            return "video/mpeg"; //https://www.iana.org/assignments/media-types/video/mpeg
                        else if (path.EndsWith(".mpkg", StringComparison.OrdinalIgnoreCase))
                            return "application/vnd.apple.installer+xml"; //https://www.iana.org/assignments/media-types/application/vnd.apple.installer+xml
                        else if (path.EndsWith(".opus", StringComparison.OrdinalIgnoreCase))
                            return "audio/opus"; //https://www.iana.org/assignments/media-types/audio/opus
                        else if (path.EndsWith(".pptx", StringComparison.OrdinalIgnoreCase))
                            return "application/vnd.openxmlformats-officedocument.presentationml.presentation";
                        else if (path.EndsWith(".tiff", StringComparison.OrdinalIgnoreCase))
                            return "image/tiff"; //https://www.iana.org/assignments/media-types/image/tiff
                        else if (path.EndsWith(".weba", StringComparison.OrdinalIgnoreCase))
                            return "audio/webm";
                        else if (path.EndsWith(".webm", StringComparison.OrdinalIgnoreCase))
                            return "video/webm";
                        else if (path.EndsWith(".webp", StringComparison.OrdinalIgnoreCase))
                            return "image/webp";
                        else if (path.EndsWith(".woff", StringComparison.OrdinalIgnoreCase))
                            return "font/woff";
                        else if (path.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
                            return "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                        break;

                    // Five-character extensions.
                    case 5:
                        if (path.EndsWith(".woff2", StringComparison.OrdinalIgnoreCase))
                            return "font/woff2";
                        else if (path.EndsWith(".xhtml", StringComparison.OrdinalIgnoreCase))
                            return "application/xhtml+xml"; //https://www.iana.org/assignments/media-types/application/xhtml+xml
                        break;

                    // Six-character extensions. A dotless six-character path such as "README" also
                    // lands here and, not ending in ".jsonld", falls through to the default.
                    case 6:
                        if (path.EndsWith(".jsonld", StringComparison.OrdinalIgnoreCase))
                            return "application/ld+json"; //https://www.iana.org/assignments/media-types/application/ld+json
                        break;
                }

                // Default for no dot, an empty extension, an unlisted extension, or one longer
                // than six characters.
                return "application/octet-stream";
            }

            #endregion

            #region mark target items as existing

            /// <summary>
            /// Forwards the file's FullPath with isFolder false to the string overload, which then
            /// skips the update when dicFiles is null. The DebugAssert limits this overload to
            /// Win32 targets.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void MarkAsExisting(PelretoFileInfo file)
            {
                // This overload is only meant for Win32 targets, where PelretoFileInfo.FullPath is
                // a valid key for dicFiles.
                DebugAssert.TestCode(puTarget.IsWin32, "ABXB");
                MarkAsExisting(file.FullPath, false);
            }

            /// <summary>
            /// Folder counterpart of the overload above: it forwards FullPath with isFolder true,
            /// under the same Win32 debug assertion.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void MarkAsExisting(PelretoFolderInfo folder)
            {
                DebugAssert.TestCode(puTarget.IsWin32, "ABXA");
                MarkAsExisting(folder.FullPath, true);
            }

            /// <summary>
            /// Entry point for paths from any target type. A null dicFiles or a null path makes it
            /// a no-op, so callers need not check either one.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void MarkAsExisting(string path, bool isFolder)
            {
                if (dicFiles != null && path != null)
                    _MarkAsExistingHelper(path, isFolder);
            }

            /// <summary>
            /// Marks path and then each ancestor on the way up. The first key gets the file or
            /// folder flag given by isFolder, and every parent gets the folder flag. Paths missing
            /// from dicFiles are skipped but still climbed through, so an unknown intermediate
            /// folder does not stop its known ancestors from being marked.
            /// </summary>
            private void _MarkAsExistingHelper(string path, bool isFolder)
            {
                if (path == null || dicFiles == null)
                    return;

                while (true)
                {
                    // Trailing separators are trimmed on every pass, so a folder path with a
                    // trailing separator and the same path without one hit the same key. The loop
                    // ends once trimming or climbing leaves a null or empty path.
                    path = puTarget.FastTrimSepEnd(path);
                    if (string.IsNullOrEmpty(path))
                        break;

                    if (dicFiles.TryGetValue(path, out TargetItem curTarget))
                    {
                        // The entry is rewritten only when the flag being set is still false,
                        // which saves a store when an item is reached more than once. SetExists's
                        // result replaces the value stored under that key.
                        if ((!isFolder && !curTarget.ExistsFile)
                                || (isFolder && !curTarget.ExistsFolder))
                        {
                            dicFiles[path] = curTarget.SetExists(isFolder);
                        }
                    }

                    // From here on every step is a parent, hence a folder. Example for a file
                    // c.txt under folders a and b: the first pass sets the file flag on the full
                    // path, the next pass sets the folder flag on the a-b path, then on a, until
                    // the parent comes back null or empty.
                    isFolder = true;
                    path = puTarget.GetParentFromPartialPath(path);
                }
            }

            #endregion

            #region FileStream

            /// <summary>
            /// Reads everything from the stream's current position to its end, or to a
            /// Win32FileStreamWrapper's LengthLimit when that limit is zero or more, and returns it
            /// as one array. The fast path sizes the array from the length and reads it in one
            /// call. Any failure other than a short read falls back to chunked reading through
            /// ReadBinaryFile.
            /// </summary>
            private byte[] ReadFileAsByteArray(Stream stream)
            {
                byte[] rv = null;
                bool wasTruncated = false;

                // tmpOldPos and restore record whether the starting position was captured, so the
                // fallback knows whether it can rewind.
                long tmpOldPos = -1;
                bool restore = false;
                try
                {
                    long lng = stream.Length;
                    tmpOldPos = stream.Position;
                    restore = true;

                    Shared.Streaming.Wrappers.Win32FileStreamWrapper fileStream = stream as Shared.Streaming.Wrappers.Win32FileStreamWrapper;
                    // A non-negative LengthLimit replaces Length as the end of the data; a
                    // negative limit is ignored.
                    if (fileStream != null && fileStream.LengthLimit >= 0L)
                        lng = fileStream.LengthLimit;

                    // Example: Length 1000 with Position 200 gives an 800-byte array, and with
                    // LengthLimit 500 it gives 300. A position past the end gives a negative size,
                    // which makes the array allocation throw and sends control to the fallback.
                    lng = checked(lng - tmpOldPos);
                    rv = new byte[lng];
                    // A single Read must return every remaining byte, and fewer bytes count as
                    // truncation.
                    if (stream.Read(rv, 0, rv.Length) != lng)
                    {
                        wasTruncated = true; throw new IOException(); //file was truncated
                    }
                }
                catch (Exception exc)
                {
                    if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref exc))
                        throw;
                    // A short read rethrows its own IOException and never reaches the fallback.
                    if (wasTruncated)
                        throw;

                    // Before the fallback, the stream is put back at its starting position if the
                    // fast path moved it. An IOException is thrown if it does not end up there,
                    // because chunked reading from a wrong position would return the wrong bytes.
                    if (restore && tmpOldPos >= 0 && tmpOldPos != stream.Position)
                    {
                        stream.SetPosition(tmpOldPos);
                        if (tmpOldPos != stream.Position)
                            throw new IOException();
                    }

                    // The fallback collects chunks in a list with an initial capacity of 256 KB,
                    // which grows as needed.
                    List<byte> lstData = new List<byte>(256 * 1024);
                    ReadBinaryFile(stream, (_buff, _size, _contentSize) =>
                        {
                            // A full buffer is added in one call. A partial one is copied byte by
                            // byte up to _size only, so stale bytes left in the buffer from
                            // earlier reads are not appended.
                            if (_size == _buff.Length)
                                lstData.AddRange(_buff);
                            else
                            {
                                for (int i = 0; i < _size; ++i)
                                    lstData.Add(_buff[i]);
                            }
                        });

                    // The collected bytes are copied out of the list into an array of exactly
                    // their count.
                    rv = lstData.ToArray();
                }

                return rv;
            }

            #endregion

            #region cloud lists

            /// <summary>
            /// Appends each entry under azureDir that passes IsTargetFileKeyOk to lstResults,
            /// recursing depth-first into accepted subdirectories so each folder comes right before
            /// its contents. ignoreErrors covers only a failure before the first entry arrives, and
            /// nested calls always pass false.
            /// </summary>
            private void AppendAzureFilesAndFolders(List<AzureFileWrapper> lstResults, Microsoft.Azure.Storage.File.CloudFileDirectory azureDir, bool ignoreErrors)
            {
                try
                {
                    foreach (var item in azureDir.ListFilesAndDirectories(azureFileOptions))
                    {
                        // Once any entry has been enumerated, a later failure is rethrown even if
                        // the caller asked to ignore errors.
                        ignoreErrors = false;
                        AzureFileWrapper wrapper = new AzureFileWrapper(item);
                        // Entries rejected by the key check are left out, and rejected folders are
                        // not descended into.
                        if (IsTargetFileKeyOk(wrapper.AbsolutePath, null))
                        {
                            lstResults.Add(wrapper);
                            if (item is Microsoft.Azure.Storage.File.CloudFileDirectory subDir)
                                AppendAzureFilesAndFolders(lstResults, subDir, false);
                        }
                    }
                }
                catch (Exception exc)
                {
                    // When an error is ignored or rethrown, the entries already appended stay in
                    // lstResults; unlike the FTP listing, nothing is rolled back here.
                    if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref exc))
                        throw;

                    if (!ignoreErrors)
                        throw;
                }
            }

            /// <summary>
            /// Lists folder on the FTP server and appends an FtpFileWrapper for each entry,
            /// recursing into entries taken as folders. The listing response is read one byte at a
            /// time and split into lines. Each name's type comes from MLSD facts in MLSD mode, or
            /// otherwise from SIZE and MDTM probe requests. On a failure that is not rethrown, the
            /// entries this call appended are removed, nested ones included.
            /// </summary>
            private void AppendFtpFilesAndFolders(List<FtpFileWrapper> lstResults, string folder, bool useMlsd, bool ignoreErrors)
            {
                useMlsd = false;
                // Trailing separators are trimmed so that the URI and the child paths built below
                // do not get a doubled separator.
                folder = puTarget.FastTrimSepEnd(folder);
                // Each request carries the connection's credentials and transfer settings; the
                // ListDirectory method returns bare names, one per line.
                FtpWebRequest request = (FtpWebRequest)WebRequest.Create(Data.FtpConnection.BuildUri(ftpServer, ftpConnection.Port, folder,
                    ftpConnection.UseSsl, ftpConnection.IsCaseSensitive, ftpConnection.AcceptsBackSlashToo));
                request.Credentials = new NetworkCredential(ftpConnection.Username, ftpConnection.Password);
                request.Method = useMlsd ? "MLSD" : WebRequestMethods.Ftp.ListDirectory;
                request.UseBinary = ftpConnection.Binary;
                request.UsePassive = ftpConnection.UsePassive;
                request.EnableSsl = ftpConnection.UseSsl;
                request.KeepAlive = true;
                request.Timeout = 1000 * 60; //60 seconds

                // Line buffer that starts at 540 bytes and doubles whenever a line fills it, from
                // 540 to 1080 and so on, so long names are not cut.
                byte[] bytesLine = new byte[540];

                // The count before this call marks where the rollback in the catch block starts.
                int oldResultsCount = lstResults.Count;

                try
                {
                    using (WebResponse response = request.GetResponse())
                    {
                        // A response means the folder could be opened, so from here on a failure
                        // is not ignored even if the caller asked for that.
                        ignoreErrors = false;

                        using (Stream stream = response.GetResponseStream())
                        {
                            int len = 0;
                            int chr = 1;
                            // The loop runs while each Read returns one byte. A return of 0 at the
                            // end of the stream processes the last line, even one without a
                            // newline, and then ends the loop.
                            while (chr == 1)
                            {
                                if (len >= bytesLine.Length)
                                {
                                    byte[] tmp = new byte[unchecked(bytesLine.Length) * 2];
                                    Buffer.BlockCopy(bytesLine, 0, tmp, 0, bytesLine.Length);
                                    bytesLine = tmp;
                                }

                                chr = stream.Read(bytesLine, len, 1);
                                // Math.Max keeps a negative return from shrinking len.
                                len = checked(len + Math.Max(chr, 0));

                                if (chr != 1 || bytesLine[len - 1] == '\n')
                                {
                                    // Line endings are stripped. For "dir1\r\n", len is 6 after
                                    // the newline, 5 without it and 4 without the carriage return,
                                    // which leaves "dir1".
                                    if (len > 0 && bytesLine[len - 1] == '\n')
                                    {
                                        --len;
                                        if (len > 0 && bytesLine[len - 1] == '\r')
                                            --len;
                                    }

                                    // An empty line only resets len and produces no entry.
                                    if (len <= 0)
                                        len = 0;
                                    else
                                    {
                                        // Names are decoded as UTF-8 from the bytes gathered so
                                        // far, and len is reset so the next line starts at the
                                        // front of the buffer.
                                        string lineToProcess = Encoding.UTF8.GetString(bytesLine, 0, len);
                                        //Prepare for next line
                                        bytesLine[0] = (byte)'\r';
                                        bytesLine[1] = (byte)'\n';
                                        len = 0;

                                        if (!string.IsNullOrEmpty(lineToProcess))
                                        {
                                            bool isStageADone = false;
                                            bool isFolder = false;
                                            // In MLSD lines the facts come before the first space
                                            // and the name after it. A Type=file or Type=dir fact
                                            // settles the type without probing, and lines whose
                                            // facts give neither type are skipped.
                                            if (useMlsd)
                                            {
                                                int indexOfFirstSpace = lineToProcess.IndexOf(' ');
                                                // A line with no space, or with one at the very
                                                // start, has no name part and is skipped.
                                                if (indexOfFirstSpace <= 0)
                                                    continue;

                                                if (lineToProcess.StartsWith("Type=file;", StringComparison.OrdinalIgnoreCase) || lineToProcess.OverflowIndexOf(";Type=file;", StringComparison.OrdinalIgnoreCase) <= indexOfFirstSpace)
                                                {
                                                    isStageADone = true;
                                                    isFolder = false;
                                                }
                                                else if (lineToProcess.StartsWith("Type=dir;", StringComparison.OrdinalIgnoreCase) || lineToProcess.OverflowIndexOf(";Type=dir;", StringComparison.OrdinalIgnoreCase) <= indexOfFirstSpace)
                                                {
                                                    isStageADone = true;
                                                    isFolder = true;
                                                }
                                                else
                                                    continue;

                                                // The name is what follows the first space, and an
                                                // empty remainder is skipped.
                                                lineToProcess = lineToProcess.Substring(indexOfFirstSpace + 1);
                                                if (string.IsNullOrEmpty(lineToProcess))
                                                    continue;
                                            }

                                            // Leading separators are trimmed and the . and ..
                                            // entries are skipped, so the recursion never re-lists
                                            // the current folder or climbs to its parent.
                                            lineToProcess = puTarget.FastTrimSepStart(lineToProcess);
                                            if (string.IsNullOrEmpty(lineToProcess)
                                                || lineToProcess.Equals(".", StringComparison.Ordinal)
                                                || lineToProcess.Equals("..", StringComparison.Ordinal))
                                            {
                                                continue;
                                            }

                                            Uri uri = null;
                                            // The child path is folder, then the main separator,
                                            // then the name, or just the name at the root. For
                                            // example, folder "backup" and name "dir1" give
                                            // backup, the separator and dir1.
                                            string fullPath = (string.IsNullOrEmpty(folder) ? string.Empty : folder + puTarget.SepMainStr) + lineToProcess; //this is a full path actually
                                            // The URI is only needed by the probes, so it is built
                                            // only while the type is still unknown.
                                            if (!isStageADone)
                                            {
                                                uri = Data.FtpConnection.BuildUri(ftpServer, ftpConnection.Port, fullPath,
                                                    ftpConnection.UseSsl, ftpConnection.IsCaseSensitive, ftpConnection.AcceptsBackSlashToo);
                                            }

                                            bool forcedResponse = false;
                                            // First probe, a SIZE request. A 213 (FileStatus)
                                            // reply marks a file and a 212 (DirectoryStatus) reply
                                            // a folder. Any other reply below 300 sets
                                            // forcedResponse, and a failed request leaves the type
                                            // unknown.
                                            if (!isStageADone)
                                            {
                                                FtpWebRequest requestDetectA = (FtpWebRequest)WebRequest.Create(uri);
                                                requestDetectA.Credentials = new NetworkCredential(ftpConnection.Username, ftpConnection.Password);
                                                requestDetectA.Method = WebRequestMethods.Ftp.GetFileSize;
                                                requestDetectA.UseBinary = ftpConnection.Binary;
                                                requestDetectA.UsePassive = ftpConnection.UsePassive;
                                                requestDetectA.EnableSsl = ftpConnection.UseSsl;
                                                requestDetectA.KeepAlive = true;
                                                requestDetectA.Timeout = 1000 * 60; //60 seconds

                                                try
                                                {
                                                    using (FtpWebResponse responseDetectA = (FtpWebResponse)requestDetectA.GetResponse())
                                                    {
                                                        if (responseDetectA.StatusCode == FtpStatusCode.DirectoryStatus)
                                                        {
                                                            isStageADone = true;
                                                            isFolder = true;
                                                        }
                                                        else if (responseDetectA.StatusCode == FtpStatusCode.FileStatus)
                                                        {
                                                            isStageADone = true;
                                                            isFolder = false;
                                                        }
                                                        else
                                                            forcedResponse = (int)responseDetectA.StatusCode < 300;
                                                    }
                                                }
                                                catch (Exception exc)
                                                {
                                                    // A failed probe only leaves forcedResponse false,
                                                    // unless the interpreter demands a rethrow.
                                                    if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref exc))
                                                        throw;
                                                }
                                            }

                                            bool forcedResponse2 = false;
                                            // Second probe, an MDTM request. It runs only when
                                            // SIZE did not settle the type, and it reads the reply
                                            // the same way into forcedResponse2.
                                            if (!isStageADone)
                                            {
                                                FtpWebRequest requestDetectB = (FtpWebRequest)WebRequest.Create(uri);
                                                requestDetectB.Credentials = new NetworkCredential(ftpConnection.Username, ftpConnection.Password);
                                                requestDetectB.Method = WebRequestMethods.Ftp.GetDateTimestamp;
                                                requestDetectB.UseBinary = ftpConnection.Binary;
                                                requestDetectB.UsePassive = ftpConnection.UsePassive;
                                                requestDetectB.EnableSsl = ftpConnection.UseSsl;
                                                requestDetectB.KeepAlive = true;
                                                requestDetectB.Timeout = 1000 * 60; //60 seconds

                                                try
                                                {
                                                    using (FtpWebResponse responseDetectB = (FtpWebResponse)requestDetectB.GetResponse())
                                                    {
                                                        if (responseDetectB.StatusCode == FtpStatusCode.DirectoryStatus)
                                                        {
                                                            isStageADone = true;
                                                            isFolder = true;
                                                        }
                                                        else if (responseDetectB.StatusCode == FtpStatusCode.FileStatus)
                                                        {
                                                            isStageADone = true;
                                                            isFolder = false;
                                                        }
                                                        else
                                                            forcedResponse2 = (int)responseDetectB.StatusCode < 300;
                                                    }
                                                }
                                                catch (Exception exc)
                                                {
                                                    if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref exc))
                                                        throw;
                                                }
                                            }

                                            if (!isStageADone)
                                            {
                                                // If either probe failed, or answered with a code of
                                                // 300 or above, the entry is listed as a folder, its
                                                // type staying unknown. Only when both probes
                                                // succeed without a usable status is its content not listed.
                                                if (!forcedResponse || !forcedResponse2)
                                                {
                                                    isFolder = true;
                                                }
                                            }

                                            // The wrapper gets the path, whether the type is
                                            // known, and a folder flag that is true only for a
                                            // confirmed folder, so a guessed folder is not stored
                                            // as one.
                                            FtpFileWrapper wrapper = new FtpFileWrapper(fullPath, isStageADone, isFolder && isStageADone);
                                            lstResults.Add(wrapper);
                                            // Confirmed and guessed folders are both listed.
                                            // ignoreErrors is the negation of wrapper.IsTypeKnown,
                                            // so a guessed folder that cannot be opened adds
                                            // nothing and does not stop the scan.
                                            if (isFolder)
                                                AppendFtpFilesAndFolders(lstResults, wrapper.AbsolutePath, useMlsd, !wrapper.IsTypeKnown);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception exc)
                {
                    // Errors that are not ignored propagate here when not in MLSD mode. Otherwise
                    // the entries appended since oldResultsCount are removed, nested ones
                    // included, and in MLSD mode the folder is listed again with the plain name
                    // list.
                    if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref exc))
                        throw;

                    if (!useMlsd && !ignoreErrors)
                        throw;

                    int cnt = checked(lstResults.Count - oldResultsCount);
                    if (cnt > 0)
                        lstResults.RemoveRange(oldResultsCount, cnt);

                    // The retry gets ignoreErrors as it stands now, which is false once the MLSD
                    // response had been opened.
                    if (useMlsd)
                        AppendFtpFilesAndFolders(lstResults, folder, false, ignoreErrors);
                }
            }

            /// <summary>
            /// SFTP counterpart of the Azure listing. It is depth-first, filters with
            /// IsTargetFileKeyOk using the listed folder as the second argument, and applies
            /// ignoreErrors only until the first entry arrives. Each ISftpFile's FullName is used
            /// both for the filter and for recursion.
            /// </summary>
            private void AppendSftpFilesAndFolders(List<ISftpFile> lstResults, string folder, bool ignoreErrors)
            {
                try
                {
                    foreach (var item in sftpClient.ListDirectory(folder))
                    {
                        ignoreErrors = false;
                        if (IsTargetFileKeyOk(item.FullName, folder))
                        {
                            lstResults.Add(item);
                            if (item.IsDirectory)
                                AppendSftpFilesAndFolders(lstResults, item.FullName, false);
                        }
                    }
                }
                catch (Exception exc)
                {
                    if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref exc))
                        throw;

                    // As in the Azure listing, entries appended before a failure are kept.
                    if (!ignoreErrors)
                        throw;
                }
            }

            /// <summary>
            /// Builds an Azure file item's path by walking Parent links upward and putting each
            /// ancestor's name and a separator in front. isFolder reports whether the item is a
            /// directory.
            /// </summary>
            private static string AzureFileFullPath(Microsoft.Azure.Storage.File.IListFileItem item, out bool isFolder)
            {
                var folder = item.Parent;
                // The name comes from CloudFile or CloudFileDirectory, and any other item type
                // yields null.
                string name = (item is Microsoft.Azure.Storage.File.CloudFile itemFile ? itemFile.Name : null)
                    ?? (item as Microsoft.Azure.Storage.File.CloudFileDirectory)?.Name;

                isFolder = item is Microsoft.Azure.Storage.File.CloudFileDirectory;

                // Without a parent, the item's name alone is returned.
                if (folder == null)
                    return name;

                StringBuilder str = new StringBuilder(256);
                // Ancestors whose Name is null or empty add nothing. Example: for file c.txt in
                // directory b in directory a, the first step inserts b and a separator at the
                // front, the next inserts a and a separator before that, and the name is appended
                // last, giving a, b and c.txt joined by separators.
                for (; folder != null; folder = folder.Parent)
                {
                    if (!string.IsNullOrEmpty(folder.Name))
                    {
                        str.Insert(0, PathUtils.MsAzureFile.SepMainChar);
                        str.Insert(0, folder.Name);
                    }
                }

                str.Append(name);

                return str.ToString();
            }

            #endregion
        }

    }
}
