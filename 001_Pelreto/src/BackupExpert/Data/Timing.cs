using System;
using System.Collections.Generic;
using System.IO;
using Pelreto.Shared;
using Pelreto.Shared.Context;
using Pelreto.Shared.ErrorHandling;
using Pelreto.Shared.Streaming;


namespace Pelreto.BackupExpert.Data
{
  /// <summary>
  /// The schedule of a task: its list of intervals. It has an empty name and always uses the
  /// default group. No intervals means the task only runs when started by hand.
  /// </summary>
  internal sealed class Timing : SettingsNamedObject
  {
    /// <summary>
    /// Stored as a byte. The combo boxes list Second..Day in this order and index them by
    /// (byte)unit - 1.
    /// </summary>
    internal enum Unit : byte
    {
      _INVALID = 0,
      Second = 1,
      Minute,
      Hour,
      Day,
    }

    /// <summary>
    /// Stored as a byte. The combo box lists Everyday..DaysOfYear in this order and indexes them by
    /// (byte)days - 1.
    /// </summary>
    internal enum DaySelection : byte
    {
      _INVALID = 0,
      Everyday = 1,
      DaysOfWeek,
      DaysOfMonth,
      DaysOfYear,
    }

    /// <summary>
    /// One rule of a schedule: runs at Start on each selected day and, when Duration is not zero,
    /// again every Repeat while less than Duration has passed since Start. The day list holds
    /// DayOfWeek values (0 = Sunday) for DaysOfWeek, 1..31 for DaysOfMonth and leap-year ordinals
    /// 1..366 (60 = February 29) for DaysOfYear, ascending; it is empty for Everyday.
    /// </summary>
    internal sealed class Interval : SettingsNamedObject
    {
      const ushort minVersion = 0x100;
      const ushort maxVersion = 0x100;

      internal readonly DaySelection Days;
      internal readonly Unit DurationUnit;
      internal readonly Unit RepeatUnit;
      internal readonly bool UtcStart;
      internal readonly TimeSpan Start;
      internal readonly TimeSpan Duration;
      internal readonly TimeSpan Repeat;
      internal readonly RoArr<int> DayList;

      internal Interval(IdManager idManager, DaySelection _days, Unit _durationUnit, Unit _repeatUnit, bool _utcStart, TimeSpan _start, TimeSpan _duration, TimeSpan _repeat, int[] _dayList) :
        base(idManager, SettingsNamedObjectType.BackupTaskTimingInterval, string.Empty, string.Empty, DefaultGroups)
      {
        Days = _days;
        DurationUnit = _durationUnit;
        RepeatUnit = _repeatUnit;
        UtcStart = _utcStart;
        Start = _start;
        Duration = _duration;
        Repeat = _repeat;
        DayList = new RoArr<int>(_dayList ?? new int[0]);
        DoAssertValid();
      }

      internal Interval(Stream stream, StreamUtil streamUtil, FilePos pos) : base(stream, streamUtil, pos)
      {
        var version = streamUtil.ReadUShort(stream);
        ShipAssert.TestContent(version >= minVersion && version <= maxVersion, "Timing.Interval: Unsupported version.", pos);
        Days = (DaySelection)streamUtil.ReadByte(stream);
        DurationUnit = (Unit)streamUtil.ReadByte(stream);
        RepeatUnit = (Unit)streamUtil.ReadByte(stream);
        UtcStart = streamUtil.ReadBool(stream);
        Start = streamUtil.ReadTimeSpan(stream);
        Duration = streamUtil.ReadTimeSpan(stream);
        Repeat = streamUtil.ReadTimeSpan(stream);
        var dayList = new int[streamUtil.ReadInt(stream)];
        for (int i = 0; i < dayList.Length; i++)
        {
          dayList[i] = streamUtil.ReadInt(stream);
        }
        DayList = new RoArr<int>(dayList);
        var unusedZeroU1 = streamUtil.ReadULong(stream);
        var unusedZeroU2 = streamUtil.ReadULong(stream);
        ShipAssert.TestCode(unusedZeroU1 == 0 && unusedZeroU2 == 0, "TIAA");
        DoAssertValid();
      }

      protected override void AssertValid()
      {
        ShipAssert.TestCode(Days >= DaySelection.Everyday && Days <= DaySelection.DaysOfYear &&
          DurationUnit >= Unit.Second && DurationUnit <= Unit.Day && RepeatUnit >= Unit.Second && RepeatUnit <= Unit.Day &&
          Start >= TimeSpan.Zero && Start.Ticks < TimeSpan.TicksPerDay && Duration >= TimeSpan.Zero && Repeat >= TimeSpan.Zero && !DayList.IsNull, "TIAB");
        // Everyday has no day list, every other choice at least one day, ascending and in range.
        ShipAssert.TestCode((Days == DaySelection.Everyday) == (DayList.Length == 0), "TIAC");
        var maxDay = Days == DaySelection.DaysOfWeek ? 6 : Days == DaySelection.DaysOfMonth ? 31 : 366;
        var minDay = Days == DaySelection.DaysOfWeek ? 0 : 1;
        for (int i = 0; i < DayList.Length; i++)
        {
          ShipAssert.TestCode(DayList[i] >= minDay && DayList[i] <= maxDay && (i == 0 || DayList[i - 1] < DayList[i]), "TIAD");
        }
      }

      internal bool HasDayOfWeek(DayOfWeek dayOfWeek)
      {
        return Days == DaySelection.DaysOfWeek && HasDay((int)dayOfWeek);
      }

      internal bool HasDayOfMonth(int dayOfMonth)
      {
        return Days == DaySelection.DaysOfMonth && HasDay(dayOfMonth);
      }

      /// <summary>
      /// dayOfYear is the leap-year ordinal: 60 is February 29 and 61 March 1 in every year.
      /// </summary>
      internal bool HasDayOfYear(int dayOfYear)
      {
        return Days == DaySelection.DaysOfYear && HasDay(dayOfYear);
      }

      bool HasDay(int day)
      {
        for (int i = 0; i < DayList.Length; i++)
        {
          if (DayList[i] == day) return true;
        }
        return false;
      }

      internal bool EqualDates(DaySelection days, IList<int> dayList)
      {
        if (Days != days || DayList.Length != (dayList == null ? 0 : dayList.Count)) return false;
        for (int i = 0; i < DayList.Length; i++)
        {
          if (DayList[i] != dayList[i]) return false;
        }
        return true;
      }

      /// <summary>
      /// True when the day starting at the midnight dtDay is one of the selected days.
      /// </summary>
      bool IsDaySelected(DateTime dtDay)
      {
        switch (Days)
        {
          case DaySelection.Everyday:
            return true;
          case DaySelection.DaysOfWeek:
            return HasDayOfWeek(dtDay.DayOfWeek);
          case DaySelection.DaysOfMonth:
            return HasDayOfMonth(dtDay.Day);
          case DaySelection.DaysOfYear:
            // Outside leap years every day from March 1 on moves one up, so the ordinals stay fixed.
            return HasDayOfYear(dtDay.DayOfYear + (!DateTime.IsLeapYear(dtDay.Year) && dtDay.Month > 2 ? 1 : 0));
        }
        throw new CodeException("TIAE");
      }

      /// <summary>
      /// The latest run start in (lastCheck, now] that is also later than lastRun, or null when
      /// there is none. All three times are on one clock (UTC or local, as UtcStart says). Runs
      /// start at Start on a selected day and, when Duration is not zero, at Start + k * Repeat
      /// while k * Repeat is less than Duration; so the runs of one day may go past midnight, into
      /// the following days.
      /// </summary>
      internal DateTime? GetNextAlignedStart(DateTime lastRun, DateTime lastCheck, DateTime now)
      {
        if (now <= lastCheck || now <= lastRun) return null;
        var after = lastCheck > lastRun ? lastCheck : lastRun;
        var single = Duration == TimeSpan.Zero || Repeat == TimeSpan.Zero;
        DateTime? result = null;
        // Walks back from the day whose first run is the latest not after now, to the first day
        // whose runs can still reach past 'after'.
        var day = (now - Start).Date;
        while (true)
        {
          var first = day + Start;
          if (!single && first + Duration <= after) break;
          if (single && first <= after) break;
          if (IsDaySelected(day))
          {
            var t = first;
            if (!single)
            {
              var k = (now - first).Ticks / Repeat.Ticks;
              var kMax = (Duration.Ticks - 1) / Repeat.Ticks;
              t = first + TimeSpan.FromTicks(Math.Min(k, kMax) * Repeat.Ticks);
            }
            if (t > after && (!result.HasValue || t > result.Value)) result = t;
          }
          if (day.Ticks < TimeSpan.TicksPerDay) break;
          day = day.AddDays(-1);
        }
        return result;
      }

      internal bool Equals(Interval other)
      {
        if (ReferenceEquals(this, other)) return true;
        return EqualsBase(other) && Days == other.Days && DurationUnit == other.DurationUnit && RepeatUnit == other.RepeatUnit &&
               Util.EqualsBool(UtcStart, other.UtcStart) && Start == other.Start && Duration == other.Duration && Repeat == other.Repeat &&
               EqualDates(other.Days, other.DayList);
      }

      internal override void Save(Stream stream, StreamUtil streamUtil)
      {
        base.Save(stream, streamUtil);
        streamUtil.WriteUShort(stream, maxVersion);
        streamUtil.WriteByte(stream, (byte)Days);
        streamUtil.WriteByte(stream, (byte)DurationUnit);
        streamUtil.WriteByte(stream, (byte)RepeatUnit);
        streamUtil.WriteBool(stream, UtcStart);
        streamUtil.WriteTimeSpan(stream, Start);
        streamUtil.WriteTimeSpan(stream, Duration);
        streamUtil.WriteTimeSpan(stream, Repeat);
        streamUtil.WriteInt(stream, DayList.Length);
        for (int i = 0; i < DayList.Length; i++)
        {
          streamUtil.WriteInt(stream, DayList[i]);
        }
        streamUtil.WriteULong(stream, 0);
        streamUtil.WriteULong(stream, 0);
      }
    }

    const ushort minVersion = 0x100;
    const ushort maxVersion = 0x100;

    internal readonly RoArr<Interval> Intervals;

    internal Timing(IdManager idManager, RoArr<Interval> _intervals) :
      base(idManager, SettingsNamedObjectType.BackupTaskTiming, string.Empty, string.Empty, DefaultGroups)
    {
      Intervals = _intervals.EnsureNotNull;
      DoAssertValid();
    }

    internal Timing(Stream stream, StreamUtil streamUtil, FilePos pos) : base(stream, streamUtil, pos)
    {
      var version = streamUtil.ReadUShort(stream);
      ShipAssert.TestContent(version >= minVersion && version <= maxVersion, "Timing: Unsupported version.", pos);
      var intervals = new Interval[streamUtil.ReadInt(stream)];
      for (int i = 0; i < intervals.Length; i++)
      {
        intervals[i] = new Interval(stream, streamUtil, pos);
      }
      Intervals = new RoArr<Interval>(intervals);
      var unusedZeroU1 = streamUtil.ReadULong(stream);
      var unusedZeroU2 = streamUtil.ReadULong(stream);
      ShipAssert.TestCode(unusedZeroU1 == 0 && unusedZeroU2 == 0, "TIAF");
      DoAssertValid();
    }

    protected override void AssertValid()
    {
      ShipAssert.TestCode(!Intervals.IsNull, "TIAG");
      for (int i = 0; i < Intervals.Length; i++)
      {
        ShipAssert.TestCode(Intervals[i] != null, "TIAH");
      }
    }

    /// <summary>
    /// Each interval gets a new id too: the settings look objects up by id and refuse an id that
    /// two tasks share.
    /// </summary>
    internal override SettingsNamedObject Duplicate(IdManager idManager, string newName)
    {
      var intervals = new Interval[Intervals.Length];
      for (int i = 0; i < intervals.Length; i++)
      {
        intervals[i] = (Interval)Intervals[i].Duplicate(idManager, null);
      }
      return new Timing(idManager, new RoArr<Interval>(intervals));
    }

    /// <summary>
    /// Compares the intervals only. An unchanged interval keeps its object (and id) in the editor,
    /// while the schedule around it is built anew on every save.
    /// </summary>
    internal bool Equals(Timing other)
    {
      if (ReferenceEquals(this, other)) return true;
      if (other == null || Intervals.Length != other.Intervals.Length) return false;
      for (int i = 0; i < Intervals.Length; i++)
      {
        if (!Intervals[i].Equals(other.Intervals[i])) return false;
      }
      return true;
    }

    internal override void Save(Stream stream, StreamUtil streamUtil)
    {
      base.Save(stream, streamUtil);
      streamUtil.WriteUShort(stream, maxVersion);
      streamUtil.WriteInt(stream, Intervals.Length);
      for (int i = 0; i < Intervals.Length; i++)
      {
        Intervals[i].Save(stream, streamUtil);
      }
      streamUtil.WriteULong(stream, 0);
      streamUtil.WriteULong(stream, 0);
    }
  }
}
