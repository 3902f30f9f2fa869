/*
 * A WPF control that shows a fixed number of single-character cells in one grid row and edits them
 * from the keyboard, with mode flags that choose the allowed characters: hex, numeric within a
 * digit range, phone number, IP, IP or domain, or free text. The byte array held by
 * ContentArrayProperty is the content: each cell's TextBlock mirrors it, and ContentString is kept
 * as its ASCII text. A baseline copy, taken whenever content is set from outside, lets Redraw
 * paint edited cells yellow. Change callbacks rebuild cells and the baseline unless
 * isLocalChanging is set.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Remoter
{
    /// <summary>
    /// Interaction logic for NumericGridControl.xaml
    /// </summary>
    public partial class NumericGridControl : UserControl
    {
        // Constructor
        public NumericGridControl()
        {
            this.InitializeComponent();
            // Setting DefaultChar runs DefaultCharChanged, which does nothing while Length is
            // still 0. GenerateColumns likewise only clears the grid until Length is set.
            this.DefaultChar = ' ';
            this.GenerateColumns();
        }

        /// <summary>
        /// Raised by the ContentString and ContentArray setters. Typed characters raise it too,
        /// because the key handler writes ContentString through its setter.
        /// </summary>
        public event EventHandler ContentChanged;

        // Dependency properties

        public static readonly DependencyProperty LengthProperty = DependencyProperty.Register("Length", typeof(int), typeof(NumericGridControl), new PropertyMetadata(LengthChanged));
        /// <summary>
        /// Resets the content to Length default characters, makes that content the baseline and
        /// rebuilds the cells. isLocalChanging stops the two content callbacks from writing to
        /// cells that GenerateColumns is about to replace.
        /// </summary>
        private static void LengthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            NumericGridControl c = d as NumericGridControl;
            c.isLocalChanging = true;
            byte[] tmp_array = new byte[c.Length];
            for (int i = 0; i < tmp_array.Length; i++)
            {
                tmp_array[i] = (byte)c.DefaultChar;
            }
            c.ContentArray = tmp_array;
            // With DefaultChar ' ' the setter trims this to an empty string, so after a resize
            // ContentString is shorter than Length.
            c.ContentString = System.Text.Encoding.ASCII.GetString(c.ContentArray);
            // Because the fresh content is also the baseline, no cell shows as edited after a
            // resize.
            c.baseContentArray = new byte[c.Length];
            Array.Copy(c.ContentArray, c.baseContentArray, c.Length);
            c.GenerateColumns();
            c.isLocalChanging = false;
        }

        public int Length
        {
            get
            {
                return (int)this.GetValue(LengthProperty);
            }
            set
            {
                this.SetValue(LengthProperty, value);
            }
        }

        public static readonly DependencyProperty ContentStringProperty = DependencyProperty.Register("ContentString", typeof(string), typeof(NumericGridControl), new PropertyMetadata(ContentStringChanged));
        /// <summary>
        /// Acts only on strings set while isLocalChanging is false, and only on a string of at
        /// least Length characters, using its first Length characters. A shorter string leaves the
        /// cells and the array unchanged.
        /// </summary>
        private static void ContentStringChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            NumericGridControl c = d as NumericGridControl;
            if (!c.isLocalChanging)
            {
                if (c.ContentString.Length >= c.Length)
                {
                    for (int i = 0; i < c.Length; i++)
                    {
                        TextBlock tb = c.FindTextBlock(i);
                        if (tb != null)
                        {
                            tb.Text = c.ContentString.Substring(i, 1);
                        }
                    }
                    // The baseline and the cells rebuilt below come from ContentArray, so it takes
                    // the new string first.
                    c.SetValue(ContentArrayProperty, Encoding.ASCII.GetBytes(c.ContentString.Substring(0, c.Length)));
                    // ContentArrayChanged has already taken this baseline. GenerateColumns then
                    // rebuilds every cell from ContentArray, replacing the TextBlocks written in
                    // the loop.
                    c.baseContentArray = new byte[c.Length];
                    Array.Copy(c.ContentArray, c.baseContentArray, c.Length);

                    c.GenerateColumns();
                }
            }
        }
        public string ContentString
        {
            get
            {
                return (string)this.GetValue(ContentStringProperty);
            }
            set
            {
                // Pads to Length with DefaultChar, turns every control character below 32 into
                // DefaultChar, then trims whitespace. Example: with Length 5 and DefaultChar '_',
                // "1\t2" becomes "1_2__". With DefaultChar ' ', "12" becomes "12", which is
                // shorter than Length.
                string tmp_string = value;
                for (int i = tmp_string.Length; i < this.Length; i++)
                {
                    tmp_string = tmp_string + this.DefaultChar.ToString();
                }
                for (int i = 0; i < 32; i++)
                {
                    tmp_string = tmp_string.Replace((char)i, this.DefaultChar);
                }
                tmp_string = tmp_string.Trim();
                this.SetValue(NumericGridControl.ContentStringProperty, tmp_string);
                if (ContentChanged != null) ContentChanged(this, new EventArgs());
            }
        }

        public static readonly DependencyProperty ContentArrayProperty = DependencyProperty.Register("ContentArray", typeof(byte[]), typeof(NumericGridControl), new PropertyMetadata(ContentArrayChanged));

        /// <summary>
        /// For arrays set from outside, writes each byte as a cell character and makes the array
        /// the new baseline, so no cell shows as edited. Arrays shorter than Length are ignored.
        /// </summary>
        private static void ContentArrayChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            NumericGridControl c = d as NumericGridControl;
            
            if (!c.isLocalChanging)
            {
                if (c.ContentArray.Length >= c.Length)
                {
                    for (int i = 0; i < c.Length; i++)
                    {
                        TextBlock tb = c.FindTextBlock(i);
                        if (tb != null)
                        {
                            tb.Text = string.Format("{0}", (char)c.ContentArray[i]);
                        }
                    }
                    c.baseContentArray = new byte[c.Length];
                    Array.Copy(c.ContentArray, c.baseContentArray, c.Length);
                }
            }
        }
        public byte[] ContentArray
        {
            get
            {
                // Writes by index into the returned array, as the key handler makes them, change
                // the content without SetValue, so ContentArrayChanged does not run for them.
                return (byte[])this.GetValue(ContentArrayProperty);
            }
            set
            {
                // Always stores exactly Length bytes. A longer input is cut, a shorter one is
                // padded with zero bytes, and every byte below 32 becomes DefaultChar. Example:
                // Length 4 with input {0x31, 0x32} gives "12" followed by two DefaultChar bytes.
                byte[] tmp = new byte[this.Length];
                Array.Copy(value, tmp, Math.Min(value.Length, this.Length));
                for (int i = 0; i < tmp.Length; i++)
                {
                    if(tmp[i] < 32) tmp[i] = (byte)this.DefaultChar;
                }
                this.SetValue(NumericGridControl.ContentArrayProperty, tmp);
                if (ContentChanged != null) ContentChanged(this, new EventArgs());
            }
        }


        /// <summary>
        /// Hex mode accepts digits and A to F in uppercase. Backspace and Delete clear cells in
        /// place instead of shifting them.
        /// </summary>
        public static readonly DependencyProperty IsHexProperty = DependencyProperty.Register("IsHex", typeof(bool), typeof(NumericGridControl), new PropertyMetadata(false));
        public bool IsHex
        {
            get
            {
                return (bool)this.GetValue(IsHexProperty);
            }
            set
            {
                this.SetValue(NumericGridControl.IsHexProperty, value);

            }
        }

        public static readonly DependencyProperty DefaultCharProperty = DependencyProperty.Register("DefaultChar", typeof(char), typeof(NumericGridControl), new PropertyMetadata(DefaultCharChanged));
        /// <summary>
        /// Replaces every byte at or below 32, space included, with the new default character, then
        /// updates the cells and the baseline directly. A cell holding an earlier default above 32,
        /// such as '_', keeps it. Example: "12  " with a new DefaultChar '_' becomes "12__".
        /// </summary>
        private static void DefaultCharChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            NumericGridControl c = d as NumericGridControl;
            if (c.Length != 0)
            {
                byte[] tmp_array;
                c.isLocalChanging = true;
                tmp_array = new byte[c.Length];
                Array.Copy(c.ContentArray, tmp_array, c.Length);
                for (int i = 0; i < tmp_array.Length; i++)
                {
                    if (c.ContentArray[i] <= 32) tmp_array[i] = (byte)c.DefaultChar;
                }
                c.ContentArray = tmp_array;
                c.ContentString = System.Text.Encoding.ASCII.GetString(c.ContentArray);
                for (int i = 0; i < c.Length; i++)
                {
                    TextBlock tb = c.FindTextBlock(i);
                    tb.Text = System.Convert.ToChar(tmp_array[i]).ToString();
                }
                c.baseContentArray = new byte[c.Length];
                Array.Copy(c.ContentArray, c.baseContentArray, c.Length);
                c.isLocalChanging = false;
            }
        }
        public char DefaultChar
        {
            get
            {
                return (char)this.GetValue(DefaultCharProperty);
            }
            set
            {
                this.SetValue(NumericGridControl.DefaultCharProperty, value);
            }
        }

        /// <summary>
        /// When this is set and DefaultChar is '*', the numeric-pad Multiply key types the default
        /// character.
        /// </summary>
        public static readonly DependencyProperty IsAllowDefaultCharProperty = DependencyProperty.Register("IsAllowDefaultChar", typeof(bool), typeof(NumericGridControl), new PropertyMetadata(false));
        public bool IsAllowDefaultChar
        {
            get
            {
                return (bool)this.GetValue(IsAllowDefaultCharProperty);
            }
            set
            {
                this.SetValue(NumericGridControl.IsAllowDefaultCharProperty, value);

            }
        }

        /// <summary>
        /// Accepts digits, letters (entered in lowercase) and '.'.
        /// </summary>
        public static readonly DependencyProperty IsIpOrDomainProperty = DependencyProperty.Register("IsIpOrDomain", typeof(bool), typeof(NumericGridControl), new PropertyMetadata(false));
        public bool IsIpOrDomain
        {
            get
            {
                return (bool)this.GetValue(IsIpOrDomainProperty);
            }
            set
            {
                this.SetValue(NumericGridControl.IsIpOrDomainProperty, value);

            }
        }

        /// <summary>
        /// Accepts digits and '.'.
        /// </summary>
        public static readonly DependencyProperty IsIpProperty = DependencyProperty.Register("IsIp", typeof(bool), typeof(NumericGridControl), new PropertyMetadata(false));

        public bool IsIp
        {
            get
            {
                return (bool)this.GetValue(IsIpProperty);
            }
            set
            {
                this.SetValue(NumericGridControl.IsIpProperty, value);

            }
        }

        /// <summary>
        /// On its own, this limits digit keys to MinNum..MaxNum. Combined with any other mode flag,
        /// every digit is accepted.
        /// </summary>
        public static readonly DependencyProperty IsNumericProperty = DependencyProperty.Register("IsNumeric", typeof(bool), typeof(NumericGridControl), new PropertyMetadata(false));
        public bool IsNumeric
        {
            get
            {
                return (bool)this.GetValue(IsNumericProperty);
            }
            set
            {
                this.SetValue(NumericGridControl.IsNumericProperty, value);
            }
        }

        /// <summary>
        /// The default range of 0 to 9 allows every digit. For example, MinNum 1 with MaxNum 3
        /// makes the keys 0 and 4 to 9 type nothing.
        /// </summary>
        public static readonly DependencyProperty MinNumberProperty = DependencyProperty.Register("MinNum", typeof(int), typeof(NumericGridControl), new PropertyMetadata(0));
        public int MinNum
        {
            get { return (int)GetValue(MinNumberProperty); }
            set { SetValue(MinNumberProperty, value); }
        }

        public static readonly DependencyProperty MaxNumberProperty = DependencyProperty.Register("MaxNum", typeof(int), typeof(NumericGridControl), new PropertyMetadata(9));
        public int MaxNum
        {
            get { return (int)GetValue(MaxNumberProperty); }
            set { SetValue(MaxNumberProperty, value); }
        }

        /// <summary>
        /// Accepts digits, and accepts '+' only while the trimmed content is empty.
        /// </summary>
        public static readonly DependencyProperty IsPhoneNumberProperty = DependencyProperty.Register("IsPhoneNumber", typeof(bool), typeof(NumericGridControl), new PropertyMetadata(false));
        public bool IsPhoneNumber
        {
            get
            {
                return (bool)this.GetValue(IsPhoneNumberProperty);
            }
            set
            {
                this.SetValue(NumericGridControl.IsPhoneNumberProperty, value);

            }
        }

        /// <summary>
        /// Content as last set from outside; Redraw paints cells that differ from it yellow.
        /// Editing keys leave it alone, so the marks stay until new content is loaded. It must hold
        /// at least Length bytes before Redraw runs.
        /// </summary>
        byte[] baseContentArray;
        /// <summary>
        /// Loads content and makes it the unedited baseline. Both setters run, so ContentChanged is
        /// raised twice. The string passes through its own setter and reaches the cells only if it
        /// is still Length characters long after trimming. The baseline is then copied again, and
        /// Redraw clears the yellow marks.
        /// </summary>
        public void SetNewContentArray(byte[] newContentArray)
        {
            ContentArray = newContentArray;
            ContentString = System.Text.Encoding.ASCII.GetString(newContentArray);
            baseContentArray = new byte[Length];
            Array.Copy(ContentArray, baseContentArray, Length);
            
            Redraw();
        }
        public void SetNewContentString(string newContentString)
        {
            // Cuts the text to Length characters. Encoding.ASCII turns any non-ASCII character
            // into '?'.
            if(newContentString.Length > Length)
                newContentString = newContentString.Substring(0,Length);

            SetNewContentArray(Encoding.ASCII.GetBytes(newContentString));
        }


        /// <summary>
        /// A copy of the array held by ContentArrayProperty with spaces turned into zero bytes; the
        /// held array stays as it is.
        /// </summary>
        public byte[] ContentArrayZeroPadded
        {
            get
            {
                byte[] buffer = (byte[])((byte[])this.GetValue(ContentArrayProperty)).Clone();
                // Example: "AB  " gives {0x41, 0x42, 0, 0}. Only spaces are changed; any other
                // DefaultChar stays as it is.
                for (int i = 0; i < buffer.Length; i++)
                {
                    if (buffer[i] == ' ') buffer[i] = 0;
                }
                return buffer;
            }
        }
        /// <summary>
        /// Maps the click to a cell by dividing by the fixed cell width. A click at X = 30 with
        /// width 14 selects cell 2; a click right of the last cell selects the last cell.
        /// </summary>
        private void UserControl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Taking focus lets the control receive the keyboard input that edits the chosen cell.
            e.Handled = true;

            if (!this.IsFocused)
            {
                this.Focus();
            }

            // With Length 0 the minimum is -1, which leaves no cell selected.
            cursorIndex = Math.Min(System.Convert.ToInt32(Math.Floor(e.GetPosition(sender as IInputElement).X / columnWidth)), this.Length - 1);

            Redraw();
        }
        
        /// <summary>
        /// Cell size used to lay out the grid; the width is also used to map click positions to
        /// cells. Length 10 gives a grid 140 wide and 18 high.
        /// </summary>
        double columnWidth = 14;
        double columnHeight = 18;

        /// <summary>
        /// While true, ContentStringChanged and ContentArrayChanged skip their work, so internal
        /// writes neither rebuild the cells nor reset the baseline.
        /// </summary>
        bool isLocalChanging = false;
        /// <summary>
        /// The selected cell, or -1 when none is selected. It is set to -1 on focus loss and on
        /// enable changes, and starts at -1 before the first focus.
        /// </summary>
        int cursorIndex = -1;
        private void UserControl_KeyDown(object sender, KeyEventArgs e)
        {
            // Held for the whole handler so that writing ContentString does not rebuild the grid
            // or reset the baseline, which keeps edited cells marked yellow.
            isLocalChanging = true;

            TextBlock current = FindTextBlock(cursorIndex);
            TextBlock left = FindTextBlock(cursorIndex - 1);
            TextBlock right = FindTextBlock(cursorIndex + 1);

            bool redraw = false;

            if (e.Key == Key.Back)
            {
                // In hex mode Backspace only clears cells and never shifts them. It steps left
                // first, unless it is on the last cell and that cell is filled, and clears the
                // cell it then stands on.
                if (IsHex)
                {
                    if (right != null | current.Text.Equals(this.DefaultChar.ToString()))
                    {
                        if (cursorIndex > 0) this.cursorIndex--;
                    }
                    current = FindTextBlock(cursorIndex);
                    current.Text = this.DefaultChar.ToString();
                    // Writes into the held array; ContentString is synced from it at the end of
                    // the handler.
                    this.ContentArray[cursorIndex] = (byte)this.DefaultChar;
                }
                else
                {
                    // Steps left across empty cells while the left neighbour is also empty, so the
                    // cursor ends just right of the last filled cell.
                    while (current.Text.Equals(this.DefaultChar.ToString()))
                    {
                        left = FindTextBlock(cursorIndex - 1);
                        if (left == null || !left.Text.Equals(this.DefaultChar.ToString()))
                            break;
                        current = left;
                        this.cursorIndex--;
                    }


                    // From that cell, a filled last cell is cleared in place. Otherwise the
                    // character left of the cursor is removed by shifting the rest one cell left,
                    // and the cursor moves back one. Example: Length 5, "12   ", cursor 4: the
                    // walk stops at 2, the shift gives "1    " and the cursor ends at 1. At cell 0
                    // nothing is removed.
                    if (cursorIndex > 0)
                    {
                        if (cursorIndex + 1 == this.Length && !current.Text.Equals(this.DefaultChar.ToString()))
                        {
                            current.Text = this.DefaultChar.ToString();
                            this.ContentArray[cursorIndex] = (byte)this.DefaultChar;
                        }
                        else
                        {
                            for (int i = cursorIndex; i < this.Length; i++)
                            {
                                current = FindTextBlock(i);
                                left = FindTextBlock(i - 1);
                                right = FindTextBlock(i + 1);
                                left.Text = current.Text;
                                // Each step copies cell i into cell i - 1 in both the TextBlock
                                // and the array, keeping the two in step.
                                this.ContentArray[i - 1] = this.ContentArray[i];
                                if (right == null)
                                {
                                    this.cursorIndex--;
                                    current.Text = this.DefaultChar.ToString();
                                    this.ContentArray[i] = (byte)this.DefaultChar;
                                }
                            }
                        }
                    }
                }
                redraw = true;

            }
            
            else if(e.Key == Key.Delete)
            {
                // Hex mode clears only the cursor cell, without shifting.
                if (IsHex)
                {
                    this.ContentArray[cursorIndex] = (byte)this.DefaultChar;
                    current.Text = this.DefaultChar.ToString();

                }
                else
                {
                    // Removes the character under the cursor by shifting every later cell one left
                    // and clearing the last cell; the cursor stays. Example: "1234" with the
                    // cursor at 1 becomes "134 ".
                    for (int i = cursorIndex; i < this.Length; i++)
                    {
                        current = FindTextBlock(i);
                        right = FindTextBlock(i + 1);
                        if (right != null)
                        {
                            current.Text = right.Text;
                            this.ContentArray[i] = this.ContentArray[i + 1];
                        }
                        else
                        {
                            current.Text = this.DefaultChar.ToString();
                            this.ContentArray[i] = (byte)this.DefaultChar;
                        }
                    }
                }

                redraw = true;
            }
            
            else if (e.Key == Key.Left)
            {
                // Arrow keys only move the selection, and keep it within 0..Length-1.
                if (this.cursorIndex > 0) this.cursorIndex--;
                redraw = true;
            }
            
            else if (e.Key == Key.Right)
            {
                if (this.cursorIndex + 1 < this.Length) this.cursorIndex++;
                redraw = true;
            }
            
            else
            {
                // Finds where a typed character goes. Outside hex mode it moves left over empty
                // cells while the left neighbour is empty, so text is entered right after the last
                // filled cell with no gaps. Hex mode writes at the cursor. Example: "12   " with
                // the cursor at 4 gives insertIndex 2.
                int insertIndex = cursorIndex;
                while (true)
                {
                    current = FindTextBlock(insertIndex);
                    left = FindTextBlock(insertIndex - 1);
                    if (IsHex)
                    {
                        break;
                    }
                    if (current.Text.Equals(this.DefaultChar.ToString()))
                    {
                        if (insertIndex == 0)
                            break;
                        if (!left.Text.Equals(this.DefaultChar.ToString()))
                            break;
                        insertIndex--;
                    }
                    else
                    {
                        break;
                    }
                }

                // Only the Multiply key maps here. With IsAllowDefaultChar set and DefaultChar
                // '*', that key types the default character.
                char eqToDefaultCharKey = '\0';
                if (e.Key == Key.Multiply)
                {
                    eqToDefaultCharKey = '*';
                }

                string addedString = string.Empty;

                if (IsAllowDefaultChar && DefaultChar == eqToDefaultCharKey)
                {
                    addedString = this.DefaultChar.ToString();
                }
                // Pure numeric mode. A digit outside MinNum..MaxNum still matches this branch but
                // adds nothing, so the broader digit branches are not reached. The key's offset
                // gives the digit, for example D7 - D0 = 7, which is added to '0'.
                if(!IsPhoneNumber && !IsHex && !IsIpOrDomain && IsNumeric && !IsIp && e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9)
                {
                    if ((e.Key - Key.NumPad0) >= MinNum && ((e.Key - Key.NumPad0) <= MaxNum))
                    {
                        addedString = string.Format("{0}", (char)((ushort)(e.Key - Key.NumPad0) + (ushort)'0'));
                    }
                }
                else if (!IsPhoneNumber && !IsHex && !IsIpOrDomain && IsNumeric && !IsIp && e.Key >= Key.D0 && e.Key <= Key.D9)
                {
                    if ((e.Key - Key.D0) >= MinNum && ((e.Key - Key.D0) <= MaxNum))
                    {
                        addedString = string.Format("{0}", (char)((ushort)(e.Key - Key.D0) + (ushort)'0'));
                    }
                }
                else if ((IsPhoneNumber || IsHex || IsIpOrDomain || IsNumeric || IsIp) && e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9)
                {
                    addedString = string.Format("{0}", (char)((ushort)(e.Key - Key.NumPad0) + (ushort)'0'));
                }
                else if ((IsPhoneNumber || IsHex || IsIpOrDomain  || IsNumeric || IsIp) && e.Key >= Key.D0 && e.Key <= Key.D9)
                {
                    addedString = string.Format("{0}", (char)((ushort)(e.Key - Key.D0) + (ushort)'0'));
                }
                else if(IsPhoneNumber && this.ContentString.Trim().Length == 0 && e.Key == Key.Add)
                {
                    addedString = "+";
                }
                else if(IsHex && e.Key >= Key.A && e.Key <= Key.F)
                {
                    addedString = string.Format("{0}",(char)((ushort)(e.Key - Key.A) + (ushort)'A'));
                }
                else if (IsIpOrDomain && e.Key >= Key.A && e.Key <= Key.Z)
                {
                    addedString = string.Format("{0}", (char)((ushort)(e.Key - Key.A) + (ushort)'a'));
                }
                else if ((IsIpOrDomain || IsIp) && (e.Key == Key.Decimal || e.Key == Key.OemPeriod))
                {
                    addedString = ".";
                }
                else if (!IsPhoneNumber && !IsHex && !IsIpOrDomain && !IsNumeric && !IsIp)
                {

                    if (Keyboard.Modifiers == ModifierKeys.Shift)
                    {
                        if (e.Key >= Key.A && e.Key <= Key.Z)
                        {
                            addedString = string.Format("{0}", (char)((ushort)(e.Key - Key.A) + (ushort)'A'));
                        }
                    }
                    else
                    {
                        if (e.Key >= Key.A && e.Key <= Key.Z)
                        {
                            addedString = string.Format("{0}", (char)((ushort)(e.Key - Key.A) + (ushort)'a'));
                        }
                    }

                    if (e.Key >= Key.D0 && e.Key <= Key.D9)
                    {
                        addedString = string.Format("{0}", (char)((ushort)(e.Key - Key.D0) + (ushort)'0'));
                    }
                    else if (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9)
                    {
                        addedString = string.Format("{0}", (char)((ushort)(e.Key - Key.NumPad0) + (ushort)'0'));
                    }
                    else if (e.Key == Key.Decimal || e.Key == Key.OemPeriod)
                    {
                        addedString = ".";
                    }
                }

                // Overwrites the cell at insertIndex rather than inserting, syncs ContentString,
                // and moves the cursor one cell right. On the last cell the cursor stays, so
                // further typing keeps overwriting that cell.
                if (addedString.Length != 0)
                {
                    this.cursorIndex = insertIndex;
                    this.ContentArray[cursorIndex] = (byte)addedString[0];
                    this.ContentString = System.Text.Encoding.ASCII.GetString(ContentArray);

                    current.Text = addedString[0].ToString();
                    
                    if (cursorIndex + 1 != this.Length)
                    {
                        this.cursorIndex = cursorIndex + 1;
                    }

                    Redraw();

                }
            }

            // Tab is left unhandled so focus can move on. Every other key is consumed, including
            // keys that type nothing.
            if (e.Key != Key.Tab) e.Handled = true;

            // Only Backspace, Delete, Left and Right reach this block, so KeyPress is raised for
            // those keys and not for typed characters.
            if (redraw)
            {
                
                this.ContentString = System.Text.Encoding.ASCII.GetString(ContentArray);
                Redraw();
                if (KeyPress != null)
                {
                    KeyPress(this, e);
                }
                e.Handled = true;
            }
            isLocalChanging = false;
        }

        /// <summary>
        /// GenerateColumns adds a Border and then a TextBlock for each cell. So cell i's TextBlock
        /// is child 2i + 1 (cell 3 is child 7), and its Border, found by FindBorder, is child 2i.
        /// Negative or out-of-range indexes return null, which the key handler uses to detect the
        /// first and last cells.
        /// </summary>
        private TextBlock FindTextBlock(int index)
        {
            TextBlock output = null;
            if (index >= 0)
            {
                index = index * 2 + 1;
                if (index < this.gridNumericGrid.Children.Count)
                {
                    output = this.gridNumericGrid.Children[index] as TextBlock;
                }
            }
            return output;
        }

        private Border FindBorder(int index)
        {
            Border output = null;
            if (index >= 0)
            {
                index = index * 2;
                if (index < this.gridNumericGrid.Children.Count)
                {
                    output = this.gridNumericGrid.Children[index] as Border;
                }
            }
            return output;

        }

        /// <summary>
        /// Rebuilds the grid from scratch: one fixed-width column per cell, one row, and a Border
        /// then a TextBlock for each cell, the order that FindTextBlock and FindBorder rely on.
        /// Cell text comes from ContentArray, which must hold at least Length bytes.
        /// </summary>
        private void GenerateColumns()
        {
            this.gridNumericGrid.Children.Clear();
            this.gridNumericGrid.ColumnDefinitions.Clear();
            this.gridNumericGrid.RowDefinitions.Clear();

            if (Length > 0)
            {

                for (int i = 0; i < Length; i++)
                {
                    ColumnDefinition cd = new ColumnDefinition();
                    cd.Width = new GridLength(this.columnWidth);
                    this.gridNumericGrid.ColumnDefinitions.Add(cd);
                }

                RowDefinition rd = new RowDefinition();
                rd.Height = new GridLength(this.columnHeight);
                this.gridNumericGrid.RowDefinitions.Add(rd);

                for (int i = 0; i < Length; i++)
                {
                    Border border = new Border();
                    border.BorderBrush = new SolidColorBrush(Color.FromRgb(127, 157, 185));
                    border.Background = Brushes.White;
                    // Cells other than the last omit the right edge, so neighbouring cells share a
                    // single line; the last cell closes the row.
                    border.BorderThickness = (i + 1 == this.Length) ? new Thickness(1) : new Thickness(1, 1, 0, 1);
                    border.SetValue(Grid.ColumnProperty, i);
                    // Aliased edges draw the one-pixel borders without anti-aliasing.
                    border.SetValue(RenderOptions.EdgeModeProperty, EdgeMode.Aliased);
                    gridNumericGrid.Children.Add(border);

                    TextBlock textBlock = new TextBlock();
                    textBlock.Text = this.DefaultChar.ToString();
                    textBlock.TextAlignment = TextAlignment.Center;
                    textBlock.Foreground = Brushes.Black;
                    textBlock.SetValue(Grid.ColumnProperty, i);
                    textBlock.HorizontalAlignment = HorizontalAlignment.Center;
                    textBlock.VerticalAlignment = VerticalAlignment.Center;  
                    // Replaces the default text set before it with the stored byte.
                    textBlock.Text = string.Format("{0}", (char)this.ContentArray[i]);

                    gridNumericGrid.Children.Add(textBlock);
                }
                gridNumericGrid.Width = this.Length * this.columnWidth;
                gridNumericGrid.Height = this.columnHeight;
            }
        }

        /// <summary>
        /// Sets colours only; cell text is set elsewhere. When disabled, all cells are light gray.
        /// When enabled, the cursor cell is orange, cells whose byte differs from baseContentArray
        /// are yellow, and the rest are white.
        /// </summary>
        private void Redraw()
        {
            for (int i = 0; i < this.Length; i++)
            {
                Border border = FindBorder(i);
                if (border != null)
                {
                    if (this.IsEnabled)
                    {
                        if (this.cursorIndex == i)
                        {
                            border.Background = Brushes.Orange;
                        }
                        else
                        {
                            border.Background = this.baseContentArray[i] != this.ContentArray[i] ? Brushes.Yellow : Brushes.White;

                        }
                    }
                    else
                    {
                        border.Background = Brushes.LightGray;
                    }
                }
            }
        }

        private void UserControl_GotFocus(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            // Gaining focus with no valid cursor selects the first cell.
            if (cursorIndex < 0 || cursorIndex >= Length)
            {
                cursorIndex = 0;
            }
            Redraw();
        }

        private void UserControl_LostFocus(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            // Clearing the cursor removes the orange cell but keeps the yellow edit marks.
            cursorIndex = -1;
            Redraw();
            
        }
        public event KeyEventHandler KeyPress;

        private void UserControl_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Enabling or disabling drops the selection; Redraw then paints the cells gray or
            // restores the normal colours.
            cursorIndex = -1;
            Redraw();
        }

    }
}
