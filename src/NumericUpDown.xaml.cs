using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Remoter
{
    /// <summary>
    /// Interaction logic for NumericUpDown.xaml: a decimal Value, typed in or stepped by one with
    /// the arrows.
    /// </summary>
    public partial class NumericUpDown : UserControl
    {
        /// <summary>
        /// WPF calls ValuePropertyChanged only when the new value differs from the old one, so
        /// ValueChanged fires once per real change.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(decimal), typeof(NumericUpDown),
            new UIPropertyMetadata(0m, new PropertyChangedCallback(ValuePropertyChanged)));

        public event EventHandler ValueChanged;

        public decimal Value
        {
            get { return (decimal)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public NumericUpDown()
        {
            InitializeComponent();
            // The property callback does not run for the default 0, so the box gets its first text
            // here.
            tbxValue.Text = Value.ToString(CultureInfo.CurrentCulture);
        }

        private static void ValuePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            NumericUpDown nud = d as NumericUpDown;
            nud.tbxValue.Text = nud.Value.ToString(CultureInfo.CurrentCulture);
            if (nud.ValueChanged != null)
            {
                nud.ValueChanged(nud, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Text that is no number puts the current Value back.
        /// </summary>
        private void TakeText()
        {
            decimal value;
            if (decimal.TryParse(tbxValue.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out value))
            {
                Value = value;
            }
            // Rewritten even after a good parse, because setting an equal Value raises no
            // callback; this also puts the text back after a failed parse.
            tbxValue.Text = Value.ToString(CultureInfo.CurrentCulture);
        }

        private void tbxValue_LostFocus(object sender, RoutedEventArgs e)
        {
            TakeText();
        }

        private void tbxValue_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                TakeText();
            }
        }

        private void btnUp_Click(object sender, RoutedEventArgs e)
        {
            // Decimal arithmetic is always checked, so stepping past decimal.MaxValue or MinValue
            // throws OverflowException.
            Value++;
        }

        private void btnDown_Click(object sender, RoutedEventArgs e)
        {
            Value--;
        }
    }
}
