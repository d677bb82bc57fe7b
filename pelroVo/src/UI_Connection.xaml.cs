/*
 * Runs the login window. It takes a UserContext, fills the fields from its stored e-mail, login
 * and password, and selects the language and access mode. Changing the language or the mode writes
 * to the context and re-runs Init_Translation, which relabels the controls for the current mode.
 * Connect calls Speaker_Connect or Room_Connect on the context, depending on the mode. It maps the
 * integer result to an error message or to a successful close with DialogResult true.
 */
using System;
using System.Windows;
using pelroVo.Models;
using pelroVo.Helpers;
using pelroVo.Translation;
using System.Net.Http;
using System.Windows.Media.Effects;
using System.Windows.Input;
using System.Windows.Controls;

namespace pelroVo
{
    public partial class UI_Connection : Window
    {
        /// <summary>
        /// Read by every handler; language, speaker mode and the connection calls all go through
        /// this context.
        /// </summary>
        private UserContext mUser_Context;

        public UI_Connection(ref UserContext pUserContext)
        {
            InitializeComponent();

            mUser_Context = pUserContext;
            // Speaker access is the default mode, and it must be set before Init_Translation,
            // which reads the checkboxes to choose the field labels.
            chk_Intervenant.IsChecked = true;

            // Any language other than "en-US" selects the French button.
            if (mUser_Context.Language.Equals("en-US"))
                rb_EN.IsChecked = true;
            else
                rb_FR.IsChecked = true;

            Init_Translation();
            Init_Fields();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws InvalidOperationException when the left button is no longer pressed,
            // so the exception is swallowed to keep a stray click from ending the app.
            try
            {
                this.DragMove();
            }
            catch (Exception)
            {
                // Ignore
            }
        }

        private void btn_Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void rb_EN_Click(object sender, RoutedEventArgs e)
        {
            mUser_Context.Language = "en-US";
            Init_Translation();
        }

        private void rb_FR_Click(object sender, RoutedEventArgs e)
        {
            mUser_Context.Language = "fr-FR";
            Init_Translation();
        }

        /// <summary>
        /// The two checkboxes behave like radio buttons: clicking either forces it on and the other
        /// off, so clicking the one already checked leaves it checked.
        /// </summary>
        private void chk_Internvenant_Click(object sender, RoutedEventArgs e)
        {
            chk_Intervenant.IsChecked = true;
            chk_Organisateur.IsChecked = false;
            Init_Translation();
        }

        private void chk_Organisateur_Click(object sender, RoutedEventArgs e)
        {
            chk_Intervenant.IsChecked = false;
            chk_Organisateur.IsChecked = true;
            Init_Translation();
        }

        /// <summary>
        /// Only the credential inputs, the mode checkboxes and Connect are toggled; the language
        /// buttons, the logs checkbox and Close stay usable.
        /// </summary>
        private void Enable_Controls(bool pEnable)
        {
            edt_Email.IsEnabled = pEnable;
            edt_Login.IsEnabled = pEnable;
            edt_Password.IsEnabled = pEnable;
            btn_Connect.IsEnabled = pEnable;
            chk_Organisateur.IsEnabled = pEnable;
            chk_Intervenant.IsEnabled = pEnable;
        }

        /// <summary>
        /// The connect methods return their result directly, so the handler waits for them with the
        /// inputs disabled and a wait cursor set for the whole application.
        /// </summary>
        private void btn_Connect_Click(object sender, RoutedEventArgs e)
        {
            Enable_Controls(false);
            Mouse.OverrideCursor = Cursors.Wait;

            int l_result = -1;
            if (chk_Intervenant.IsChecked.Value)
                l_result = mUser_Context.Speaker_Connect(edt_Email.Text, edt_Login.Text, edt_Password.Password);
            else
                l_result = mUser_Context.Room_Connect(edt_Email.Text, edt_Login.Text, edt_Password.Password);

            // Result codes: -1 means the server could not be reached, 0 means success, and 1 or
            // any other value is treated as bad credentials.
            switch (l_result)
            {
                case -1:
                    MessageBox.Show(UI_Helper.Get_Formatted_String_For_MessageBox(Strings.CONNECTION_ERROR_CHECK_INTERNET_CONNECTION), Strings.ERROR, MessageBoxButton.OK, MessageBoxImage.Error);
                    break;

                case 0:
                    // Stores 1 for speaker and 0 for manager; UI_Event compares this value with
                    // User_Actor.Speaker to decide which events to list.
                    mUser_Context.mSpeakerMode = chk_Intervenant.IsChecked.Value ? 1 : 0;
                    this.DialogResult = true;
                    this.Close();
                    break;

                case 1:
                default:
                    MessageBox.Show(Strings.INVALID_CREDENTIALS, Strings.ERROR, MessageBoxButton.OK, MessageBoxImage.Error);
                    break;
            }

            // Reached after every case, including success, so the global wait cursor is always
            // cleared once the connect call returns.
            Enable_Controls(true);
            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Runs at startup and after each language or mode change; outside production mode the
        /// title gets a " - staging" suffix.
        /// </summary>
        private void Init_Translation()
        {
            // Titre
            Title = Strings.UI_CONNECTION_TITLE + (mUser_Context.isProduction_Mode ? "" : " - staging");

            // Bouttons
            btn_Connect.Content = Strings.SUBMIT;
            // The checkboxes and text boxes get their captions through Tag, and the password box
            // gets its caption through PlaceHolder.
            chk_Intervenant.Tag = Strings.SPEAKER_ACCESS;
            chk_Organisateur.Tag = Strings.MANAGER_ACCESS;
            chk_Logs.Content = Strings.ACTIVATE_LOGS;

            // Textboxes

            if ((Boolean)chk_Organisateur.IsChecked)
            {
                // Manager mode: the first field asks for the manager e-mail and the others for the
                // room's credentials.
                edt_Email.Tag = Strings.EMAIL_MANAGER;
                edt_Login.Tag = Strings.ROOM_LOGIN;
                edt_Password.PlaceHolder = Strings.ROOM_PASSWORD;
            }
            else
            {
                // Speaker mode: the first field asks for the event id, yet its text is still
                // passed as the first argument of Speaker_Connect.
                edt_Email.Tag = Strings.EVENT_ID;
                edt_Login.Tag = Strings.SPEAKER_LOGIN;
                edt_Password.PlaceHolder = Strings.SPEAKER_PASSWORD;
            }

            // Messages d'aide
            SetTooltip(chk_Intervenant, Strings.HINT_SPEAKER_ACCESS);
            SetTooltip(chk_Organisateur, Strings.HINT_MANAGER_ACCESS);
            SetTooltip(rb_FR, Strings.TOOLTIP_FRANCE);
            SetTooltip(rb_EN, Strings.TOOLTIP_ENGLISH);
            SetTooltip(chk_Logs, Strings.TOOLTIP_ACTIVATE_LOGS);
        }

        /// <summary>
        /// Prefills the inputs from the values already held in the context.
        /// </summary>
        private void Init_Fields()
        {
            edt_Email.Text = mUser_Context.mEmail;
            edt_Login.Text = mUser_Context.mLogin;
            edt_Password.Password = mUser_Context.mPassword;
        }

        /// <summary>
        /// Reuses the control's existing ToolTip so that repeated language changes do not stack new
        /// ones; an existing ToolTip value must be a ToolTip object for the cast to succeed.
        /// </summary>
        private void SetTooltip(Control pCtrl, string pTooltip)
        {
            if (pCtrl != null)
            {
                object ctrl_tt = pCtrl.ToolTip;
                if (ctrl_tt == null)
                {
                    ctrl_tt = new ToolTip();
                }
                ((ToolTip)ctrl_tt).Content = pTooltip;
                pCtrl.ToolTip = ctrl_tt;
            }
        }

        private void Window_UI_Connection_Activated(object sender, EventArgs e)
        {
            Activate();
        }
    }
}
