/*
 * A WPF window that binds its own three device flags to its XAML and turns one button into a
 * start/stop toggle, raising parameterless events that outside code subscribes to. The recording
 * state lives only in the button's Content, which is compared with localized strings, so
 * Set_Language must run before any text is assigned. Stop_Record lets callers end a recording
 * through the same click path. Closing never destroys the window: it hides, cancels the close and
 * raises OnHide later through the dispatcher.
 */
using pelroVo.Translation;
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Size = System.Windows.Size;

namespace pelroVo.UI
{
    public partial class UI_Record : Window, INotifyPropertyChanged
    {
        public delegate void RecordHandler();

        /// <summary>
        /// Subscribers are optional; each event is raised with a null-conditional call, so raising
        /// with no handlers does nothing.
        /// </summary>
        public event RecordHandler OnStartRecording;
        public event RecordHandler OnStopRecording;
        public event RecordHandler OnHide;

        private bool mWebcam_Activated;
        private bool mScreen_Activated;
        private bool mMicrophone_Activated;

        public event PropertyChangedEventHandler PropertyChanged;


        //Flags pour les images selon l'etat
        public bool webcam_Activated
        {
            get
            {
                return mWebcam_Activated;
            }
            set
            {
                mWebcam_Activated = value;
                // The name string must match the property name exactly, or bound images in the
                // XAML will not refresh.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("webcam_Activated"));
            }
        }

        public bool screen_Activated
        {
            get
            {
                return mScreen_Activated;
            }
            set
            {
                mScreen_Activated = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("screen_Activated"));
            }
        }

        public bool microphone_Activated
        {
            get
            {
                return mMicrophone_Activated;
            }
            set
            {
                mMicrophone_Activated = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("microphone_Activated"));
            }
        }

        public UI_Record(String pLanguage)
        {
            InitializeComponent();

            // Pointing the DataContext at the window itself lets the XAML bind directly to the
            // three activation flags.
            DataContext = this;

            // Set_Language already assigns the translated texts, so the following call assigns the
            // same values again.
            Set_Language(pLanguage);
            Init_Translation();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove throws when the left button is no longer pressed, so the exception is
                // ignored.
                this.DragMove();
            }
            catch (Exception)
            { }
        }

        private void Init_Translation()
        {
            //Titre de la fenetre
            Title = Strings.UI_RECORDING_TITLE;

            btn_Record.Content = Strings.START;
            btn_Record.Tag = Strings.RECORDING;
        }

        public void Set_Language(String pLanguage)
        {
            // Both cultures of the calling thread are replaced before the texts are reread; an
            // unknown culture name makes the CultureInfo constructor throw.
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(pLanguage);
            Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(pLanguage);

            Init_Translation();
        }

        /// <summary>
        /// Returns the button to its idle text without raising OnStopRecording.
        /// </summary>
        public void Reset_UI()
        {
            btn_Record.Content = Strings.START;
            btn_Record.Tag = Strings.RECORDING;
        }



        public void Init_Selected_Devices(String pAudio_Device, String pScreen_Device, String pVideo_Device)
        {
            // A device equal to Strings.NONE counts as unselected; a null argument throws on
            // Equals. For example, an audio device named "Mic A" sets the tooltip to "Mic A" and
            // the flag to true.
            if (pAudio_Device.Equals(Strings.NONE))
            {
                pnl_microphone.ToolTip = Strings.NO_MICROPHONE_SELECTED;
                microphone_Activated = false;
            }
            else
            {
                pnl_microphone.ToolTip = pAudio_Device;
                microphone_Activated = true;
            }

            if (pScreen_Device.Equals(Strings.NONE))
            {
                pnl_screen.ToolTip = Strings.NO_SCREEN_SELECTED;
                screen_Activated = false;
            }
            else
            {
                pnl_screen.ToolTip = pScreen_Device;
                screen_Activated = true;
            }

            if (pVideo_Device.Equals(Strings.NONE))
            {
                pnl_webcam.ToolTip = Strings.NO_WEBCAM_SELECTED;
                webcam_Activated = false;
            }
            else
            {
                pnl_webcam.ToolTip = pVideo_Device;
                webcam_Activated = true;
            }
        }

        private void btn_Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        //----------------------------------------------------------------------------
        private void btn_Record_Click(object sender, RoutedEventArgs e)
        {
            // The Tag gets the same value in both branches, so only the Content tells the two
            // states apart.
            if (btn_Record.Content.Equals(Strings.START))
            {
                btn_Record.Content = Strings.STOP;
                btn_Record.Tag = Strings.RECORDING;
                RecordStart(new EventArgs());
            }
            else
            {
                // Stop is raised before the text is reset, so handlers still see the button
                // showing STOP.
                RecordStop(new EventArgs());
                btn_Record.Content = Strings.START;
                btn_Record.Tag = Strings.RECORDING;
            }
        }

        public void Stop_Record()
        {
            // Acts only while recording; going through the click handler keeps the event and the
            // text reset in step.
            if (btn_Record.Content.Equals(Strings.STOP))
            {
                btn_Record_Click(btn_Record, new RoutedEventArgs());
            }
        }

        protected virtual void RecordStart(EventArgs e)
        {
            // Handlers run synchronously on the calling thread, and the EventArgs argument is not
            // passed on.
            OnStartRecording?.Invoke();
        }
        protected virtual void RecordStop(EventArgs e)
        {
            OnStopRecording?.Invoke();
        }
        //----------------------------------------------------------------------------

        //----------------------------------------------------------------------------
        private void Window_UI_Record_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Any close, including the close button, lands here; hiding keeps the window instance
            // reusable.
            this.Hide();

            // OnHide is queued at Background priority, so it runs after the dispatcher's
            // higher-priority pending work; the callback must return a value, hence null.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(
                       DispatcherPriority.Background,
                       new DispatcherOperationCallback(delegate
                       {
                           OnHide?.Invoke();

                           return null;
                       }), null);

            e.Cancel = true;
        }
        //----------------------------------------------------------------------------
    }
}
