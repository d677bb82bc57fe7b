/*
 * Builds the main window's state and runs its startup in order. It signs the user in and opens the
 * local SQLite database. It then stores the events, presentations and speakers received at sign-in
 * and lets the user choose an event. Last, it fills the lists and devices and starts a background
 * refresh and a clock thread. Each Save_ method runs one parameterised UPDATE through
 * Execute_Non_Query on the context's connection. Screenshots, VU levels and device changes can
 * arrive off the UI thread and are passed to the dispatcher. Closing, once confirmed, stops
 * recording, presentation, downloads and capture. Closed disposes the database and, on logout,
 * restarts the program with the same arguments.
 */
using pelroVo.Basics;
using pelroVo.Helpers;
using pelroVo.Models;
using pelroVo.SQL;
using pelroVo.Translation;
using PRINEVO.Capture;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace pelroVo.UI
{
    /// <summary>
    /// Logique d'interaction pour UI_Main.xaml : champs, démarrage et enregistrements en base
    /// </summary>
    public partial class UI_Main : Window
    {
        #region Fields
        private UserContext mUser_Context;
        private DatabaseContext mDb_Context;

        private bool mDownloading = false;
        // Les téléchargements ne partent qu'après un clic sur btn_Download_New_Presentation_Files
        private bool mCan_Download_PPT = false;
        private bool mUploading = false;
        /// <summary>
        /// True during a recording; device changes are only flagged meanwhile.
        /// </summary>
        private bool mRecording = false;
        private bool mAudioPreview = false;
        private bool mCan_Create_Previews = false;
        private bool mIs_Local_File = false;
        /// <summary>
        /// Set when devices changed during a recording, so they are read again once it stops.
        /// </summary>
        private bool mShould_Refresh_devices = false;
        private bool mUse_DirectShow = false;
        private bool mShowDateTime = false;
        private bool mLogout = false;

        private int mRecording_Session_Number = 1;
        /// <summary>
        /// Number of the next slide screenshot; Save_ScreenShot increments it after each successful
        /// capture.
        /// </summary>
        private int mNumDiapo = 1;
        private string mCurrent_Presentation_File = "";
        private string mThumbnailsPath = null;
        private Record mCurrent_Record;
        /// <summary>
        /// Reference time for the seconds stored in mTimings.
        /// </summary>
        private DateTime mRecordingStartDate;
        /// <summary>
        /// One entry per slide screenshot, with its file and its seconds since mRecordingStartDate.
        /// </summary>
        private List<Thumbnail> mTimings = new List<Thumbnail>();
        /// <summary>
        /// Avatars by speaker ID, only changed on the UI thread in
        /// Avatar_Helper_OnDownloadFinished.
        /// </summary>
        private List<KeyValuePair<string, BitmapImage>> mAvatarList = new List<KeyValuePair<string, BitmapImage>>();

        private Download_Helper mDownload_PPT;
        private Upload_Helper mUpload;
        private List<List_Presentation> mUploadList;
        private UI_Record mDlg_Record;
        private UI_Preview mPreview_Dlg;
        private pelroVo.Helpers.Presentation_Helper mPresentation_Helper;
        private Recording_Settings mRecording_Settings;

        private MFVideoCaptureSource mWebcam_Source;
        private MFVideoCaptureSource mScreen_Source;
        private MFAudioCaptureSource mMicrophone_Source;
        private PRINEVO.Media.MediaSession mWebcam_Session;
        private PRINEVO.Media.MediaSession mScreen_Session;
        private WasapiMonitor mMic_Meter;

        private BackgroundWorker thrd_File_Copy;
        private BackgroundWorker mBgw_Refresh_Presentations;

        public event RefreshPresentationsFromSiteTerminatedHandler OnRefreshPresentationsFromSiteTerminated;

        /// <summary>
        /// Each of these three properties reads and writes a dependency property, so bindings in
        /// the XAML see every change.
        /// </summary>
        public string previous_Presentation_Image
        {
            get => (string)GetValue(previous_Presentation_ImageProperty);
            set => SetValue(previous_Presentation_ImageProperty, value);
        }
        public string current_Presentation_Image
        {
            get => (string)GetValue(current_Presentation_ImageProperty);
            set => SetValue(current_Presentation_ImageProperty, value);
        }
        public string next_Presentation_Image
        {
            get => (string)GetValue(next_Presentation_ImageProperty);
            set => SetValue(next_Presentation_ImageProperty, value);
        }
        #endregion

        #region Start
        public UI_Main()
        {
            InitializeComponent();

            // Both workers are set up before the sign-in dialog; the refresh worker supports
            // cancellation so Closing can stop it.
            thrd_File_Copy = new BackgroundWorker();
            thrd_File_Copy.DoWork += thrd_File_Copy_DoWork;
            thrd_File_Copy.RunWorkerCompleted += thrd_File_Copy_RunWorkerCompleted;
            mBgw_Refresh_Presentations = new BackgroundWorker { WorkerSupportsCancellation = true };
            mBgw_Refresh_Presentations.DoWork += Bgw_refresh_presentation_from_site_DoWork;

            // Production sauf si le programme est lancé avec -staging
            mUser_Context = new UserContext(DateTime.Now, !App.Args.Contains("-staging"));

            // Connexion (intervenant ou gestionnaire de salle)
            var lDlg_Connection = new UI_Connection(ref mUser_Context);
            // A cancelled sign-in shuts the application down and returns before any database is
            // opened, so the window is never filled.
            if (lDlg_Connection.ShowDialog() != true)
            {
                Application.Current.Shutdown();
                return;
            }
            // Logging follows the checkbox of the sign-in dialog, read after the dialog closed.
            Log_Helper.Activate(lDlg_Connection.chk_Logs.IsChecked == true);

            // Base locale (tables créées par DatabaseContext) dans le dossier de données de l'utilisateur
            mDb_Context = new DatabaseContext(Path.Combine(mUser_Context.mBaseFolderPath, "pelroVo.db"));
            // The context wraps a SQLiteConnection it owns, so the cast holds; the inserts below
            // run on that connection directly.
            var lConnection = (SQLiteConnection)mDb_Context.Database.Connection;

            // Les événements, présentations et intervenants reçus à la connexion sont enregistrés
            // avant le choix de l'événement, qui lit les présentations de la salle en base
            foreach (Event lEvent in mUser_Context.mEvents)
                Utils.Insert_Or_Upadate_Event(lConnection, lEvent);
            foreach (Presentation lPresentation in mUser_Context.mPresentations)
                Utils.Insert_Or_Upadate_Presentation(lConnection, lPresentation);
            foreach (Speaker lSpeaker in mUser_Context.mSpeakers)
                Utils.Insert_Or_Upadate_Speaker(lConnection, lSpeaker);
            // Crée les salles manquantes puis renomme les dossiers selon les identifiants de la base
            Rename_Directories();

            // The event dialog gets the same user context and database, which now hold what was
            // stored above.
            var lDlg_Event = new UI_Event(ref mUser_Context, ref mDb_Context);
            if (lDlg_Event.ShowDialog() != true)
            {
                // Cancelling the event choice also shuts the application down before the window is
                // filled.
                Application.Current.Shutdown();
                return;
            }

            Load_Avatars();
            Init_Translation();
            // Init_Devices déclenche les SelectionChanged des listes : pas de prévisualisation avant la fin
            mCan_Create_Previews = false;
            Init_Devices();
            mCan_Create_Previews = true;
            // The stored presentations and uploads are shown before the background refresh from
            // the site starts.
            Load_Presentations(true, true);
            Refresh_Uploads();

            // The completion handler is subscribed before the worker starts; the parameters give
            // the worker the user context, the worker itself and the speaker mode.
            OnRefreshPresentationsFromSiteTerminated += RefreshPresentationsFromSiteHandler;
            mBgw_Refresh_Presentations.RunWorkerAsync(new RefreshPresentationsFromSiteParams
            {
                user_Context = mUser_Context,
                parent_Thread = mBgw_Refresh_Presentations,
                speaker_Mode = mUser_Context.mSpeakerMode
            });

            // The flag is set before the clock thread starts and cleared in Closing; as a
            // background thread, it does not keep the process alive.
            mShowDateTime = true;
            new Thread(ShowDatetime) { IsBackground = true }.Start();
        }

        private void Load_Avatars()
        {
            // The helper is not kept; each downloaded avatar comes back through
            // OnDownloadFinished.
            var lAvatar_Helper = new Avatar_Helper();
            lAvatar_Helper.OnDownloadFinished += Avatar_Helper_OnDownloadFinished;
            lAvatar_Helper.Download_Avatars(mUser_Context.mSpeakers, mUser_Context.mJSON_Web_Token, mUser_Context.mSpeakerMode);
        }

        /// <summary>
        /// Appelée par le thread du téléchargement : l'image est gelée puis ajoutée sur le thread de la fenêtre
        /// </summary>
        private void Avatar_Helper_OnDownloadFinished(string pId, System.Drawing.Bitmap pBitmap, MemoryStream pMemoryStream)
        {
            // OnLoad reads the whole stream during EndInit, and Freeze makes the image usable on
            // the UI thread although it was built on the download thread.
            var lAvatar = new BitmapImage();
            lAvatar.BeginInit();
            lAvatar.CacheOption = BitmapCacheOption.OnLoad;
            lAvatar.StreamSource = pMemoryStream;
            lAvatar.EndInit();
            lAvatar.Freeze();
            // The list and the items are changed only on the UI thread; BeginInvoke does not wait,
            // so the download thread goes on at once.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                mAvatarList.Add(new KeyValuePair<string, BitmapImage>(pId, lAvatar));
                // Les listes déjà affichées prennent l'avatar sans attendre le prochain rechargement
                foreach (var lList in new[] { lst_presentations.ItemsSource, lst_uploads.ItemsSource }.OfType<List<List_Presentation>>())
                    foreach (var lPres in lList.Where(x => x.speaker_Id == pId))
                        lPres.speaker_Avatar = lAvatar;
            }));
        }

        private void Init_Translation()
        {
            Title = Strings.UI_MAIN_TITLE + (mUser_Context.isProduction_Mode ? "" : " - staging");
            tabPresentations.Header = Strings.TAB_PRESENTATIONS_TITLE;
            tabSpeakerMode.Header = Strings.TAB_SPEAKER_MODE_TITLE;
            tabUploads.Header = Strings.TAB_UPLOADS_TITLE;
            tabSettings.Header = Strings.TAB_SETTINGS_TITLE;
            // The mode button starts with the label that btn_Mode_Click shows while the
            // presentations tab is selected.
            btn_Mode.Content = Strings.TAB_SPEAKER_MODE_TITLE;
            btn_Logout.Content = Strings.LOGOUT;
            btn_Support.Content = Strings.SUPPORT;

            // Présentations
            txt_Loaded_Files.Text = Strings.LOADED_FILES;
            btn_Download_New_Presentation_Files.Content = Strings.DOWNLOAD_NEW_PPT_FILES;
            btn_Refresh_Presentations.Content = Strings.RELOAD_PRESENTATIONS;
            btn_Refresh_Presentations.ToolTip = Strings.TOOLTIP_REFRESH_PRESENTATIONS;
            txt_Col_Pres_Presentation.Text = Strings.COL_PRES_PRESENTATION_TITLE;
            txt_Col_Pres_Speaker.Text = Strings.COL_PRES_SPEAKER_TITLE;
            txt_Col_Pres_Date.Text = Strings.COL_PRES_DATE_TITLE;
            txt_Col_Pres_Time.Text = Strings.COL_PRES_TIME_TITLE;
            txt_Col_Pres_Status.Text = Strings.COL_PRES_STATUS_TITLE;
            txt_Col_Pres_Upload_Date.Text = Strings.COL_PRES_UPLOAD_DATE_TITLE;
            txt_Col_Pres_Upload_Size.Text = Strings.COL_PRES_UPLOAD_SIZE_TITLE;

            // Mode intervenant
            txt_Previous_Presentation.Text = Strings.PREVIOUS_PRESENTATION;
            txt_Current_Presentation.Text = Strings.CURRENT_PRESENTATION;
            txt_Next_Presentation.Text = Strings.NEXT_PRESENTATION;
            txt_Launch_Downloaded_Presentation_File.Text = Strings.BTN_LAUNCH_DOWNLOADED_FILE;
            btn_Open_Local_File.Content = Strings.BTN_LAUNCH_LOCAL_FILE;
            txt_Webcam_Speaker.Text = Strings.TOOLTIP_WEBCAM_ACTIVATED;
            txt_No_Webcam_Speaker.Text = Strings.NO_WEBCAM_SELECTED;
            txt_Screen_Speaker.Text = Strings.SCREEN;
            txt_No_Screen_Speaker.Text = Strings.NO_SCREEN_SELECTED;

            // Téléversements
            txt_Video_Recorded.Text = Strings.VIDEO_RECORDED;
            txt_Videos_Uploaded.Text = Strings.VIDEOS_UPLOADED;
            btn_Upload_All.Content = Strings.UPLOAD_ALL;
            txt_Col_Upl_Versions.Text = Strings.COL_UPL_VERSIONS_TITLE;
            txt_Col_Upl_Presentation.Text = Strings.COL_UPL_PRESENTATION_TITLE;
            txt_Col_Upl_Speaker.Text = Strings.COL_UPL_SPEAKER_TITLE;
            txt_Col_Upl_Date.Text = Strings.COL_UPL_DATE_TITLE;
            txt_Col_Upl_Time.Text = Strings.COL_UPL_TIME_TITLE;
            txt_Col_Upl_Step.Text = Strings.COL_UPL_STEP_TITLE;
            txt_Col_Upl_Upload.Text = Strings.COL_UPL_UPLOAD_TITLE;

            // Paramètres
            txt_Screen_To_Record.Text = Strings.SCREEN_TO_RECORD;
            img_No_Screen.Text = Strings.NO_SCREEN_SELECTED;
            txt_Webcam_Settings.Text = Strings.WEBCAM_SIMPLE_SETTINGS;
            txt_Webcam_Advanced_Settings.Text = Strings.WEBCAM_ADVANCED_SETTINGS;
            img_No_Webcam.Text = Strings.NO_WEBCAM_SELECTED;
            btn_Refresh_Devices.Content = Strings.REFRESH_DEVICES;
            btn_Save_Params.Content = Strings.SAVE_SETTINGS;
        }
        #endregion

        #region Mode
        /// <summary>
        /// Passe de la liste des présentations au mode intervenant, et du mode intervenant à la liste
        /// </summary>
        private void btn_Mode_Click(object sender, RoutedEventArgs e)
        {
            // The button label always names the other mode: entering speaker mode shows the exit
            // label.
            if (tc_Action.SelectedItem == tabSpeakerMode)
            {
                tc_Action.SelectedItem = tabPresentations;
                btn_Mode.Content = Strings.TAB_SPEAKER_MODE_TITLE;
            }
            else
            {
                tc_Action.SelectedItem = tabSpeakerMode;
                btn_Mode.Content = Strings.EXIT_SPEAKER_MODE;
            }
        }
        #endregion

        #region Database
        /// <summary>
        /// Exécute une requête dont les valeurs @p0, @p1... sont données en paramètres ; rend le nombre de lignes modifiées
        /// </summary>
        private int Execute_Non_Query(string pSQL, params object[] pValues)
        {
            // Parameters are bound by position: pValues[0] becomes @p0, pValues[1] becomes @p1,
            // and a null value becomes DBNull, stored as NULL. A placeholder may appear several
            // times in pSQL, as in Save_Presentation_Download_Infos. The command is disposed after
            // use, while the connection stays open for the context.
            using (SQLiteCommand lCmd = ((SQLiteConnection)mDb_Context.Database.Connection).CreateCommand())
            {
                lCmd.CommandText = pSQL;
                for (int i = 0; i < pValues.Length; i++)
                    lCmd.Parameters.AddWithValue("@p" + i, pValues[i] ?? DBNull.Value);
                return lCmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Une ligne rooms par salle des présentations (GetDirectory et Rename_Directories font la jointure)
        /// </summary>
        private void Ensure_Rooms_Exist()
        {
            // The room IDs are read into a list first, so the reader is closed before the inserts
            // run on the same connection.
            var lRoom_Ids = new List<string>();
            using (SQLiteCommand lCmd = ((SQLiteConnection)mDb_Context.Database.Connection).CreateCommand())
            {
                lCmd.CommandText = "SELECT DISTINCT room_id FROM presentations WHERE room_id IS NOT NULL";
                using (SQLiteDataReader lReader = lCmd.ExecuteReader())
                    while (lReader.Read())
                        lRoom_Ids.Add(lReader.GetString(0));
            }
            // Each distinct room ID goes through Insert_Or_Upadate_Room, so rooms already present
            // are passed again rather than skipped.
            foreach (string lRoom_Id in lRoom_Ids)
                Utils.Insert_Or_Upadate_Room((SQLiteConnection)mDb_Context.Database.Connection, lRoom_Id);
        }

        /// <summary>
        /// Les téléchargements annulés (-1) ou en erreur (-2) de l'événement redeviennent à télécharger
        /// </summary>
        private void Reset_Downloaded_Datetime_If_Error(string pEvent_Id)
        {
            // Only negative sizes, the File_Download_ErrorCode values, match. A NULL size never
            // satisfies < 0, and a real size is zero or more, so completed downloads keep their
            // date.
            Execute_Non_Query("UPDATE presentations SET presentation_file_download_size = NULL, presentation_file_download_datetime = NULL " +
                              "WHERE event_id = @p0 AND presentation_file_download_size < 0", pEvent_Id);
        }

        private void Save_Presentation_As_Deleted(string pPresentation_Id, bool pDeleted)
        {
            // The flag is stored as 1 or 0.
            Execute_Non_Query("UPDATE presentations SET deleted = @p1 WHERE presentation_id = @p0", pPresentation_Id, pDeleted ? 1 : 0);
        }

        /// <summary>
        /// Taille en octets, ou File_Download_ErrorCode. Un fichier téléchargé prend la date du fichier du site
        /// (ppt_datetime) : Load_Presentations le retélécharge quand les deux dates diffèrent.
        /// </summary>
        private int Save_Presentation_Download_Infos(string pPresentation_Id, string pLocal_File_Path, long pSize, string pPPT_Status)
        {
            // @p2 is used twice. With a pSize of 2048, the download date becomes the row's
            // ppt_datetime. With a pSize of -2, the date becomes NULL and the size stays -2 until
            // Reset_Downloaded_Datetime_If_Error clears it for the event.
            return Execute_Non_Query("UPDATE presentations SET local_file_path = @p1, ppt_status = @p3, presentation_file_download_size = @p2, " +
                                     "presentation_file_download_datetime = CASE WHEN @p2 >= 0 THEN ppt_datetime ELSE NULL END " +
                                     "WHERE presentation_id = @p0", pPresentation_Id, pLocal_File_Path, pSize, pPPT_Status);
        }

        private void Save_Presentation_Local_File_Path(string pPresentation_Id, string pLocal_File_Path)
        {
            Execute_Non_Query("UPDATE presentations SET local_file_path = @p1 WHERE presentation_id = @p0", pPresentation_Id, pLocal_File_Path);
        }

        private void Save_Presentation_PPT_Status(string pPresentation_Id, string pPPT_Status)
        {
            Execute_Non_Query("UPDATE presentations SET ppt_status = @p1 WHERE presentation_id = @p0", pPresentation_Id, pPPT_Status);
        }

        /// <summary>
        /// "video-recorded" marque aussi la présentation comme enregistrée
        /// </summary>
        private void Save_Presentation_Status(string pPresentation_Id, string pStatus)
        {
            // Any other status leaves recorded unchanged, so once it is set to 1 it is not cleared
            // here.
            Execute_Non_Query("UPDATE presentations SET status = @p1, recorded = CASE WHEN @p1 = 'video-recorded' THEN 1 ELSE recorded END " +
                              "WHERE presentation_id = @p0", pPresentation_Id, pStatus);
        }

        private void Save_Presentation_Upload_Progress(string pPresentation_Id, int pProgress)
        {
            Execute_Non_Query("UPDATE presentations SET upload_progress = @p1 WHERE presentation_id = @p0", pPresentation_Id, pProgress);
        }

        /// <summary>
        /// Garde aussi la version choisie ; une fois envoyée (pUploaded = 1) elle devient la version téléversée.
        /// Une étape donnée sous son libellé est enregistrée sous le code que relit Load_Uploads.
        /// </summary>
        private void Save_Presentation_Upload_Status(string pPresentation_Id, int pUploaded, string pUpload_Step, int pUpload_Progress, int pUpload_Status, int pSelected_Record_Id)
        {
            // Labels are compared with the translated strings of the current language; a step that
            // matches none, a code included, is stored as given.
            if (pUpload_Step == Strings.STEP_VIDEO_1) pUpload_Step = "video_1";
            else if (pUpload_Step == Strings.STEP_VIDEO_2) pUpload_Step = "video_2";
            else if (pUpload_Step == Strings.STEP_THUMBNAILS) pUpload_Step = "thumbs";
            else if (pUpload_Step == Strings.STEP_SYNCHRO) pUpload_Step = "timings";
            // @p6, the current time formatted by Utils, is bound even when unused. With pUploaded
            // 1 and record 3, uploaded_version becomes 3 and uploaded_date becomes now. With
            // pUploaded 0, both keep their stored values while selected_record still becomes 3.
            Execute_Non_Query("UPDATE presentations SET uploaded = @p1, upload_step = @p2, upload_progress = @p3, upload_status = @p4, selected_record = @p5, " +
                              "uploaded_version = CASE WHEN @p1 = 1 THEN @p5 ELSE uploaded_version END, " +
                              "uploaded_date = CASE WHEN @p1 = 1 THEN @p6 ELSE uploaded_date END " +
                              "WHERE presentation_id = @p0",
                              pPresentation_Id, pUploaded, pUpload_Step, pUpload_Progress, pUpload_Status, pSelected_Record_Id, Utils.Get_Date_As_String_For_Database(DateTime.Now, true));
        }

        private void Save_Presentation_Video_Infos(string pPresentation_Id, int pRecord_Id, string pVideo_Id, string pSecurity_Token)
        {
            // Both IDs must match, so a record ID belonging to another presentation changes no
            // row.
            Execute_Non_Query("UPDATE records SET presentation_video_id = @p2, presentation_video_security_token = @p3 WHERE id = @p1 AND presentation_id = @p0",
                              pPresentation_Id, pRecord_Id, pVideo_Id, pSecurity_Token);
        }

        private void Save_Speaker_Video_Infos(string pPresentation_Id, int pRecord_Id, string pVideo_Id, string pSecurity_Token)
        {
            Execute_Non_Query("UPDATE records SET speaker_video_id = @p2, speaker_video_security_token = @p3 WHERE id = @p1 AND presentation_id = @p0",
                              pPresentation_Id, pRecord_Id, pVideo_Id, pSecurity_Token);
        }
        #endregion

        #region Recording
        /// <summary>
        /// Copie de l'écran enregistré pour la diapositive en cours (DiapositiveN.JPG) et son temps depuis le début
        /// de l'enregistrement ; la diapositive suivante prend le numéro suivant. Peut venir du thread du diaporama.
        /// </summary>
        private void Save_ScreenShot(string pJpg_Path)
        {
            try
            {
                // The combo belongs to the UI thread, so from another thread its index is read
                // through a synchronous Invoke.
                int lIndex = Dispatcher.CheckAccess() ? cb_Screen.SelectedIndex : Dispatcher.Invoke(() => cb_Screen.SelectedIndex);
                // With two screens, index 0 or 1 picks that screen. The last item, index 2, or -1
                // with nothing selected, falls back to the primary screen.
                var lScreens = System.Windows.Forms.Screen.AllScreens;
                // "Aucun" (dernier élément) : l'écran principal
                var lBounds = (lIndex >= 0 && lIndex < lScreens.Length ? lScreens[lIndex] : System.Windows.Forms.Screen.PrimaryScreen).Bounds;
                // The bitmap has the screen's full size in pixels. CopyFromScreen takes from the
                // screen's top-left corner, which can be negative for a screen left of or above
                // the primary one, and draws at 0,0.
                using (var lBitmap = new System.Drawing.Bitmap(lBounds.Width, lBounds.Height))
                {
                    using (var lGraphics = System.Drawing.Graphics.FromImage(lBitmap))
                        lGraphics.CopyFromScreen(lBounds.Left, lBounds.Top, 0, 0, lBounds.Size);
                    lBitmap.Save(pJpg_Path, System.Drawing.Imaging.ImageFormat.Jpeg);
                }
                // The timing and the counter change only after the JPEG is saved; on any error the
                // failure is logged and both stay as they were.
                mTimings.Add(new Thumbnail { Path = pJpg_Path, Time = (DateTime.Now - mRecordingStartDate).TotalSeconds });
                mNumDiapo++;
            }
            catch (Exception ex)
            {
                Log_Helper.Error("Save_ScreenShot error " + pJpg_Path, ex);
            }
        }

        /// <summary>
        /// Niveau 0..100 venant du thread WASAPI
        /// </summary>
        private void OnAudioVUMeter(object sender, int pLevel)
        {
            // BeginInvoke queues the update without blocking the audio thread.
            Dispatcher.BeginInvoke(new VUDelegate(Set_VU_Meter), pLevel);
        }

        private void Reset_VU_Meter()
        {
            Set_VU_Meter(0);
        }

        private void Set_VU_Meter(int pValue)
        {
            // Both meters always show the same level.
            pgb_VU_Meter.Value = pValue;
            pgb_VU_Meter_Speaker.Value = pValue;
        }
        #endregion

        #region Window
        /// <summary>
        /// Les SelectionChanged des listes et des combos remontent aussi jusqu'ici
        /// </summary>
        private void tc_Action_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes of inner lists and combos bubble up with another source; only a
            // real tab change goes on.
            if (e.Source != tc_Action) return;
            // Each tab refreshes its own content when selected: speaker mode loads, uploads
            // reload, and settings start the preview.
            if (tc_Action.SelectedItem == tabSpeakerMode)
                Load_Speaker_Mode();
            else if (tc_Action.SelectedItem == tabUploads)
                Refresh_Uploads();
            else if (tc_Action.SelectedItem == tabSettings)
                Start_Video_And_Audio_Preview(false);
        }

        private void btn_Support_Click(object sender, RoutedEventArgs e)
        {
            // The dialog is modal; the lists are reloaded only after it closes.
            new UI_Support(ref mUser_Context, ref mDb_Context) { Owner = this }.ShowDialog();
            // Le support a pu supprimer des versions ou remettre des téléchargements à zéro
            Load_Presentations(false, false);
            Refresh_Uploads();
        }

        /// <summary>
        /// Déconnexion : la fenêtre se ferme et le programme repart sur la fenêtre de connexion
        /// </summary>
        private void btn_Logout_Click(object sender, RoutedEventArgs e)
        {
            // Close raises Closing and, if not cancelled, Closed before returning, so Closed sees
            // mLogout as true. If the user refuses to quit, the flag is cleared so a later
            // ordinary close does not restart the program.
            mLogout = true;
            Close();
            mLogout = false; // fermeture annulée
        }

        private void Window_UI_Main_Closing(object sender, CancelEventArgs e)
        {
            // Before the window is loaded no question is asked; any answer but Yes keeps the
            // window open.
            if (IsLoaded && MessageBox.Show(Strings.CONFIRM_APP_CLOSE, Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                e.Cancel = true;
                return;
            }
            // Recording stops first, then PowerPoint or the viewer closes. Next the site refresh
            // and the current download are cancelled and the clock thread's flag is cleared.
            // Capture stops last.
            Stop_Presentation_Recording();
            mPresentation_Helper?.Close_PowerPoint_App();
            mBgw_Refresh_Presentations?.CancelAsync();
            mDownload_PPT?.Cancel_Current_Download();
            mShowDateTime = false;
            Stop_Capture();
        }

        private void Window_UI_Main_Closed(object sender, EventArgs e)
        {
            // The null check covers a close before the constructor opened the database.
            mDb_Context?.Dispose();
            if (mLogout)
            {
                mUser_Context.Disconnect();
                // A new process of the same program starts with the same arguments, joined with
                // spaces, and begins again at the sign-in dialog.
                System.Diagnostics.Process.Start(Application.ResourceAssembly.Location, string.Join(" ", App.Args));
            }
        }

        /// <summary>
        /// Un périphérique branché ou retiré pendant un enregistrement n'est relu qu'à l'arrêt
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The window handle exists only from here on, so the hook is added now; it sees every
            // message of the window.
            HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(Device_Change_Hook);
        }

        private IntPtr Device_Change_Hook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // DBT_DEVNODES_CHANGED comes with any device added or removed, without saying which.
            const int WM_DEVICECHANGE = 0x0219, DBT_DEVNODES_CHANGED = 0x0007;
            if (msg == WM_DEVICECHANGE && wParam.ToInt32() == DBT_DEVNODES_CHANGED)
            {
                // During a recording only a flag is set; otherwise a click on btn_Refresh_Devices
                // is simulated, which runs its Click handlers.
                if (mRecording) mShould_Refresh_devices = true;
                else btn_Refresh_Devices.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            }
            // Returning zero without setting handled lets the window process the message normally.
            return IntPtr.Zero;
        }
        #endregion
    }
}
