/*
 * Dialog for changing the current user's password. Each edit re-validates the fields and enables
 * OK only when all are filled, the two new passwords match and the new one meets every policy
 * rule; each failing rule's indicator turns red. OK starts the change through DvnState and then
 * polls the service with VtcComms status requests, and each reply's callback decides whether to
 * poll again or close. A DvnState subscription, removed when the window closes, keeps the progress
 * and result lines in step with the login state.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace VdnTray
{
    /// <summary>
    /// Password policy:
    /// Password length is at least 8 characters
    /// Password can not contain username
    /// Password needs to have one of each of the following:
    /// number (0-9), 
    /// non alpha-numeric character (~!@#$%^&*_-+=`|(){}[]:;<>,.?/\)
    /// uppercase letter (A-Z), 
    /// lowercase letter, 
    /// 
    /// Note to validate_input after every character is entered in password field
    /// 
    /// 
    /// </summary>
    public partial class ChangeLoginDialogWindow : Window
    {
        /// <summary>
        /// Counts pass and fail status replies since OK was last pressed and decides how many more
        /// polls are sent. It is reset on each OK so that earlier replies do not count toward a new
        /// attempt.
        /// </summary>
        int StatusCodeCount = 0;
        /// <summary>
        /// Kept in a field so the Closed handler removes exactly the delegate that was added.
        /// </summary>
        PropertyChangedEventHandler mPropertyChangedHandler;

        // Password flags
        private const int PW_LENGTH = 0x01;
        /// <summary>
        /// Like PW_LENGTH above, each flag marks one rule that is still unmet: length, containing
        /// the user name, uppercase, lowercase, digit, special character.
        /// </summary>
        private const int PW_UN = 0x02;
        private const int PW_UP = 0x04;
        private const int PW_LO = 0x08;
        private const int PW_0 = 0x10;
        private const int PW_SP = 0x20;

        Brush mBrushRed = new SolidColorBrush(Colors.Red);
        Brush mBrushBlack = new SolidColorBrush(Colors.Black);
        
        public ChangeLoginDialogWindow()
        {
            InitializeComponent();

            DvnState dvn = (DvnState)Application.Current.FindResource("DvnStateData");

            mPropertyChangedHandler = new PropertyChangedEventHandler(dvn_PropertyChanged);
            dvn.PropertyChanged += mPropertyChangedHandler;
            Closed += (sender, e) => dvn.PropertyChanged -= mPropertyChangedHandler;

            mUser.Content = dvn.UserName;
        }

        /// <summary>
        /// The checks run in priority order: offline first, then sending, login required, password
        /// change required, expiry warning, and finally OK. If none holds, both lines keep their
        /// previous text.
        /// </summary>
        private void dvn_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) 
        {

            DvnState dvn = (DvnState)Application.Current.FindResource("DvnStateData");

            switch (e.PropertyName)
            {
                case "LoginState":
                    {
                        if (!dvn.IsEnabled || !dvn.DsxConnected)
                        {
                            mProgress.Text = "N/A";
                            mResult.Text = "DVN Offline";
                        }
                        else if (dvn.LoginInProgress)
                        {
                            mProgress.Text = "Sending";
                            mResult.Text = dvn.LoginFailedMsg;
                        }
                        else if (dvn.LoginNeeded == true)
                        {
                            mProgress.Text = "Login Required";
                            mResult.Text = dvn.LoginFailedMsg;
                        }
                        else if (dvn.PasswordChangeRequired == true)
                        {
                            mProgress.Text = "Password Change Required";
                            mResult.Text = dvn.LoginFailedMsg;
                        }
                        else if (dvn.IsLoginWarning == true)
                        {
                            mProgress.Text = "Login Expiring Soon";
                            mResult.Text = dvn.LoginFailedMsg;
                        }
                        else if (dvn.LoginPossible == true)
                        {
                            mProgress.Text = "OK";
                            mResult.Text = dvn.LoginFailedMsg;
                        }
                        break;
                    }
            }
        }

        private void edit_textChanged(object sender, RoutedEventArgs e)
        {
            validate_Input();
        }

        // callback for status update
        private void checkChangeStatus(VtcComms sender, string sMsg)
        {
            // Each reply may send the next request, so returning here without one ends the polling
            // chain.
            if (!IsVisible)
            {                                           // closed: ask no more
                return;
            }
            // Replies are matched by lowercased substring. A failure keeps polling while the count
            // is 3 or less. For example, a fourth counted reply that is a failure raises the count
            // to 4 and stops polling without closing, leaving the dialog open for another try.
            if (sMsg.ToLower().Contains("password change failed"))
            {
                mResult.Text = "Password change failed.";
                // asked again a few times, as OK is: the first reply may be the last attempt's
                StatusCodeCount++;
                if (StatusCodeCount <= 3)
                {
                    CheckStatus();
                }
            }
            else if (sMsg.ToLower().Contains("password changed ok"))
            {
                // Success shares the same counter, so with nothing but OK replies the first three
                // each trigger another poll and the fourth closes the dialog.
                StatusCodeCount++;
                if (StatusCodeCount > 3)
                {
                    Close();
                }
                else
                {
                    CheckStatus();
                }
            }
            else
            {
                // Any other reply leaves the count unchanged and polls again, with no limit other
                // than the visibility check above.
                CheckStatus();
            }
        }

        /// <summary>
        /// A new VtcComms is made for each poll, and its reply is handed to checkChangeStatus as
        /// the completion callback.
        /// </summary>
        private void CheckStatus()
        {
            VtcComms status = new VtcComms();
            status.Request = "ch-password-status";
            status.CompletionCallback = checkChangeStatus;
            status.BeginJsonGetResponse();
        }



        /// <summary>
        /// Clears the old result and reply count before starting the change, then sends the first
        /// status poll straight away.
        /// </summary>
        private void btnDialogOk_Click(object sender, RoutedEventArgs e)
        {
            mResult.Text = string.Empty;
            StatusCodeCount = 0;

            DvnState dvn = (DvnState)Application.Current.FindResource("DvnStateData");
            dvn.StartPasswordProcess(mUser.Content.ToString(), mOldPassword.Password, mNewPassword1.Password);

            CheckStatus();
        }

        /// <summary>
        /// Recomputes everything from the current field contents on each edit and keeps no state
        /// between calls.
        /// </summary>
        private void validate_Input()
        {
            bool ready = true;

            // all fields must have chars
            if (mOldPassword.Password.Length <= 0 || mNewPassword1.Password.Length <= 0 || mNewPassword2.Password.Length <= 0 || mUser.Content.ToString().Length <= 0)
            {
                ready = false;
            }


            // validate password 1 and 2 equal
            if (mNewPassword2.Password.Length > 0 && mNewPassword1.Password.Length > 0)
            {
                // A mismatch is flagged only once both new fields have text, so a confirmation
                // typed before the first field is filled is not marked red.
                if (mNewPassword2.Password != mNewPassword1.Password)
                {
                    mPw2Label.Foreground = new SolidColorBrush(Colors.Red);
                    ready = false;
                }
                else
                {
                    mPw2Label.Foreground = new SolidColorBrush(Colors.Black);
                }
            }
            else
            {
                mPw2Label.Foreground = new SolidColorBrush(Colors.Black);
            }
            

            // ValidatePassword returns the set of failing rules; any set bit blocks OK, and each
            // bit colours its own indicator red.
            int res = ValidatePassword(mNewPassword1.Password);
            
            if (res != 0x00) ready = false;

            // light the indicators
            if ((res & PW_LENGTH) != 0) m8.Foreground = mBrushRed; else m8.Foreground = mBrushBlack;
            if ((res & PW_0) != 0) m0.Foreground = mBrushRed; else m0.Foreground = mBrushBlack;
            if ((res & PW_LO) != 0) mLo.Foreground = mBrushRed; else mLo.Foreground = mBrushBlack;
            if ((res & PW_SP) != 0) mSp.Foreground = mBrushRed; else mSp.Foreground = mBrushBlack;
            if ((res & PW_UN) != 0) mUn.Foreground = mBrushRed; else mUn.Foreground = mBrushBlack;
            if ((res & PW_UP) != 0) mUp.Foreground = mBrushRed; else mUp.Foreground = mBrushBlack;

            // enable/disable ok button
            btnDialogOk.IsEnabled = ready;
        }



        /// <summary>
        /// Starts with all six flags set and clears each one as its rule passes, so 0 means
        /// acceptable. With user name bob, Passw0rd! returns 0, while password returns PW_UP | PW_0
        /// | PW_SP, which is 0x34.
        /// </summary>
        private int ValidatePassword(string pw) {
            int res = PW_UP | PW_LO | PW_0 | PW_SP | PW_UN | PW_LENGTH;

            // at least 8 chars
            if (pw.Length >= 8)
                res &= ~PW_LENGTH;

            // check not containing username
            string pwLower = pw.ToLower();
            string username = mUser.Content.ToString().ToLower();
            // An empty user name matches at index 0, so in that case the user name rule never
            // passes.
            int idx = pwLower.IndexOf(username);
            if (idx < 0)
                res &= ~PW_UN;

            // at least one of each
            for (int i = 0; i < pw.Length; i++)
            {
                char c = pw[i];
                // Only ASCII ranges count for the letter and digit rules. For any other character,
                // the whole lowered password is searched for a listed symbol, so a space alone
                // does not clear PW_SP but a listed symbol anywhere does.
                if (c >= '0' && c <= '9') 
                {
                    res &= ~PW_0;
                } 
                else if (c >= 'A' && c <= 'Z') 
                {
                    res &= ~PW_UP;
                } 
                else if (c >= 'a' && c <= 'z') 
                {
                    res &= ~PW_LO;
                }
                else if (pwLower.IndexOfAny("~!@#$%^&*_-+=`|(){}[]:;<>,.?/\\".ToCharArray()) >= 0)
                    res &= ~PW_SP;
            }

            return res;
        }
    }
}
