/*
 * Hour-and-minute entry control built from two text boxes and two arrow shapes. Both values are
 * coerced dependency properties, and their change callbacks write the two-digit text back into the
 * boxes. Typed digits, arrow keys and arrow clicks never edit the text directly: each computes a
 * new number and assigns Hour or Minute, and the callback redraws the box. The box that last got
 * focus decides which value the arrows change, and the last stepping key sets the direction a
 * background timer repeats while a key or arrow is held. Left and Right move between the boxes at
 * the text edges, and typing two digits in the hour box moves on to the minutes.
 */
using System;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Remoter
{
    /// <summary>
    /// Interaction logic for TimePicker.xaml
    /// </summary>
    public partial class TimePicker : UserControl
    {
        /// <summary>
        /// Hour is coerced to 0..23, so it holds what the box shows, also after repeated increments
        /// or a typed 99.
        /// </summary>
        public static readonly DependencyProperty HourProperty = DependencyProperty.Register("Hour", typeof(int), typeof(TimePicker),
            new UIPropertyMetadata(0, new PropertyChangedCallback(HourPropertyChanged),
                new CoerceValueCallback(delegate (DependencyObject d, object value) { return Math.Min(Math.Max((int)value, 0), 23); })));


        /// <summary>
        /// Minute behaves like Hour and is coerced to 0..59.
        /// </summary>
        public static readonly DependencyProperty MinuteProperty = DependencyProperty.Register("Minute", typeof(int), typeof(TimePicker),
            new UIPropertyMetadata(0, new PropertyChangedCallback(MinutePropertyChanged),
                new CoerceValueCallback(delegate (DependencyObject d, object value) { return Math.Min(Math.Max((int)value, 0), 59); })));

        /// <summary>
        /// Set by TextGotFocus and read by the arrows and the timer; while it is null, neither the
        /// arrows nor the timer change anything.
        /// </summary>
        TextBox currentlySelectedTextBox = null;

        /// <summary>
        /// Direction of the last step, stored by IncrementDecrementHour and
        /// IncrementDecrementMinute so that every timer tick repeats it.
        /// </summary>
        Key currentlySelectedKey;

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, which is why OnTimer goes
        /// through the Dispatcher.
        /// </summary>
        private Timer timerChangeValue = null;

        /// <summary>
        /// Repeat period in milliseconds: holding an arrow for one second gives about ten more
        /// steps after the first one.
        /// </summary>
        private int interval = 100;

        public int Hour
        {
            get { return (int)GetValue(HourProperty); }
            set { SetValue(HourProperty, value); }
        }

        public int Minute
        {
            get { return (int)GetValue(MinuteProperty); }
            set { SetValue(MinuteProperty, value); }
        }

        public TimePicker()
        {
            InitializeComponent();
            timerChangeValue = new Timer();
            timerChangeValue.Elapsed += new ElapsedEventHandler(OnTimer);
            timerChangeValue.Interval = interval;
            // Created disabled; the start and stop methods only flip Enabled, so one timer serves
            // both directions and both boxes.
            timerChangeValue.Enabled = false;
        }

        private void OnTimer(Object source, ElapsedEventArgs e)
        {
            // Invoke blocks the timer thread until the step has run on the UI thread, the only
            // thread that may touch the text boxes and the dependency properties.
            Dispatcher.Invoke(DispatcherPriority.Normal, new DispatcherOperationCallback(delegate (object a)
            {
                if (currentlySelectedTextBox == tbxHour)
                {
                    IncrementDecrementHour(currentlySelectedKey);
                }
                else if (currentlySelectedTextBox == tbxMinute)
                {
                    IncrementDecrementMinute(currentlySelectedKey);
                }

                return null;
            }), new object[] { });
        }

        /// <summary>
        /// Formats with two digits and clamps for display; for example Hour = 7 shows "07".
        /// </summary>
        private static void HourPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            TimePicker upDown = d as TimePicker;
            upDown.tbxHour.Text = string.Format("{0:00}", Math.Min(Math.Max(upDown.Hour, 0), 23));
        }

        private static void MinutePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            TimePicker upDown = d as TimePicker;
            // Same as the hour callback with the range 0..59; for example Minute = 5 shows "05".
            upDown.tbxMinute.Text = string.Format("{0:00}", Math.Min(Math.Max(upDown.Minute, 0), 59));
        }

        private static void TryFocusNeighbourControl(TextBox currentControl, TextBox leftControl, TextBox rightControl, Key keyPressed)
        {
            // Called on key release, so the caret already reflects the arrow's own move; e.g. in
            // the minute box with the caret at 1, Left moves it to 0 and then focus jumps to the
            // hour box. With no neighbour on that side the whole text is selected instead, and
            // keys other than Left and Right do nothing.
            if (keyPressed == Key.Left)
            {
                if (leftControl != null)
                {
                    if (currentControl.CaretIndex == 0)
                    {
                        leftControl.Focus();
                    }
                }
                else
                {
                    currentControl.SelectAll();
                }
            }
            else if (keyPressed == Key.Right)
            {
                if (rightControl != null)
                {
                    if (currentControl.CaretIndex == currentControl.Text.Length)
                    {
                        rightControl.Focus();
                    }
                }
                else
                {
                    currentControl.SelectAll();
                }
            }
        }

        private static void AdjustCaretIndexOrMoveToNeighbour(TextBox current, int caretIndex, TextBox neighbour)
        {
            // caretIndex is the position before the digit was typed: a digit at position 0
            // advances the caret to the second digit, a digit at position 1 or later hands focus
            // to the neighbour, and with no neighbour nothing moves.
            if (caretIndex >= 1 && neighbour != null)
            {
                neighbour.Focus();
            }
            else if (caretIndex == 0)
            {
                current.CaretIndex++;
            }
        }

        private static string AdjustText(TextBox textBox, string newText)
        {
            string adjustedText = string.Empty;
            // Builds the text the keystroke would produce without touching the box. With two
            // digits the typed one replaces a digit: at caret 0 or with everything selected, "07"
            // and "1" give "17", otherwise "07" and "5" give "05". Shorter text gets the digit
            // prepended at caret 0 and appended elsewhere, so an empty box and "3" give "3".
            if (textBox.Text.Length == 2)
            {
                if (textBox.CaretIndex == 0 || textBox.SelectionLength == textBox.Text.Length)
                {
                    adjustedText = newText + textBox.Text[1].ToString();
                }
                else
                {
                    adjustedText = textBox.Text[0].ToString() + newText;
                }
            }
            else
            {
                adjustedText = textBox.CaretIndex == 0 ? newText + textBox.Text : textBox.Text + newText;
            }
            return adjustedText;
        }

        private void IncrementDecrementHour(Key key)
        {
            currentlySelectedKey = key;
            TryFocusNeighbourControl(tbxHour, null, tbxMinute, key);

            // TryParse leaves 0 when the box text is not a number, so an unreadable box resets
            // Hour to 0. Going past the range is left to the coercion: "23" with Up yields 24,
            // stored as 23.
            int newHour = 0;
            if (Int32.TryParse(tbxHour.Text, out newHour))
            {
                if (key == Key.Up)
                {
                    newHour++;
                }
                else if (key == Key.Down)
                {
                    newHour--;
                }
            }

            // If the coerced value equals the current Hour, no change callback runs and the box
            // keeps its present text.
            Hour = newHour;
        }

        private void IncrementDecrementMinute(Key key)
        {
            currentlySelectedKey = key;
            TryFocusNeighbourControl(tbxMinute, tbxHour, null, key);

            // Same as the hour steps with the range 0..59: "00" with Down yields -1, stored as 0.
            int newMinute = 0;
            if (Int32.TryParse(tbxMinute.Text, out newMinute))
            {
                if (key == Key.Up)
                {
                    newMinute++;
                }
                else if (key == Key.Down)
                {
                    newMinute--;
                }
            }

            Minute = newMinute;
        }

        /// <summary>
        /// Colours the second gradient stop of the up arrow's outline while repeating, and
        /// StopTimer restores it on both arrows. The Stroke must be a LinearGradientBrush with at
        /// least two stops, or the cast or the index throws.
        /// </summary>
        private void StartTimerUp()
        {
            ((System.Windows.Media.LinearGradientBrush)btnUp.Stroke).
                GradientStops[1].Color = System.Windows.Media.Color.FromRgb(255, 57, 0);
            // There is only one timer, so a held key that sends repeated key-down events never
            // runs more than one repeat.
            timerChangeValue.Enabled = true;
        }

        private void StartTimerDown()
        {
            ((System.Windows.Media.LinearGradientBrush)btnDown.Stroke).
                GradientStops[1].Color = System.Windows.Media.Color.FromRgb(255, 57, 0);
            timerChangeValue.Enabled = true;
        }

        private void StopTimer()
        {
            ((System.Windows.Media.LinearGradientBrush)btnUp.Stroke).
                GradientStops[1].Color = System.Windows.Media.Color.FromRgb(0, 57, 255);
            ((System.Windows.Media.LinearGradientBrush)btnDown.Stroke).
                GradientStops[1].Color = System.Windows.Media.Color.FromRgb(0, 57, 255);
            // The stored key and box stay as they are; the next press sets them again.
            timerChangeValue.Enabled = false;
        }

        /// <summary>
        /// The first step happens right away on press; the timer then repeats it every interval
        /// until the button is released. The arrow captures the mouse, so the release reaches it
        /// wherever the pointer is, and losing the capture stops the repeat as well.
        /// </summary>
        private void btnUp_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (currentlySelectedTextBox == tbxHour)
            {
                IncrementDecrementHour(Key.Up);
                StartTimerUp();
            }
            else if (currentlySelectedTextBox == tbxMinute)
            {
                IncrementDecrementMinute(Key.Up);
                StartTimerUp();
            }
            // Captured even when no box is selected, so the matching release still arrives at this
            // arrow and runs StopTimer.
            btnUp.CaptureMouse();
        }

        private void btnUp_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            StopTimer();
            btnUp.ReleaseMouseCapture();
        }

        private void btnDown_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Mirror of the up arrow with Key.Down; the box that gets stepped is the last focused
            // one, not the one under the pointer.
            if (currentlySelectedTextBox == tbxHour)
            {
                IncrementDecrementHour(Key.Down);
                StartTimerDown();
            }
            else if (currentlySelectedTextBox == tbxMinute)
            {
                IncrementDecrementMinute(Key.Down);
                StartTimerDown();
            }
            btnDown.CaptureMouse();
        }

        private void btnDown_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            StopTimer();
            btnDown.ReleaseMouseCapture();
        }

        /// <summary>
        /// An arrow losing the mouse capture, or a box losing the keyboard focus while a key is
        /// held, never sees the release, so the repeat stops here.
        /// </summary>
        private void AutoRepeat_Lost(object sender, RoutedEventArgs e)
        {
            StopTimer();
        }

        private void tbxHour_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            int newHour;
            // Read before Hour is set, because the change callback rewrites the box text, and the
            // caret decision below depends on where the digit went.
            int caretIndex = tbxHour.CaretIndex;

            // A keystroke that makes the text unparseable leaves Hour unchanged. e.Handled is set
            // either way, so the TextBox never inserts the character itself. From a fully selected
            // "00", typing "1" gives "10", then "4" gives "14" and focus moves to the minutes.
            if (Int32.TryParse(AdjustText(tbxHour, e.Text), out newHour))
            {
                Hour = newHour;
            }

            TimePicker.AdjustCaretIndexOrMoveToNeighbour(tbxHour, caretIndex, tbxMinute);
            e.Handled = true;
        }

        private void tbxHour_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Up and Down step at once and start the repeat; marking them handled keeps the
            // TextBox from acting on them, while all other keys pass through.
            if (e.Key == Key.Up || e.Key == Key.Down)
            {
                IncrementDecrementHour(e.Key);
                if (e.Key == Key.Up)
                {
                    StartTimerUp();
                }
                else
                {
                    StartTimerDown();
                }
                e.Handled = true;
            }
        }

        private void tbxHour_KeyUp(object sender, KeyEventArgs e)
        {
            // Any key release stops the repeat, not only Up or Down.
            StopTimer();
            TryFocusNeighbourControl(tbxHour, null, tbxMinute, e.Key);
        }

        private void tbxMinute_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            int newMinute;
            int caretIndex = tbxMinute.CaretIndex;

            if (Int32.TryParse(AdjustText(tbxMinute, e.Text), out newMinute))
            {
                Minute = newMinute;
            }

            // No right neighbour is passed, so a digit typed at position 1 or later does not move
            // focus anywhere.
            TimePicker.AdjustCaretIndexOrMoveToNeighbour(tbxMinute, caretIndex, null);
            e.Handled = true;
        }

        private void tbxMinute_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Up || e.Key == Key.Down)
            {
                // Mirror of the hour key handling for the minute box.
                IncrementDecrementMinute(e.Key);
                if (e.Key == Key.Up)
                {
                    StartTimerUp();
                }
                else
                {
                    StartTimerDown();
                }
                e.Handled = true;
            }

        }

        private void tbxMinute_KeyUp(object sender, KeyEventArgs e)
        {
            StopTimer();
            TryFocusNeighbourControl(tbxMinute, tbxHour, null, e.Key);
        }

        /// <summary>
        /// Records which value the arrows and the timer change, and selects all so that AdjustText
        /// treats the next digit as replacing the first one.
        /// </summary>
        private void TextGotFocus(object sender, RoutedEventArgs e)
        {
            TextBox tb = (TextBox)sender;
            currentlySelectedTextBox = tb;
            tb.SelectAll();
        }
    }
}
