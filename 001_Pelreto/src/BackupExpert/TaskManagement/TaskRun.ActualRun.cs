/*
 * Runs one backup task from start to end: the before actions, then the copy to each target, then
 * the after actions. The run first builds a TargetRun for each target it accepts. With two or more
 * copy targets it starts worker threads, so that targets share one source stream through a
 * MultiReader. Each source is pre-processed into a sorted item list, and each item is sent to
 * every target. Per-target errors are kept in exTrgs and trgsAborted and weighed against
 * BakTask.MaxFailCount. The finally block stops the threads, frees target resources and throws any
 * collected error, so the after actions run only when none was collected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Pelreto.BackupExpert.Data;
using Pelreto.BackupExpert.Nmssl;
using Pelreto.Shared;
using Pelreto.Shared.ErrorHandling;
using Pelreto.Shared.FileSystem;
using Pelreto.Shared.Streaming;
using Pelreto.Shared.Streaming.Wrappers;

namespace Pelreto.BackupExpert.TaskManagement {
	internal sealed partial class TaskRun {
		/// <summary>
		/// lstToDispose receives every ThreadInfo and the MultiReader created here; this method
		/// does not dispose them itself.
		/// </summary>
		private void Actual_Run(List<IDisposable> lstToDispose) {
			DateTimePair startOfRun = Start;
			if (startOfRun.IsDefault) {
				startOfRun = DateTimePair.Now;
			}
			// Holds the start of the most recently run action, which is used by actions that
			// choose Previous.
			DateTimePair startForDate = startOfRun;

			for (int i = 0; i < BakTask.ActionsBefore.SafeLength; i = checked(i + 1)) {
				flowCtrl.CheckFlow();
				var myAction = BakTask.ActionsBefore[i];
				// ForceFirstOnAll replaces each action's own choice with First, so every action
				// then gets startOfRun.
				TaskAction.DtChoice startDate = BakTask.DateAndTime == TaskAction.DtChoice.ForceFirstOnAll ? TaskAction.DtChoice.First : myAction.DateAndTime;
				var useStart = startOfRun;
				if (startDate == TaskAction.DtChoice.Current) {
					if (myAction.ActionType == TaskAction.ActType.Task) {
						useStart = default;
					} else {
						useStart = DateTimePair.Now;
					}
				} else if (startDate == TaskAction.DtChoice.Previous) {
					useStart = startForDate;
				}

				// A non-null nested run gives its Start to the next Previous action. A non-task
				// action gives the start it was handed. A task action that returned null leaves
				// startForDate unchanged.
				var trun = this.RunAction(myAction, useStart, settings);
				if (trun != null) {
					startForDate = trun.Start;
				} else if (myAction.ActionType != TaskAction.ActType.Task) {
					startForDate = useStart;
				}
			}
			flowCtrl.CheckFlow();

			// Current takes the time after the before actions have finished, unless Start was set;
			// Previous takes the date of the last before action.
			var startOfCopy = startOfRun;
			if (BakTask.DateAndTime == TaskAction.DtChoice.Current) {
				startOfCopy = Start;
				if (startOfCopy.IsDefault) {
					startOfCopy = DateTimePair.Now;
				}
			} else if (BakTask.DateAndTime == TaskAction.DtChoice.Previous) {
				startOfCopy = startForDate;
			}

			RoArr<TargetRun> rgTargets = RoArrs<TargetRun>.Empty;
			{
				var lstTargets = new List<TargetRun>(BakTask.Targets.Length);
				for (int i = 0; i < BakTask.Targets.Length; i = checked(i + 1)) {
					TaskTarget taskTarget = BakTask.Targets[i];
					// A remote target must point at a settings object whose type matches its
					// target type; otherwise it is logged and left out of rgTargets.
					if (taskTarget.TargetType == TargetType.Ftp || taskTarget.TargetType == TargetType.AwsS3Bucket || taskTarget.TargetType == TargetType.AzureStorage || taskTarget.TargetType == TargetType.SftpServer || taskTarget.TargetType == TargetType.Email) {
						if (!settings.AllObjectsById.TryGetValue(taskTarget.DbObjectId, out SettingsNamedObject nmdObject) || nmdObject.Type != TaskTarget.TargetObjectTypeFromTargetType(taskTarget.TargetType)) {
							if (Log != null) {
								string strKey = null;
								switch (taskTarget.TargetType) {
									case TargetType.Ftp:
										strKey = "TaskMgr_errInvalidTargetFtp";
										break;
									case TargetType.AwsS3Bucket:
										strKey = "TaskMgr_errInvalidTargetS3Bucket";
										break;
									case TargetType.AzureStorage:
										strKey = "TaskMgr_errInvalidTargetAzureStorage";
										break;
									case TargetType.SftpServer:
										strKey = "TaskMgr_errInvalidTargetSftpServer";
										break;
									case TargetType.Email:
										strKey = "TaskMgr_errInvalidTargetEmail";
										break;
									default:
										throw new CodeException("AATO");
								}
								Log.AddResError(strKey);
							}
							continue;
						}
					} else if (taskTarget.TargetType != TargetType.FileSystem && taskTarget.TargetType != TargetType.JustDelete) {
						Log?.AddResError("TaskMgr_errInvalidTargetType");
						continue;
					}

					// i is the index in BakTask.Targets, not in rgTargets, so skipped targets do
					// not shift the numbering passed to TargetRun.
					lstTargets.Add(TargetRun.Create(this, taskTarget.GetPathUtil(settings), taskTarget, i, startOfCopy));
				}
				rgTargets = new RoArr<TargetRun>(lstTargets);
			}

			MultiReader multiReader = null;

			RoArr<ThreadInfo> multiThreads = RoArrs<ThreadInfo>.Empty;
			RoArr<int> ixMultiThreads = RoArrs<int>.Empty;
			RoArr<int> rgTargetsWhichThreadTo = RoArrs<int>.Empty;
			// JustDelete targets get -1 in rgTargetsWhichThreadTo and no reader slot; every other
			// target gets its own ThreadInfo index.
			if (rgTargets.Length > 1) {
				List<ThreadInfo> lstThreads = new List<ThreadInfo>(rgTargets.Length);
				List<int> lstIxMultiThreads = new List<int>(rgTargets.Length);
				List<int> lstTargetsWhichThreadTo = new List<int>(rgTargets.Length);
				for (int i = 0; i < rgTargets.Length; i = checked(i + 1)) {
					if (rgTargets[i].TaskTarget.TargetType == TargetType.JustDelete) {
						lstTargetsWhichThreadTo.Add(-1);
					} else {
						var ti = new ThreadInfo(this.flowCtrl);
						lstIxMultiThreads.Add(i);
						lstTargetsWhichThreadTo.Add(lstThreads.Count);
						lstThreads.Add(ti);
						lstToDispose.Add(ti);
					}
				}

				if (lstThreads.Count > 1) { // one of them actually is the main thread
					// The last ThreadInfo is not started, and its target runs on the calling
					// thread. With three copy targets, multiThreads holds slots 0 and 1 and the
					// map is [0,1,2]. Slot 2 equals multiThreads.Length and so runs inline, and
					// the MultiReader gets 3 readers.
					multiThreads = new RoArr<ThreadInfo>(lstThreads, 0, checked(lstThreads.Count - 1));
					ixMultiThreads = new RoArr<int>(lstIxMultiThreads, 0, checked(lstThreads.Count - 1));
					rgTargetsWhichThreadTo = new RoArr<int>(lstTargetsWhichThreadTo);
					multiReader = new MultiReader(this.flowCtrl, null, true, checked(multiThreads.Length + 1), -1);
					lstToDispose.Add(multiReader);
					for (int i = 0; i < multiThreads.Length; i = checked(i + 1)) {
						multiThreads[i].Start();
					}
				}
			}

			// Both arrays are indexed like rgTargets. A set trgsAborted entry makes every later
			// step skip that target.
			Exception[] exTrgs = new Exception[rgTargets.Length];
			bool[] trgsAborted = new bool[rgTargets.Length];

			bool calcLastForTargets = false;
			for (int i = 0; i < BakTask.Sources.Length; i = checked(i + 1)) {
				var sourceByTask = BakTask.Sources[i];
				// Complex sources need a license permission. The scan stops at the first source
				// that marks PersonalData, which makes each target's Init compute the last values.
				if (!sourceByTask.IsSimplePath && !License.HasAllPermission(NmsslPermissionId.HasComplexSources)) {
					throw new UserException(BakExApplication.GetLocStr("TaskMgr_errCannotComplexSources"));
				}

				var srcPath = sourceByTask.TryGetBackupSource(settings);
				if (srcPath != null && srcPath.PersonalData) {
					calcLastForTargets = true;
					break;
				}
			}

			Exception exAggregated = null;
			int countValidTargets = 0;
			try {
				for (int i = 0; i < rgTargets.Length; i = checked(i + 1)) {
					flowCtrl.CheckFlow();
					// countValidTargets counts only copy targets; it weights the progress total
					// below.
					if (rgTargets[i].TaskTarget.TargetType != TargetType.JustDelete) {
						countValidTargets = checked(countValidTargets + 1);
					}
					try {
						trgsAborted[i] = false;
						rgTargets[i].Init(calcLastForTargets);
					} catch (Exception ex) {
						this.CheckLogException(ex);
						trgsAborted[i] = true;
						// Exceptions that must not be swallowed, as decided by the interpreter,
						// end the job and are not kept as the target's error; others only
						// disable this target.
						if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex)) {
							throw;
						}

						exTrgs[i] = ex;
					}
				}

				List<PelretoItemInfo> lstFilesToDel = null;
				var lstMyData = new List<(BackupSource StoredSrc, BackupTask.Source TaskSrc, List<PelretoItemInfo> Items, int CommonPathLen)>(BakTask.Sources.Length);
				int totalDone = 0;
				for (int i = 0; i < BakTask.Sources.Length; i = checked(i + 1)) {
					var myTaskSrc = BakTask.Sources[i];
					var mySrcPath = myTaskSrc.TryGetBackupSource(settings);
					try {
						// A failing source is logged and skipped. Only when the last source fails
						// and no source succeeded is the error rethrown, so two failing sources
						// end the run on the second.
						var sortResult = this.PreProcessSource(mySrcPath, startOfCopy);
						lstMyData.Add((mySrcPath, myTaskSrc, sortResult.Item1, sortResult.Item2));
						if (!myTaskSrc.IsSimplePath) {
							ShipAssert.TestCode(License.HasAllPermission(NmsslPermissionId.HasComplexSources), "AATN");
						}

						totalDone = checked(totalDone + 1);
					} catch (Exception ex) {
						var exIntp = ex;
						if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref exIntp)) {
							throw;
						}

						this.ExHandler(ex, exIntp, typeof(TaskRun));
						if (checked(i + 1) >= BakTask.Sources.Length && totalDone <= 0) {
							throw;
						}
					}
				}

				Progress.Reset();
				long totalFiles = 0;
				for (int i = 0; i < lstMyData.Count; i = checked(i + 1)) {
					var list = lstMyData[i].Item3;
					// Accurate progress counts file bytes; otherwise it counts items, files and
					// folders alike.
					if (Progress.Accurate) {
						for (int j = 0; j < list.Count; j = checked(j + 1)) {
							var fsi = list[j];
							if (fsi.IsFile) {
								totalFiles = checked(totalFiles + fsi.CheckedAsFile.GetFileSize(this.Drives));
							}
						}
					} else {
						totalFiles = checked(totalFiles + list.Count);
					}
				}

				// Each copy target handles every unit once, and each JustDelete target adds one
				// delete unit. Take unaccurate progress, sources of 10 and 5 items, two copy
				// targets and one JustDelete: 15*2 + 1*1 = 31.
				this.Progress.AddToTotal(checked(totalFiles * countValidTargets + (Progress.Accurate ? Progress.BytesPerDelete : 1L) * (rgTargets.Length - countValidTargets)));
				// A JustDelete target processes items itself only when it is the task's sole
				// target; otherwise it only queues them for deletion.
				bool isJustDelete = rgTargets.Length == 1 && rgTargets[0].TaskTarget.TargetType == TargetType.JustDelete;

				for (int i = 0; i < lstMyData.Count; i = checked(i + 1)) {
					var tuple = lstMyData[i];
					var pu = PathUtils.Windows;
					var stored = tuple.StoredSrc;
					var taskSource = tuple.TaskSrc;
					var list = tuple.Items;
					int commonPathLen = tuple.CommonPathLen;

					if (list.Count > 0) {
						// For a lone JustDelete target the ComparisonByLen order is reversed,
						// matching the backward walk used for lstFilesToDel at the end.
						list.Sort(PelretoItemInfo.ComparisonByLen);
						if (isJustDelete) {
							list.Reverse();
						}

						ObserveAndCheckNetworkClients(list);
						// The prefix comes from the first sorted item. The assertion below
						// requires every item to start with it at a separator boundary.
						string strCommonSrcPrefix = list[0].FullPath.Substring(0, commonPathLen);

						for (int j = 0; j < list.Count; j = checked(j + 1)) {
							Exception exThis = null;
							long exThisTrgCount = 0, totalTemporarySuccess = 0;
							try {
								// The reader and every thread slot are reset per item, so no state
								// from the previous item reaches this one.
								multiReader?.ResetSource();
								for (int k = 0; k < multiThreads.Length; k = checked(k + 1)) {
									multiThreads[k].ResetAction();
								}

								var item = list[j];
								var flags = item.IsFile ? stored.FlagsFiles : stored.FlagsFolders;
								var myPath = item.FullPath;
								ShipAssert.TestCode(item.FullPath.StartsWith(strCommonSrcPrefix, pu.Comparison) && (strCommonSrcPrefix.Length == 0 || myPath.Length == strCommonSrcPrefix.Length || pu.IsSeparator(myPath[strCommonSrcPrefix.Length])), "AAGU");

								// True only for the last item of the last source that has any
								// items.
								bool myIsLastOne = !(checked(j + 1) < list.Count) && !lstMyData.Skip(checked(i + 1)).Any(t => t.Items.Count > 0);
								Stream srcStream = null;
								Exception exMulti = null;
								try {
									for (int k = 0; k < rgTargets.Length; k = checked(k + 1)) {
										this.flowCtrl.CheckFlow();

										if (trgsAborted[k]) {
											continue;
										}

										// A target that has already failed is dropped once the
										// run's failures exceed MaxFailCount.
										if (exTrgs[k] != null && countFailed > BakTask.MaxFailCount) {
											trgsAborted[k] = true;
											continue;
										}

										try {
											bool wasHandledMulti = false;
											if (isJustDelete || rgTargets[k].TaskTarget.TargetType != TargetType.JustDelete) {
												if (flags.HasFlag_UseBakFileFormat && Win32Path.IsAbsolutePath_SectorLevel(item.FullPath)) {
													throw new UserException(BakExApplication.GetLocStr("TaskMgr_errNoBakDetailsDrive"));
												}

												// The source is opened once per item, by the first
												// target that needs it, and handed to the
												// MultiReader so each thread reads through its own
												// slot.
												if ((item.IsFile || flags.HasFlag_UseBakFileFormat) && srcStream == null) {
													srcStream = item.ForceAsFile.OpenStreamForReading(this.flowCtrl, flags, stored.LockWhenReading);
													multiReader?.SetNewSource(srcStream);
												}

												// Copies of the loop values are captured, so a
												// queued lambda sees this item's values even after
												// the loop has moved on.
												int multi_iThread = multiReader != null ? rgTargetsWhichThreadTo[k] : -1;
												int multi_iTrg = k;
												var multi_multiReader = multiReader;
												var multi_srcReference = taskSource;
												PelretoItemInfo multi_srcInfo = item;
												BackupFlags multi_srcFlags = flags;
												PathUtil multi_srcPathUtil = PathUtils.Windows;
												Stream multi_srcStream = srcStream;
												int multi_iCommonPathLen = commonPathLen;
												var multi_isLastOne = myIsLastOne;

												System.Action actAction = () => {
													bool multiReaderDidInit = false;
													try {
														// With a MultiReader source set, the stream is
														// replaced by this thread's reader. That reader is
														// disposed in finally and its slot marked faulted if
														// it did not finish.
														multiReaderDidInit = multi_multiReader?.Source != null;
														if (multiReaderDidInit) {
															multi_srcStream = multi_multiReader[multi_iThread];
														}
														rgTargets[multi_iTrg].ProcessFile(multi_srcReference, multi_srcInfo, multi_srcFlags, multi_srcPathUtil, ref multi_srcStream, multi_iCommonPathLen, multi_isLastOne);
													} catch (Exception ex) {
														if (multiReaderDidInit) {
															multi_multiReader.SetFaultedIfNotFaulted(multi_iThread, ex);
														}
														throw;
													} finally {
														if (multiReaderDidInit) {
															multi_multiReader.SetFaultedIfNotFinished(multi_iThread);
															Util.SafeDispose(ref multi_srcStream);
														}
													}

													// Reader-side errors are raised only after
													// ProcessFile has returned normally.
													Exception exReader = multi_multiReader?.GetException(multi_iThread);
													if (exReader != null) {
														throw exReader;
													}
												};

												// Slot indices below multiThreads.Length go to
												// workers. The last slot, or -1 when there is no
												// MultiReader, runs inline.
												if (multiReader != null && multi_iThread < multiThreads.Length) {
													wasHandledMulti = true;
													multiThreads[multi_iThread].StartAction(actAction);
												} else {
													actAction();
												}
											} else {
												(lstFilesToDel ??= new List<PelretoItemInfo>(1024)).Add(item);
											}

											// Inline runs count as done right away; threaded runs
											// are counted after WaitAction below.
											if (!wasHandledMulti) {
												totalTemporarySuccess = checked(totalTemporarySuccess + 1);
												this.Progress.AddProcessedFile();
											}
										} catch (Exception ex) {
											exMulti = Util.AggregateException(exMulti, ex);
											// A true result means the error must end the item, so
											// it leaves the target loop.
											if (this.HandleTargetException(k, ref exThisTrgCount, ref exThis, ex, exTrgs, trgsAborted)) {
												throw;
											}
										}
									}

									// Each worker without an exception counts as one processed
									// target. Errors that HandleTargetException marks for rethrow
									// propagate; the rest stay only in exMulti.
									if (multiReader != null) {
										for (int k = 0; k < multiThreads.Length; k = checked(k + 1)) {
											multiThreads[k].WaitAction();
										}

										Exception exMultiFound = null;
										for (int k = 0; k < multiThreads.Length; k = checked(k + 1)) {
											if (!multiThreads[k].HasException) {
												totalTemporarySuccess = checked(totalTemporarySuccess + 1);
												this.Progress.AddProcessedFile();
												continue;
											}

											var exMultiThis = multiThreads[k].Exception;
											exMulti = Util.AggregateException(exMulti, exMultiThis);
											if (this.HandleTargetException(ixMultiThreads[k], ref exThisTrgCount, ref exThis, exMultiThis, exTrgs, trgsAborted)) {
												exMultiFound = exMultiThis;
											}
										}

										if (exMultiFound != null) {
											Util.ReThrowException(exMultiFound);
											throw exMultiFound;
										}
									}
								} finally {
									// Waiting again in finally keeps workers from still reading
									// srcStream when it is disposed.
									for (int k = 0; k < multiThreads.Length; k = checked(k + 1)) {
										multiThreads[k].WaitAction();
									}

									Util.SafeDispose(ref srcStream);
								}

								// The source item is queued for deletion only if no target failed
								// on it.
								if (this.BakTask.DeleteAfterBackup && exMulti == null) {
									(lstFilesToDel ??= new List<PelretoItemInfo>(1024)).Add(item);
								}

								// A failed item is counted once, by the catch below, which takes the exMulti
								// thrown next.
								if (exThisTrgCount <= 0 && totalTemporarySuccess > 0) {
									this.countSuccess = checked(countSuccess + 1);
								}

								// Throwing exMulti sends the item to the catch below, which counts
								// it as failed.
								if (exMulti != null) {
									throw exMulti;
								}
							} catch (Exception ex) {
								this.CheckLogException(ex);

								this.countFailed = checked(countFailed + 1);
								if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex)) {
									throw;
								}

								// The message is skipped when HandleTargetException has already
								// logged this exception.
								if (!object.ReferenceEquals(ex, exThis)) {
									this.Log?.AddError(string.Format(BakExApplication.GetLocStr("TaskMgr_errSrcFileException"), ex.GetType().Name, ex.Message));
								}

								// With MaxFailCount 0, the first failed item ends the run.
								if (this.countFailed > this.BakTask.MaxFailCount) {
									throw;
								}
							}
						}
					}
				}

				// Only targets that were never aborted are finalized; a FinalizeRun failure
				// becomes that target's error.
				for (int i = 0; i < rgTargets.Length; i = checked(i + 1)) {
					flowCtrl.CheckFlow();
					if (trgsAborted[i]) {
						continue;
					}

					try {
						rgTargets[i].FinalizeRun();
					} catch (Exception ex) {
						this.CheckLogException(ex);
						trgsAborted[i] = true;
						if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex)) {
							throw;
						}

						exTrgs[i] = ex;
					}
				}

				if (lstFilesToDel != null) {
					// After sorting, items are deleted from the end of the list backwards.
					lstFilesToDel.Sort(PelretoItemInfo.ComparisonByLen);
					for (int i = checked(lstFilesToDel.Count - 1); i >= 0; i = checked(i - 1)) {
						PelretoItemInfo item = lstFilesToDel[i];
						item.Delete(this.flowCtrl, true);
					}
				}
			} catch (Exception ex) {
				// exAggregated is recorded so that finally includes it in the thrown errors and
				// calls OnException on each target.
				CheckLogException(ex);
				exAggregated = ex;
				throw;
			} finally {
				// All workers are signalled first and waited for afterwards, so they stop side by
				// side, not one after another.
				for (int i = 0; i < multiThreads.Length; i = checked(i + 1)) {
					multiThreads[i].SignalStop();
				}

				for (int i = 0; i < multiThreads.Length; i = checked(i + 1)) {
					multiThreads[i].WaitThread();
				}

				var lstExTrgOrAll = new List<Exception>(16);
				try {
					for (int i = 0; i < exTrgs.Length; i = checked(i + 1)) {
						if (exTrgs[i] != null) {
							lstExTrgOrAll.Add(exTrgs[i]);
						}
					}

					if (exAggregated != null) {
						lstExTrgOrAll.Add(exAggregated);
					}

					try {
						for (int i = 0; i < rgTargets.Length; i = checked(i + 1)) {
							Exception exFin = null;
							// Resources are released and staging files deleted for every target,
							// aborted ones included; release errors come back through exFin.
							rgTargets[i].DisposeResources(ref exFin);
							rgTargets[i].DeleteStagingFiles();
							if (exFin != null) {
								lstExTrgOrAll.Add(exFin);
							}
						}

						if (exAggregated != null) {
							for (int i = 0; i < rgTargets.Length; i = checked(i + 1)) {
								rgTargets[i].OnException();
							}
						}
					} catch (Exception ex) {
						CheckLogException(ex);
						if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex)) {
							throw;
						}

						lstExTrgOrAll.Add(ex);
					}
				} catch (Exception ex) {
					CheckLogException(ex);
					if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex)) {
						throw;
					}

					lstExTrgOrAll.Add(ex);
				}

				// Throwing here replaces any exception in flight, but exAggregated is in the list,
				// so it is kept: alone it is thrown as is, otherwise inside an AggregateException.
				if (lstExTrgOrAll.Count == 1) {
					throw lstExTrgOrAll[0];
				} else if (lstExTrgOrAll.Count > 0) {
					throw new AggregateException(lstExTrgOrAll);
				}
			}

			// Previous for the first after action means the copy start.
			startForDate = startOfCopy;
			for (int i = 0; i < BakTask.ActionsAfter.SafeLength; i = checked(i + 1)) {
				flowCtrl.CheckFlow();
				var myAction = BakTask.ActionsAfter[i];
				var startDate = BakTask.DateAndTime == TaskAction.DtChoice.ForceFirstOnAll ? TaskAction.DtChoice.First : myAction.DateAndTime;
				var useStart = startOfRun;
				if (startDate == TaskAction.DtChoice.Current) {
					if (myAction.ActionType == TaskAction.ActType.Task) {
						useStart = default;
					} else {
						useStart = DateTimePair.Now;
					}
				} else if (startDate == TaskAction.DtChoice.Previous) {
					useStart = startForDate;
				}

				var trun = this.RunAction(myAction, useStart, settings);
				if (trun != null) {
					startForDate = trun.Start;
				} else if (myAction.ActionType != TaskAction.ActType.Task) {
					startForDate = useStart;
				}
			}
		}

		/// <summary>
		/// IOExceptions are logged with a source-failed key when context is the WildPath or TaskRun
		/// type. The interpreted exception also goes to CheckLogException unless the same
		/// IOException was already logged. The method returns true in every case.
		/// </summary>
		internal bool ExHandler(Exception exOriginal, Exception exInterpreted, object context) {
			bool isLogged = false;
			if (exOriginal is IOException && Log != null) {
				var locKey = "TaskMgr_errIoex";
				if (context == (object)typeof(WildPath) || context == (object)typeof(TaskRun)) {
					locKey = "TaskMgr_errSourceFailed";
				}

				Log.AddError(BakExApplication.GetLocStr(locKey, exOriginal.GetType().Name, exOriginal.Message));
				isLogged = true;
			}

			if (!isLogged || !object.ReferenceEquals(exOriginal, exInterpreted)) {
				CheckLogException(exInterpreted);
			}

			return true;
		}

		private void FlowCtrl_Paused(object sender, EventArgs e) {
			// Records the pause and adds a log entry to the task manager.
			isPaused = true;
			TaskManager.AddLogEntry(new TaskMgrLogEntry(TaskMgrLogEntryType.TaskPause, BakTask, BakExApplication.GetLocStr("TaskMgr_msgPaused")), false);
		}

		private void FlowCtrl_Resumed(object sender, EventArgs e) {
			// Clears the pause flag and logs the resume.
			isPaused = false;
			TaskManager.AddLogEntry(new TaskMgrLogEntry(TaskMgrLogEntryType.TaskResume, BakTask, BakExApplication.GetLocStr("TaskMgr_msgResumed")), false);
		}

		/// <summary>
		/// Counts one failure for the item in lTempFailed and stores the interpreted error for
		/// target iTrg. It returns true, aborting the target, when the error must be rethrown or
		/// the run's limit would be passed.
		/// </summary>
		private bool HandleTargetException(int iTrg, ref long lTempFailed, ref Exception exLogged, Exception exToHandle, Exception[] rgExTrgs, bool[] rgAborted) {
			CheckLogException(exToHandle);
			lTempFailed = checked(lTempFailed + 1);
			var exTrgOrig = exToHandle;
			// An exception that is rethrown, such as a stop's abort, is not also kept as the
			// target's error, so the run ends with it alone.
			if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref exToHandle)) {
				rgAborted[iTrg] = true;
				return true;
			}

			rgExTrgs[iTrg] = exToHandle;
			exLogged = exTrgOrig;
			this.Log?.AddError(string.Format(BakExApplication.GetLocStr("TaskMgr_errSrcFileException"), rgExTrgs[iTrg].GetType().Name, rgExTrgs[iTrg].Message));
			// countFailed is raised only later, in the per-item catch, hence the +1. With
			// MaxFailCount 2 and countFailed 2, 3 > 2 aborts the target.
			if (checked(countFailed + 1) > this.BakTask.MaxFailCount) {
				rgAborted[iTrg] = true;
				return true;
			}

			return false;
		}

		/// <summary>
		/// A failing action is logged and yields null, unless the interpreter requires a rethrow;
		/// the caller then keeps its previous date for task actions.
		/// </summary>
		private TaskRun RunAction(TaskAction action, DateTimePair start, Settings settings) {
			try {
				return Actual_RunAction(action, start, settings);
			} catch (Exception e) {
				if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref e)) {
					throw;
				}

				this.Log?.AddError(BakExApplication.GetLocStr("TaskMgr_errActionFailed", e.GetType().Name, e.Message));
			}

			return null;
		}
	}
}
