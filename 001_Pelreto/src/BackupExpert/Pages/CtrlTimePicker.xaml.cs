/*
 * Lets the user enter a time of day in separate hour and minute text boxes plus an AM/PM combo,
 * and converts between that text and a TimeSpan. The isAmPm flag, switched through
 * ClockIdentifier, decides both how the SelectedTime setter writes the hours and how
 * TryBuildTimeSpan reads them back. Typing and pasting are filtered to digits. The Up/Down keys
 * and the mouse wheel step a box within its range through OnValueUpDown, and losing focus
 * normalizes a box to two digits. Every edit to the boxes or the combo is raised again as
 * SelectedTimeChanged, even while the text is still incomplete.
 */
using Pelreto.Shared;
using Pelreto.Shared.ErrorHandling;
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Pelreto.BackupExpert.Pages
{
    public partial class CtrlTimePicker
    {
        /// <summary>
        /// Raised with this control as sender on every text change in either box and every AM/PM
        /// selection change, and it carries the original event args; the text may be empty or
        /// partial at that moment, so a handler that reads SelectedTime must be ready for its
        /// UserException.
        /// </summary>
        public event RoutedEventHandler SelectedTimeChanged;

        /// <summary>
        /// These are the only two values ClockIdentifier accepts; any other string is rejected.
        /// </summary>
        private const string cstrClock24 = "24HourClock";
        private const string cstrClock12 = "12HourClock";

        /// <summary>
        /// Starts in 12-hour mode; changing it through ClockIdentifier does not rewrite text
        /// already in the boxes.
        /// </summary>
        private bool isAmPm = true;

        public CtrlTimePicker()
        {
            InitializeComponent();
            // Index 0 is AM and index 1 is PM; SelectedTime and TryBuildTimeSpan both rely on this
            // order.
            _ = cmbAmPm.Items.Add("AM");
            _ = cmbAmPm.Items.Add("PM");
            cmbAmPm.SelectedIndex = 0;
            // Gives the colon, minutes and hours boxes the combo's height so the whole row lines
            // up.
            tbColon.Height = tbMinutes.Height = cmbAmPm.Height;
            tbHours.Height = tbMinutes.Height;
        }

        internal bool IsAmPm
        {
            get { return isAmPm; }
        }

        internal TimeSpan SelectedTime
        {
            get
            {
                // Calls with showErrMsg false, so invalid text throws UserException instead of
                // showing a message box; wasError is discarded.
                return TryBuildTimeSpan(false, out var wasError);
            }

            set
            {
                // Maps a 24-hour value onto 12-hour text: 0 becomes 12 AM, 1–11 stay AM, 12 is 12
                // PM, and 13–23 drop 12 and become PM. For example, 13:05 gives hours "1", PM and
                // minutes "05"; hours are written without padding here, unlike the two-digit form
                // in the 24-hour branch.
                if (isAmPm)
                {
                    int hours = value.Hours;

                    if (hours < 12)
                    {
                        if (hours == 0)
                        {
                            hours = 12;
                        }

                        tbHours.Text = hours.ToStringInvariant();
                        cmbAmPm.SelectedIndex = 0;
                    }
                    else
                    {
                        if (hours > 12)
                        {
                            hours -= 12;
                        }

                        tbHours.Text = hours.ToStringInvariant();
                        cmbAmPm.SelectedIndex = 1;
                    }
                }
                else
                {
                    tbHours.Text = value.Hours.ToStringInvariant("D2");
                }

                // Minutes are always written as two digits, in either mode.
                tbMinutes.Text = value.Minutes.ToStringInvariant("D2");
            }
        }

        /// <summary>
        /// Parses the boxes into a TimeSpan. With showErrMsg false, a bad field throws
        /// UserException; with it true, the error is shown in a message box, the bad box gets
        /// focus, wasError is set and a zero TimeSpan is returned, so callers must check wasError
        /// rather than the value.
        /// </summary>
        internal TimeSpan TryBuildTimeSpan(bool showErrMsg, out bool wasError)
        {
            wasError = false;
            byte hours = 0;
            byte minutes = 0;

            // Hours are checked only against 0–23, in either mode; empty or non-numeric text fails
            // TryParse.
            if (!byte.TryParse(tbHours.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out hours) || hours > 23)
            {
                wasError = true;

                if (!showErrMsg)
                {
                    throw new UserException(BakExApplication.GetLocStr("Ctrl_TimePicker_errHours"));
                }

                UiUtil.MsgBoxError(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Ctrl_TimePicker_errHours"));
                BakExPage.SetCtrlFocus(tbHours, true);
                return default(TimeSpan);
            }

            if (!byte.TryParse(tbMinutes.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out minutes) || minutes > 59)
            {
                wasError = true;

                if (!showErrMsg)
                {
                    throw new UserException(BakExApplication.GetLocStr("Ctrl_TimePicker_errMinutes"));
                }

                UiUtil.MsgBoxError(UiUtil.GetWindow(this), BakExApplication.GetLocStr("Ctrl_TimePicker_errMinutes"));
                BakExPage.SetCtrlFocus(tbMinutes, true);
                return default(TimeSpan);
            }

            // Converts 12-hour input back to 24-hour form: "12" with AM becomes 0, and with PM any
            // hour under 12 gains 12, so "7" PM gives 19:00. With PM, hours of 12 or more stay as
            // typed.
            if (isAmPm)
            {
                if (cmbAmPm.SelectedIndex == 0)
                {
                    if (hours == 12)
                    {
                        hours = 0;
                    }
                }
                else
                {
                    if (hours < 12)
                    {
                        hours = checked((byte)(hours + 12));
                    }
                }
            }

            return new TimeSpan(hours, minutes, 0);
        }

        /// <summary>
        /// Switches between 12-hour and 24-hour mode by exact, case-sensitive name; any other value
        /// throws ArgumentException and leaves the mode unchanged.
        /// </summary>
        public string ClockIdentifier
        {
            get
            {
                return isAmPm ? cstrClock12 : cstrClock24;
            }

            set
            {
                if (string.Equals(value, cstrClock12, StringComparison.Ordinal))
                {
                    isAmPm = true;
                }
                else if (string.Equals(value, cstrClock24, StringComparison.Ordinal))
                {
                    isAmPm = false;
                }
                else
                {
                    throw new ArgumentException(BakExApplication.GetLocStr("Ctrl_TimePicker_errClockId"));
                }
            }
        }

        /// <summary>
        /// Copies the raw box text and the AM/PM index from another picker but not its clock mode,
        /// so both pickers need the same ClockIdentifier for the copy to mean the same time; a null
        /// original is ignored.
        /// </summary>
        internal void CopyData(CtrlTimePicker original)
        {
            if (original == null) return;
            tbHours.Text = original.tbHours.Text;
            tbMinutes.Text = original.tbMinutes.Text;
            cmbAmPm.SelectedIndex = original.cmbAmPm.SelectedIndex;
        }

        /// <summary>
        /// Up and Down step the value and are marked handled so the TextBox does not also move the
        /// caret; other keys pass through with the text untouched.
        /// </summary>
        private void OnKeyDown(object sender, KeyEventArgs args)
        {
            if (args.Key == Key.Up || args.Key == Key.Down)
            {
                OnValueUpDown((TextBox)sender, args.Key);
                args.Handled = true;
            }
        }

        /// <summary>
        /// Steps a box by one and clamps it to its range. Unparsable text starts from 0. Hours stay
        /// within 1–12 in 12-hour mode or 0–23 otherwise; minutes stay within 0–59.
        /// </summary>
        private void OnValueUpDown(TextBox tb, Key key)
        {
            try
            {
                string oldText = tb.Text;

                if (!byte.TryParse(oldText, NumberStyles.Integer, CultureInfo.InvariantCulture, out byte value))
                {
                    value = 0;
                }

                if (key == Key.Up)
                {
                    value++;
                }
                else if (key == Key.Down)
                {
                    // Down at 0 wraps the byte to 255 under unchecked arithmetic, and the upper
                    // clamp below turns that into the maximum: minutes go from 0 to 59, and hours
                    // go to 23 in 24-hour mode or 12 in 12-hour mode.
                    value--;
                }

                if (tb == tbHours)
                {
                    value = Math.Min(value, isAmPm ? (byte)12 : (byte)23);
                    value = Math.Max(value, isAmPm ? (byte)1 : (byte)0);
                }
                else if (tb == tbMinutes)
                {
                    value = Math.Min(value, (byte)59);
                }

                // Written without padding, for example "7"; the lost-focus handler pads it later.
                // The box is only rewritten when the text actually differs, so a step that hits a
                // limit, such as Up at 59, leaves the box alone.
                string newText = value.ToStringInvariant();

                if (!string.Equals(oldText, newText, StringComparison.Ordinal))
                {
                    tb.Text = newText;
                }
            }
            catch (Exception ex)
            {
                if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex)) throw;
            }
        }

        private void OnMouseWheel(object sender, MouseWheelEventArgs e)
        {
            try
            {
                // A positive wheel delta steps up; zero or negative steps down.
                Key key = e.Delta > 0 ? Key.Up : Key.Down;
                // The handler sits on the two boxes (and the AM/PM combo, which is no TextBox).
                TextBox tb = sender as TextBox;
                OnValueUpDown(tb, key);
            }
            catch (Exception ex)
            {
                if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex)) throw;
            }
        }

        /// <summary>
        /// Returns true only if every character is an ASCII digit 0–9, so signs, spaces and other
        /// digit scripts are refused; an empty string passes. If the check throws and Util does not
        /// demand a rethrow, the text is treated as allowed.
        /// </summary>
        private bool IsTextAllowed(string text)
        {
            try
            {
                for (int cu = 0, lu = checked(text.Length); cu < lu; cu = checked(cu + 1))
                {
                    char c = text[cu];

                    if (c < '0' || c > '9')
                    {
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex)) throw;
                return true;
            }

            return true;
        }

        private void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            try
            {
                // Marking the input handled stops a non-digit keystroke from reaching the box.
                e.Handled = !IsTextAllowed(e.Text);
            }
            catch (Exception ex)
            {
                if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex)) throw;
            }
        }

        private void OnTextPasting(object sender, DataObjectPastingEventArgs e)
        {
            try
            {
                // A paste without string data is cancelled outright; a string paste is cancelled
                // if it holds any non-digit.
                if (e.DataObject.GetDataPresent(typeof(string)))
                {
                    string text = (string)e.DataObject.GetData(typeof(string));

                    if (!IsTextAllowed(text))
                    {
                        e.CancelCommand();
                    }
                }
                else
                {
                    e.CancelCommand();
                }
            }
            catch (Exception ex)
            {
                if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex)) throw;
            }
        }

        private void TbHours_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            SelectedTimeChanged?.Invoke(this, e);
        }

        private void TbMinutes_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            SelectedTimeChanged?.Invoke(this, e);
        }

        private void CmbAmPm_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            SelectedTimeChanged?.Invoke(this, e);
        }

        private void TbHours_LostFocus(object sender, RoutedEventArgs e)
        {
            // The hour range follows the current mode: 1–12 in 12-hour mode, 0–23 in 24-hour mode.
            OnLostFocus(tbHours, isAmPm ? 1 : 0, isAmPm ? 12 : 23);
        }

        private void TbMinutes_LostFocus(object sender, RoutedEventArgs e)
        {
            OnLostFocus(tbMinutes, 0, 59);
        }

        /// <summary>
        /// Normalizes a box when it loses focus. Text that is not an integer within minValue to
        /// maxValue is replaced by "00", and a valid single digit gains a leading zero, so "7"
        /// becomes "07". Longer valid text such as "007" is left as it is.
        /// </summary>
        private void OnLostFocus(TextBox tb, int minValue, int maxValue)
        {
            string text = tb.Text;
            int value = 0;
            const NumberStyles style = NumberStyles.Integer;
            if (!int.TryParse(text, style, CultureInfo.InvariantCulture, out value) || value < minValue || value > maxValue)
            {
                tb.Text = "00";
                return;
            }

            if (text.Length < 2)
            {
                tb.Text = "0" + text;
            }
        }
    }
}
