/*
 * Drives recording and upload from the main window. Start_Presentation_Recording checks the device
 * combos and makes a fresh record directory. It copies the slides file there on a background
 * worker, starts capture sessions for webcam and screen with the microphone on one of them, and
 * inserts a record row. Stop_Presentation_Recording stops those sessions, writes the slide timings
 * and saves statuses, duration and size. The record dialog's start and stop events call these two.
 * Uploads are queued in mUploadList and run by one Upload_Helper on a task, whose progress events
 * update both lists; mUploading, mRecording and mThumbnailsPath are the shared flags these steps
 * test.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Security.Principal;
using System.Security.Cryptography;
using pelroVo.Controls;
using pelroVo.Helpers;
using pelroVo.Models;
using pelroVo.Basics;
using pelroVo.SQL;
using pelroVo.Translation;
using EntityState = System.Data.Entity.EntityState;
using PRINEVO.Common;
using PRINEVO.Capture;
using PRINEVO.MediaFoundation;
using System.Data.SQLite;
using System.Windows.Controls;
using Newtonsoft.Json;
using System.Windows.Controls.Primitives;
using log4net.Appender;

namespace pelroVo.UI
{
    public partial class UI_Main : Window
    {
        /// <summary>
        /// Progress callback from Upload_Helper: it writes pProgress into the matching row of both
        /// lists. A pRecord_Id of -1 matches by presentation id alone; any other value also needs
        /// selected_Record_Id to match, so when two rows share a presentation, only the one for
        /// that record moves. Example: ("p1", 4, step, 35) updates only the p1 row whose selected
        /// record is 4.
        /// </summary>
        private void Upload_List_OnUploadProgress(string pPresentationId, int pRecord_Id, string pUploadStep, int pProgress)
        {
            // The flag is set again on every progress event, so it reads as set while any upload
            // reports.
            mUploading = true;

            // The presentations list is touched only when no download runs; its
            // presentation_File_Download_Datetime field is reused to hold the upload percentage as
            // text, so 35 becomes "35".
            if (!mDownloading)
            {
                var lst = lst_presentations.ItemsSource as List<List_Presentation>;
                if (lst != null)
                {
                    try
                    {
                        List_Presentation pres;
                        if (pRecord_Id == -1)
                            pres = lst.FirstOrDefault(p => p.presentation_Id == pPresentationId);
                        else
                            pres = lst.FirstOrDefault(p => p.presentation_Id == pPresentationId && p.selected_Record_Id == pRecord_Id);
                        if (pres != null)
                        {
                            // time
                            pres.presentation_File_Download_Datetime = pProgress.ToString();
                        }

                    }
                    catch (Exception ex)
                    {
                        Log_Helper.Error("OnUploadProgress exception",ex);
                    }
                }
            }

            // Exceptions in either list are logged, so one bad row does not stop the callback from
            // reaching the other list.
            var lst_up = lst_uploads.ItemsSource as List<List_Presentation>;
            if (lst_up != null)
            {
                try
                {
                    List_Presentation dr;
                    if (pRecord_Id == -1)
                        dr = lst_up.FirstOrDefault(p => p.presentation_Id == pPresentationId);
                    else
                        dr = lst_up.FirstOrDefault(p => p.presentation_Id == pPresentationId && p.selected_Record_Id == pRecord_Id);
                    if (dr != null)
                    {
                        // A row marked as cancelled is left unchanged. Any other row takes a
                        // changed step or progress, switches to uploading and saves the progress.
                        if ((dr.upload_Step != pUploadStep || dr.upload_Progress != pProgress) && !dr.uploaded.Equals(Strings.CANCELED))
                        {
                            dr.upload_Status = (int)Upload_Status.Uploading;
                            dr.upload_Step = pUploadStep;
                            dr.upload_Progress = pProgress;
                            dr.uploaded = Strings.UPLOADING;
                            Save_Presentation_Upload_Progress(dr.presentation_Id, pProgress);
                        }
                    }

                }
                catch (Exception ex)
                {
                    Log_Helper.Error("OnUploadProgress update upload list exception",ex);
                }
            }
        }

        /// <summary>
        /// Marking the event handled suppresses the radio button's own click handling, so the code
        /// below toggles IsChecked itself and a checked button can be unchecked. During an upload
        /// the click is refused with a message and the state stays as it is.
        /// </summary>
        private void rb_Version_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            if (mUploading)
            {
                Show_Message(Strings.SYSTEM_CURRENTLY_UPLOADING, MessageBoxImage.Error);
            }
            else
            {
                RadioButton rb = (RadioButton)sender;
                // If not checked.
                if (rb.IsChecked == null)
                    rb.IsChecked = true;
                // If currently checked.
                else if (rb.IsChecked == true)
                    rb.IsChecked = false;
                // Else if not currently checked.
                else
                    rb.IsChecked = true;
            }
        }

        private void btn_Preview_Record_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag holds four '?'-separated fields: date, time, speaker video file and
            // screen video file, in that order; fewer than four fields throws at the indexing
            // below. Example: "d?t?a.mp4?b.mp4" sends a.mp4 as speaker and b.mp4 as screen.
            Button button = (Button)e.Source;
            string path = button.Tag.ToString();
            string[] vals = path.Split(new char[] { '?' });
            // One preview dialog is reused while it is visible; once closed, or before the first
            // use, a new one is created and owned by this window.
            if (mPreview_Dlg == null || !mPreview_Dlg.IsVisible)
            {
                mPreview_Dlg = new UI_Preview();
                mPreview_Dlg.Owner = this;
            }
            mPreview_Dlg.date = vals[0];
            mPreview_Dlg.time = vals[1];

            mPreview_Dlg.SetVideoFile(vals[2], vals[3]);
            Log_Helper.Info("btn_Preview_Record_Click Speaker file : " + vals[2] + " Screen file : " + vals[3]);

            mPreview_Dlg.Show();
        }

        private void btn_Show_Records_Click(object sender, RoutedEventArgs e)
        {
            // TrackItem resolves the clicked element to its ListBoxItem in lst_uploads; nothing
            // happens when the click falls outside an item.
            if (TrackItem(e.OriginalSource as DependencyObject, lst_uploads, out Border border, out ListBoxItem myListBoxItem))
            {
                ContentPresenter myContentPresenter = FindVisualChild<ContentPresenter>(myListBoxItem);
                DataTemplate myDataTemplate = myContentPresenter.ContentTemplate;
                // The records sub-list lives in the item's DataTemplate, so it is found by name
                // through the item's ContentPresenter, not as a field of the window.
                ListBox lst_records = (ListBox)myDataTemplate.FindName("lst_records", myContentPresenter);
                lst_records.Visibility =
                    lst_records.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;

                // FindVisualChild returns the first ContentControl inside the button, depth first;
                // the arrow template is swapped only if that control is img_Show_Records, showing
                // "down" when the records are expanded and "up" when collapsed.
                ContentControl cc = FindVisualChild<ContentControl>((Button)sender);
                if (cc.Name == "img_Show_Records")
                {
                    cc.Template = lst_records.Visibility == Visibility.Visible ?
                        (ControlTemplate)FindResource("down") :
                            (ControlTemplate)FindResource("up");
                }
            }
        }
        private void btn_Upload_Click(object sender, RoutedEventArgs e)
        {

            if (TrackItem(e.OriginalSource as DependencyObject, lst_uploads, out Border border, out ListBoxItem myListBoxItem))
            {
                ItemContainerGenerator container = lst_uploads.ItemContainerGenerator;
                // The clicked container's index maps it back to its List_Presentation. A row
                // marked canceled is ignored outright, before the busy check, so no message
                // appears for it.
                var lst_Pres = (List_Presentation)lst_uploads.Items[container.IndexFromContainer(myListBoxItem)];
                if (lst_Pres.uploaded.Equals(Strings.CANCELED))
                {
                    return;
                }

                // Only one upload batch runs at a time: while mUploading is set, the click is
                // refused with a message.
                if (mUploading)
                {
                    Show_Message(Strings.SYSTEM_CURRENTLY_UPLOADING, MessageBoxImage.Error);
                }
                else
                {
                    if (mUploadList == null)
                        mUploadList = new List<List_Presentation>();
                    // Only rows in the upload, new-upload or retry state can start; rows in any
                    // other state ignore the click.
                    if (lst_Pres != null && (lst_Pres.uploaded.Equals(Strings.UPLOAD) || lst_Pres.uploaded.Equals(Strings.NEW_UPLOAD) || lst_Pres.uploaded.Equals(Strings.ERROR_RETRY)))
                    {
                        // on initialise le selected record id ( par defaut -1 )
                        for (int i = 0; i < lst_Pres.records.Count; i++)
                        {
                            if (lst_Pres.records[i].selected)
                            {
                                lst_Pres.selected_Record_Id = lst_Pres.records[i].id;
                                break;
                            }
                        }
                        // Progress restarts at 0. A new upload begins at the first video step,
                        // while a retried row keeps its saved upload_Step.
                        lst_Pres.upload_Progress = 0;
                        if (lst_Pres.uploaded.Equals(Strings.NEW_UPLOAD))
                            lst_Pres.upload_Step = Strings.STEP_VIDEO_1;
                        lst_Pres.uploaded = Strings.UPLOADING;
                        lst_Pres.upload_Status = (int)Upload_Status.Uploading;
                        // The uploading state is stored with the chosen record id before the row
                        // is queued, so the database shows it in progress from the start.
                        Save_Presentation_Upload_Status(lst_Pres.presentation_Id, 0, lst_Pres.upload_Step, lst_Pres.upload_Progress, lst_Pres.upload_Status, lst_Pres.selected_Record_Id);
                        mUploadList.Add(lst_Pres);

                        // The helper is built once and its three events are subscribed once; later
                        // clicks reuse it, so the handlers are not attached twice.
                        if (mUpload == null)
                        {
                            mUpload = new Upload_Helper();
                            mUpload.OnUploadProgress += Upload_List_OnUploadProgress;
                            mUpload.OnUploadingStepTerminated += Upload_List_OnUploadingStepTerminated;
                            mUpload.OnUploadTerminated += Upload_List_OnUploadTerminated;
                        }
                        mUploading = true;
                        // The upload runs on a thread-pool task with the shared mUploadList, the
                        // user's token and the speaker mode. The click returns at once, and
                        // Refresh_Uploads redraws the list with the new state.
                        Task task = Task.Factory.StartNew(() =>
                        {
                            mUpload.Upload(mUploadList, mUser_Context.mJSON_Web_Token, mUser_Context.mSpeakerMode);
                        });
                        Refresh_Uploads();

                    }
                }
            }
        }

        private void lst_uploads_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            Manage_Scroll_Uploads_Buttons(e.Delta);
        }
        private void btn_Scroll_Uploads_Up_Click(object sender, RoutedEventArgs e)
        {
            Manage_Scroll_Uploads_Buttons(80);
        }
        private void btn_Scroll_Uploads_Down_Click(object sender, RoutedEventArgs e)
        {
            Manage_Scroll_Uploads_Buttons(-80);
        }

        /// <summary>
        /// Scrolls sv_Uploads by the given amount and sets the arrow buttons. A positive value
        /// moves up, since it is subtracted from the offset. Wheel events pass their Delta and the
        /// buttons pass plus or minus 80.
        /// </summary>
        private void Manage_Scroll_Uploads_Buttons(int pScroll_Value)
        {
            // si on utilise la molette ou si on clique sur les boutons, on déplace lancement le scroll sinon on fait seulement la gestion de l'affichage des boutons
            if (pScroll_Value != 0)
                sv_Uploads.ScrollToVerticalOffset(sv_Uploads.VerticalOffset - pScroll_Value);
            // Visibility is judged on VerticalOffset minus the scroll value, the offset the scroll
            // is heading to. Example: offset 200 and wheel delta 120 give 80; Up is visible
            // because 80 > 0 and the content can scroll, and Down stays visible while 80 is below
            // ScrollableHeight.
            btn_Scroll_Uploads_Up.Visibility = (sv_Uploads.VerticalOffset - (double)pScroll_Value) > 0 && sv_Uploads.ScrollableHeight > 0 ? Visibility.Visible : Visibility.Hidden;
            btn_Scroll_Uploads_Down.Visibility = sv_Uploads.VerticalOffset - (double)pScroll_Value < sv_Uploads.ScrollableHeight ? Visibility.Visible : Visibility.Hidden;
        }

        #region record functions
        /// <summary>
        /// Raised when the record dialog hides: brings back the main window and re-enables the
        /// inputs that were locked while recording.
        /// </summary>
        private void Dlg_Record_OnHide()
        {
            Show();
            UpdateUserInputsEnability(true);
        }
        /// <summary>
        /// The code treats the last entry of cb_Screen as no screen (see
        /// Start_Presentation_Recording), so a count of two or less means at most one real screen;
        /// only then is the record dialog hidden.
        /// </summary>
        private void Dlg_Record_OnStartRecording()
        {
            // ne sera pas joué en mode dynamique si deux écrans seulement
            if (cb_Screen.Items.Count <= 2)
                mDlg_Record.Hide();
            // Starting the slideshow can throw when one is already running; the error is logged
            // and recording still goes ahead.
            try
            {
                mPresentation_Helper.Start_SlideShow();
            }
            catch (Exception ex)
            {
                Log_Helper.Error("Start_SlideShow failed because already started",ex);
            }
            // If recording could not start, the dialog's controls are reset and, when it was
            // hidden above, it is shown again so the user can retry.
            if (!Start_Presentation_Recording())
            {
                mDlg_Record.Reset_UI();
                if (cb_Screen.Items.Count <= 2)
                    mDlg_Record.Show();
            }
        }
        /// <summary>
        /// Stops capture and saves the record, hides the dialog and closes the slides application
        /// through mPresentation_Helper. It then advances the selection to the next presentation,
        /// and shows the main window last.
        /// </summary>
        private void Dlg_Record_OnStopRecording()
        {
            Stop_Presentation_Recording();
            mDlg_Record.Hide();
            mPresentation_Helper.Close_PowerPoint_App();
            var lst_presentation = lst_presentations.ItemsSource as List<List_Presentation>;
            if (lst_presentation != null)
            {
                try
                {
                    // FindIndex gives -1 when the selected presentation is not in the list, and
                    // that then selects item 0; on the last item nothing changes. Example with
                    // three items: current index 1 selects index 2, while current index 2 stays.
                    int index = lst_presentation.FindIndex(listItem => listItem.presentation_Id == mUser_Context.mSelected_Presentation_Id);
                    if (index < lst_presentations.Items.Count - 1)
                    {
                        // on passe en mode speaker mode pour la suite
                        lst_presentations.SelectedIndex = index + 1;
                        mUser_Context.mSelected_Presentation_Id = ((List_Presentation)lst_presentations.SelectedItem).presentation_Id;
                        // The room in the user context is rebuilt from the newly selected list
                        // item, with the current user id and login.
                        if (mUser_Context.mSelected_Room == null)
                            mUser_Context.mSelected_Room = new Room();
                        mUser_Context.mSelected_Room._id = ((List_Presentation)lst_presentations.SelectedItem).room_Id;
                        mUser_Context.mSelected_Room.user_id = mUser_Context.mUser_Id;
                        mUser_Context.mSelected_Room.name = ((List_Presentation)lst_presentations.SelectedItem).room_Name;
                        mUser_Context.mSelected_Room.login = mUser_Context.mLogin;
                        txt_Room.Text = mUser_Context.mSelected_Room.name;
                        // When the speaker-mode tab is already selected, Load_Speaker_Mode is
                        // called directly; otherwise the tab is only selected.
                        if (!((TabItem)tc_Action.SelectedItem).Name.Equals("tabSpeakerMode"))
                            tc_Action.SelectedItem = tabSpeakerMode;
                        else
                            Load_Speaker_Mode();
                    }
                }
                catch (Exception ex)
                {
                    Log_Helper.Error("Dlg_Record_OnStopRecording error", ex);
                }
            }

            Show();
        }
        /// <summary>
        /// Called by the presentation helper when the slideshow ends, possibly off the UI thread.
        /// The thread culture is set to the user's language first, so localized strings use it. The
        /// record dialog is told to stop and shown again only when the main window is hidden.
        /// </summary>
        private void Presentation_Helper_OnSlideShowEndHandler()
        {
            if (!Thread.CurrentThread.CurrentCulture.Name.Equals(mUser_Context.Language))
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo(mUser_Context.Language);
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(mUser_Context.Language);
            }
            // Dispatcher.Invoke reads IsVisible on the UI thread, so this check works from any
            // calling thread.
            if (!Dispatcher.Invoke(() => IsVisible))
            {

                // Off the UI thread, each step is marshalled with Dispatcher.Invoke, because the
                // windows can only be touched from their own thread; this branch shows only the
                // record dialog again.
                if (!Dispatcher.CheckAccess())
                {
                    Dispatcher.Invoke(new Action<UI_Record>(delegate (UI_Record formInstance)
                    {
                        formInstance.Stop_Record();
                    }), mDlg_Record);
                    if (Dispatcher.Invoke(() => !mDlg_Record.IsVisible && !IsVisible))
                        Dispatcher.Invoke(new Action<UI_Record>(delegate (UI_Record formInstance)
                        {
                            formInstance.Show();
                        }), mDlg_Record);
                }
                else
                {
                    // On the UI thread: after stopping, the record dialog is shown when both
                    // windows are hidden; otherwise the main window is shown if it is still
                    // hidden.
                    mDlg_Record.Stop_Record();
                    if (!mDlg_Record.IsVisible && !IsVisible)
                        mDlg_Record.Show();
                    else if (!IsVisible)
                        Show();
                }

            }
        }

        private void Presentation_Helper_OnNextSlideHandler(int pSlideIndex)
        {
            // A screenshot is saved on each slide change while mThumbnailsPath is set, which is
            // from start until stop. The file name uses mNumDiapo, not pSlideIndex: with mNumDiapo
            // 3 it is Diapositive3.JPG in the thumbnails folder.
            if (mThumbnailsPath != null)
                Save_ScreenShot(Path.Combine(mThumbnailsPath, "Diapositive" + mNumDiapo.ToString() + ".JPG"));
        }

        /// <summary>
        /// Starts a recording and returns whether it began. It returns false without side effects
        /// when no presentation is selected, when a device combo has no selection, or when neither
        /// webcam nor screen is chosen. It also returns false when the directory cannot be created.
        /// Once the directory exists, file copy, capture, the database row and the statuses follow
        /// in that order.
        /// </summary>
        private bool Start_Presentation_Recording()
        {
            if (!Assert_Presentation_Selected())
                return false;
            if (cb_Webcam.SelectedIndex < 0 || cb_Microphone.SelectedIndex < 0 || cb_Screen.SelectedIndex < 0)
            {

                System.Windows.MessageBox
                   .Show(Helpers.UI_Helper.Get_Formatted_String_For_MessageBox(Strings.ENSURE_ALL_INPUTS_FILLED),
                       Strings.WARNING, MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            bool isNewRecord = true;
            string Speaker_Video_File = "";
            string Screen_Video_File = "";
            string Microphone_Name = "";

            // The last entry of each device combo is treated as none: an index below Count - 1
            // takes the combo's text, and the last index leaves the name empty. Example: with
            // three screens at indexes 0 to 2 plus a last entry, index 3 records no screen.
            if (cb_Screen.SelectedIndex > -1 && cb_Screen.SelectedIndex < cb_Screen.Items.Count - 1)
                Screen_Video_File = cb_Screen.Text;
            if (cb_Webcam.SelectedIndex > -1 && cb_Webcam.SelectedIndex < cb_Webcam.Items.Count - 1)
                Speaker_Video_File = cb_Webcam.Text;
            if (cb_Microphone.SelectedIndex > -1 && cb_Microphone.SelectedIndex < cb_Microphone.Items.Count - 1)
                Microphone_Name = cb_Microphone.Text;


            if (Speaker_Video_File.Equals("") && Screen_Video_File.Equals(""))
            {
                System.Windows.MessageBox
                    .Show(Helpers.UI_Helper.Get_Formatted_String_For_MessageBox(Strings.SELECT_WEBCAM_OR_SCREEN),
                        Strings.WARNING, MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            string Screen_File_Name = "presentation.mp4";
            string Speaker_File_Name = "speaker.mp4";
            string lRecordPath = Get_File_Path(Path_Type.Record);
            // on verifie que le repertoire n'existe pas sinon on prends le suivant
            while (Directory.Exists(lRecordPath))
            {
                // The loop ends only once Get_File_Path, called again after each increment of
                // mRecording_Session_Number, returns a path that does not exist, so an earlier
                // session's directory is not written into.
                mRecording_Session_Number++;
                lRecordPath = Get_File_Path(Path_Type.Record);
            }

            // Create directory
            try
            {
                // A failure here is the last exit with false, and nothing has been captured yet.
                Directory.CreateDirectory(lRecordPath);
            }
            catch (Exception ex)
            {
                Log_Helper.Console_Write_Line(ex.Message);
                System.Windows.MessageBox
                    .Show(
                        Helpers.UI_Helper.Get_Formatted_String_For_MessageBox(Strings.UNABLE_TO_CREATE_RECORDING_DIRECTORY),
                        Strings.ERROR, MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            // Copy presentation file
            Save_Presentation_File_Locally(lRecordPath, mCurrent_Presentation_File);
            // A file opened from the disk is not on the site: its upload starts with the slides file
            Execute_Non_Query("UPDATE presentations SET ppt_should_be_uploaded = @p1 WHERE presentation_id = @p0", mUser_Context.mSelected_Presentation_Id, mIs_Local_File ? 1 : 0);

            // Preview capture is stopped and inputs are locked before any capture source is opened
            // for recording.
            Stop_Capture();
            UpdateUserInputsEnability(false);

            // Prepare Microphone capture
            if (!Microphone_Name.Equals(""))
            {
                // The microphone uses its default capture mode and is encoded at 128 kbit/s, 44.1
                // kHz, two channels. It is created here but attached later, to the webcam session
                // or, without a webcam, to the screen session.
                mMicrophone_Source = new MFAudioCaptureSource();
                AudioCaptureDeviceDescriptor audioCaptureDeviceDescriptor =
                    (AudioCaptureDeviceDescriptor)cb_Microphone.SelectedItem;

                AudioCaptureMode audioCaptureMode =
                    audioCaptureDeviceDescriptor
                        .CaptureModes[audioCaptureDeviceDescriptor.DefaultCaptureMode];

                mMicrophone_Source.SetCaptureMode(
                    ((AudioCaptureDeviceDescriptor)cb_Microphone.SelectedItem).DeviceId,
                    audioCaptureMode);

                mMicrophone_Source.SetCaptureDevice(((AudioCaptureDeviceDescriptor)cb_Microphone.SelectedItem).DeviceId,
                    new AudioCaptureAdditionalParameters()
                    {
                        Volume = 1f
                    });

                mMicrophone_Source.Bitrate = 128000;
                mMicrophone_Source.SampleRate = 44100;
                mMicrophone_Source.Channels = 2;
                mMicrophone_Source.AddRef(); // as the pointer was liberated in the capture mode object, we should re-AddRef to be able to liberate it later
            }

            // Prepare Webcam capture
            if (!Speaker_Video_File.Equals(""))
            {
                Log_Helper.Info("Speaker webcam selected: " + Speaker_Video_File);

                // The webcam source object is kept between recordings and created only when
                // missing.
                if (mWebcam_Source == null)
                    mWebcam_Source = new MFVideoCaptureSource();
                mWebcam_Source.SetSource(VideoSourceKind.Webcam,
                    ((VideoCaptureDeviceDescriptor)cb_Webcam.SelectedItem).DeviceId);

                // A chosen webcam format sets the capture size, and large sizes are then capped:
                // 16:9 wider than 1280 becomes 1280x720, any other ratio wider than 1024 becomes
                // 1024x768. Example: 1920x1080 gives 1280x720, 1600x1200 gives 1024x768, and
                // 640x480 stays. Without a chosen format the source keeps the Width and Height it
                // already has.
                if (cb_Webcam_Params.SelectedIndex >= 0)
                {
                    VideoCaptureDeviceDescriptor videoCaptureDeviceDescriptor =
                        (VideoCaptureDeviceDescriptor)cb_Webcam.SelectedItem;

                    VideoCaptureMode videoCaptureMode = videoCaptureDeviceDescriptor
                        .CaptureModes[cb_Webcam_Params.SelectedIndex];

                    mWebcam_Source.SetCaptureMode(VideoSourceKind.Webcam,
                        videoCaptureDeviceDescriptor.DeviceId,
                        videoCaptureMode);
                    mWebcam_Source.Width = videoCaptureMode.Width;
                    mWebcam_Source.Height = videoCaptureMode.Height;
                    // pour éviter le crash si le format n'est pas bon
                    if (mWebcam_Source.Height / (float)mWebcam_Source.Width == (1080f / 1920f))
                    {
                        //HD
                        if (mWebcam_Source.Width > 1280)
                        {
                            mWebcam_Source.Width = 1280;
                            mWebcam_Source.Height = 720;
                        }
                    }
                    else
                    {
                        if (mWebcam_Source.Width > 1024)
                        {
                            mWebcam_Source.Width = 1024;
                            mWebcam_Source.Height = 768;
                        }
                    }
                }

                // Both videos use H.264 at 1 Mbit/s with a keyframe every 30 frames, with profile
                // and level left undefined.
                mWebcam_Source.Codec = Codec.H264;
                mWebcam_Source.Bitrate = 1000000;
                mWebcam_Source.KeyframeInterval = 30;
                mWebcam_Source.Profile = PRINEVO.H264.ProfilesAndLevels.Undefined;
                mWebcam_Source.Level = PRINEVO.H264.ProfilesAndLevels.Undefined;

                mWebcam_Source.AddRef(); // as the pointer was liberated in the capture mode object, we should re-AddRef to be able to liberate it later

                PRINEVO.Media.IMediaSink webcamSink;
                // The webcam video, with the microphone track when one is chosen, goes to
                // speaker.mp4 in the record directory; this session starts at once, before the
                // screen session is set up.
                webcamSink = new PRINEVO.MediaFoundation.FileSink() { Uri = Path.Combine(lRecordPath, Speaker_File_Name) };

                mWebcam_Session = new PRINEVO.Media.MediaSession();
                mWebcam_Session.AddSource(mWebcam_Source);
                if (mMicrophone_Source != null)
                    mWebcam_Session.AddSource(mMicrophone_Source);
                mWebcam_Session.AddSink(webcamSink);
                mWebcam_Session.Error += Webcam_Session_Error;
                mWebcam_Session.Start();
            }
            else
            {
                // An empty file name is stored in the record when no webcam is captured.
                Speaker_File_Name = "";
                Log_Helper.Info("No speaker webcam selected");
            }

            // Prepare Screen capture
            if (!Screen_Video_File.Equals(""))
            {
                Log_Helper.Info("Screen selected: " + Screen_Video_File);

                // cb_Screen's index picks from Screen.AllScreens, so the combo must list screens
                // in that same order.
                System.Windows.Forms.Screen selectedScreen = System.Windows.Forms.Screen.AllScreens[cb_Screen.SelectedIndex];

                // The whole screen bounds are captured at 30 fps, and the output size is capped by
                // the same rule as the webcam. A 2560x1440 screen is encoded at 1280x720, and a
                // 1280x1024 screen at 1024x768.
                VideoCaptureMode videoCaptureMode = new VideoCaptureMode()
                {

                    Region = new PRINEVO.Common.Rect()
                    {
                        Left = selectedScreen.Bounds.Left,
                        Top = selectedScreen.Bounds.Top,
                        Right = selectedScreen.Bounds.Right,
                        Bottom = selectedScreen.Bounds.Bottom
                    },
                    Framerate = 30
                };
                int largeur = selectedScreen.Bounds.Width;
                int hauteur = selectedScreen.Bounds.Height;
                if (selectedScreen.Bounds.Height / (float)selectedScreen.Bounds.Width == (1080f / 1920f))
                {
                    //HD
                    if (largeur > 1280)
                    {
                        largeur = 1280;
                        hauteur = 720;
                    }
                }
                else
                {
                    if (largeur > 1024)
                    {
                        largeur = 1024;
                        hauteur = 768;
                    }
                }


                if (mScreen_Source == null)
                    mScreen_Source = new MFVideoCaptureSource();
                mScreen_Source.SetCaptureMode(VideoSourceKind.Desktop, selectedScreen.DeviceName, videoCaptureMode);
                VideoSourceAdditionalParameters videoSourceAdditionalParameters = new VideoSourceAdditionalParameters()
                {
                    ZOrder = 0,
                    Location = new PRINEVO.Common.Rect(0, 0, largeur, hauteur)
                };

                mScreen_Source.SetSource(VideoSourceKind.Desktop, selectedScreen.DeviceName,
                    videoSourceAdditionalParameters);

                mScreen_Source.Codec = Codec.H264;
                mScreen_Source.Bitrate = 1000000;
                mScreen_Source.KeyframeInterval = 30;
                mScreen_Source.Profile = PRINEVO.H264.ProfilesAndLevels.Undefined;
                mScreen_Source.Level = PRINEVO.H264.ProfilesAndLevels.Undefined;

                mScreen_Source.Width = largeur;
                mScreen_Source.Height = hauteur;
                mScreen_Source.AddRef(); // as the pointer was liberated in the capture mode object, we should re-AddRef to be able to liberate it later

                PRINEVO.Media.IMediaSink screenSink = new PRINEVO.MediaFoundation.FileSink() { Uri = Path.Combine(lRecordPath, Screen_File_Name) };
                mScreen_Session = new PRINEVO.Media.MediaSession();
                mScreen_Session.AddSource(mScreen_Source);
                // The microphone goes into the screen file only when no webcam is recorded.
                // Otherwise it has already been added to the webcam session, and the screen file
                // has no audio track.
                if (Speaker_Video_File.Equals("") && mMicrophone_Source != null) // fusion audio et video dans un seul fichier mp4
                    mScreen_Session.AddSource(mMicrophone_Source);
                mScreen_Session.AddSink(screenSink);
                mScreen_Session.Error += Screen_Session_Error;
                mScreen_Session.Start();
            }
            else
            {
                // An empty file name is stored in the record when no screen is captured.
                Screen_File_Name = "";
                Log_Helper.Info("No screen selected");
            }
            // Slide numbering restarts at 1 and the timing list is cleared below, so the
            // timings.json written at stop covers this session only.
            mNumDiapo = 1;

            try
            {
                ntfi_Recording.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                Log_Helper.Error("ntfi_Recording setting error",ex);
            }
            // mRecording is set only after the sessions have started; Stop_Presentation_Recording
            // does nothing while it is false.
            mRecording = true;
            mRecordingStartDate = DateTime.Now;
            mTimings.Clear();
            mThumbnailsPath = Get_File_Path(Path_Type.Slides);

            // isNewRecord is always true here, so every recording inserts a new record row, and
            // the id returned by the insert is kept on mCurrent_Record for the stop step.
            if (isNewRecord)
            {
                mCurrent_Record = new Record
                {
                    event_Id = mUser_Context.mSelected_Event._id,
                    room_Id = mUser_Context.mSelected_Room._id,
                    presentation_Id = mUser_Context.mSelected_Presentation_Id,
                    local_Path = lRecordPath,
                    presentation_File = Path.GetFileName(mCurrent_Presentation_File),
                    presentation_Video_File = Screen_File_Name,
                    speaker_Video_File = Speaker_File_Name,
                    timings_File = "timings.json",
                };
                mCurrent_Record.id = (int)Utils.Insert_Or_Update_Record(mDb_Context.Database.Connection as SQLiteConnection, mCurrent_Record);
                Log_Helper.Info("Create record # " + mCurrent_Record.id.ToString() + " in database");
            }
            // The first slide's screenshot is taken right away, and the status becomes recording
            // both locally and through Upload_Helper.Change_Status with the user's token.
            Presentation_Helper_OnNextSlideHandler(1);
            Save_Presentation_Status(mUser_Context.mSelected_Presentation_Id, "recording");
            Upload_Helper.Change_Status(mUser_Context.mSelected_Presentation_Id, "recording", mUser_Context.mJSON_Web_Token,mUser_Context.mSpeakerMode);
            return true;
        }

        /// <summary>
        /// Raised by the webcam session when streaming fails; the message is marshalled to the UI
        /// thread with Dispatcher.Invoke, and the recording state is left as it is.
        /// </summary>
        private void Webcam_Session_Error(object sender, PRINEVO.Media.ErrorEventArgs e)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                string text = string.Format("Webcam streaming has been stopped:\n\n{0}", e.ErrorDescription);

                Show_Message(text, MessageBoxImage.Error);
            }));
        }

        /// <summary>
        /// Counterpart of the webcam handler for the screen session; only the text of the message
        /// differs.
        /// </summary>
        private void Screen_Session_Error(object sender, PRINEVO.Media.ErrorEventArgs e)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                string text = string.Format("Screen streaming has been stopped:\n\n{0}", e.ErrorDescription);

                Show_Message(text, MessageBoxImage.Error);
            }));
        }
        private void Stop_Presentation_Recording()
        {
            // Ends a recording; it returns at once when none is running, so a second call does
            // nothing.
            if (!mRecording) return;
            Log_Helper.Info("Stop_Presentation_Recording starts");
            if (mScreen_Session != null)
                mScreen_Session.Stop();

            if (mWebcam_Session != null)
                mWebcam_Session.Stop();

            Stop_Capture();

            Log_Helper.Info("Saving timings file");
            // Enregistrement du fichier des timings
            JsonSerializer serializer = new JsonSerializer();
            // Get_File_Path(Record) must give the same directory as at start, so
            // mRecording_Session_Number must not change between start and stop. The file holds
            // mTimings as JSON and replaces any existing timings.json.
            using (StreamWriter sw = new StreamWriter(Path.Combine(Get_File_Path(Path_Type.Record), "timings.json")))
            using (JsonWriter writer = new JsonTextWriter(sw))
            {
                serializer.Serialize(writer, mTimings);
            }


            // Clearing mThumbnailsPath stops further slide changes from taking screenshots.
            mRecording = false;
            mThumbnailsPath = null;
            UpdateUserInputsEnability(true);

            // The window is restored from a minimized state and brought to the front once
            // recording ends.
            WindowState = WindowState.Normal;
            Activate();

            try
            {
                ntfi_Recording.Visibility = Visibility.Hidden;
                ntfi_Recording.Icon = null;
            }
            catch (Exception ex)
            {
                Log_Helper.Error("ntfi_Recording hide error",ex);
            }
            // si l'utilisateur ferme l'application pendant la sauvegarde de la durée de l'enregistrement
            // on mettra le statut en tant qu'enregistrement mais avec cette fonction, on sera sur
            // de mettre le statut en tant que enregistrement reussi .
            Save_Presentation_Status(mUser_Context.mSelected_Presentation_Id, "video-recorded");
            // The upload state is reset for the new record: step empty and progress -1, tied to
            // mCurrent_Record.id.
            Save_Presentation_Upload_Status(mUser_Context.mSelected_Presentation_Id, 0, "", -1, 0, mCurrent_Record.id);
            Upload_Helper.Change_Status(mUser_Context.mSelected_Presentation_Id, "video-recorded", mUser_Context.mJSON_Web_Token,mUser_Context.mSpeakerMode);
            // Duration and directory size are computed on background tasks, so this method returns
            // before they are stored.
            Save_Video_Length_Async(mCurrent_Record == null ? -1 : mCurrent_Record.id);
            Save_Directory_Size_Async(mCurrent_Record.id);
            // Preview restarts, and a pending device refresh is run by raising the refresh
            // button's Click event, which reuses that button's handler.
            Start_Video_And_Audio_Preview(true);
            if (mShould_Refresh_devices)
                btn_Refresh_Devices.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Log_Helper.Info("Stop_Presentation_Recording ends");

        }

        /// <summary>
        /// Copies the slides file into the record directory under its own file name, on the
        /// thrd_File_Copy worker. RunWorkerAsync throws InvalidOperationException while that worker
        /// is still busy.
        /// </summary>
        private void Save_Presentation_File_Locally(string pBase_Path, string pDistant_File)
        {
            var lCopyIno = new CopyInfo
            {
                mPresentation_Id = mUser_Context.mSelected_Presentation_Id,
                mFichierOrigine = pDistant_File,
                mFichierDestination = Path.Combine(pBase_Path, Path.GetFileName(pDistant_File))
            };
            thrd_File_Copy.RunWorkerAsync(lCopyIno);
        }

        /// <summary>
        /// Runs on the worker thread. It names the thread once for the logs, skips the copy when
        /// source and destination are the same path, and overwrites an existing destination. An
        /// exception here reaches the completed handler as e.Error.
        /// </summary>
        private void thrd_File_Copy_DoWork(object sender, DoWorkEventArgs e)
        {
            if (Thread.CurrentThread.Name is null)
            {
                Thread.CurrentThread.Name = "thrd_File_Copy";
            }

            Log_Helper.Debug("copy presentation file starts");
            var lCopyIno = (CopyInfo)e.Argument;
            if (!lCopyIno.mFichierOrigine.Equals(lCopyIno.mFichierDestination))
            {
                System.Diagnostics.Debug.WriteLine("Début de copie: " + DateTime.Now.ToString("dd/MM/yyyy hh:mm:ss"));
                File.Copy(lCopyIno.mFichierOrigine, lCopyIno.mFichierDestination, true);
                System.Diagnostics.Debug.WriteLine("Fin de copie: " + DateTime.Now.ToString("dd/MM/yyyy hh:mm:ss"));
            }
            // The CopyInfo is passed on as the result, so the completed handler knows which
            // presentation and path to save.
            e.Result = lCopyIno;
            Log_Helper.Debug("copy presentation file ends");
        }

        /// <summary>
        /// Only a successful copy stores the local path and marks the matching presentation row as
        /// loaded; after a failure nothing changes.
        /// </summary>
        private void thrd_File_Copy_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                var lCopyInfo = (CopyInfo)e.Result;
                Save_Presentation_Local_File_Path(lCopyInfo.mPresentation_Id, lCopyInfo.mFichierDestination);
                try
                {
                    var lst_list_presentation = lst_presentations.ItemsSource as List<List_Presentation>;
                    if (lst_list_presentation != null)
                    {
                        var lIndex = lst_list_presentation.Find(listItem => listItem.presentation_Id == lCopyInfo.mPresentation_Id);
                        if (lIndex != null)
                        {
                            lIndex.file_Status = Strings.FILE_LOADED;
                        }
                    }
                }
                catch(Exception ex)
                {
                    Log_Helper.Error("copy presentation file error",ex);
                }
            }

        }

        /// <summary>
        /// Computes and saves the record's duration on a task. Utils reports a failure through the
        /// callback as error text, which is shown on the UI thread. The default of -1 is passed
        /// when there is no current record.
        /// </summary>
        private void Save_Video_Length_Async(int pRecord_id = -1)
        {
            var lCurr_Record_Id = pRecord_id;
            var that = this;
            Task.Run(()
                    => Utils.Save_Record_Duration((SQLiteConnection)mDb_Context.Database.Connection, lCurr_Record_Id, (error) =>
                    {
                        if (error != null)
                        {
                            that.Dispatcher.Invoke(delegate
                            {
                                that.Show_Message(error, MessageBoxImage.Error);
                            });
                        }
                    })
                );
        }

        /// <summary>
        /// Saves the directory size on a task; no result or error comes back here.
        /// </summary>
        private void Save_Directory_Size_Async(int pRecord_id = -1)
        {
            var lRecord_Id = pRecord_id;
            Task.Run(() => Utils.Save_Record_Directory_Size((SQLiteConnection)mDb_Context.Database.Connection, lRecord_Id));
        }

        /// <summary>
        /// Depth-first, pre-order search of the visual tree: each child is tested before its own
        /// children, so the first match in tree order wins, and null is returned when nothing
        /// matches. Example: for a button holding a Grid with two ContentControls, the first one is
        /// returned.
        /// </summary>
        private childItem FindVisualChild<childItem>(DependencyObject obj) where childItem : DependencyObject
        {
            for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(obj, i);
                if (child is childItem item)
                {
                    return item;
                }
                var childOfChild = FindVisualChild<childItem>(child);
                if (childOfChild != null)
                    return childOfChild;
            }
            return null;
        }

        #endregion
    }
}
