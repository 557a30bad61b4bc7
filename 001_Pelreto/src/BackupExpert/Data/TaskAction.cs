/*
 * Holds one immutable action of a backup task: what kind of target to run, its command, arguments,
 * environment variables and credentials, and the choices for date handling and for what happens
 * before and after the run. An instance is built in one of three ways: from explicit values, by
 * reading a binary stream, or by SetData. SetData returns the same object when nothing changed,
 * and otherwise builds a new one that keeps the base-class state of the old one. Save writes the
 * fields after the base data in exactly the order the stream constructor reads them, so the two
 * must change together. Every constructor ends with DoAssertValid, and the checks themselves live
 * in AssertValid.
 */
using Pelreto.Shared.Context;
using Pelreto.Shared.ErrorHandling;
using static Pelreto.Shared.Extensions;
using Pelreto.Shared.Streaming;
using System;
using System.IO;

namespace Pelreto.BackupExpert.Data
{
    internal sealed class TaskAction : SettingsNamedObject
    {
        /// <summary>
        /// Both bounds are 256, so the reader accepts only version 256, and Save always writes
        /// maxVersion.
        /// </summary>
        private const ushort minVersion = 256;

        private const ushort maxVersion = 256;

        internal const int MaxLen_Command = 16384;

        /// <summary>
        /// The MaxLen limits are enforced in AssertValid against each string's SafeLength. Here the
        /// limit is 256 times KB.
        /// </summary>
        internal const int MaxLen_Arguments = 256 * KB;

        internal const int MaxLen_EnvVariables = 256 * KB;

        internal const int MaxLen_UserName = 1024;

        internal const int MaxLen_UserPassword = 1024;

        /// <summary>
        /// MaxRunTime must lie between zero and this many days, inclusive.
        /// </summary>
        internal const int MaxDays_MaxRunTime = 36500;

        internal readonly ActType ActionType;

        internal readonly DtChoice DateAndTime;

        internal readonly PreChoice BeforeRun;

        internal readonly PostChoice AfterRun;

        internal readonly PostUnit AfterUnit;

        internal readonly TimeSpan MaxRunTime;

        /// <summary>
        /// AssertValid requires either a nonzero TaskId or a non-empty Command.
        /// </summary>
        internal readonly ulong TaskId;

        internal readonly string Command;

        internal readonly string Arguments;

        internal readonly string EnvVariables;

        internal readonly string UserName;

        internal readonly string UserPassword;

        /// <summary>
        /// In each enum, zero is _INVALID, so a default value fails validation, and _COUNT is one
        /// past the last real member.
        /// </summary>
        internal enum ActType : byte
        {
            _INVALID = 0,

            Task = 1,
            Exe = 2,
            File = 3,

            _COUNT = File + 1
        }

        internal enum DtChoice : byte
        {
            _INVALID = 0,

            Current = 1,
            Previous = 2,
            First = 3,
            ForceFirstOnAll = 4,

            _COUNT = ForceFirstOnAll + 1,

            /// <summary>
            /// AssertValid caps DateAndTime at _MAX_ACTION. Combined with its other bounds, only
            /// Current, Previous and First (1 to 3) pass, and ForceFirstOnAll (4) is rejected.
            /// </summary>
            _MAX_ACTION = First,
        }

        internal enum PreChoice : byte
        {
            _INVALID = 0,

            IfRunning_WaitAndRestart = 1,
            IfRunning_WaitAndDontRestart = 2,
            IfRunning_Skip = 3,
            IfRunning_StopAndRestart = 4,
            IfRunning_StopAndDontRestart = 5,

            _COUNT = IfRunning_StopAndDontRestart + 1
        }

        internal enum PostChoice : byte
        {
            _INVALID = 0,

            DontWait = 1,
            WaitTillDone = 2,
            WaitMaxTimeAndStop = 3,
            WaitMaxTimeAndIgnore = 4,

            _COUNT = WaitMaxTimeAndIgnore + 1
        }

        internal enum PostUnit : byte
        {
            _INVALID = 0,

            Second = 1,
            Minute = 2,
            Hour = 3,
            Day = 4,

            _COUNT = Day + 1
        }

        /// <summary>
        /// The base object gets the BackupTaskAction type, an empty name and description, and the
        /// default groups.
        /// </summary>
        internal TaskAction(SettingsNamedObject.IdManager idManager, ActType _actionType, DtChoice _dateAndTime, PreChoice _beforeRun, PostChoice _afterRun, PostUnit _afterUnit,
            TimeSpan _maxRunTime, ulong _taskId, string _command, string _arguments, string _envVariables, string _userName, string _userPassword) :
            base(idManager, SettingsNamedObjectType.BackupTaskAction, string.Empty, string.Empty, SettingsNamedObject.DefaultGroups)
        {
            this.ActionType = _actionType;
            this.DateAndTime = _dateAndTime;
            this.BeforeRun = _beforeRun;
            this.AfterRun = _afterRun;
            this.AfterUnit = _afterUnit;
            this.MaxRunTime = _maxRunTime;
            this.TaskId = _taskId;
            this.Command = _command;
            this.Arguments = _arguments;
            this.EnvVariables = _envVariables;
            this.UserName = _userName;
            this.UserPassword = _userPassword;

            this.DoAssertValid();
        }

        /// <summary>
        /// Copies every field and the base state of _original, then revalidates.
        /// </summary>
        private TaskAction(TaskAction _original) :
            base(_original)
        {
            this.ActionType = _original.ActionType;
            this.DateAndTime = _original.DateAndTime;
            this.BeforeRun = _original.BeforeRun;
            this.AfterRun = _original.AfterRun;
            this.AfterUnit = _original.AfterUnit;
            this.MaxRunTime = _original.MaxRunTime;
            this.TaskId = _original.TaskId;
            this.Command = _original.Command;
            this.Arguments = _original.Arguments;
            this.EnvVariables = _original.EnvVariables;
            this.UserName = _original.UserName;
            this.UserPassword = _original.UserPassword;

            this.DoAssertValid();
        }

        internal TaskAction(Stream stream, StreamUtil streamUtil, FilePos pos) :
            base(stream, streamUtil, pos)
        {
            // The version must be read immediately after the base data, because Save writes it in
            // that position.
            ushort ver = streamUtil.ReadUShort(stream);
            ShipAssert.TestContent(ver == TaskAction.minVersion || ver == TaskAction.maxVersion, "TaskAction: Unsupported version.", pos);

            // Each enum is stored as a ushort. The checked cast throws OverflowException for
            // values above 255, for example 300. A value from 0 to 255 that is not a valid member
            // passes the cast but fails AssertValid.
            this.ActionType = (ActType)checked((byte)streamUtil.ReadUShort(stream));
            this.DateAndTime = (DtChoice)checked((byte)streamUtil.ReadUShort(stream));
            this.BeforeRun = (PreChoice)checked((byte)streamUtil.ReadUShort(stream));
            this.AfterRun = (PostChoice)checked((byte)streamUtil.ReadUShort(stream));
            this.AfterUnit = (PostUnit)checked((byte)streamUtil.ReadUShort(stream));
            this.MaxRunTime = streamUtil.ReadTimeSpan(stream);
            this.TaskId = streamUtil.ReadULong(stream);
            this.Command = streamUtil.ReadString(stream);
            this.Arguments = streamUtil.ReadString(stream);
            this.EnvVariables = streamUtil.ReadString(stream);
            this.UserName = streamUtil.ReadString(stream);
            this.UserPassword = streamUtil.ReadString(stream);

            // Two reserved ulongs follow the strings. Save writes both as zero, and reading fails
            // with code AAQM unless both are zero.
            ulong _reserved_1 = streamUtil.ReadULong(stream);
            ulong _reserved_2 = streamUtil.ReadULong(stream);

            ShipAssert.TestCode(_reserved_1 == 0 && _reserved_2 == 0, "AAQM");

            this.DoAssertValid();
        }

        /// <summary>
        /// Takes the base state from _original but all action fields from the arguments. Only
        /// SetData uses this constructor.
        /// </summary>
        private TaskAction(TaskAction _original,
            ActType _actionType, DtChoice _dateAndTime, PreChoice _beforeRun, PostChoice _afterRun, PostUnit _afterUnit, TimeSpan _maxRunTime, ulong _taskId, string _command, string _arguments,
            string _envVariables, string _userName, string _userPassword) :
            base(_original)
        {
            this.ActionType = _actionType;
            this.DateAndTime = _dateAndTime;
            this.BeforeRun = _beforeRun;
            this.AfterRun = _afterRun;
            this.AfterUnit = _afterUnit;
            this.MaxRunTime = _maxRunTime;
            this.TaskId = _taskId;
            this.Command = _command;
            this.Arguments = _arguments;
            this.EnvVariables = _envVariables;
            this.UserName = _userName;
            this.UserPassword = _userPassword;

            this.DoAssertValid();
        }

        /// <summary>
        /// Acts as a non-destructive update: the current instance is never modified.
        /// </summary>
        internal TaskAction SetData(ActType _actionType, DtChoice _dateAndTime, PreChoice _beforeRun, PostChoice _afterRun, PostUnit _afterUnit, TimeSpan _maxRunTime, ulong _taskId, string _command, string _arguments,
            string _envVariables, string _userName, string _userPassword)
        {
            // Strings are compared ordinally, and MaxRunTime by TimeSpan equality, so any
            // difference in case or in ticks counts as a change.
            if (this.ActionType == _actionType &&
                this.DateAndTime == _dateAndTime &&
                this.BeforeRun == _beforeRun &&
                this.AfterRun == _afterRun &&
                this.AfterUnit == _afterUnit &&
                this.MaxRunTime == _maxRunTime &&
                this.TaskId == _taskId &&
                string.Equals(this.Command, _command, StringComparison.Ordinal) &&
                string.Equals(this.Arguments, _arguments, StringComparison.Ordinal) &&
                string.Equals(this.EnvVariables, _envVariables, StringComparison.Ordinal) &&
                string.Equals(this.UserName, _userName, StringComparison.Ordinal) &&
                string.Equals(this.UserPassword, _userPassword, StringComparison.Ordinal))
            {
                // When every value matches, no new object is created and the same reference is
                // returned.
                return this;
            }

            return new TaskAction(this, _actionType, _dateAndTime, _beforeRun, _afterRun, _afterUnit, _maxRunTime, _taskId, _command, _arguments, _envVariables, _userName, _userPassword);
        }

        protected override void AssertValid()
        {
            // Checks the string length limits and that MaxRunTime lies between TimeSpan.Zero and
            // MaxDays_MaxRunTime days. Any violation fails with code AANF.
            ShipAssert.TestCode(this.Command.SafeLength() <= TaskAction.MaxLen_Command &&
                this.Arguments.SafeLength() <= TaskAction.MaxLen_Arguments &&
                this.EnvVariables.SafeLength() <= TaskAction.MaxLen_EnvVariables &&
                this.UserName.SafeLength() <= TaskAction.MaxLen_UserName &&
                this.UserPassword.SafeLength() <= TaskAction.MaxLen_UserPassword &&
                this.MaxRunTime >= TimeSpan.Zero &&
                this.MaxRunTime <= TimeSpan.FromDays(TaskAction.MaxDays_MaxRunTime), "AANF");

            // The enums are compared as bytes against their first and last real members, so
            // _INVALID and out-of-range numbers fail with code AAQL.
            ShipAssert.TestCode((byte)this.DateAndTime <= (byte)DtChoice._MAX_ACTION && (byte)this.DateAndTime >= (byte)DtChoice.Current && (byte)this.DateAndTime <= (byte)DtChoice.ForceFirstOnAll &&
                (byte)this.ActionType >= (byte)ActType.Task && (byte)this.ActionType <= (byte)ActType.File &&
                (byte)this.BeforeRun >= (byte)PreChoice.IfRunning_WaitAndRestart && (byte)this.BeforeRun <= (byte)PreChoice.IfRunning_StopAndDontRestart &&
                (byte)this.AfterRun >= (byte)PostChoice.DontWait && (byte)this.AfterRun <= (byte)PostChoice.WaitMaxTimeAndIgnore &&
                (byte)this.AfterUnit >= (byte)PostUnit.Second && (byte)this.AfterUnit <= (byte)PostUnit.Day, "AAQL");

            // An action must point at something, either a task through TaskId or a command line
            // through Command.
            ShipAssert.TestCode(this.TaskId != 0 || !string.IsNullOrEmpty(this.Command), "AANE");
        }

        internal Boolean Equals(TaskAction other)
        {
            // The same instance is equal to itself without comparing any fields.
            if (object.ReferenceEquals(this, other))
            {
                return true;
            }

            // The base data is compared first, then every action field, with ordinal string
            // comparison as in SetData.
            return this.EqualsBase(other) &&
                this.ActionType == other.ActionType &&
                this.DateAndTime == other.DateAndTime && this.BeforeRun == other.BeforeRun && this.AfterRun == other.AfterRun && this.AfterUnit == other.AfterUnit &&
                this.MaxRunTime == other.MaxRunTime && this.TaskId == other.TaskId &&
                string.Equals(this.Command, other.Command, StringComparison.Ordinal) && string.Equals(this.Arguments, other.Arguments, StringComparison.Ordinal) &&
                string.Equals(this.EnvVariables, other.EnvVariables, StringComparison.Ordinal) && string.Equals(this.UserName, other.UserName, StringComparison.Ordinal) &&
                string.Equals(this.UserPassword, other.UserPassword, StringComparison.Ordinal);
        }

        internal override void Save(Stream stream, StreamUtil streamUtil)
        {
            // The base data goes first, so that the stream constructor's base call can consume it
            // before the version is read.
            base.Save(stream, streamUtil);

            streamUtil.WriteUShort(stream, TaskAction.maxVersion);

            // Each enum byte is widened to a ushort to match the ReadUShort calls in the stream
            // constructor.
            streamUtil.WriteUShort(stream, (byte)this.ActionType);
            streamUtil.WriteUShort(stream, (byte)this.DateAndTime);
            streamUtil.WriteUShort(stream, (byte)this.BeforeRun);
            streamUtil.WriteUShort(stream, (byte)this.AfterRun);
            streamUtil.WriteUShort(stream, (byte)this.AfterUnit);
            streamUtil.WriteTimeSpan(stream, this.MaxRunTime);
            streamUtil.WriteULong(stream, this.TaskId);
            streamUtil.WriteString(stream, this.Command);
            streamUtil.WriteString(stream, this.Arguments);
            streamUtil.WriteString(stream, this.EnvVariables);
            streamUtil.WriteString(stream, this.UserName);
            streamUtil.WriteString(stream, this.UserPassword);

            // These are the two reserved ulongs that the reader requires to be zero.
            streamUtil.WriteULong(stream, 0);
            streamUtil.WriteULong(stream, 0);
        }
    }
}
