/*
 * Runs the registration dialog, in which the user enters a 16-character key as four groups of four
 * and a 5-digit pin. TextChanged handlers rewrite each box into its mask, then validate_Input
 * colours the key by its checksum and enables OK. OK sends the key with its spaces removed to the
 * shared DvnState resource, and that object's PropertyChanged notifications update the progress
 * and result texts. When a response says the VTC is registered, the window closes and unsubscribes
 * from DvnState.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.ComponentModel;
using System.Text;

namespace VdnTray
{
    /// <summary>
    /// Interaction logic for RegisterDialogWindow.xaml
    /// </summary>
    public partial class RegisterDialogWindow : Window
    {
        /// <summary>
        /// validate_Input uses these brushes as the mKey background: green for a matching checksum,
        /// pink for a mismatch and lavender when the box is empty; mBrushBlack holds white and
        /// marks a partly typed key.
        /// </summary>
        Brush mBrushOk = new SolidColorBrush(Colors.LightGreen);
        Brush mBrushBad = new SolidColorBrush(Colors.LightPink);
        Brush mBrushBlack = new SolidColorBrush(Colors.White);
        Brush mBrushInitial = new SolidColorBrush(Colors.Lavender);
        /// <summary>
        /// The handler is kept so that DlgClosed removes this same delegate from the shared
        /// DvnState.
        /// </summary>
        PropertyChangedEventHandler mPropertyChangedHandler;
        /// <summary>
        /// Set by the OK click; until then dvn_PropertyChanged ignores RegistrationInProgress
        /// notifications.
        /// </summary>
        private bool mbPosted;
        public RegisterDialogWindow()
        {
            InitializeComponent();

            DvnState dvn = (DvnState)Application.Current.FindResource("DvnStateData");
            Closed += new EventHandler(DlgClosed);
            mPropertyChangedHandler = new PropertyChangedEventHandler(dvn_PropertyChanged);
            dvn.PropertyChanged += mPropertyChangedHandler;
            // Pastes into either box go through OnPaste, which looks for labelled "Key: " and
            // "Pin: " lines.
            DataObject.AddPastingHandler(mKey, new DataObjectPastingEventHandler(OnPaste));
            DataObject.AddPastingHandler(mPin, new DataObjectPastingEventHandler(OnPaste));
        }

        private void btnDialogOk_Click(object sender, RoutedEventArgs e)
        {
            DvnState dvn = (DvnState)Application.Current.FindResource("DvnStateData");
            string key = GetKey();
            mProgress.Text = "Sending...";
            // Set before StartRegistrationProcess, so any RegistrationInProgress notification that
            // follows the call already passes the mbPosted check.
            mbPosted = true;
            dvn.StartRegistrationProcess(key, mPin.Text);
        }

        private string GetKey()
        {
            // Removes the separators at indexes 4, 9 and 14, so "ABCD EFGH IJKL MNOP" becomes
            // "ABCDEFGHIJKLMNOP"; the text needs at least 19 characters, which validate_Input
            // checks before it calls this.
            return mKey.Text.Substring(0, 4) + mKey.Text.Substring(5, 4) + mKey.Text.Substring(10, 4) + mKey.Text.Substring(15, 4);
        }

        private void DlgClosed(object sender, EventArgs e)
        {
            DvnState dvn = (DvnState)Application.Current.FindResource("DvnStateData");
            // After this, the shared DvnState no longer calls into this window.
            dvn.PropertyChanged -= mPropertyChangedHandler;
            Close();
        }

        private void dvn_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            DvnState dvn = (DvnState)Application.Current.FindResource("DvnStateData");
            switch (e.PropertyName) {
                case "RegistrationInProgress":
                    // only once this dialog has posted a registration
                    if (mbPosted) {
                        mProgress.Text = "InProgress...";
                        mResult.Text = dvn.RegistrationResponse;
                    }
                    break;
                case "RegistrationFailed":
                    mProgress.Text = "Failed...";
                    mResult.Text = dvn.RegistrationResponse;
                    break;
                case "RegistrationNeeded":
                    mProgress.Text = "Enter Key/Pin";
                    mResult.Text = dvn.RegistrationResponse;
                    break;
                case "ServiceUpdate":
                case "DsxConnected":
                case "RegistrationResponse":
                    if (dvn.RegistrationResponse != null) {
                        mResult.Text = dvn.RegistrationResponse;
                    }
                    Console.Write(dvn.RegistrationResponse);
                    // The case-insensitive Contains closes the dialog on any response that
                    // includes the phrase, so other wording around it still closes it.
                    if (dvn.RegistrationResponse != null && dvn.RegistrationResponse.ToLower().Contains("vtc is registered")) { 
                        // close if registered
                        DlgClosed(this, EventArgs.Empty);
                    }
                    break;
            }
        }

        /* this will cap the numeric fields to the max size avaliable.*/
        private void makeValidPinString() {
            string sCurrent = mPin.Text;
            string sValid = "";
            string mask = "99999";
            int caretIndex = mPin.CaretIndex;

            // Walks the text against five digit slots; a non-digit is dropped and j-- reuses its
            // slot, so "1a23" becomes "123" and "123456" stops at "12345". Each dropped character
            // at or before the caret moves the caret back by one.
            for (int j = 0, i = 0; i < sCurrent.Length && j < mask.Length; i++, j++) {
                char c = sCurrent[i];
                char m = mask[j];
                if (m == '9') {
                    if (char.IsNumber(c)) { sValid = sValid + c; } 
                    else {
                        j--;
                        if (caretIndex >= j) { caretIndex--; }
                    }
                } 
            }
            // Text is written only when it changed; the TextChanged this raises reprocesses text
            // that is already valid, gets the same string and stops there.
            if (sCurrent != sValid) { 
                mPin.Text = sValid; 
                if(caretIndex>0){ mPin.CaretIndex = caretIndex; }
            }
        }

        private void pin_TextChanged(object sender, RoutedEventArgs e) {
            makeValidPinString();
            validate_Input();
        }

        /* this will cap the alphanumeric fields to the max size avaliable.*/
        private void makeValidKeyString() {
            string sCurrent = mKey.Text;
            string sValid = "";
            string mask = "AAAA AAAA AAAA AAAA";
            int caretIndex = mKey.CaretIndex;

            // Copies letters and digits into the "AAAA AAAA AAAA AAAA" layout and inserts a space
            // when a character lands on a separator slot, so typing "ABCDE" gives "ABCD E".
            // Characters past the 19th slot are dropped.
            for (int j = 0, i = 0; i < sCurrent.Length && j < mask.Length; i++, j++) {
                char c = sCurrent[i];
                char m = mask[j];
                if (m == ' ') {
                    if (c == ' ') {
                        sValid = sValid + ' ';
                        continue;
                    } else {
                        sValid = sValid + ' ';
                        j++;
                        m = mask[j];
                        // The inserted space pushes the caret forward by one so it stays after the
                        // character just typed.
                        if (caretIndex >= j) { caretIndex++; }
                    }
                }

                if (m == 'A') {
                    if (char.IsLetterOrDigit(c)) { sValid = sValid + c; } 
                    else {
                        // A character that is not a letter or digit is dropped and its slot is
                        // reused, as in the pin mask.
                        j--;
                        if (caretIndex >= j) { caretIndex--; }
                    }
                } 
            }
            if (sCurrent != sValid) {
                mKey.Text = sValid; 
                if(caretIndex>0) { mKey.CaretIndex = caretIndex; }
            }
        }
        private void key_TextChanged(object sender, RoutedEventArgs e) {
            makeValidKeyString();
            string sCurrent = mKey.Text;
            int length = 0;
            // Counts the characters that are not spaces or underscores; "ABCD EFGH IJKL MNOP"
            // gives 16. Only then is validate_Input called, so shorter key edits leave the colour
            // and the OK button as they were until the pin changes.
            for (int i = 0; i < sCurrent.Length; i++) {
                if (sCurrent[i] != '_' && sCurrent[i] != ' ') {
                    length++;
                }
            }
            if (length == 16) { 
                // check the checksum
                validate_Input();
            }
        }

        void OnPaste(object sender, DataObjectPastingEventArgs e) {
            // Only Unicode text is handled, with conversion allowed; other paste data is left to
            // the default handling.
            bool isText = e.SourceDataObject.GetDataPresent(DataFormats.UnicodeText, true);
            if(!isText) return;
            mResult.Foreground = new SolidColorBrush(Colors.Black);
            string text = e.SourceDataObject.GetData(DataFormats.UnicodeText) as string;
            // The text is split only on CRLF. A line containing "Key: " or "Pin: " gives
            // everything after its first five characters, so the label must start the line; "Key:
            // ABCD EFGH IJKL MNOP" yields a 19-character key.
            string[] lines = text.Split(new string[] {"\r\n"}, StringSplitOptions.None);
            for (int i = 0; i < lines.Length; i++) {
                if (lines[i].Contains("Key: ")) {
                    if (lines[i].Substring(5, lines[i].Length - 5).Length != 19) {
                        mResult.Text = "The Key must be 19 character inculding the spaces.";
                        mResult.Foreground = new SolidColorBrush(Colors.Red);
                    }
                    // A wrong length only shows a red message; the value is still assigned, and
                    // the box's TextChanged handler then reformats it.
                    mKey.Text = lines[i].Substring(5, lines[i].Length - 5);
                } else if (lines[i].Contains("Pin: ")) {
                    if (lines[i].Substring(5, lines[i].Length - 5).Length != 5) {
                        mResult.Text = "The Pin must be 5 character inculding the spaces.";
                        mResult.Foreground = new SolidColorBrush(Colors.Red);
                    }
                    mPin.Text = lines[i].Substring(5, lines[i].Length - 5);
                }
            }
        }

        private void validate_Input() {
            // Returns while btnDialogOk is not yet assigned, because the TextChanged handlers can
            // run before it exists.
            if (btnDialogOk == null) return;
            // Key is 16 characters plus spaces
            if (mKey.Text.Length >= 19) {
                string strKey = GetKey();
                // The last four key characters must equal checksum16 over the first twelve as
                // ASCII, written as four uppercase hex digits; the comparison is case-sensitive,
                // so lowercase hex in the key shows pink.
                string strCheckSum = strKey.Substring(strKey.Length - 4);
                string strValPart = strKey.Substring(0, strKey.Length - 4);
                
                byte[] str = System.Text.Encoding.ASCII.GetBytes(strValPart);
                ushort chkSum = checksum16(str, str.Length);
                string strChecksum = chkSum.ToString("X4");
                if (strChecksum == strCheckSum) { mKey.Background = mBrushOk; } 
                else { mKey.Background = mBrushBad; }

            } else if (mKey.Text.Length == 0) {
                // initial content
                mKey.Background = mBrushInitial;
            } else {
                mKey.Background = mBrushBlack;
            }

            // OK is enabled by length alone, whatever colour the checksum gave the key.
            if (mKey.Text.Length >= 19 && mPin.Text.Length >= 5) {
                btnDialogOk.IsEnabled = true;
            } else {
                btnDialogOk.IsEnabled = false;
            }
        }

        /// <summary>
        /// Both return the raw box text; Key still has its spaces, unlike GetKey.
        /// </summary>
        public String Key { get { return mKey.Text; } }
        public String Pin { get { return mPin.Text; } }

        private static ushort checksum16(byte[] addr, int count)
        {
            /* Compute Internet Checksum for "count" bytes
	        *         beginning at location "addr".
	        */
            int sum = 0;
            int i = 0;

            while (count > 1) {
                /*  This is the inner loop */
                int val = addr[i] + 0x100 * addr[i + 1];
                sum += val;
                count -= 2;
                i += 2;
            }
            /*  Add left-over byte, if any */
            if (count > 0) {
                sum += addr[i];
            }
            /*  Fold 32-bit sum to 16 bits */
            while (sum >> 16 != 0) {
                // Adds carries back into the low 16 bits: 0x1FFFF becomes 0xFFFF + 1 = 0x10000,
                // then 0x0000 + 1 = 0x0001.
                sum = (sum & 0xFFFF) + (sum >> 16);
            }

            // ~ flips all 32 bits of the int, and the cast keeps only the low 16.
            return (ushort)~sum;
        }

        private void mKey_PreviewDrop(object sender, DragEventArgs e)
        {

        }
    }
}
