/*
 * Deletes remote backup items on FTP, Azure blob and file shares, AWS S3 and SFTP targets, and
 * checks target keys, wraps streams for encryption and names Windows volumes and physical drives.
 * Each delete method catches its own failures and writes a localized error to the parent log,
 * except exceptions that Util.DoesInterpretedExceptionHaveToBeReThrown says must propagate.
 * ThreadInfo runs actions one at a time on a dedicated worker thread: the caller hands over an
 * action, and the worker runs it, collects any exceptions and signals completion through a lock
 * and two events. FtpFileWrapper and TargetItem pack a known or unknown item type, and for
 * TargetItem an existence state, into one byte. TaskStartRequest holds the data for a task start
 * together with two one-way flags.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;

using Pelreto.BackupExpert.Data;
using Pelreto.Shared;
using Pelreto.Shared.Context;
using Pelreto.Shared.ErrorHandling;
using Pelreto.Shared.FileSystem;
using Pelreto.Shared.Streaming;
using Pelreto.Shared.Streaming.Wrappers;

using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Blob;
using Microsoft.Azure.Storage.File;

using Amazon.S3;
using Amazon.S3.Model;

using Renci.SshNet;
using Renci.SshNet.Sftp;

namespace Pelreto.BackupExpert.TaskManagement
{
	internal sealed partial class TaskRun
	{
		internal partial class TargetRun
		{
			/// <summary>
			/// Unless the wrapper is marked as a folder, a file DELETE is tried first. If that did
			/// not succeed and the wrapper is not marked as a file, RemoveDirectory is tried next,
			/// so an item of unknown type gets both attempts on the same URI.
			/// </summary>
			private void TryDeleteFtpFileOrFolder(FtpFileWrapper file)
			{
				Exception exLogAdd = null;
				bool wasDeleted = false;
				Uri uri = FtpConnection.BuildUri(ftpServer, ftpConnection.Port, file.AbsolutePath, ftpConnection.UseSsl, ftpConnection.IsCaseSensitive, ftpConnection.AcceptsBackSlashToo);
				if(!file.IsTypeFolder)
				{
					try
					{
						FtpWebRequest req = (FtpWebRequest)WebRequest.Create(uri);
						req.Credentials = new NetworkCredential(ftpConnection.Username, ftpConnection.Password);
						req.Method = WebRequestMethods.Ftp.DeleteFile;
						req.UseBinary = ftpConnection.Binary;
						req.UsePassive = ftpConnection.UsePassive;
						req.EnableSsl = ftpConnection.UseSsl;
						req.KeepAlive = true;
						// Request timeout in milliseconds: 1000 * 60 = one minute.
						req.Timeout = 1000 * 60;

						// Getting a response without an exception counts as success; the response
						// body is not read.
						using(WebResponse res = req.GetResponse())
						{ wasDeleted = true; }
					}
					catch(Exception ex)
					{
						// The call may replace ex through ref; when it returns true the original
						// exception is rethrown, otherwise it is kept for the log message.
						if(Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex)) { throw; }
						exLogAdd = ex;
					}
				}

				if(!wasDeleted && !file.IsTypeFile)
				{
					try
					{
						FtpWebRequest req = (FtpWebRequest)WebRequest.Create(uri);
						req.Credentials = new NetworkCredential(ftpConnection.Username, ftpConnection.Password);
						req.Method = WebRequestMethods.Ftp.RemoveDirectory;
						req.UseBinary = ftpConnection.Binary;
						req.UsePassive = ftpConnection.UsePassive;
						req.EnableSsl = ftpConnection.UseSsl;
						req.KeepAlive = true;
						req.Timeout = 1000 * 60;

						using(WebResponse res = req.GetResponse())
						{ wasDeleted = true; }
					}
					catch(Exception ex)
					{
						if(Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex)) { throw; }
						exLogAdd = ex;
					}

					// exLogAdd holds the most recent failure; if it is null, the type and message
					// arguments fall back to empty strings.
					if(!wasDeleted) { Parent.Log?.AddError(string.Format(BakExApplication.GetLocStr("TaskMgr_errFtpCantDelete"), file.AbsolutePath, exLogAdd?.GetType()?.Name ?? string.Empty, exLogAdd?.Message ?? string.Empty)); }
				}
			}

			/// <summary>
			/// The item is deleted through CloudBlob if it is one, otherwise through ICloudBlob;
			/// any other list item leaves result false and is logged as not deleted. A false from
			/// DeleteIfExists (blob absent) is logged the same way, with empty type and message.
			/// </summary>
			private void TryDeleteAzureBlob(IListBlobItem blob)
			{
				try
				{
					bool result = false;
					CloudBlob blobTyped = blob as CloudBlob;
					if(blobTyped != null) result = blobTyped.DeleteIfExists(deleteSnapshotsOption: DeleteSnapshotsOption.None, accessCondition: null, options: null, operationContext: null);
					else
					{
						ICloudBlob iBlob = blob as ICloudBlob;
						if(iBlob != null) result = iBlob.DeleteIfExists(deleteSnapshotsOption: DeleteSnapshotsOption.None, accessCondition: null, options: null, operationContext: null);
					}

					if(!result) Parent.Log?.AddError(string.Format(BakExApplication.GetLocStr("TaskMgr_errAzureCantDeleteBlob"), blob?.Uri?.LocalPath ?? string.Empty, string.Empty, string.Empty));
				}
				catch(Exception ex)
				{
					if(Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex)) { throw; }
					Parent.Log?.AddError(string.Format(BakExApplication.GetLocStr("TaskMgr_errAzureCantDeleteBlob"), blob?.Uri?.LocalPath ?? string.Empty, ex.GetType().Name, ex.Message));
				}
			}

			/// <summary>
			/// Handles both shares' files (CloudFile) and directories (CloudFileDirectory); other
			/// item kinds leave result false and are reported. The error text uses
			/// Uri.AbsolutePath, whereas the blob variant uses LocalPath.
			/// </summary>
			private void TryDeleteAzureFile(IListFileItem file)
			{
				try
				{
					bool result = false;
					CloudFile fileTyped = file as CloudFile;
					if(fileTyped != null) result = fileTyped.DeleteIfExists(accessCondition: null, options: null, operationContext: null);
					else
					{
						CloudFileDirectory folderTyped = file as CloudFileDirectory;
						if(folderTyped != null) result = folderTyped.DeleteIfExists(accessCondition: null, options: null, operationContext: null);
					}

					if(!result) Parent.Log?.AddError(string.Format(BakExApplication.GetLocStr("TaskMgr_errAzureCantDeleteFile"), file?.Uri?.AbsolutePath ?? string.Empty, string.Empty, string.Empty));
				}
				catch(Exception ex)
				{
					if(Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex)) { throw; }
					Parent.Log?.AddError(string.Format(BakExApplication.GetLocStr("TaskMgr_errAzureCantDeleteFile"), file?.Uri?.AbsolutePath ?? string.Empty, ex.GetType().Name, ex.Message));
				}
			}

			/// <summary>
			/// Sends one batch delete and blocks on the async call. Every check after the call only
			/// writes to the log, so the method returns early when no log exists.
			/// </summary>
			private void TryDeleteAwsObjects(DeleteObjectsRequest delReq)
			{
				try
				{
					DeleteObjectsResponse resp = awsS3Client.DeleteObjectsAsync(delReq).GetAwaiter().GetResult();
					if(Parent.Log == null) { return; }
					// Any 2xx status returns without looking at DeleteErrors.
					if(resp.HttpStatusCode >= HttpStatusCode.OK && resp.HttpStatusCode < HttpStatusCode.MultipleChoices) { return; }
					// Each per-key error is logged with its key, code and message; with no
					// details, one line with "*" and the HTTP status is written instead.
					if(resp.DeleteErrors.Count > 0)
					{
						foreach(DeleteError er in resp.DeleteErrors)
						{ Parent.Log?.AddError(string.Format(BakExApplication.GetLocStr("TaskMgr_errAwsCantDelete"), er.Key, er.Code, er.Message)); }
					}
					else
					{ Parent.Log?.AddError(string.Format(BakExApplication.GetLocStr("TaskMgr_errAwsCantDelete"), "*", resp.HttpStatusCode.ToString(), string.Empty)); }
				}
				catch(Exception ex)
				{
					if(Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex)) { throw; }
					// Exceptions go through CheckLogException rather than the per-key message, so
					// repeats of the same exception object are not logged twice in a row.
					CheckLogException(ex);
				}
			}

			/// <summary>
			/// Deletes one SFTP entry and logs its FullName with the exception type and message on
			/// failure.
			/// </summary>
			private void TryDeleteSftpFile(ISftpFile file)
			{
				try { file.Delete(); }
				catch(Exception ex)
				{
					if(Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex)) { throw; }
					Parent.Log?.AddError(string.Format(BakExApplication.GetLocStr("TaskMgr_errSftpCantDelete"), file.FullName, ex.GetType().Name, ex.Message));
				}
			}

			#region Common
			/// <summary>
			/// Returns false for keys that must not be treated as target entries: null or empty
			/// keys, "." and "..", keys ending in a separator followed by "." or "..", and the
			/// target root itself with or without one trailing separator. For example "a/.." is
			/// rejected because the character two back from the end is a separator, while "a.."
			/// passes this check.
			/// </summary>
			private bool IsTargetFileKeyOk(string key, string selfPath = null)
			{
				if(string.IsNullOrEmpty(key)) { return false; }

				if(key.Last() == '.') //If path ends with . it has to be "somedir/." or "somedir/.." or "/." or "/.." or NEVER [".", ".."]
				{
					if(key.Length == 1) { return false; }

					char ch = key.Last(1);
					if(puTarget.IsSeparator(ch)) { return false; }

					if(ch == '.')
					{
						if(key.Length == 2) { return false; }

						ch = key.Last(2);
						if(puTarget.IsSeparator(ch)) { return false; }
					}
				}

				// When no path is given, keys are checked against this run's TargetFullPath.
				if(selfPath == null) { selfPath = TargetFullPath; }

				if(puTarget.StrEqualsIgnoreSep(key, selfPath)) { return false; }
				// With selfPath "/bak", the key "/bak/" has length 5 = 4 + 1, key[4] is a
				// separator and the prefix matches under the target's comparison rule, so it
				// counts as the root and is rejected.
				if(key.Length == selfPath.Length + 1 && puTarget.IsSeparator(key[selfPath.Length]) && key.StartsWith(selfPath, puTarget.Comparison)) { return false; }

				return true;
			}

			/// <summary>
			/// Returns null when the target is not encrypted by this program; the caller then reads
			/// sourceStream directly. The reader is built with leaveOpen true and pre-read
			/// verification.
			/// </summary>
			private Stream GetSourceEncStreamWhenNeeded(Stream sourceStream, bool leaveOpen)
			{
				if(!IsTargetEncryptedByBakEx) { return null; }
				return new EncReader(Parent.flowCtrl, sourceStream, TaskTarget.EncAlgorithm, TaskTarget.HashAlgorithm, TaskTarget.EncKey, TaskTarget.EncIV, /*leaveOpen:*/ true, /*preReadVerify:*/ true);
			}

			/// <summary>
			/// Returns targetStream unchanged when there is no encryption; otherwise wraps it in an
			/// EncStream whose first encrypted value is the plain length of the source.
			/// </summary>
			private Stream GetTargetStream(Stream targetStream, Stream sourceStream)
			{
				if(!IsTargetEncryptedByBakEx) { return targetStream; }
				EncStream encStream = null;
				try
				{
					encStream = EncStream.CreateNew(Parent.flowCtrl, TaskTarget.EncAlgorithm, TaskTarget.HashAlgorithm, targetStream, FilePos.None, false, TaskTarget.EncKey, TaskTarget.EncIV);
					// writes the uncrypted file length as the first long var of the encrypted stream, so AWS & AZURE AND FTP do not needs to download the whole file to know the uncrypted length
					new StreamUtil().WriteLong(encStream, sourceStream.Length);
					EncStream returnEncStream = encStream;
					// Nulling the local hands ownership to the caller, so the finally block
					// disposes the EncStream only when creation or the length write failed.
					encStream = null;
					return returnEncStream;
				}
				finally { Util.VerySafeDispose(ref encStream); }
			}
			#endregion //Common

			/// <summary>
			/// Every exception is reported through BakExWeb, but it is passed to the parent only
			/// when it is a different object from the last one passed on, because Exception's !=
			/// compares references.
			/// </summary>
			private void CheckLogException(Exception ex)
			{
				BakExWeb.SafeReportException(ex, false);

				if(ex != exPrevLogged)
				{
					exPrevLogged = ex;
					Parent.CheckLogException(ex);
				}
			}

			/// <summary>
			/// Builds a default file name for a Windows volume or physical drive path. A drive
			/// letter c with name "Data" gives "volume-Data-C" plus an extension picked by volume
			/// kind; old shadow-copy paths become "volume-vsc-…" and physical drive 2 gives
			/// "PhysicalDrive-2.bakex-drv-ph". Any other path is returned unchanged.
			/// </summary>
			internal static string GetVolumeOrDriveDefaultName(string win32Path, Pelreto.Shared.FileSystem.DriveScanner.LazyResult<Pelreto.Shared.FileSystem.DriveScanner.Result> drives)
			{
				if(Win32Path.IsAbsolutePath_Volume(win32Path))
				{
					string vol = win32Path;
					bool volVscOld = Win32Path.IsAbsolutePath_Volume_Vss_OldShadowCopy(vol);
					// The kind tests run in this order, so a path that passes the VSS test gets
					// the VSS extension even if a later test would also match.
					string vext = Win32Path.IsAbsolutePath_Volume_Vss(vol) ? ".bakex-vol-vss" : Win32Path.IsAbsolutePath_Volume_Physical(vol) ? ".bakex-vol-ph" : Win32Path.IsAbsolutePath_Volume_Logical_Extra(vol) ? ".bakex-vol-ex" : ".bakex-vol";
					if(volVscOld)
					{
						DebugAssert.TestCode(vol.StartsWith("\\\\?\\GLOBALROOT\\Device\\", StringComparison.OrdinalIgnoreCase), "ABYR");
						vol = vol.Substring("\\\\?\\GLOBALROOT\\Device\\".Length);
					}
					else
					{
						// Backslashes and slashes in the volume name are replaced so the name
						// stays one path segment.
						char volumeLetter = Win32Path.GetAbsoluteVolumePathLetter_NoOldShadow(vol, out string name);
						if(Win32Path.IsVolumeLetter(volumeLetter))
						{
							volumeLetter = char.ToUpperInvariant(volumeLetter);
							vol = volumeLetter.ToString(CultureInfo.InvariantCulture);
							if(false == string.IsNullOrEmpty(name)) { vol = name.Replace('\\', '_').Replace('/', '_') + "-" + vol; } //vol-driveName
						}
						else { DebugAssert.TestCode(false, "ACAS"); vol = "volume"; }
					}

					if(volVscOld)
					{
						string prefix = "vsc-";

						var info = default(ValueTuple<DateTime, char>);
						// The lookup uses the full original path, not the shortened vol, and only
						// adds a drive letter when the shadow copy has one recorded.
						if(drives.Get().VssCopies.Get().Letters.TryGetValue(win32Path, out info))
						{ prefix += char.ToUpperInvariant(info.Item2).ToString(CultureInfo.InvariantCulture) + '-'; }

						const string HarddiskVolumeShadowCopy = "HarddiskVolumeShadowCopy"; //case insensitive
						// For example "HarddiskVolumeShadowCopy3" leaves "3", which becomes
						// "vsc-3", or "vsc-C-3" when the copy maps to letter c.
						if(vol.StartsWith(HarddiskVolumeShadowCopy, StringComparison.OrdinalIgnoreCase))
						{ vol = vol.Substring(HarddiskVolumeShadowCopy.Length); }

						vol = prefix + vol;
					}

					// Removes Windows separators from both ends before the characters that are not
					// allowed are replaced.
					vol = vol.Trim(Pelreto.Shared.FileSystem.PathUtils.Windows.GetSepArray());

					//finally we remove wrong chars from the name
					return "volume-" + vol.Replace(":", string.Empty).Replace("|", "_").Replace("?", "_").Replace("\\", "_").Replace("/", "_") + vext;
				}

				//Physical drive
				int drvidx = Win32Path.GetAbsolutePhysicalDrivePathIndex(win32Path);
				// A negative index means the path is not a physical drive path.
				if(drvidx >= 0) { return "PhysicalDrive-" + drvidx.ToStringInvariant() + ".bakex-drv-ph"; }
				DebugAssert.TestCode(false, "ABZD");
				return win32Path;
			}
		}

		/// <summary>
		/// Owns one worker thread. StartAction hands over an action, the worker runs it, and
		/// WaitAction or the exception properties read the outcome. The constructor uses this as
		/// the lock object; Start replaces it, and StartAction asserts it was replaced, so Start
		/// must come first. Dispose releases the two events but does not stop the thread.
		/// </summary>
		internal class ThreadInfo : IDisposable
		{
			private object objSync; //Signal A
			private volatile Thread thread; //read Signal C //write Signal A
			private volatile Action action; //read Signal B //write Signal A
			private EventWaitHandle evAction; //Signal B
			private EventWaitHandle evActionDone; //Signal C
			private Exception exception; //Signal C
			private readonly FlowController flowCtrl;
			private volatile bool stopSignal;

			internal ThreadInfo(FlowController _flowCtrl)
			{
				objSync = this; thread = null; action = null;
				evAction = null; evActionDone = null;
				exception = null;
				flowCtrl = _flowCtrl; stopSignal = false;
			}
			public void Dispose() { Util.SafeDispose(ref evAction); Util.SafeDispose(ref evActionDone); }

			internal void Start()
			{
				ShipAssert.TestCode(thread == null && action == null, "ABVL");
				objSync = new object();
				evAction = new EventWaitHandle(false, EventResetMode.ManualReset);
				evActionDone = new EventWaitHandle(false, EventResetMode.ManualReset);
				// The second argument is the maximum stack size in bytes: 262144 = 256 KiB.
				thread = new Thread(ThreadProc, 262144);
				thread.Start();
			}

			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			internal void ResetAction() { StartAction(null); }
			/// <summary>
			/// Asserts that no action is pending and clears any earlier exception. A non-null
			/// action sets evAction to wake the idle worker and resets evActionDone so that waiters
			/// block until it finishes; a null action (ResetAction) only clears the state.
			/// </summary>
			internal void StartAction(Action _action)
			{
				lock(objSync) //Signal A
				{
					ShipAssert.TestCode(thread != null && action == null && objSync != this, "ABVK");
					action = _action; //Signal B
					exception = null;
					if(_action != null) { evAction.Set(); evActionDone.Reset(); }
				}
			}

			internal bool IsAlive
			{
				[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
				get
				{
					// The field is copied once so that the null check and IsAlive test the same
					// Thread, because the worker nulls the field when it exits.
					Thread th = thread; //Signal A: as long as it's != null it's OP because of getter and setter
					return (th != null && th.IsAlive);
				}
			}

			internal bool HasException
			{
				[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
				get { return Volatile.Read(ref exception) != null; }
			}

			internal Exception Exception
			{
				[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
				get { lock(objSync) { return exception; } } //Signal A
			}

			/// <summary>
			/// Worker loop: check flow, take the action under the lock, then either wait up to 1750
			/// ms for a new one or run it. The loop ends only through an exception, such as the
			/// abort thrown by CheckFlow; the finally block then nulls action and thread so that
			/// IsAlive and WaitAction see the end.
			/// </summary>
			private void ThreadProc()
			{
				try
				{
					for(;;)
					{
						CheckFlow();

						Action act = null;
						{
							// The lock object is copied to a local so that Enter and Exit always
							// use the same object.
							object objSync_ = objSync; //Signal A
							bool lockTaken = false;
							try
							{
								Monitor.Enter(objSync_, ref lockTaken);
								act = action; //Signal B
							}
							finally { if(lockTaken) { Monitor.Exit(objSync_); } }
						}

						// The timeout limits how long an idle worker goes without calling
						// CheckFlow, even when no event is set.
						if(act == null) { CheckFlow(); evAction.WaitOne(1750); }
						else
						{
							evActionDone.Reset();
							try
							{
								try { act.Invoke(); }
								catch(Exception ex)
								{
									if(Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex)) { throw; }

									object objSync_ = objSync; //Signal A
									bool lockTaken = false;
									try
									{
										Monitor.Enter(objSync_, ref lockTaken);
										// Failures from actions accumulate through
										// AggregateException until the next StartAction clears
										// them.
										exception = Util.AggregateException(exception, ex);
									}
									finally { if(lockTaken) { Monitor.Exit(objSync_); } }
								}
							}
							finally
							{
								object objSync_ = objSync; //Signal A
								bool lockTaken = false;
								try
								{
									Monitor.Enter(objSync_, ref lockTaken);
									// evAction is reset here so that the next idle wait blocks
									// instead of returning at once; evActionDone is set last to
									// release WaitAction callers.
									action = null; evAction.Reset(); //Signal B
									evActionDone.Set();
								}
								finally { if(lockTaken) { Monitor.Exit(objSync_); } }
							}
						}
					}
				}
				catch(Exception ex)
				{
					object objSync_ = objSync; //Signal A
					bool lockTaken = false;
					try
					{
						Monitor.Enter(objSync_, ref lockTaken);
						// An exception that must be rethrown, such as the abort, is recorded only
						// if nothing was recorded before; other exceptions are added to the
						// existing ones.
						if(Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex)) { if(exception == null) { exception = ex; } }
						else { exception = Util.AggregateException(exception, ex); }
					}
					finally { if(lockTaken) { Monitor.Exit(objSync_); } }
				}
				finally { action = null; thread = null; } //Signal A
			}

			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			private void CheckFlow()
			{
				flowCtrl?.CheckFlow();
				// Throwing here leaves the loop at the next check; an action that is already
				// running is not interrupted.
				if(stopSignal) { throw new PelretoTaskAbortException(); }
			}

			internal void WaitThread()
			{
				Thread th = thread; //Signal C: Needs to get Thread value from thread object not from variable
				if(th != null && th.IsAlive)
				{
					th.Join();
					// After Join, the barrier makes the fields written by the worker visible to
					// this thread.
					Thread.MemoryBarrier(); //force to read new values
				}
			}

			/// <summary>
			/// Polls until the action is cleared or the worker is gone, waiting at most 100 ms per
			/// round on evActionDone, or yielding with Sleep(0) if the events were never created.
			/// </summary>
			internal void WaitAction()
			{
				for(; ; )
				{
					if(action == null) { break; } //Signal B
					Thread th = thread; //Signal C: Needs to get Thread value from thread object not from variable
					if(th == null || !th.IsAlive) { break; }

					if(evActionDone != null) { evActionDone.WaitOne(100); }
					else { Thread.Sleep(0); }
				}
			}

			/// <summary>
			/// Setting both events wakes an idle worker and any WaitAction caller at once instead
			/// of after their timeouts.
			/// </summary>
			internal void SignalStop() { stopSignal = true; evAction?.Set(); evActionDone?.Set(); }
		}

		#region class AzureFileWrapper

		/// <summary>
		/// Stores the item together with its URI path, which is empty when the item or its URI is
		/// null.
		/// </summary>
		internal struct AzureFileWrapper
		{
			internal readonly IListFileItem Value;
			internal readonly string AbsolutePath;

			internal AzureFileWrapper(IListFileItem _value) { Value = _value; AbsolutePath = _value?.Uri?.AbsolutePath ?? string.Empty; }

			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			public override string ToString() { return AbsolutePath; }
		}
		#endregion //class AzureFileWrapper

		#region class FtpFileWrapper

		/// <summary>
		/// The data byte is 0 for unknown, 1 for file and 2 for folder; an unknown type must not
		/// also claim to be a folder.
		/// </summary>
		internal struct FtpFileWrapper
		{
			internal readonly string AbsolutePath;
			private readonly byte data;

			internal FtpFileWrapper(string _absolutePath, bool _isTypeKnown, bool _isTypeFolder)
			{
				AbsolutePath = _absolutePath;
				if(_isTypeKnown)
				{
					data = (_isTypeFolder ? (byte)2 : (byte)1);
				}
				else
				{
					ShipAssert.TestCode(!_isTypeFolder, "ABSR");
					data = 0;
				}
			}

			internal bool IsTypeKnown
			{
				get { return (data & 3) != 0; }
			}

			internal bool IsTypeFile
			{
				get { return (data & 3) == 1; }
			}

			internal bool IsTypeFolder
			{
				get { return (data & 3) == 2; }
			}

			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			public override string ToString()
			{
				return AbsolutePath;
			}
		}
		#endregion //class FtpFileWrapper

		#region class TargetItem [FTP,Aws,Azr]

		/// <summary>
		/// Bits 1 and 2 hold the expected type, and bits 4 and 8 hold what was found to exist. The
		/// constructor asserts that neither pair is fully set; for example
		/// NewFile().SetExists(false) gives 1 | 4 = 5, shown as "FF1".
		/// </summary>
		internal struct TargetItem
		{
			private const byte FLAG_TYPE_FILE = 1;
			private const byte FLAG_TYPE_FOLDER = 2;

			private const byte FLAG_EXISTS_FILE = 4;
			private const byte FLAG_EXISTS_FOLDER = 8;

			private const byte FLAG_TYPE_MASK_ALL = 3;
			private const byte FLAG_EXISTS_MASK_ALL = 12;

			internal readonly object Object;
			private readonly byte data;

			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			private TargetItem(object _object, byte _data) { Object = _object; data = _data; ShipAssert.TestCode(((_data & TargetItem.FLAG_TYPE_MASK_ALL) != TargetItem.FLAG_TYPE_MASK_ALL) && (((_data & TargetItem.FLAG_EXISTS_MASK_ALL) != TargetItem.FLAG_EXISTS_MASK_ALL)), "ABSS"); }

			internal bool IsTypeKnown
			{ [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)] get { return ((data & TargetItem.FLAG_TYPE_MASK_ALL) != 0); } }

			internal bool IsTypeFile
			{ [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)] get { return ((data & TargetItem.FLAG_TYPE_FILE) != 0); } }

			internal bool IsTypeFolder
			{ [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)] get { return ((data & TargetItem.FLAG_TYPE_FOLDER) != 0); } }


			internal bool ExistsAny
			{ [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)] get { return ((data & TargetItem.FLAG_EXISTS_MASK_ALL) != 0); } }

			internal bool ExistsFile
			{ [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)] get { return ((data & TargetItem.FLAG_EXISTS_FILE) != 0); } }

			internal bool ExistsFolder
			{ [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)] get { return ((data & TargetItem.FLAG_EXISTS_FOLDER) != 0); } }


			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			internal static TargetItem NewUnknown(object _object = null) { return new TargetItem(_object, 0); }

			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			internal static TargetItem NewFile(object _object = null) { return new TargetItem(_object, TargetItem.FLAG_TYPE_FILE); }

			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			internal static TargetItem NewFolder(object _object = null) { return new TargetItem(_object, TargetItem.FLAG_TYPE_FOLDER); }


			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			internal TargetItem SetExists(bool _isFolder) { return new TargetItem(Object, checked((byte)(data | (_isFolder ? TargetItem.FLAG_EXISTS_FOLDER : TargetItem.FLAG_EXISTS_FILE)))); }

			/// <summary>
			/// Three-letter code: the type (F, D or U for unknown), what exists (F, D or -), and 1
			/// or 0 for whether anything exists.
			/// </summary>
			public override string ToString()
			{
				if(IsTypeFile)
				{
					if(ExistsFile) { return "FF1"; }
					if(ExistsFolder) { return "FD1"; }
					return "F-0";
				}

				if(IsTypeFolder)
				{
					if(ExistsFile) { return "DF1"; }
					if(ExistsFolder) { return "DD1"; }
					return "D-0";
				}

				if(ExistsFile) { return "UF1"; }
				if(ExistsFolder) { return "UD1"; }
				return "U-0";
			}
		}
		#endregion //class TargetItem [FTP,Aws,Azr]
	}

	/// <summary>
	/// Holds the data for one task start. The volatile fields let other threads read whether the
	/// task was started or cancelled; SetTaskStarted asserts that it is called only once with a
	/// non-null run, and cancellation cannot be undone.
	/// </summary>
	internal class TaskStartRequest
	{
		internal readonly TaskRun TaskParent;
		internal readonly ulong TaskId;
		internal readonly DateTimePair Start;
		internal readonly bool ForceDtOnAll;

		private volatile TaskRun taskStarted;
		private volatile bool wasCancelled;

		internal TaskStartRequest(TaskRun _taskParent, ulong _taskId, DateTimePair _start, bool _forceDtOnAll)
		{
			ShipAssert.TestCode(_taskParent != null && _taskId != 0, "AAUP");
			TaskParent = _taskParent; TaskId = _taskId; Start = _start; ForceDtOnAll = _forceDtOnAll;
			taskStarted = null; wasCancelled = false;
		}

		internal TaskRun TaskStarted
		{ [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)] get { return taskStarted; } }
		internal void SetTaskStarted(TaskRun _taskStarted)
		{ ShipAssert.TestCode(_taskStarted != null && taskStarted == null, "AAUO"); taskStarted = _taskStarted; }

		internal bool WasCancelled
		{ [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)] get { return wasCancelled; } }
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		internal void SetWasCancelled() { wasCancelled = true; }
	}
}
