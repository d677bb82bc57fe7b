using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO;
using System.Windows.Threading;

namespace pelroVo.UI
{
    /// <summary>
    /// Interaction logic for UI_Preview.xaml
    /// </summary>
    public partial class UI_Preview : Window
    {
        /// <summary>
        /// Setting the date retitles the window at once. The time may still be null then, and a
        /// null argument formats as empty text.
        /// </summary>
        public string date
        {
            //Get the property value
            get { return mDate; }

            //Set the property value
            set { mDate = value; Init_Translation(); }
        }

        /// <summary>
        /// Setting the time retitles the window at once, combined with whatever date is set.
        /// </summary>
        public string time
        {
            //Get the property value
            get { return mTime; }

            //Set the property value
            set { mTime = value; Init_Translation(); }
        }

        /// <summary>
        /// Null until the property is set, so the first title built in the constructor has empty
        /// date and time parts.
        /// </summary>
        private string mDate;
        private string mTime;

        /// <summary>
        /// Holds the path only when the file exists, otherwise an empty string. Empty means the
        /// placeholder is shown instead of the video.
        /// </summary>
        private string mSpeaker_Video_File;
        private string mScreen_Video_File;

        /// <summary>
        /// True only while the left button is held on the slider. While true, slider changes seek
        /// both videos and the timer stops overwriting the slider value.
        /// </summary>
        private bool mAdjusting_Video_Position_Slider = false;

        /// <summary>
        /// This is the element whose position and duration drive the slider and time text. It is
        /// the speaker video when present, otherwise the screen video. It is cleared on closing,
        /// and the timer then does nothing.
        /// </summary>
        private MediaElement mMediaElement;

        /// <summary>
        /// A DispatcherTimer ticks on the UI thread, so it may update the slider and text directly.
        /// It ticks every half second and is stopped when the window closes.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer mTimerVideoTime;

        // Initialize a new instance of the UI_Preview class
        public UI_Preview()
        {
            // Initialize the UI_Preview instance
            InitializeComponent();

            // Initialize the Translation instance
            Init_Translation();

            // Initialize the timer instance
            mTimerVideoTime = new System.Windows.Threading.DispatcherTimer();

            // Set the interval of the timer instance
            mTimerVideoTime.Interval = TimeSpan.FromSeconds(.5);

            // Subscribe to the Tick event of the timer instance
            mTimerVideoTime.Tick += new EventHandler(timer_Tick);
        }

        // Handle the MouseLeftButtonDown event of the window
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws if the left button is no longer down. That case is ignored.
            try
            {
                // Move the window to the mouse location
                this.DragMove();
            }
            // Handle the exception
            catch (System.Exception)
            {
                // Do nothing
            }
        }

        // Handle the SizeChanged event of the window
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
        }

        // Handle the Click event of the btn_Close button
        private void btn_Close_Click(object sender, RoutedEventArgs e)
        {
            // Close the window
            this.Close();
        }

        // Handle the Loaded event of the window
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        // Handle the Closing event of the window
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Stop the timer
            mTimerVideoTime.Stop();

            // Set the media element to null
            mMediaElement = null;
        }

        // Initialize the translations of the instance
        private void Init_Translation()
        {
            // Format the title text
            this.Title = String.Format(pelroVo.Translation.Strings.UI_PREVIEW_TITLE, mDate, mTime);
        }

        // Set the values of the instance
        public void SetVideoFile(string pSpeaker_Video_File, string pScreen_Video_File)
        {
            // Check if the speaker file exists
            if(File.Exists(pSpeaker_Video_File))
                mSpeaker_Video_File = pSpeaker_Video_File;
            else
               mSpeaker_Video_File = "";

            // Check if the screen file exists
           if (File.Exists(pScreen_Video_File))
              mScreen_Video_File = pScreen_Video_File;
           else
              mScreen_Video_File = "";

            // Check if the speaker file has value
            if (mSpeaker_Video_File.Length > 0)
            {
                // Check if the media element has source
                if (vid_Speaker.Source != null)
                    vid_Speaker.Stop();

                // Attach the event handler to the media element
                vid_Speaker.MediaOpened += mediaElement_MediaOpened;

                // Detach the event handler from the screen media element
                vid_Screen.MediaOpened -= mediaElement_MediaOpened;

                // Set the speaker media element
                mMediaElement = vid_Speaker;

                // Set the source of the media element
                vid_Speaker.Source = new Uri(mSpeaker_Video_File);

                // Set the visibility of the media element
                bor_No_Webcam.Visibility = Visibility.Hidden;

                // Set the visibility of the media element
                vid_Speaker.Visibility = Visibility.Visible;
            }
            else
            {
                // Set the visibility of the media element
                bor_No_Webcam.Visibility = Visibility.Visible;

                // Set the visibility of the media element
                vid_Speaker.Visibility = Visibility.Hidden;

                // Deactivate the event handler
                vid_Speaker.MediaOpened -= mediaElement_MediaOpened;
            }

            // Check if the screen file has value
            if (mScreen_Video_File.Length > 0)
            {
                // Check if the media element has source
                if(vid_Screen.Source != null)
                    vid_Screen.Stop();

                // Check if the speaker file has value
                if (mSpeaker_Video_File.Length == 0)
                {
                    // Activate the event handler
                    vid_Screen.MediaOpened += mediaElement_MediaOpened;
                    // The screen recording drives the slider and time text only when there is no
                    // webcam recording. MediaOpened is attached only to the driving element, so
                    // the slider maximum comes from that element alone.
                    mMediaElement = vid_Screen;
                }

                // Set the source of the media element
                vid_Screen.Source = new Uri(mScreen_Video_File);

                // Set the visibility of the media element
                bor_No_Screen.Visibility = Visibility.Hidden;

                // Set the visibility of the media element
                vid_Screen.Visibility = Visibility.Visible; 
            }
            else
            {
                // Set the visibility of the media element
                bor_No_Screen.Visibility = Visibility.Visible;

                // Set the visibility of the media element
                vid_Screen.Visibility = Visibility.Hidden;
            }

            // Start the timer
            mTimerVideoTime.Start();

            // Change the opacity of the buttons
            btn_Stop.Opacity = 0.5;
            // Opacity doubles as the enabled state of the buttons. The click handlers treat
            // exactly 0.5 as disabled, so only 0.5 and 1.0 may be assigned. Once files are loaded,
            // only Play is active.
            btn_Pause.Opacity = 0.5;
            btn_Play.Opacity = 1.0;
        }

        // Handle the click event of the play button
        private void btn_Play_Click(object sender, RoutedEventArgs e)
        {
            // Exit the function if the button is disabled
            if (btn_Play.Opacity == 0.5)
                return;

            // Check if the media element has source
            if (vid_Screen.Source != null)
                vid_Screen.Play();

            // Check if the media element has source
            if (vid_Speaker.Source != null)
                vid_Speaker.Play();

            // Change the opacity of the buttons
            btn_Stop.Opacity = 1.0;
            // While playing, Play sits at 0.5. The slider's mouse-up handler reads this to decide
            // whether to resume playback after a drag.
            btn_Pause.Opacity = 1.0;
            btn_Play.Opacity = 0.5;
        }

        // Handle the click event of the pause button
        private void btn_Pause_Click(object sender, RoutedEventArgs e)
        {
            // Exit the function if the button is disabled
            if (btn_Pause.Opacity == 0.5)
                return;

            // Check if the media element has source
            if (vid_Screen.Source != null)
                vid_Screen.Pause();

            // Check if the media element has source
            if (vid_Speaker.Source != null)
                vid_Speaker.Pause();

            // Change the opacity of the buttons
            btn_Stop.Opacity = 0.5;
            // Paused state: Play is active again, so releasing the slider will not restart the
            // videos.
            btn_Pause.Opacity = 0.5;
            btn_Play.Opacity = 1.0;
        }

        // Handle the click event of the stop button
        private void btn_Stop_Click(object sender, RoutedEventArgs e)
        {
            // Exit the function if the button is disabled
            if (btn_Stop.Opacity == 0.5)
                return;

            // Check if the media element has source
            if (vid_Screen.Source != null)
            {
                // Stop rewinds to the start. The Play and Pause that follow leave the element
                // paused at zero rather than stopped, so a later Play resumes from the beginning.
                vid_Screen.Stop();
                vid_Screen.Play();
                vid_Screen.Pause();
            }

            // Check if the media element has source
            if (vid_Speaker.Source != null)
            {
                // Same Stop, Play and Pause sequence as for the screen video, so both recordings
                // rest at zero together.
                vid_Speaker.Stop();
                vid_Speaker.Play();
                vid_Speaker.Pause();
            }

            // Change the opacity of the buttons
            btn_Stop.Opacity = 0.5;
            btn_Pause.Opacity = 0.5;
            btn_Play.Opacity = 1.0;
        }

        // Handle the click event of the beginning button
        private void btn_Beginning_Click(object sender, RoutedEventArgs e)
        {
            // Check if the media element has source
            if (vid_Screen.Source != null)
            {
                // Rewinding changes neither the play state nor the button opacities. The slider
                // follows on the next timer tick.
                vid_Screen.Position = new TimeSpan(0);
            }

            // Check if the media element has source
            if (vid_Speaker.Source != null)
            {
                vid_Speaker.Position = new TimeSpan(0);
            }
        }

        // Handle the MediaOpened event of the media elements
        private void mediaElement_MediaOpened(object sender, RoutedEventArgs e)
        {
            // The sender is the element that had the handler attached, which is the one held in
            // mMediaElement. If the duration is unknown, the slider maximum stays as it was.
            MediaElement _mediaElement = (MediaElement)sender;

            // Check if the duration is not null
            if (_mediaElement.NaturalDuration.HasTimeSpan)
                slr_Video.Maximum = _mediaElement.NaturalDuration.TimeSpan.TotalSeconds;
        }

        // Handle the ValueChanged event of the slider
        private void slr_Video_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Exit the function if the adjustment flag is false
            if (!mAdjusting_Video_Position_Slider)
                return;

            TimeSpan pos;
            // Slider values are seconds, e.g. 90.5 becomes 1 min 30.5 s. A duration under one hour
            // is shown as mm:ss (90 s gives "01:30"); one hour or longer is shown as hh:mm:ss.
            pos = TimeSpan.FromSeconds(slr_Video.Value);

            // Check if the media element has source
            if (vid_Screen.Source != null)
            {
                // Both elements are moved to the same position so the two recordings stay in step.
                vid_Screen.Position = pos;
            }

            // Check if the media element has source
            if (vid_Speaker.Source != null)
            {
                vid_Speaker.Position = pos;
            }

            // Check if the duration is not null
            if (mMediaElement != null && mMediaElement.NaturalDuration.HasTimeSpan)
            {
                // Set the time string of the textbox
                if (mMediaElement.NaturalDuration.TimeSpan.Hours > 0)
                    txt_Time.Text = String.Format("{0} / {1}", pos.ToString(@"hh\:mm\:ss"), mMediaElement.NaturalDuration.TimeSpan.ToString(@"hh\:mm\:ss"));
                else
                    txt_Time.Text = String.Format("{0} / {1}", pos.ToString(@"mm\:ss"), mMediaElement.NaturalDuration.TimeSpan.ToString(@"mm\:ss"));
            }
        }

        // Handle the tick event of the timer
        private void timer_Tick(object sender, EventArgs e)
        {
            // Exit the function if the media element is not defined
            if (mMediaElement == null)
                return;

            // Exit the function if the adjustment flag is true
            if (mAdjusting_Video_Position_Slider)
                return;

            // Set the position of the slider
            slr_Video.Value = mMediaElement.Position.TotalSeconds;

            // Check if the duration is not null
            if (mMediaElement.NaturalDuration.HasTimeSpan)
            {
                // Set the time string of the textbox
                if (mMediaElement.NaturalDuration.TimeSpan.Hours > 0)
                    txt_Time.Text = String.Format("{0} / {1}", mMediaElement.Position.ToString(@"hh\:mm\:ss"), mMediaElement.NaturalDuration.TimeSpan.ToString(@"hh\:mm\:ss"));
                else
                    txt_Time.Text = String.Format("{0} / {1}", mMediaElement.Position.ToString(@"mm\:ss"), mMediaElement.NaturalDuration.TimeSpan.ToString(@"mm\:ss"));
            }
        }

        // Handle the preview mouse button down event of the slider
        private void slr_Video_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Set the value of the adjustment flag
            mAdjusting_Video_Position_Slider = true;

            // Check if the media element has source
            if (vid_Screen.Source != null)
                vid_Screen.Pause();

            // Check if the media element has source
            if (vid_Speaker.Source != null)
                vid_Speaker.Pause();
        }

        // Handle the preview mouse button up event of the slider
        private void slr_Video_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Set the value of the adjustment flag
            mAdjusting_Video_Position_Slider = false;

            // Check if the media element has source
            if (vid_Screen.Source != null && btn_Play.Opacity == 0.5)
                vid_Screen.Play();

            // Check if the media element has source
            if (vid_Speaker.Source != null && btn_Play.Opacity == 0.5)
                vid_Speaker.Play();
        }
    }
}
