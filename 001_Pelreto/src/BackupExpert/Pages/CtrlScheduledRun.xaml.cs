/*
 * Provides the editing page for one scheduled run: choosing which days it runs, the start time and
 * time zone, and optionally a repeat window with a duration and a repeat period. The constructor
 * gathers the day controls into three fixed-order arrays. Initialize fills the combo boxes, loads
 * an existing Interval into the controls and only then subscribes change handlers. The month and
 * year day grids keep their selection only as a shared brush on each Border's Background, read by
 * IsDaySelected and written by SelectDay and ToggleDay. TryBuildCurrentInterval reads the controls
 * back and validates them, returning the original Interval, a new one, or null after showing an
 * error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using static Pelreto.BackupExpert.Data.Timing;
using Pelreto.BackupExpert.UI;
using Pelreto.Shared;
using Pelreto.Shared.ErrorHandling;

namespace Pelreto.BackupExpert.Pages
{
    public sealed partial class CtrlScheduledRun
    {
        /// <summary>
        /// Brush that marks a day cell as selected. The month and year grids have no separate
        /// selection flags: a cell counts as selected exactly when its Background equals this
        /// instance.
        /// </summary>
        private readonly Brush brSelect;
        /// <summary>
        /// Week check boxes ordered Sunday through Saturday, so index i matches the numeric value
        /// of DayOfWeek (Sunday = 0). The loading and saving loops cast the index directly.
        /// </summary>
        private readonly RoArr<CheckBox> allDaysOfWeek;
        /// <summary>
        /// Thirty-one cells where index i stands for day i + 1 of the month.
        /// </summary>
        private readonly RoArr<Border> allDaysOfMonth;
        /// <summary>
        /// 366 cells in calendar order that always include 29 February, so index i is day-of-year i
        /// + 1 as counted in a leap year. ToggleMonthOfYear computes its index ranges from this
        /// layout.
        /// </summary>
        private readonly RoArr<Border> allDaysOfYear;

        /// <summary>
        /// Builds the day arrays only after InitializeComponent, because the named element fields
        /// are filled by that call.
        /// </summary>
        public CtrlScheduledRun()
        {
            // Fetched once and kept for the control's lifetime; every later selection test
            // compares against this same object.
            brSelect = (Brush)BakExResources.Get(BakExResourceId.Brush_Back_HeaderSelect);

            BottomButtons = ButtonIds.Duplicate | ButtonIds.Simulate | ButtonIds.Delete | ButtonIds.ALL_MOVE;
            InitializeComponent();

            FixContent();

            // 'H' is the .NET 24-hour format specifier, so a pattern like "HH:mm" selects the
            // 24-hour clock, while "h:mm tt" has only 'h' and selects the 12-hour clock.
            this.timePicker.ClockIdentifier = CultureInfo.CurrentUICulture.DateTimeFormat.ShortTimePattern.IndexOf('H') >= 0
                ? "24HourClock"
                : "12HourClock";

            this.allDaysOfWeek = new RoArr<CheckBox>(new CheckBox[]
                {
                    this.cbSunday, this.cbMonday, this.cbTuesday, this.cbWednesday,
                    this.cbThursday, this.cbFriday, this.cbSaturday,
                });

            // Element order fixes the mapping from index to day number used by Initialize,
            // CopyData and TryBuildCurrentInterval.
            this.allDaysOfMonth = new RoArr<Border>(new Border[]
                {
                    this.brdMonth01, this.brdMonth02, this.brdMonth03, this.brdMonth04,
                    this.brdMonth05, this.brdMonth06, this.brdMonth07, this.brdMonth08,
                    this.brdMonth09, this.brdMonth10, this.brdMonth11, this.brdMonth12,
                    this.brdMonth13, this.brdMonth14, this.brdMonth15, this.brdMonth16,
                    this.brdMonth17, this.brdMonth18, this.brdMonth19, this.brdMonth20,
                    this.brdMonth21, this.brdMonth22, this.brdMonth23, this.brdMonth24,
                    this.brdMonth25, this.brdMonth26, this.brdMonth27, this.brdMonth28,
                    this.brdMonth29, this.brdMonth30, this.brdMonth31,
                });

            // January has 31 entries (indices 0–30) and February has 29 (indices 31–59), so March
            // 1 sits at index 60. The same offsets are produced by ToggleMonthOfYear from a leap
            // year.
            this.allDaysOfYear = new RoArr<Border>(new Border[]
                {
                    this.brdYear01_01, this.brdYear01_02, this.brdYear01_03, this.brdYear01_04,
                    this.brdYear01_05, this.brdYear01_06, this.brdYear01_07, this.brdYear01_08,
                    this.brdYear01_09, this.brdYear01_10, this.brdYear01_11, this.brdYear01_12,
                    this.brdYear01_13, this.brdYear01_14, this.brdYear01_15, this.brdYear01_16,
                    this.brdYear01_17, this.brdYear01_18, this.brdYear01_19, this.brdYear01_20,
                    this.brdYear01_21, this.brdYear01_22, this.brdYear01_23, this.brdYear01_24,
                    this.brdYear01_25, this.brdYear01_26, this.brdYear01_27, this.brdYear01_28,
                    this.brdYear01_29, this.brdYear01_30, this.brdYear01_31,
                    this.brdYear02_01, this.brdYear02_02, this.brdYear02_03, this.brdYear02_04,
                    this.brdYear02_05, this.brdYear02_06, this.brdYear02_07, this.brdYear02_08,
                    this.brdYear02_09, this.brdYear02_10, this.brdYear02_11, this.brdYear02_12,
                    this.brdYear02_13, this.brdYear02_14, this.brdYear02_15, this.brdYear02_16,
                    this.brdYear02_17, this.brdYear02_18, this.brdYear02_19, this.brdYear02_20,
                    this.brdYear02_21, this.brdYear02_22, this.brdYear02_23, this.brdYear02_24,
                    this.brdYear02_25, this.brdYear02_26, this.brdYear02_27, this.brdYear02_28,
                    this.brdYear02_29,
                    this.brdYear03_01, this.brdYear03_02, this.brdYear03_03, this.brdYear03_04,
                    this.brdYear03_05, this.brdYear03_06, this.brdYear03_07, this.brdYear03_08,
                    this.brdYear03_09, this.brdYear03_10, this.brdYear03_11, this.brdYear03_12,
                    this.brdYear03_13, this.brdYear03_14, this.brdYear03_15, this.brdYear03_16,
                    this.brdYear03_17, this.brdYear03_18, this.brdYear03_19, this.brdYear03_20,
                    this.brdYear03_21, this.brdYear03_22, this.brdYear03_23, this.brdYear03_24,
                    this.brdYear03_25, this.brdYear03_26, this.brdYear03_27, this.brdYear03_28,
                    this.brdYear03_29, this.brdYear03_30, this.brdYear03_31,
                    this.brdYear04_01, this.brdYear04_02, this.brdYear04_03, this.brdYear04_04,
                    this.brdYear04_05, this.brdYear04_06, this.brdYear04_07, this.brdYear04_08,
                    this.brdYear04_09, this.brdYear04_10, this.brdYear04_11, this.brdYear04_12,
                    this.brdYear04_13, this.brdYear04_14, this.brdYear04_15, this.brdYear04_16,
                    this.brdYear04_17, this.brdYear04_18, this.brdYear04_19, this.brdYear04_20,
                    this.brdYear04_21, this.brdYear04_22, this.brdYear04_23, this.brdYear04_24,
                    this.brdYear04_25, this.brdYear04_26, this.brdYear04_27, this.brdYear04_28,
                    this.brdYear04_29, this.brdYear04_30,
                    this.brdYear05_01, this.brdYear05_02, this.brdYear05_03, this.brdYear05_04,
                    this.brdYear05_05, this.brdYear05_06, this.brdYear05_07, this.brdYear05_08,
                    this.brdYear05_09, this.brdYear05_10, this.brdYear05_11, this.brdYear05_12,
                    this.brdYear05_13, this.brdYear05_14, this.brdYear05_15, this.brdYear05_16,
                    this.brdYear05_17, this.brdYear05_18, this.brdYear05_19, this.brdYear05_20,
                    this.brdYear05_21, this.brdYear05_22, this.brdYear05_23, this.brdYear05_24,
                    this.brdYear05_25, this.brdYear05_26, this.brdYear05_27, this.brdYear05_28,
                    this.brdYear05_29, this.brdYear05_30, this.brdYear05_31,
                    this.brdYear06_01, this.brdYear06_02, this.brdYear06_03, this.brdYear06_04,
                    this.brdYear06_05, this.brdYear06_06, this.brdYear06_07, this.brdYear06_08,
                    this.brdYear06_09, this.brdYear06_10, this.brdYear06_11, this.brdYear06_12,
                    this.brdYear06_13, this.brdYear06_14, this.brdYear06_15, this.brdYear06_16,
                    this.brdYear06_17, this.brdYear06_18, this.brdYear06_19, this.brdYear06_20,
                    this.brdYear06_21, this.brdYear06_22, this.brdYear06_23, this.brdYear06_24,
                    this.brdYear06_25, this.brdYear06_26, this.brdYear06_27, this.brdYear06_28,
                    this.brdYear06_29, this.brdYear06_30,
                    this.brdYear07_01, this.brdYear07_02, this.brdYear07_03, this.brdYear07_04,
                    this.brdYear07_05, this.brdYear07_06, this.brdYear07_07, this.brdYear07_08,
                    this.brdYear07_09, this.brdYear07_10, this.brdYear07_11, this.brdYear07_12,
                    this.brdYear07_13, this.brdYear07_14, this.brdYear07_15, this.brdYear07_16,
                    this.brdYear07_17, this.brdYear07_18, this.brdYear07_19, this.brdYear07_20,
                    this.brdYear07_21, this.brdYear07_22, this.brdYear07_23, this.brdYear07_24,
                    this.brdYear07_25, this.brdYear07_26, this.brdYear07_27, this.brdYear07_28,
                    this.brdYear07_29, this.brdYear07_30, this.brdYear07_31,
                    this.brdYear08_01, this.brdYear08_02, this.brdYear08_03, this.brdYear08_04,
                    this.brdYear08_05, this.brdYear08_06, this.brdYear08_07, this.brdYear08_08,
                    this.brdYear08_09, this.brdYear08_10, this.brdYear08_11, this.brdYear08_12,
                    this.brdYear08_13, this.brdYear08_14, this.brdYear08_15, this.brdYear08_16,
                    this.brdYear08_17, this.brdYear08_18, this.brdYear08_19, this.brdYear08_20,
                    this.brdYear08_21, this.brdYear08_22, this.brdYear08_23, this.brdYear08_24,
                    this.brdYear08_25, this.brdYear08_26, this.brdYear08_27, this.brdYear08_28,
                    this.brdYear08_29, this.brdYear08_30, this.brdYear08_31,
                    this.brdYear09_01, this.brdYear09_02, this.brdYear09_03, this.brdYear09_04,
                    this.brdYear09_05, this.brdYear09_06, this.brdYear09_07, this.brdYear09_08,
                    this.brdYear09_09, this.brdYear09_10, this.brdYear09_11, this.brdYear09_12,
                    this.brdYear09_13, this.brdYear09_14, this.brdYear09_15, this.brdYear09_16,
                    this.brdYear09_17, this.brdYear09_18, this.brdYear09_19, this.brdYear09_20,
                    this.brdYear09_21, this.brdYear09_22, this.brdYear09_23, this.brdYear09_24,
                    this.brdYear09_25, this.brdYear09_26, this.brdYear09_27, this.brdYear09_28,
                    this.brdYear09_29, this.brdYear09_30,
                    this.brdYear10_01, this.brdYear10_02, this.brdYear10_03, this.brdYear10_04,
                    this.brdYear10_05, this.brdYear10_06, this.brdYear10_07, this.brdYear10_08,
                    this.brdYear10_09, this.brdYear10_10, this.brdYear10_11, this.brdYear10_12,
                    this.brdYear10_13, this.brdYear10_14, this.brdYear10_15, this.brdYear10_16,
                    this.brdYear10_17, this.brdYear10_18, this.brdYear10_19, this.brdYear10_20,
                    this.brdYear10_21, this.brdYear10_22, this.brdYear10_23, this.brdYear10_24,
                    this.brdYear10_25, this.brdYear10_26, this.brdYear10_27, this.brdYear10_28,
                    this.brdYear10_29, this.brdYear10_30, this.brdYear10_31,
                    this.brdYear11_01, this.brdYear11_02, this.brdYear11_03, this.brdYear11_04,
                    this.brdYear11_05, this.brdYear11_06, this.brdYear11_07, this.brdYear11_08,
                    this.brdYear11_09, this.brdYear11_10, this.brdYear11_11, this.brdYear11_12,
                    this.brdYear11_13, this.brdYear11_14, this.brdYear11_15, this.brdYear11_16,
                    this.brdYear11_17, this.brdYear11_18, this.brdYear11_19, this.brdYear11_20,
                    this.brdYear11_21, this.brdYear11_22, this.brdYear11_23, this.brdYear11_24,
                    this.brdYear11_25, this.brdYear11_26, this.brdYear11_27, this.brdYear11_28,
                    this.brdYear11_29, this.brdYear11_30,
                    this.brdYear12_01, this.brdYear12_02, this.brdYear12_03, this.brdYear12_04,
                    this.brdYear12_05, this.brdYear12_06, this.brdYear12_07, this.brdYear12_08,
                    this.brdYear12_09, this.brdYear12_10, this.brdYear12_11, this.brdYear12_12,
                    this.brdYear12_13, this.brdYear12_14, this.brdYear12_15, this.brdYear12_16,
                    this.brdYear12_17, this.brdYear12_18, this.brdYear12_19, this.brdYear12_20,
                    this.brdYear12_21, this.brdYear12_22, this.brdYear12_23, this.brdYear12_24,
                    this.brdYear12_25, this.brdYear12_26, this.brdYear12_27, this.brdYear12_28,
                    this.brdYear12_29, this.brdYear12_30, this.brdYear12_31,
                });
        }

        /// <summary>
        /// Fills the combo boxes, copies the edited Interval (or defaults when there is none) into
        /// the controls, and attaches change handlers last, so loading values raises none of them.
        /// </summary>
        protected override void Initialize()
        {
            ShipAssertInitializeCalledCorrectly(typeof(Interval));

            // Null when the item is new; the else branch below then writes the defaults.
            Interval cur = (Interval)this.OriginalObject;

            // Items must be added in the order of DaySelection's numeric values starting at 1,
            // because the loaded value is turned into an index as value minus one.
            this.cmbDaySelection.Items.Add(new UiObjectWrapper<DaySelection>(DaySelection.Everyday, BakExApplication.GetLocStr("Ctrl_ScheduledRun_DaySel_Everyday")));
            this.cmbDaySelection.Items.Add(new UiObjectWrapper<DaySelection>(DaySelection.DaysOfWeek, BakExApplication.GetLocStr("Ctrl_ScheduledRun_DaySel_DaysOfWeek")));
            this.cmbDaySelection.Items.Add(new UiObjectWrapper<DaySelection>(DaySelection.DaysOfMonth, BakExApplication.GetLocStr("Ctrl_ScheduledRun_DaySel_DaysOfMonth")));
            this.cmbDaySelection.Items.Add(new UiObjectWrapper<DaySelection>(DaySelection.DaysOfYear, BakExApplication.GetLocStr("Ctrl_ScheduledRun_DaySel_DaysOfYear")));

            // Index 0 means a single run and index 1 means repeating. Selecting by the stored
            // duration below depends on this order.
            this.cmbIntervalSelection.Items.Add(new UiObjectWrapper<bool>(false, BakExApplication.GetLocStr("Ctrl_ScheduledRun_IntSel_Once")));
            this.cmbIntervalSelection.Items.Add(new UiObjectWrapper<bool>(true, BakExApplication.GetLocStr("Ctrl_ScheduledRun_IntSel_Interval")));

            // Index 0 is local time and index 1 is UTC. Loading sets the index from UtcStart, and
            // TryBuildCurrentInterval reads startUtc by comparing the index with 1.
            this.cmbTimeZone.Items.Add(new UiObjectWrapper<bool>(false, BakExApplication.GetLocStr("Ctrl_ScheduledRun_TimeZone_Local")));
            this.cmbTimeZone.Items.Add(new UiObjectWrapper<bool>(true, BakExApplication.GetLocStr("Ctrl_ScheduledRun_TimeZone_UTC")));

            // Unit order matters for the same reason as the day selection: the index is set as the
            // unit's numeric value minus one.
            this.cmbDurationUnit.Items.Add(new UiObjectWrapper<Unit>(Unit.Second, BakExApplication.GetLocStr("Ctrl_ScheduledRun_UnitPlural_Second")));
            this.cmbDurationUnit.Items.Add(new UiObjectWrapper<Unit>(Unit.Minute, BakExApplication.GetLocStr("Ctrl_ScheduledRun_UnitPlural_Minute")));
            this.cmbDurationUnit.Items.Add(new UiObjectWrapper<Unit>(Unit.Hour, BakExApplication.GetLocStr("Ctrl_ScheduledRun_UnitPlural_Hour")));
            this.cmbDurationUnit.Items.Add(new UiObjectWrapper<Unit>(Unit.Day, BakExApplication.GetLocStr("Ctrl_ScheduledRun_UnitPlural_Day")));

            this.cmbRepeatUnit.Items.Add(new UiObjectWrapper<Unit>(Unit.Second, BakExApplication.GetLocStr("Ctrl_ScheduledRun_UnitPlural_Second")));
            this.cmbRepeatUnit.Items.Add(new UiObjectWrapper<Unit>(Unit.Minute, BakExApplication.GetLocStr("Ctrl_ScheduledRun_UnitPlural_Minute")));
            this.cmbRepeatUnit.Items.Add(new UiObjectWrapper<Unit>(Unit.Hour, BakExApplication.GetLocStr("Ctrl_ScheduledRun_UnitPlural_Hour")));
            this.cmbRepeatUnit.Items.Add(new UiObjectWrapper<Unit>(Unit.Day, BakExApplication.GetLocStr("Ctrl_ScheduledRun_UnitPlural_Day")));

            // Placeholders only; both branches below overwrite all four values before they are
            // used.
            Unit durationUnit = Unit._INVALID;
            Unit repeatUnit = Unit._INVALID;
            TimeSpan durationTs = TimeSpan.Zero;
            TimeSpan repeatTs = TimeSpan.Zero;
            if (cur != null)
            {
                // The index is derived from the enum value minus one, matching the order in which
                // the items were added above.
                this.cmbDaySelection.SelectedIndex = unchecked((byte)cur.Days - 1);
                if (cur.Days == DaySelection.DaysOfWeek)
                {
                    // Casting the index gives the matching DayOfWeek, because the array starts at
                    // Sunday.
                    for (int i = 0; i < this.allDaysOfWeek.Length; i = unchecked(i + 1))
                        this.allDaysOfWeek[i].SafeSetChecked(cur.HasDayOfWeek((DayOfWeek)i));
                }
                else if (cur.Days == DaySelection.DaysOfMonth)
                {
                    for (int i = 0; i < this.allDaysOfMonth.Length; i = unchecked(i + 1))
                    {
                        // HasDayOfMonth takes a 1-based day, so index 0 asks about day 1.
                        if (cur.HasDayOfMonth(unchecked(i + 1)))
                        {
                            this.allDaysOfMonth[i].Background = brSelect;
                        }
                    }
                }
                else if (cur.Days == DaySelection.DaysOfYear)
                {
                    for (int i = 0; i < this.allDaysOfYear.Length; i = unchecked(i + 1))
                    {
                        // Passes day-of-year 1 to 366 in leap-year layout; for example, index 60
                        // asks about day 61, which is the March 1 cell.
                        if (cur.HasDayOfYear(unchecked(i + 1)))
                        {
                            this.allDaysOfYear[i].Background = brSelect;
                        }
                    }
                }

                // A zero duration is shown as a single run. TryBuildCurrentInterval stores zero
                // for single runs and rejects a zero duration for repeating runs, so this choice
                // round-trips.
                this.cmbIntervalSelection.SelectedIndex = cur.Duration == TimeSpan.Zero ? 0 : 1;
                this.timePicker.SelectedTime = cur.Start;
                this.cmbTimeZone.SelectedIndex = cur.UtcStart ? 1: 0;
                durationUnit = cur.DurationUnit;
                repeatUnit = cur.RepeatUnit;
                durationTs = cur.Duration;
                repeatTs = cur.Repeat;
            }
            else
            {
                // Defaults
                this.cmbDaySelection.SelectedIndex = 0;
                this.cmbIntervalSelection.SelectedIndex = 0;
                this.timePicker.SelectedTime = TimeSpan.Zero;
                this.cmbTimeZone.SelectedIndex = 0;
                // Hour is the same unit that TryBuildCurrentInterval stores for a single run.
                durationUnit = Unit.Hour;
                repeatUnit = Unit.Hour;
                durationTs = TimeSpan.Zero;
                repeatTs = TimeSpan.Zero;
            }

            // Uses the same value-minus-one mapping as the day selection, so the units must match
            // the item order added above.
            this.cmbDurationUnit.SelectedIndex = unchecked((byte)durationUnit - 1);
            this.cmbRepeatUnit.SelectedIndex = unchecked((byte)repeatUnit - 1);
            // FromTimeSpan rounds to whole units, and "N0" adds group separators, for example 1500
            // becomes "1,500" in an en-US culture. The NumberStyles.Number parse in
            // TryBuildCurrentInterval accepts those separators.
            this.tbDuration.Text = FromTimeSpan(durationTs, durationUnit).ToString("N0", CultureInfo.CurrentUICulture);
            this.tbRepeat.Text = FromTimeSpan(repeatTs, repeatUnit).ToString("N0", CultureInfo.CurrentUICulture);

            // The two handlers are not subscribed yet, so they are invoked directly once to show
            // the panels that match the loaded selection.
            this.CmbDaySelection_SelectionChanged(null, null);
            this.CmbIntervalSelection_SelectionChanged(null, null);

            // Subscribed only now so that writing the loaded values above raises no
            // Content_Changed. Month and year cells need no subscription, because ToggleDay and
            // SelectDay call SetChanged themselves.
            this.cbMonday.Checked += this.Content_Changed;
            this.cbMonday.Unchecked += this.Content_Changed;
            this.cbTuesday.Checked += this.Content_Changed;
            this.cbTuesday.Unchecked += this.Content_Changed;
            this.cbWednesday.Checked += this.Content_Changed;
            this.cbWednesday.Unchecked += this.Content_Changed;
            this.cbThursday.Checked += this.Content_Changed;
            this.cbThursday.Unchecked += this.Content_Changed;
            this.cbFriday.Checked += this.Content_Changed;
            this.cbFriday.Unchecked += this.Content_Changed;
            this.cbSaturday.Checked += this.Content_Changed;
            this.cbSaturday.Unchecked += this.Content_Changed;
            this.cbSunday.Checked += this.Content_Changed;
            this.cbSunday.Unchecked += this.Content_Changed;
            this.cmbDurationUnit.SelectionChanged += this.Content_Changed;
            this.cmbRepeatUnit.SelectionChanged += this.Content_Changed;
            
            this.tbDuration.TextChanged += this.Content_Changed;
            this.tbRepeat.TextChanged += this.Content_Changed;
            this.cmbTimeZone.SelectionChanged += this.Content_Changed;
            this.timePicker.SelectedTimeChanged += this.Content_Changed;
            // These handlers update panel visibility and then call SetChanged.
            this.cmbDaySelection.SelectionChanged += this.CmbDaySelection_SelectionChanged;
            this.cmbIntervalSelection.SelectionChanged += this.CmbIntervalSelection_SelectionChanged;
        }

        /// <summary>
        /// Copies the visible state of another CtrlScheduledRun into this one. Day selection is
        /// read from the source's brush and then written with this control's own brush through
        /// SelectDay, which marks the copy changed where a day differs.
        /// </summary>
        protected override void CopyData(CtrlItemBase originalItemCtrl, String newName)
        {
            ShipAssertCopyDataCalledCorrectly(originalItemCtrl, typeof(CtrlScheduledRun));

            CtrlScheduledRun o = (CtrlScheduledRun)originalItemCtrl;

            // Copying by index is valid because both controls fill their combo boxes with the same
            // items in the same order in Initialize.
            this.cmbDaySelection.SelectedIndex = o.cmbDaySelection.SelectedIndex;
            this.cmbIntervalSelection.SelectedIndex = o.cmbIntervalSelection.SelectedIndex;
            this.cmbDurationUnit.SelectedIndex = o.cmbDurationUnit.SelectedIndex;
            this.cmbRepeatUnit.SelectedIndex = o.cmbRepeatUnit.SelectedIndex;
            this.cmbTimeZone.SelectedIndex = o.cmbTimeZone.SelectedIndex;
            
            this.tbDuration.Text = o.tbDuration.Text;
            this.tbRepeat.Text = o.tbRepeat.Text;

            // The time picker copies its own state through its own CopyData.
            this.timePicker.CopyData(o.timePicker);

            // The arrays of both controls have the same order and length, so equal indices refer
            // to the same day.
            for (int i = 0; i < allDaysOfWeek.Length; i = unchecked(i + 1))
                allDaysOfWeek[i].SafeSetChecked(o.allDaysOfWeek[i].IsChecked);

            for (int i = 0; i < allDaysOfMonth.Length; i = unchecked(i + 1))
                this.SelectDay(allDaysOfMonth[i], o.IsDaySelected(o.allDaysOfMonth[i]));

            for (int i = 0; i < allDaysOfYear.Length; i = unchecked(i + 1))
                this.SelectDay(allDaysOfYear[i], o.IsDaySelected(o.allDaysOfYear[i]));
        }

        /// <summary>
        /// Shows exactly one day panel for the chosen mode, or none for Everyday. A null selection
        /// maps to _INVALID: all three panels are hidden, but the toggle button stays visible
        /// because only Everyday hides it.
        /// </summary>
        private void CmbDaySelection_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UiObjectWrapper<DaySelection> wrapper = (UiObjectWrapper<DaySelection>)this.cmbDaySelection.SelectedItem;
            DaySelection ds = wrapper != null
                ? wrapper.Value
                : DaySelection._INVALID;

            this.pnlWeekDays.Visibility = ds == DaySelection.DaysOfWeek ? Visibility.Visible : Visibility.Collapsed;
            this.pnlMonthDays.Visibility = ds == DaySelection.DaysOfMonth ? Visibility.Visible : Visibility.Collapsed;
            this.pnlYearDays.Visibility = ds == DaySelection.DaysOfYear ? Visibility.Visible : Visibility.Collapsed;
            // Everyday has no individual days to toggle, so the button is hidden in that mode.
            this.btnToggleAllDays.Visibility = ds == DaySelection.Everyday ? Visibility.Collapsed : Visibility.Visible;

            this.SetChanged();
        }

        /// <summary>
        /// Shows the duration and repeat inputs only when the repeating option is selected. A null
        /// selection is treated as a single run.
        /// </summary>
        private void CmbIntervalSelection_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UiObjectWrapper<bool> wrapper = (UiObjectWrapper<bool>)this.cmbIntervalSelection.SelectedItem;
            Boolean interval = wrapper != null
                ? wrapper.Value
                : false;

            this.pnlInterval.Visibility = interval ? Visibility.Visible : Visibility.Collapsed;

            this.SetChanged();
        }

        /// <summary>
        /// The clicked control's parent must be the Border held in allDaysOfMonth, because the
        /// selection lives on that Border's Background. Any other parent type makes the cast throw.
        /// </summary>
        private void BtnDayOfMonth_Click(object sender, RoutedEventArgs e)
        {
            this.ToggleDay((Border)((Control)sender).Parent);
        }

        /// <summary>
        /// Same rule as the month grid: the parent must be a Border from allDaysOfYear.
        /// </summary>
        private void BtnDayOfYear_Click(object sender, RoutedEventArgs e)
        {
            this.ToggleDay((Border)((Control)sender).Parent);
        }

        /// <summary>
        /// Each handler passes a 1-based month number, which ToggleMonthOfYear converts to a range
        /// of year-grid indices.
        /// </summary>
        private void BtnToggleYear_01_Click(object sender, RoutedEventArgs e)   { this.ToggleMonthOfYear(1); }
        private void BtnToggleYear_02_Click(object sender, RoutedEventArgs e)   { this.ToggleMonthOfYear(2); }
        private void BtnToggleYear_03_Click(object sender, RoutedEventArgs e)   { this.ToggleMonthOfYear(3); }
        private void BtnToggleYear_04_Click(object sender, RoutedEventArgs e)   { this.ToggleMonthOfYear(4); }
        private void BtnToggleYear_05_Click(object sender, RoutedEventArgs e)   { this.ToggleMonthOfYear(5); }
        private void BtnToggleYear_06_Click(object sender, RoutedEventArgs e)   { this.ToggleMonthOfYear(6); }
        private void BtnToggleYear_07_Click(object sender, RoutedEventArgs e)   { this.ToggleMonthOfYear(7); }
        private void BtnToggleYear_08_Click(object sender, RoutedEventArgs e)   { this.ToggleMonthOfYear(8); }
        private void BtnToggleYear_09_Click(object sender, RoutedEventArgs e)   { this.ToggleMonthOfYear(9); }
        private void BtnToggleYear_10_Click(object sender, RoutedEventArgs e)   { this.ToggleMonthOfYear(10); }
        private void BtnToggleYear_11_Click(object sender, RoutedEventArgs e)   { this.ToggleMonthOfYear(11); }
        private void BtnToggleYear_12_Click(object sender, RoutedEventArgs e)   { this.ToggleMonthOfYear(12); }

        /// <summary>
        /// Selects every day if at least one is unselected, and clears every day only when all are
        /// already selected. For example, 3 of 7 weekdays checked gives all 7 checked, and all 7
        /// checked gives none. In Everyday mode no branch matches and nothing changes.
        /// </summary>
        private void BtnToggleAllDays_Click(object sender, RoutedEventArgs e)
        {
            // Stays false, meaning clear all, unless the scan below finds an unselected day.
            Boolean newState = false;

            DaySelection ds = ((UiObjectWrapper<DaySelection>)this.cmbDaySelection.SelectedItem).Value;
            if (ds == DaySelection.DaysOfWeek)
            {
                for (int i = 0; i < this.allDaysOfWeek.Length; i = unchecked(i + 1))
                {
                    // IsChecked is a nullable bool, so an indeterminate (null) box also counts as
                    // unselected.
                    if (allDaysOfWeek[i].IsChecked != true)
                    {
                        newState = true;
                        break;
                    }
                }

                for (int i = 0; i < this.allDaysOfWeek.Length; i = unchecked(i + 1))
                    this.allDaysOfWeek[i].SafeSetChecked(newState);
            }
            else if (ds == DaySelection.DaysOfMonth)
            {
                for (int i = 0; i < this.allDaysOfMonth.Length; i = unchecked(i + 1))
                {
                    if (!this.IsDaySelected(this.allDaysOfMonth[i]))
                    {
                        newState = true;
                        break;
                    }
                }

                for (int i = 0; i < this.allDaysOfMonth.Length; i = unchecked(i + 1))
                    this.SelectDay(this.allDaysOfMonth[i], newState);
            }
            else if (ds == DaySelection.DaysOfYear)
            {
                for (int i = 0; i < this.allDaysOfYear.Length; i = unchecked(i + 1))
                {
                    if (!this.IsDaySelected(this.allDaysOfYear[i]))
                    {
                        newState = true;
                        break;
                    }
                }

                for (int i = 0; i < this.allDaysOfYear.Length; i = unchecked(i + 1))
                    this.SelectDay(this.allDaysOfYear[i], newState);
            }
        }

        /// <summary>
        /// Same select-or-clear rule as BtnToggleAllDays_Click, applied to one month of the year
        /// grid. The year 2016 is a leap year, so February has 29 days and the offsets match the
        /// 366-cell array. For March, DayOfYear of 2016-03-01 is 61, so idxStart is 60, DaysInMonth
        /// is 31 and idxEnd is 91.
        /// </summary>
        private void ToggleMonthOfYear(int iMonth)
        {
            int idxStart = unchecked(new DateTime(2016, iMonth, 1).DayOfYear - 1);
            // idxEnd is exclusive; the loops below cover idxStart to idxEnd - 1.
            int idxEnd = unchecked(idxStart + DateTime.DaysInMonth(2016, iMonth));

            Boolean newState = false;
            for (int i = idxStart; i < idxEnd; i = unchecked(i + 1))
            {
                if (!this.IsDaySelected(this.allDaysOfYear[i]))
                {
                    newState = true;
                    break;
                }
            }

            for (int i = idxStart; i < idxEnd; i = unchecked(i + 1))
                this.SelectDay(this.allDaysOfYear[i], newState);
        }

        /// <summary>
        /// Returns the original Interval when nothing changed or when every rebuilt field equals
        /// it, and a new Interval otherwise. It returns null after showing an error and focusing
        /// the offending control through dlgShowTab. The time picker's cancel case returns null
        /// with no message from this method.
        /// </summary>
        internal Interval TryBuildCurrentInterval(Action dlgShowTab)
        {
            if (!this.HasChanges && this.OriginalObject != null)
                return (Interval)this.OriginalObject;

            DaySelection ds = ((UiObjectWrapper<DaySelection>)this.cmbDaySelection.SelectedItem).Value;

            // 366 is the largest number of days any mode can produce (the full year grid).
            List<Int32> lstDays = new List<Int32>(366);
            if (ds == DaySelection.DaysOfWeek)
            {
                for (int i = 0; i < this.allDaysOfWeek.Length; i = unchecked(i + 1))
                {
                    // Weekdays are stored as 0–6 (DayOfWeek values), while month and year days are
                    // stored 1-based as 1–31 and 1–366.
                    if (this.allDaysOfWeek[i].SafeGetChecked(false))
                        lstDays.Add(i);
                }
            }
            else if (ds == DaySelection.DaysOfMonth)
            {
                for (int i = 0; i < this.allDaysOfMonth.Length; i = unchecked(i + 1))
                {
                    if (this.IsDaySelected(this.allDaysOfMonth[i]))
                        lstDays.Add(unchecked(i + 1));
                }
            }
            else if (ds == DaySelection.DaysOfYear)
            {
                for (int i = 0; i < this.allDaysOfYear.Length; i = unchecked(i + 1))
                {
                    if (this.IsDaySelected(this.allDaysOfYear[i]))
                        lstDays.Add(unchecked(i + 1));
                }
            }
            else
            {
                // Everyday leaves lstDays empty; the no-days check below skips this mode.
                ShipAssert.TestCode(ds == DaySelection.Everyday, "AAFQ");
            }

            // Every mode except Everyday needs at least one chosen day.
            if (ds != DaySelection.Everyday && lstDays.Count <= 0)
            {
                UiUtil.MsgBoxError(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Ctrl_ScheduledRun_ErrNoDays"));
                BakExPage.SetCtrlFocus(dlgShowTab, this, false);
                return null;
            }

            Boolean useInterval = ((UiObjectWrapper<Boolean>)this.cmbIntervalSelection.SelectedItem).Value;
            // Reads the index directly: 1 is the UTC item added in Initialize.
            Boolean startUtc = this.cmbTimeZone.SelectedIndex == 1;
            Boolean cancel;
            // On cancel the method returns null before any further validation.
            TimeSpan start = this.timePicker.TryBuildTimeSpan(true, out cancel);
            TimeSpan duration = TimeSpan.Zero;
            TimeSpan repeat = TimeSpan.Zero;
            // These values stay Hour, and duration and repeat stay zero, for single runs.
            // Initialize reads the zero duration back as a single run.
            Unit durationUnit = Unit.Hour;
            Unit repeatUnit = Unit.Hour;
            if (cancel)
            {
                return null;
            }
            // The start time must be a time of day, in the range 0 up to but not including 24
            // hours.
            ShipAssert.TestCode(start.Ticks < TimeSpan.TicksPerDay, "AAFP");
            ShipAssert.TestCode(start >= TimeSpan.Zero, "AAFO");

            if (useInterval)
            {
                durationUnit = ((UiObjectWrapper<Unit>)this.cmbDurationUnit.SelectedItem).Value;
                repeatUnit = ((UiObjectWrapper<Unit>)this.cmbRepeatUnit.SelectedItem).Value;
                UInt16 numDuration = 0;
                // UInt16 limits input to 0–65535, so negative, fractional or larger numbers fail
                // the parse. NumberStyles.Number accepts the group separators written by "N0" in
                // Initialize.
                if (!UInt16.TryParse(this.tbDuration.Text, NumberStyles.Number, CultureInfo.CurrentUICulture, out numDuration))
                {
                    UiUtil.MsgBoxError(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Ctrl_ScheduledRun_ErrInvalidNumber"));
                    BakExPage.SetCtrlFocus(dlgShowTab, this.tbDuration, true);
                    return null;
                }
                UInt16 numRepeat = 0;
                if (!UInt16.TryParse(this.tbRepeat.Text,NumberStyles.Number, CultureInfo.CurrentUICulture, out numRepeat))
                {
                    UiUtil.MsgBoxError(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Ctrl_ScheduledRun_ErrInvalidNumber"));
                    BakExPage.SetCtrlFocus(dlgShowTab, this.tbRepeat, true);
                    return null;
                }
                
                // The UInt16 values widen implicitly to the UInt32 parameter and convert exactly,
                // with no rounding.
                duration = ToTimeSpan(numDuration, durationUnit);
                repeat = ToTimeSpan(numRepeat, repeatUnit);

                ShipAssert.TestCode(duration >= TimeSpan.Zero, "AAFN");
                ShipAssert.TestCode(repeat >= TimeSpan.Zero, "AAFM");

                // Repeat must be strictly shorter than duration. For example, a 2-hour duration
                // with a 30-minute repeat passes, but a 2-hour repeat with a 2-hour duration
                // fails. A zero duration always fails (0 >= 0), so a repeating run is never saved
                // with a zero duration.
                if (repeat >= duration)
                {
                    UiUtil.MsgBoxError(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Ctrl_ScheduledRun_ErrDurationGreaterRepeat"));
                    BakExPage.SetCtrlFocus(dlgShowTab, this.tbRepeat, true);
                    return null;
                }

                // The duration may not exceed the period of the day mode: 1 day for Everyday, 7
                // for weekdays, 31 for month days and 366 for year days. For example, 25 hours in
                // Everyday mode is rejected, and the UInt16 maximum of 65535 days exceeds every
                // limit.
                long maxTotalLen = 0;
                String maxTotalLenErr = null;
                switch (ds)
                {
                    case DaySelection.Everyday:
                        maxTotalLen = TimeSpan.TicksPerDay;
                        maxTotalLenErr = "Ctrl_ScheduledRun_ErrDayMax";
                        break;
                    case DaySelection.DaysOfWeek:
                        maxTotalLen = 7 * TimeSpan.TicksPerDay;
                        maxTotalLenErr = "Ctrl_ScheduledRun_ErrWeekMax";
                        break;
                    case DaySelection.DaysOfMonth:
                        maxTotalLen = 31 * TimeSpan.TicksPerDay;
                        maxTotalLenErr = "Ctrl_ScheduledRun_ErrMonthMax";
                        break;
                    case DaySelection.DaysOfYear:
                        maxTotalLen = 366 * TimeSpan.TicksPerDay;
                        maxTotalLenErr = "Ctrl_ScheduledRun_ErrYearMax";
                        break;
                }
                // maxTotalLenErr is null only when ds matches none of the four cases; no length
                // limit is checked then.
                if (maxTotalLenErr != null && duration.Ticks > maxTotalLen)
                {
                    UiUtil.MsgBoxError(UiUtil.GetWindow(this), BakExApplication.GetLocStr(maxTotalLenErr));
                    BakExPage.SetCtrlFocus(dlgShowTab, this.timePicker, true);
                    return null;
                }
            }

            // Returning the same instance when every field matches keeps an unmodified schedule
            // unchanged even after edits that were reverted. EqualDates compares the collected day
            // list for the chosen mode.
            Interval orig = (Interval)this.OriginalObject;
            if (orig != null
                && orig.Days == ds
                && orig.DurationUnit == durationUnit
                && orig.RepeatUnit == repeatUnit
                && orig.UtcStart == startUtc
                && orig.Start == start
                && orig.Duration == duration
                && orig.Repeat == repeat
                && orig.EqualDates(ds, lstDays))
                return orig;

            // The new Interval takes its UniqueIdManager from the SettingsCurrent of the page
            // hosting this control.
            return new Interval(((BakExPage)UiUtil.GetPage(this)).SettingsCurrent.UniqueIdManager, ds, durationUnit, repeatUnit, startUtc, start, duration, repeat, lstDays.ToArray());
        }

        /// <summary>
        /// A cell counts as selected only when its Background equals this control's brSelect; a
        /// null or any other brush counts as unselected.
        /// </summary>
        private Boolean IsDaySelected(Border brd)
        {
            Brush b = brd.Background;
            return b != null && b.Equals(this.brSelect);
        }

        /// <summary>
        /// Writes and calls SetChanged only when the state differs, so bulk selects over cells that
        /// already match do not mark the item changed.
        /// </summary>
        private void SelectDay(Border brd, Boolean select)
        {
            if (this.IsDaySelected(brd) != select)
            {
                brd.Background = select ? this.brSelect : null;
                this.SetChanged();
            }
        }

        /// <summary>
        /// Always flips the cell and always marks the item changed.
        /// </summary>
        private void ToggleDay(Border brd)
        {
            brd.Background = this.IsDaySelected(brd) ? null : this.brSelect;
            this.SetChanged();
        }

        /// <summary>
        /// Adds 0.5 and then truncates, which rounds non-negative values half up. For example, 90
        /// minutes in Hour unit gives 1.5 + 0.5 = 2, and 45 seconds in Minute unit gives 0.75 + 0.5
        /// = 1.25, truncated to 1. The checked cast throws OverflowException above Int32.MaxValue,
        /// and any other unit, such as _INVALID, reaches the CodeException.
        /// </summary>
        private static Int32 FromTimeSpan(TimeSpan ts, Unit unit)
        {
            switch (unit)
            {
                case Unit.Second:
                    return checked((Int32)(ts.TotalSeconds + 0.5));
                case Unit.Minute:
                    return checked((Int32)(ts.TotalMinutes + 0.5));
                case Unit.Hour:
                    return checked((Int32)(ts.TotalHours + 0.5));
                case Unit.Day:
                    return checked((Int32)(ts.TotalDays + 0.5));
            }
            throw new CodeException("AAFL");
        }

        /// <summary>
        /// Converts a whole count of the unit into an exact TimeSpan, for example ToTimeSpan(2,
        /// Unit.Hour) gives 2 hours. Units other than the four listed throw CodeException.
        /// </summary>
        private static TimeSpan ToTimeSpan(UInt32 value, Unit unit)
        {
            switch (unit)
            {
                case Unit.Second:
                    return TimeSpan.FromSeconds(value);
                case Unit.Minute:
                    return TimeSpan.FromMinutes(value);
                case Unit.Hour:
                    return TimeSpan.FromHours(value);
                case Unit.Day:
                    return TimeSpan.FromDays(value);
            }
            throw new CodeException("AAFK");
        }
    }
}
