/*
 * Lists presentations and their recordings from the local SQLite database, lets the user tick
 * recordings, and sends them through a Support_Helper upload grouped under a new support session
 * id. Load_Records joins presentations, speakers, records and the support rows of the current
 * session, then folds the rows into one List_Presentation per presentation holding its Record
 * children; Refresh_Records binds that list to lst_Presentations. An upload runs on a background
 * task. Its progress and step callbacks update the bound objects and write the matching support
 * rows, and its termination handler clears the session state and reloads the list on the UI
 * thread. Other buttons delete a recording's files, reset downloads, delete logs, or zip log and
 * database files into a mail draft that the shell opens.
 */
using System;
using System.Windows.Controls;
using pelroVo.SQL;
using pelroVo.Models;
using System.Data.SQLite;
using System.Windows.Media.Animation;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Collections.Specialized;
using pelroVo.Helpers;
using pelroVo.Basics;
using System.Windows.Threading;
using System.Threading;
using System.Net.Mail;
using System.Threading.Tasks;

namespace pelroVo.UI
{
    /// <summary>
    /// Logique d'interaction pour UI_Support.xaml
    /// </summary>
    public partial class UI_Support : Window
    {
        /// <summary>
        /// Shared user state: selected event, speaker mode and user id, language, base folder and
        /// the production flag used in the title.
        /// </summary>
        UserContext mUser_Context;
        DatabaseContext mDb_Context;
        /// <summary>
        /// Ids of recordings ticked through chk_Version_Click. The list survives reloads, so
        /// Load_Records can restore each Record.selected after every refresh.
        /// </summary>
        List<int> mSelectionList = new List<int>();
        /// <summary>
        /// Preview window, reused while it is still visible.
        /// </summary>
        UI_Preview mPreview_Dlg;
        /// <summary>
        /// Created lazily by whichever comes first of Start_Upload, record deletion, download reset
        /// or log deletion. Each creation site attaches the three handlers only when it creates the
        /// helper, so each event keeps a single subscription.
        /// </summary>
        Support_Helper mUpload = null;
        /// <summary>
        /// Set when an upload starts and again by every progress callback, and cleared by the
        /// termination handler. The upload, send and selection buttons refuse to act while it is
        /// true.
        /// </summary>
        bool mUploading = false;
        /// <summary>
        /// Presentations handed to the helper for the running upload; the termination handler
        /// empties this list.
        /// </summary>
        List<List_Presentation> mUploadList;
        /// <summary>
        /// Stays 0 while idle. Ids from Get_Next_Support_Session_Id start at 1, so outside an
        /// upload the support join in Load_Records matches no row this window inserts.
        /// </summary>
        Int64 mSupport_Session_Id = 0;

        /// <summary>
        /// The ref parameters only affect the call. The fields keep the objects that were passed,
        /// and Init_Translation runs after InitializeComponent because it writes to named controls.
        /// </summary>
        public UI_Support(ref UserContext pUserContext, ref DatabaseContext pDatabaseContext)
        {
            InitializeComponent();

            mUser_Context = pUserContext;
            mDb_Context = pDatabaseContext;

            Init_Translation();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove throws when the left button is no longer down, so any exception is
                // ignored and the window just does not move.
                DragMove();
            }
            catch (Exception)
            {
            }
        }

        private void btn_Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // First load of the list. Later reloads come from the event checkbox, the end of an
            // upload, a single send, and record deletion.
            Refresh_Records();
        }

        private void Init_Translation()
        {
            //Title
            Version version = this.GetType().Assembly.GetName().Version;
            // The title format receives major, minor and build numbers, and " - staging" is
            // appended whenever the context is not in production mode.
            this.Title = String.Format(pelroVo.Translation.Strings.UI_SUPPORT_TITLE,
              version.Major, version.Minor, version.Build) + (mUser_Context.isProduction_Mode ? "" : " - staging");

            //Buttons
            btn_Delete_Logs.Content = pelroVo.Translation.Strings.DELETE_LOGS;
            btn_Reset_Downloads.Content = pelroVo.Translation.Strings.RESET_DOWNLOADS;
            btn_Upload_All.Content = pelroVo.Translation.Strings.UPLOAD;
            btn_Send_Logs.Content = pelroVo.Translation.Strings.SEND_LOGS;
            chk_See_All_Events.Content = pelroVo.Translation.Strings.SEE_ALL_EVENTS;

            //Labels
            this.txt_no_record.Text = pelroVo.Translation.Strings.NO_RECORD;
        }

        // Récupération d'un nouvel id support_session
        private Int64 Get_Next_Support_Session_Id()
        {
            // Returns the highest support_session_id plus one, or 1 when the table is empty
            // because IFNULL turns the empty MAX into 0. For example, existing sessions 3 and 7
            // give 8.
            Log_Helper.Info("Get_Next_Support_Session_Id");
            SQLiteCommand SQLite_Cmd = ((SQLiteConnection)mDb_Context.Database.Connection).CreateCommand();
            SQLiteQuery SQL = new SQLiteQuery();

            SQL.Init();
            SQL.SQLType = QueryType.Select;
            SQL.AddColumn("IFNULL(Max(su.support_session_id), 0) + 1");
            SQL.AddFromTable("support su");
            SQLite_Cmd.CommandText = SQL.SQLNative();
            // The scalar comes back as a 64-bit integer, hence the Int64 cast.
            return (Int64)SQLite_Cmd.ExecuteScalar();
        }

        public List<List_Presentation> Load_Records(int pNb_pres)
        {
            // Returns an empty list when no event is selected, even when the see-all checkbox is
            // ticked. The pNb_pres argument is not read below.
            Log_Helper.Info("Load_Records");
            if (mUser_Context.mSelected_Event == null)
                return new List<List_Presentation>();

            // The reader further down reads most columns by position, so the order of the
            // AddColumn calls is part of the contract. For example, 0 is presentation_id, 16 is
            // record_id, 24 is uploaded_version, 26 to 30 are the support columns and 31 is
            // directory_size.
            SQLiteCommand SQLite_Cmd = ((SQLiteConnection)mDb_Context.Database.Connection).CreateCommand();
            SQLiteQuery SQL = new SQLiteQuery();

            SQL.Init();
            SQL.SQLType = QueryType.Select;
            SQL.AddColumn("p.presentation_id");
            SQL.AddColumn("p.event_id");
            SQL.AddColumn("p.room_id");
            SQL.AddColumn("p.status");
            SQL.AddColumn("p.name");
            SQL.AddColumn("IFNULL(p.recorded, 0) recorded");
            SQL.AddColumn("IFNULL(p.uploaded, 0) uploaded");
            SQL.AddColumn("p.upload_error");
            SQL.AddColumn("IFNULL(p.upload_step, 0) upload_step");
            SQL.AddColumn("cast(IFNULL(p.upload_progress, -1) as integer) upload_progress");
            SQL.AddColumn("p.speaker_id");
            SQL.AddColumn("IFNULL(p.ppt_should_be_uploaded, 0) ppt_should_be_uploaded");
            SQL.AddColumn("IFNULL(p.local_file_path, '') local_file_path");
            SQL.AddColumn("cast(p.createdAt as text)");
            // The selected recording is the stored p.selected_record or, failing that, the highest
            // record id of the presentation, or -1 when neither exists.
            SQL.AddColumn("ifnull(ifnull(p.selected_record, (select max(r.id) from records r where r.presentation_id = p.presentation_id)), -1) selected_record");

            SQL.AddColumn("s.name");

            SQL.AddColumn("IFNULL(r.id, -1) record_id");
            SQL.AddColumn("IFNULL(r.local_path, '') local_path");
            SQL.AddColumn("IFNULL(r.presentation_file, '') presentation_file");
            SQL.AddColumn("IFNULL(r.speaker_video_file, '') speaker_video_file");
            SQL.AddColumn("IFNULL(r.presentation_video_file, '') presentation_video_file");
            // The default has the 19-character length of the yyyy-MM-dd HH:mm:ss layout that the
            // created_At parse slices.
            SQL.AddColumn("IFNULL(cast(r.created_at as text), '                   ') record_created_at");
            SQL.AddColumn("IFNULL(r.timings_file, '') timings_file");
            SQL.AddColumn("IFNULL(r.video_length, -1)");
            SQL.AddColumn("IFNULL(p.uploaded_version, -1)");
            SQL.AddColumn("IFNULL(p.upload_status, 0)");

            // Columns 26 to 30 describe this recording's support row for the current session. The
            // outer join gives 0 or -1 defaults when that row does not exist.
            SQL.AddColumn("IFNULL(su.uploaded, 0) uploaded");
            SQL.AddColumn("su.upload_error support_upload_error");
            SQL.AddColumn("IFNULL(su.upload_step, 0) support_upload_step");
            SQL.AddColumn("cast(IFNULL(su.upload_progress, -1) as integer) support_upload_progress");
            SQL.AddColumn("IFNULL(su.upload_status, 0) support_upload_status");
            SQL.AddColumn("IFNULL(r.directory_size, 0) directory_size");

            SQL.AddFromTable("presentations p");
            SQL.AddInnerJoin("speakers s", "s.speaker_id = p.speaker_id");
            // The inner join yields one row per non-deleted recording of the same room, event and
            // presentation. A presentation without such a recording does not appear at all.
            SQL.AddInnerJoin("records r", "r.room_id = p.room_id AND r.event_id = p.event_id AND r.presentation_id = p.presentation_id AND IFNULL(r.deleted, 0) = 0");
            // The session id in the join ties the support columns to the upload in progress. When
            // the id is 0 they all take their defaults.
            SQL.AddOuterJoin("support su", "su.id_records = r.id AND su.support_session_id = " + SQL.Eval(mSupport_Session_Id));
            SQL.SQLWhere = "1=1";
            // When the box is unticked, only presentations of the selected event are kept; ticking
            // it lifts the event filter.
            if (chk_See_All_Events.IsChecked == false)
                SQL.SQLWhere += " AND p.event_id = " + SQL.Eval(mUser_Context.mSelected_Event == null ? "" : mUser_Context.mSelected_Event._id) + " ";

            // In speaker mode with a known user, only that speaker's presentations are listed.
            if (mUser_Context.mSpeakerMode == (Int32)User_Actor.Speaker && mUser_Context.mUser_Id != null)
                SQL.SQLWhere += " AND s.speaker_id = " + SQL.Eval(mUser_Context.mUser_Id);

            // Sorting by creation time and id keeps all rows of one presentation adjacent, which
            // the grouping loop depends on. Within a presentation, recordings come newest first.
            SQL.AddOrder("p.createdAt");
            SQL.AddOrder("p.presentation_id");
            SQL.AddOrder("r.created_at", "desc");
            SQLite_Cmd.CommandText = SQL.SQLNative();

            SQLiteDataReader rdr = SQLite_Cmd.ExecuteReader();

            List<List_Presentation> ret = new List<List_Presentation>();
            string PrevId = "";
            List_Presentation pres = null;
            if (rdr.HasRows)
            {
                while (rdr.Read())
                {
                    // A new List_Presentation starts whenever presentation_id changes, and the
                    // previous one is added at that moment. For rows A, A, B, presentation A with
                    // two records is added when B's first row is read, and B is added after the
                    // loop.
                    if (!PrevId.Equals(rdr.GetString(0)))
                    {
                        if (pres != null)
                        {
                            ret.Add(pres);
                        }

                        // The arguments are room_id, event_id, presentation_id and speaker_id,
                        // taken from ordinals 2, 1, 0 and 10.
                        pres = new List_Presentation(rdr.GetString(2), rdr.GetString(1), rdr.GetString(0), rdr.GetString(10));
                        // A null status shows the "no-ppt" image name.
                        pres.image_Name = rdr["status"] != DBNull.Value ? rdr.GetString(3) : "no-ppt";
                        pres.name = rdr[4] != DBNull.Value ? rdr.GetString(4) : string.Empty;

                        pres.speaker = rdr[15] != DBNull.Value ? rdr.GetString(15) : string.Empty;

                        pres.recorded = rdr.GetInt16(5) != 0 ? Translation.Strings.YES : Translation.Strings.NO;

                        string date_time = rdr[13] != DBNull.Value ? rdr.GetString(13) : "                ";
                        pres.date = pelroVo.Helpers.UI_Helper.Get_Date_As_String(date_time, mUser_Context.Get_Language_2_Letters(), false);
                        // For a full 19-character timestamp, Substring(11, 5) keeps HH:mm. A value
                        // of 11 to 15 characters keeps everything from position 11, and anything
                        // shorter shows 00:00.
                        if (date_time.Length >= 11)
                        {
                            if (date_time.Length < 16)
                                pres.time = date_time.Substring(11);
                            else
                                pres.time = date_time.Substring(11, 5);
                        }
                        else
                            pres.time = "00:00";

                        pres.speaker_Avatar = null;
                        // Ordinal 24 is p.uploaded_version, or -1 when null. Upload All compares
                        // it with selected_Record_Id to find presentations whose chosen recording
                        // was not the last one sent.
                        pres.uploaded_Record_Id = rdr.GetInt32(24);
                        pres.ppt_Should_Be_Uploaded = rdr.GetInt32(11) == 1 ? true : false;

                        //Upload
                        string upload_step = "";
                        // Maps the stored step code to a translated label. Both video and video_1
                        // count as the first video step. When no code matches, the label becomes
                        // FINISHED if the presentation's uploaded flag is set, and otherwise stays
                        // empty.
                        if (rdr["upload_step"].Equals("video") || rdr["upload_step"].Equals("video_1"))
                            upload_step = Translation.Strings.STEP_VIDEO_1;
                        else if (rdr["upload_step"].Equals("video_2"))
                            upload_step = Translation.Strings.STEP_VIDEO_2;
                        else if (rdr["upload_step"].Equals("thumbs"))
                            upload_step = Translation.Strings.STEP_THUMBNAILS;
                        else if (rdr["upload_step"].Equals("timings"))
                            upload_step = Translation.Strings.STEP_SYNCHRO;
                        else if (upload_step.Equals(string.Empty))
                            if (rdr.GetInt16(6) != 0)
                                upload_step = Translation.Strings.FINISHED;

                        pres.upload_Step = upload_step;
                        pres.upload_Progress = rdr.GetInt32(9);
                        pres.upload_Status = rdr.GetInt32(25);

                        // Label priority: a set uploaded flag gives NEW_UPLOAD, then status 2
                        // gives ERROR_RETRY, then progress below 0 (a null progress reads as -1)
                        // gives UPLOAD, and anything else gives UPLOADING. For example, uploaded
                        // 0, status 0 and progress -1 yields UPLOAD.
                        if (rdr.GetInt16(6) != 0)
                        {
                            pres.uploaded = Translation.Strings.NEW_UPLOAD;
                        }
                        else
                        {
                            if (pres.upload_Status == 2)
                                pres.uploaded = Translation.Strings.ERROR_RETRY;
                            else if (pres.upload_Progress < 0)
                                pres.uploaded = Translation.Strings.UPLOAD;
                            else
                                pres.uploaded = Translation.Strings.UPLOADING;
                        }                        
                    }

                    // This part runs on every row, including the first row of a presentation, so
                    // each row adds one Record to the current presentation.
                    if (rdr.GetInt32(16) > -1)
                    {
                        Record rec = new Record();
                        rec.id = rdr.GetInt32(16);
                        rec.presentation_Id = rdr.GetString(0);
                        rec.local_Path = rdr.GetString(17);
                        rec.presentation_File = rdr.GetString(18);
                        rec.speaker_Video_File = rdr.GetString(19);
                        rec.presentation_Video_File = rdr.GetString(20);
                        // Slices the fixed yyyy-MM-dd HH:mm:ss layout: year at 0–3, month at 5–6,
                        // day at 8–9, hour at 11–12, minute at 14–15 and second at 17–18.
                        rec.created_At = new DateTime(Convert.ToInt32(rdr.GetString(21).Substring(0, 4)), Convert.ToInt32(rdr.GetString(21).Substring(5, 2)), Convert.ToInt32(rdr.GetString(21).Substring(8, 2)),
                            Convert.ToInt32(rdr.GetString(21).Substring(11, 2)), Convert.ToInt32(rdr.GetString(21).Substring(14, 2)), Convert.ToInt32(rdr.GetString(21).Substring(17, 2)));
                        rec.timings_File = rdr.GetString(22);
                        rec.video_length = rdr.GetInt64(23);
                        rec.directory_size = rdr.GetInt64(31);

                        // détection des fichiers manquants
                        string Speaker_File = "";
                        string Presentation_File = "";
                        if (rec.speaker_Video_File.Length > 0)
                            Speaker_File = System.IO.Path.Combine(rec.local_Path, rec.speaker_Video_File);
                        if (rec.presentation_Video_File.Length > 0)
                            Presentation_File = System.IO.Path.Combine(rec.local_Path, rec.presentation_Video_File);

                        // The tag packs date, time, speaker file path and screen file path
                        // separated by '?'. btn_Preview_Record_Click splits on '?' and reads
                        // exactly these four positions.
                        rec.tag = UI_Helper.Get_Date_As_String(rec.created_At, mUser_Context.Get_Language_2_Letters(), false) + "?" +
                            UI_Helper.Get_Time_As_String(rec.created_At, mUser_Context.Get_Language_2_Letters(), false) + "?" +
                            Speaker_File + "?" +
                            Presentation_File;

                        // Restores the tick from mSelectionList, so a reload keeps what the user
                        // had selected.
                        rec.selected = mSelectionList.Exists(x => x == rec.id);

                        // Upload par enregistrement
                        string support_upload_step = "";
                        // Same step mapping and label rules as for the presentation, but read from
                        // this recording's support row: uploaded at 26, progress at 29 and status
                        // at 30.
                        if (rdr["support_upload_step"].Equals("video") || rdr["support_upload_step"].Equals("video_1"))
                            support_upload_step = Translation.Strings.STEP_VIDEO_1;
                        else if (rdr["support_upload_step"].Equals("video_2"))
                            support_upload_step = Translation.Strings.STEP_VIDEO_2;
                        else if (rdr["support_upload_step"].Equals("thumbs"))
                            support_upload_step = Translation.Strings.STEP_THUMBNAILS;
                        else if (rdr["support_upload_step"].Equals("timings"))
                            support_upload_step = Translation.Strings.STEP_SYNCHRO;
                        else if (support_upload_step.Equals(string.Empty))
                            if (rdr.GetInt16(26) != 0)
                                support_upload_step = Translation.Strings.FINISHED;

                        rec.upload_Step = support_upload_step;
                        rec.upload_Progress = rdr.GetInt32(29);
                        rec.upload_Status = rdr.GetInt32(30);

                        if (rdr.GetInt16(26) != 0)
                        {
                            rec.uploaded = Translation.Strings.NEW_UPLOAD;
                        }
                        else
                        {
                            if (rec.upload_Status == 2)
                                rec.uploaded = Translation.Strings.ERROR_RETRY;
                            else if (rec.upload_Progress < 0)
                                rec.uploaded = Translation.Strings.UPLOAD;
                            else
                                rec.uploaded = Translation.Strings.UPLOADING;
                        }

                        pres.Add_Record(rec);
                    }

                    // Remembered after every row so the next row can tell whether a new
                    // presentation begins.
                    PrevId = rdr.GetString(0);
                }
                if (pres != null)
                {
                    ret.Add(pres);
                }
            }
            rdr.Close();

            return ret;
        }

        private void Refresh_Records()
        {
            Log_Helper.Info("Refresh_Records");
            int nb_pres = 0;

            // The list returned here replaces ItemsSource as a whole. The upload callbacks look
            // items up by id in the current ItemsSource rather than keeping references, so they
            // still find their targets after a reload.
            List<List_Presentation> ret = this.Load_Records(nb_pres);
            if (ret == null)
                return;

            lst_Presentations.ItemsSource = ret;
        }

        private void btn_Upload_All_Click(object sender, RoutedEventArgs e)
        {
            // Only one upload may run at a time.
            if (mUploading)
            {
                Show_Message(Translation.Strings.SYSTEM_CURRENTLY_UPLOADING, MessageBoxImage.Error);
                return;
            }

            if (lst_Presentations.ItemsSource == null || lst_Presentations.Items.Count == 0)
                return;

            // Start_Upload asks for the id again. No support row is inserted in between, so both
            // calls return the same number.
            mSupport_Session_Id = Get_Next_Support_Session_Id();

            List<List_Presentation> list = (List<List_Presentation>)lst_Presentations.ItemsSource;
            // Keeps presentations labelled CANCELED, UPLOAD or ERROR_RETRY, or whose selected
            // recording differs from the last uploaded one. Only the ticked recordings inside them
            // get support rows in Start_Upload.
            mUploadList = list.FindAll(x => x.uploaded.Equals(Translation.Strings.CANCELED) || x.uploaded.Equals(Translation.Strings.UPLOAD) ||
                    x.uploaded.Equals(Translation.Strings.ERROR_RETRY) || x.selected_Record_Id != x.uploaded_Record_Id);
            if (mUploadList != null && mUploadList.Count > 0)
            {
                // The returned task is not awaited, so the click returns while the upload runs in
                // the background.
                Start_Upload(true);
            }
        }

        /// <summary>
        /// Must be called with mUploadList filled. Each ticked recording of those presentations
        /// gets one support row under a fresh session id. These are the rows that Load_Records
        /// joins and the Save_Support_* methods update, so they have to exist before the helper
        /// reports progress.
        /// </summary>
        private Task Start_Upload(bool with_Logs)
        {
            SQLiteCommand SQLite_Cmd = ((SQLiteConnection)mDb_Context.Database.Connection).CreateCommand();
            SQLiteQuery SQL = new SQLiteQuery();

            // enregistrement du support
            mSupport_Session_Id = Get_Next_Support_Session_Id();
            for (int i = 0; i < mUploadList.Count; i++)
            {
                foreach (Record rec in mUploadList[i].records)
                {
                    if (rec.selected)
                    {
                        rec.upload_Step = Translation.Strings.STEP_PRESENTATION_FILE;
                        // Clearing the label leaves only the step name visible until callbacks
                        // arrive.
                        rec.uploaded = "";

                        SQL.Init();
                        SQL.SQLType = QueryType.Insert;
                        SQL.AddColumn("id_records", rec.id);
                        SQL.AddColumn("support_session_id", mSupport_Session_Id);
                        // The row starts at the presentation-file step with progress 0.
                        SQL.AddColumn("upload_step", rec.upload_Step);
                        SQL.AddColumn("upload_progress", 0);
                        SQL.IntoTable = "support";
                        SQLite_Cmd.CommandText = SQL.SQLNative();
                        SQLite_Cmd.ExecuteNonQuery();
                    }
                }
            }

            if (mUpload == null)
            {
                mUpload = new Support_Helper(ref mUser_Context, ref mDb_Context);
                mUpload.OnUploadProgress += new pelroVo.Helpers.Support_Helper.UploadProgressHandler(Upload_List_OnUploadProgress);
                mUpload.OnUploadingStepTerminated += new pelroVo.Helpers.Support_Helper.UploadingStepTerminatedHandler(Upload_List_OnUploadingStepTerminated);
                mUpload.OnUploadTerminated += new pelroVo.Helpers.Support_Helper.UploadTerminatedHandler(Upload_List_OnUploadTerminated);
            }

            // Set before the task is queued, so a second click during start-up is already refused.
            mUploading = true;
            // Upload All passes true and a single send passes false.
            mUpload.Send_Logs = with_Logs;
            return Task.Factory.StartNew(() =>
            {
                // Pool threads are reused and a thread's name can be set only once, hence the null
                // check.
                if (Thread.CurrentThread.Name == null)
                    Thread.CurrentThread.Name = "Support_Helper";
                try
                {
                    mUpload.Upload(mUploadList, mSupport_Session_Id);
                    // The termination handler runs on this background thread after Upload returns
                    // or throws, both times after the error message has been shown.
                    Upload_List_OnUploadTerminated();
                }
                catch (Exception e)
                {
                    Show_Message(e.Message, MessageBoxImage.Error);
                    Upload_List_OnUploadTerminated();
                }
            });
        }
        
        /// <summary>
        /// Runs at the end of an upload. Resetting the session id to 0 makes the next Load_Records
        /// stop matching this session's support rows, so the recordings show their default support
        /// state again.
        /// </summary>
        private void Upload_List_OnUploadTerminated()
        {
            mUploading = false;
            mUploadList.Clear();
            mSupport_Session_Id = 0;

            MessageBox.Show(Translation.Strings.UPLOAD_FINISHED, Translation.Strings.INFORMATION, MessageBoxButton.OK, MessageBoxImage.Information);

            // From the upload task, CheckAccess is false, and Invoke blocks until the reload has
            // run on the UI thread. When already on the UI thread, the reload runs directly.
            if (!this.Dispatcher.CheckAccess())
                this.Dispatcher.Invoke(new Action(() =>
                {
                    Refresh_Records();
                }));
            else
                Refresh_Records();
        }

        /// <summary>
        /// Called when the helper reports the end of a step for one recording. The record is
        /// unticked, marked finished with status 1 and progress 0, and the same values are written
        /// to its support row with uploaded 0.
        /// </summary>
        private void Upload_List_OnUploadingStepTerminated(string pPresentation_Id, int pRecord_Id, Int64 pSupport_Session_Id, string pUploadStep, object pExtraData)
        {
            dynamic ExtraData = (System.Dynamic.ExpandoObject)pExtraData;

            List<List_Presentation> list = (List<List_Presentation>)lst_Presentations.ItemsSource;
            if (list != null)
            {
                try
                {
                    // The lookup is by presentation id in whatever list is bound now, and nothing
                    // happens when it is absent.
                    List_Presentation pres = list.Where(new Func<List_Presentation, bool>(x => x.presentation_Id == pPresentation_Id)).FirstOrDefault();
                    if (pres != null)
                    {
                        try
                        {
                            // First throws when the recording is not in the reloaded list. The
                            // empty catch then skips the update and the database write for that
                            // recording.
                            Record rec = pres.records.Where(new Func<Record, bool>(x => x.id == pRecord_Id)).First();
                            if (rec != null)
                            {
                                rec.selected = false;
                                rec.upload_Status = 1;
                                rec.upload_Step = Translation.Strings.FINISHED;
                                rec.upload_Progress = 0;
                                rec.uploaded = "";

                                Save_Support_Upload_Status(pRecord_Id, pSupport_Session_Id, 0, rec.upload_Step, rec.upload_Progress, rec.upload_Status, 0);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                catch (Exception e)
                {
                    Log_Helper.Error("OnUploadProgress update upload list exception", e);
                }
            }
        }

        /// <summary>
        /// Called by the helper during an upload. It marks the system busy, finds the recording by
        /// ids in the bound list and records the reported step and progress.
        /// </summary>
        private void Upload_List_OnUploadProgress(string pPresentationId, int pRecord_Id, Int64 pSupport_Session_Id, string pUploadStep, int pProgress)
        {
            mUploading = true;

            List<List_Presentation> list = (List<List_Presentation>)lst_Presentations.ItemsSource;
            if (list != null)
            {
                try
                {
                    List_Presentation pres = list.FirstOrDefault(x => x.presentation_Id == pPresentationId);
                    if (pres != null)
                    {
                        try
                        {
                            Record rec = pres.records.First(x => x.id == pRecord_Id);
                            // Writes only when the progress value changed or the label is not
                            // CANCELED. Repeated identical progress on a cancelled record is
                            // ignored.
                            if (rec.upload_Progress != pProgress || !rec.uploaded.Equals(Translation.Strings.CANCELED))
                            {
                                rec.upload_Status = 1;
                                rec.upload_Step = pUploadStep;
                                rec.upload_Progress = pProgress;
                                rec.uploaded = Translation.Strings.UPLOADING;

                                // Two updates hit the same support row. The first stores the
                                // progress alone, and the second stores uploaded 0, the step, the
                                // progress and status 1.
                                Save_Support_Upload_Progress(pRecord_Id, pSupport_Session_Id, pProgress);
                                Save_Support_Upload_Status(pRecord_Id, pSupport_Session_Id, 0, rec.upload_Step, rec.upload_Progress, rec.upload_Status, 0);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                catch (Exception e)
                {
                    Log_Helper.Error("OnUploadProgress update upload list exception", e);
                }
            }
        }

        private void btn_Preview_Record_Click(object sender, RoutedEventArgs e)
        {
            Button btn = (Button)e.Source;

            // récupération des infos à afficher
            string[] voice_pres = btn.Tag.ToString().Split(new char[] { '?' });

            // A closed window cannot be shown again, so a new owned preview is created whenever
            // the previous one is gone or hidden. Otherwise the open one just receives the new
            // files.
            if (mPreview_Dlg == null || !mPreview_Dlg.IsVisible)
                mPreview_Dlg = new UI_Preview()
                {
                    Owner = this
                };
            
            mPreview_Dlg.date = voice_pres[0];
            mPreview_Dlg.time = voice_pres[1];
            mPreview_Dlg.SetVideoFile(voice_pres[2], voice_pres[3]);
            Log_Helper.Info("btn_Preview_Record_Click Speaker file : " + voice_pres[2] + " Screen file : " + voice_pres[3]);

            mPreview_Dlg.Show();
        }

        private void btn_Show_Records_Click(object sender, RoutedEventArgs e)
        {
            Border border;
            ListBoxItem listBoxItem;
            // TrackItem walks up from the clicked element to the presentation's ListBoxItem.
            // Nothing happens when the click was not inside one.
            if (TrackItem(e.OriginalSource as DependencyObject, lst_Presentations, out border, out listBoxItem))
            {

                ContentPresenter ctp = this.FindVisualChild<ContentPresenter>(listBoxItem);
                DataTemplate dataTemplate = ctp.ContentTemplate;
                // lst_Records is a named element of the item's data template, so it is looked up
                // through the template on the item's ContentPresenter.
                ListBox lst_Records = (ListBox)dataTemplate.FindName("lst_Records", ctp);
                if (lst_Records != null)
                {
                    lst_Records.Visibility = lst_Records.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;

                    // The arrow is the first ContentControl inside the button. Its template
                    // changes only when that control is img_Show_Records, showing "down" when the
                    // list is open and "up" when it is closed.
                    var tmp = FindVisualChild<ContentControl>((Button)sender);
                    if (tmp.Name == "img_Show_Records")
                    {
                            tmp.Template = lst_Records.Visibility == Visibility.Visible ? (ControlTemplate)this.FindResource("down") : (ControlTemplate)this.FindResource("up");
                    }
                }
            }
        }

        private void btn_Send_Click(object sender, RoutedEventArgs e)
        {
            Border border;
            ListBoxItem listBoxItem;
            if (TrackItem(e.OriginalSource as DependencyObject, lst_Presentations, out border, out listBoxItem))
            {
                ItemContainerGenerator generator = lst_Presentations.ItemContainerGenerator;
                int indexOfListBoxItem = generator.IndexFromContainer(listBoxItem);
                // The container generator maps the clicked container back to its index, and
                // through that to the bound List_Presentation.
                List_Presentation pres = (List_Presentation)lst_Presentations.Items[indexOfListBoxItem];
                // The checks run in order: a CANCELED presentation is ignored silently, a running
                // upload is refused with a message, and a presentation without any ticked
                // recording is refused with a message.
                if (pres.uploaded.Equals(Translation.Strings.CANCELED))
                {
                    return;
                }

                if (mUploading)
                {
                    Show_Message(Translation.Strings.SYSTEM_CURRENTLY_UPLOADING, MessageBoxImage.Error);
                    return;
                }

                if (pres.records.Find(x => x.selected) == null)
                {
                    Show_Message(Translation.Strings.ANY_RECORD_SELECTED, MessageBoxImage.Error);
                    return;
                }

                if (mUploadList == null)
                    mUploadList = new List<List_Presentation>();

                // Only presentations labelled UPLOAD, NEW_UPLOAD or ERROR_RETRY are sent. A
                // NEW_UPLOAD presentation restarts at the first video step.
                if (pres != null && (pres.uploaded.Equals(Translation.Strings.UPLOAD) || pres.uploaded.Equals(Translation.Strings.NEW_UPLOAD) || pres.uploaded.Equals(Translation.Strings.ERROR_RETRY)))
                {
                    pres.upload_Progress = 0;
                    if (pres.uploaded.Equals(Translation.Strings.NEW_UPLOAD))
                        pres.upload_Step = Translation.Strings.STEP_VIDEO_1;
                    pres.uploaded = Translation.Strings.UPLOADING;
                    pres.upload_Status = 1;

                    // The reload binds fresh objects. pres keeps the values set above and its
                    // ticked records, and it is this object that goes into the upload list.
                    Refresh_Records();

                    mUploadList.Add(pres);
                    Start_Upload(false);
                }
            }
        }

        private void btn_Scroll_Records_Up_Click(object sender, RoutedEventArgs e)
        {
            // A positive value moves the view up, because Manage_Scroll_Records_Buttons subtracts
            // it from the offset.
            Manage_Scroll_Records_Buttons(80);
        }

        private void btn_Scroll_Records_Down_Click(object sender, RoutedEventArgs e)
        {
            Manage_Scroll_Records_Buttons(-80);
        }

        /// <summary>
        /// Scrolls by the given amount, then sets the arrow buttons from the predicted offset,
        /// offset minus value. With 0 it only re-evaluates them. For example, offset 100,
        /// scrollable height 300 and value 80 predict 20, so both arrows show. Offset 260 with
        /// value -80 predicts 340, which is at least 300, so the down arrow hides.
        /// </summary>
        private void Manage_Scroll_Records_Buttons(int pScroll_Value)
        {
            if (pScroll_Value != 0)
                sv_Records.ScrollToVerticalOffset(sv_Records.VerticalOffset - pScroll_Value);
            btn_Scroll_Records_Up.Visibility = sv_Records.VerticalOffset - pScroll_Value > 0 && sv_Records.ScrollableHeight > 0 ? Visibility.Visible : Visibility.Hidden;
            btn_Scroll_Records_Down.Visibility = sv_Records.VerticalOffset - pScroll_Value < sv_Records.ScrollableHeight ? Visibility.Visible : Visibility.Hidden;
        }

        /// <summary>
        /// Depth-first search in child order that returns the first descendant of the requested
        /// type, or null when there is none. A node of that type is returned without searching
        /// below it.
        /// </summary>
        private childItem FindVisualChild<childItem>(DependencyObject obj)
         where childItem : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(obj, i);
                if (child != null && child is childItem)
                {
                    return (childItem)child;
                }
                else
                {
                    childItem childOfChild = FindVisualChild<childItem>(child);
                    if (childOfChild != null)
                        return childOfChild;
                }
            }

            return null;
        }

        /// <summary>
        /// Climbs visual parents until it reaches the list box. It keeps the first Border named
        /// pnl_btn_Show_Records it meets, and the last ListBoxItem passed. Because the outer item
        /// is met after any ListBoxItem of the inner lst_Records, the result is the presentation's
        /// item. It returns true when an item was found.
        /// </summary>
        private static bool TrackItem(DependencyObject element, ListBox listView, out Border border, out ListBoxItem listBoxItem)
        {
            border = null;
            listBoxItem = null;
            DependencyObject curr = element;
            while (curr != listView)
            {
                if (border == null && curr is Border)
                {
                    border = (curr as Border);
                    if (border.Name != "pnl_btn_Show_Records")
                        border = null;
                }

                else if (curr is ListBoxItem)
                {
                    listBoxItem = (curr as ListBoxItem);
                }

                curr = VisualTreeHelper.GetParent(curr);
            }

            return listBoxItem != null;
        }

        void Show_Message(string pMessage, MessageBoxImage pIcon)
        {
            // The caption is always "Information", whatever the icon.
            MessageBox.Show(pMessage, "Information", MessageBoxButton.OK, pIcon);
        }

        MessageBoxResult Show_Confirmation(string pMessage, MessageBoxImage pIcon)
        {
            // Returns the user's Yes or No choice.
            return MessageBox.Show(pMessage, "Information", MessageBoxButton.YesNo, pIcon);
        }

        private void chk_See_All_Events_Click(object sender, RoutedEventArgs e)
        {
            Refresh_Records();
        }

        private void chk_Version_Click(object sender, RoutedEventArgs e)
        {
            // Selection changes are not recorded while an upload runs.
            if (mUploading)
            {
                Show_Message(Translation.Strings.SYSTEM_CURRENTLY_UPLOADING, MessageBoxImage.Error);
                return;
            }

            if (sender.GetType() == typeof(System.Windows.Controls.CheckBox))
            {
                System.Windows.Controls.CheckBox Chk = sender as System.Windows.Controls.CheckBox;
                // The checkbox Tag carries the recording id as a boxed int. Ticking adds the id
                // only once, and unticking removes every occurrence.
                int record_id = (int)Chk.Tag;

                if (Chk.IsChecked == true)
                {
                    if (!mSelectionList.Exists(x => x == record_id))
                        mSelectionList.Add(record_id);
                }
                else
                    mSelectionList.RemoveAll(x => x == record_id);
            }
        }

        private void btn_Delete_Record_Click(object sender, RoutedEventArgs e)
        {
            Button btn = (Button)e.Source;
            // Runs only after the user confirms. The wait cursor set here is restored in the
            // finally block, even when deletion throws.
            if (Show_Confirmation(Translation.Strings.SUPPORT_CONFIRM_RECORD_DELETION, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                Cursor _cursor = this.Cursor;
                        this.Cursor = Cursors.Wait;
                try
                {
                    if (mUpload == null)
                    {
                        mUpload = new Helpers.Support_Helper(ref mUser_Context, ref mDb_Context);
                        mUpload.OnUploadProgress += new Helpers.Support_Helper.UploadProgressHandler(Upload_List_OnUploadProgress);
                        mUpload.OnUploadingStepTerminated += new Helpers.Support_Helper.UploadingStepTerminatedHandler(Upload_List_OnUploadingStepTerminated);
                        mUpload.OnUploadTerminated += new Helpers.Support_Helper.UploadTerminatedHandler(Upload_List_OnUploadTerminated);
                    }

                    // The button Tag holds the record id. The returned count picks the message: 0,
                    // 1, or a formatted text carrying any other number.
                    double ret = mUpload.Delete_Record((Int32)btn.Tag);

                    if ((Int32)ret == 0)
                        Show_Message(Translation.Strings.SUPPORT_0_FILE_DELETED, MessageBoxImage.Information);
                    else if ((Int32)ret == 1)
                        Show_Message(Translation.Strings.SUPPORT_1_FILE_DELETED, MessageBoxImage.Information);
                    else
                        Show_Message(string.Format(Translation.Strings.SUPPORT_X_FILES_DELETED, (Int32)ret), MessageBoxImage.Information);
                    
                    // puis on met à jour la taille de l'enregistrement en bdd
                    Utils.Save_Record_Directory_Size((SQLiteConnection)mDb_Context.Database.Connection, (Int32)btn.Tag);
                    
                    // Reloads after the size update so the list shows the new directory size.
                    Refresh_Records();
                }
                finally
                {
                    this.Cursor = _cursor;
                }
            }
        }

        // Mise à jour de l'avancement dans la table support
        private int Save_Support_Upload_Progress(int pRecord_Id, Int64 pSupport_Session_Id, int pUpload_Progress)
        {
            // Updates only the support row matching both the recording and the session, and
            // returns the affected row count, 0 when that row does not exist.
            pelroVo.Basics.Log_Helper.Debug("Save_Support_Upload_Progress " + pRecord_Id.ToString() + " " + pUpload_Progress.ToString());
            SQLiteCommand SQLite_Cmd = ((SQLiteConnection)mDb_Context.Database.Connection).CreateCommand();
            SQLiteQuery SQL = new SQLiteQuery();

            SQL.Init();
            SQL.SQLType = QueryType.Update;
            SQL.AddColumn("upload_progress", pUpload_Progress);
            SQL.IntoTable = "support";
            SQL.SQLWhere = "id_records = " + SQL.Eval(pRecord_Id) + " and support_session_id = " + SQL.Eval(pSupport_Session_Id);
            SQLite_Cmd.CommandText = SQL.SQLNative();
            return SQLite_Cmd.ExecuteNonQuery();
        }

        // Mise à jour du statut dans la table support
        private int Save_Support_Upload_Status(int pRecord_Id, Int64 pSupport_Session_Id, int pUploaded, string pUpload_Step, int pUpload_Progress, int pUpload_Status, int pVersion)
        {
            // Overwrites uploaded, step, progress and status on the row matching recording and
            // session, and returns the affected row count. pVersion is not written.
            pelroVo.Basics.Log_Helper.Debug("Save_Support_Upload_Status " + pRecord_Id.ToString() + " support_session_id: " + pSupport_Session_Id.ToString() + " uploaded: " + pUploaded.ToString() + " upload_step: " + pUpload_Step + " upload_progress: " + pUpload_Progress.ToString() + " upload_status: " + pUpload_Status.ToString());
            SQLiteCommand SQLite_Cmd = ((SQLiteConnection)mDb_Context.Database.Connection).CreateCommand();
            SQLiteQuery SQL = new SQLiteQuery();

            SQL.Init();
            SQL.SQLType = QueryType.Update;
            SQL.AddColumn("uploaded", pUploaded);
            SQL.AddColumn("upload_step", pUpload_Step);
            SQL.AddColumn("upload_progress", pUpload_Progress);
            SQL.AddColumn("upload_status", pUpload_Status);
            SQL.IntoTable = "support";
            SQL.SQLWhere = "id_records = " + SQL.Eval(pRecord_Id) + " and support_session_id = " + SQL.Eval(pSupport_Session_Id);
            SQLite_Cmd.CommandText = SQL.SQLNative();
            return SQLite_Cmd.ExecuteNonQuery();
        }

        private void lst_Presentations_LayoutUpdated(object sender, EventArgs e)
        {
            // LayoutUpdated fires after each layout pass, so the arrows are re-evaluated with 0
            // and without scrolling.
            Manage_Scroll_Records_Buttons(0);
        }

        private void lst_Presentations_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // The wheel delta is positive when the wheel turns away from the user, which gives the
            // same direction as the up arrow.
            Manage_Scroll_Records_Buttons(e.Delta);
        }


        private void btn_Reset_Downloads_Click(object sender, RoutedEventArgs e)
        {
            Log_Helper.Debug("btn_Reset_Downloads_Click");
            Cursor _cursor = this.Cursor;
            this.Cursor = Cursors.Wait;
            try
            {
                if (mUpload == null)
                {
                    mUpload = new Helpers.Support_Helper(ref mUser_Context, ref mDb_Context);
                    mUpload.OnUploadProgress += new Helpers.Support_Helper.UploadProgressHandler(Upload_List_OnUploadProgress);
                    mUpload.OnUploadingStepTerminated += new Helpers.Support_Helper.UploadingStepTerminatedHandler(Upload_List_OnUploadingStepTerminated);
                    mUpload.OnUploadTerminated += new Helpers.Support_Helper.UploadTerminatedHandler(Upload_List_OnUploadTerminated);
                }
                // The completion message appears only when the helper reports a count above 0.
                int ret = mUpload.Reset_Downloads();
                if (ret > 0)
                    Show_Message(Translation.Strings.PROCESSING_COMPLETED, MessageBoxImage.Information);
            }
            finally
            {
                this.Cursor = _cursor;
            }

        }

        private void btn_Delete_Logs_Click(object sender, RoutedEventArgs e)
        {
            Log_Helper.Debug("btn_Erase_Logs_Click");
            Cursor _cursor = this.Cursor;
            this.Cursor = Cursors.Wait;
            try
            {
                if (mUpload == null)
                {
                    mUpload = new Helpers.Support_Helper(ref mUser_Context, ref mDb_Context);
                    mUpload.OnUploadProgress += new Helpers.Support_Helper.UploadProgressHandler(Upload_List_OnUploadProgress);
                    mUpload.OnUploadingStepTerminated += new Helpers.Support_Helper.UploadingStepTerminatedHandler(Upload_List_OnUploadingStepTerminated);
                    mUpload.OnUploadTerminated += new Helpers.Support_Helper.UploadTerminatedHandler(Upload_List_OnUploadTerminated);
                }
                // The completion message appears whenever Delete_Logs returns without throwing.
                mUpload.Delete_Logs();
                Show_Message(Translation.Strings.PROCESSING_COMPLETED, MessageBoxImage.Information);
            }
            finally
            {
                this.Cursor = _cursor;
            }
        }

        private void Envoyer_Logs()
        {
        }

        private void btn_Send_Logs_Click(object sender, RoutedEventArgs e)
        {
            Cursor _cursor = this.Cursor;
            this.Cursor = Cursors.Wait;
            // The archive is written into the same base folder whose top-level .log and .db files
            // it collects.
            string zip_file = Path.Combine(mUser_Context.mBaseFolderPath, "logs.zip");
            try
            {
                StringCollection mask = new StringCollection();
                mask.Add("*.log");
                mask.Add("*.db");
                pelroVo.Basics.ZIP_Helper.CompressFolder(zip_file, mUser_Context.mBaseFolderPath, SearchOption.TopDirectoryOnly, mask);
            }
            catch (Exception ex)
            {
                // On failure the error is logged and shown, the cursor is restored, and no mail is
                // built.
                Log_Helper.LockFile();
                pelroVo.Basics.Log_Helper.Info(Translation.Strings.UNABLE_TO_CREATE_ZIP, ex);
                Show_Message(Translation.Strings.UNABLE_TO_CREATE_ZIP, MessageBoxImage.Error);
                this.Cursor = _cursor;
                return;
            }

            pelroVo.Helpers.MailMessage eml = new pelroVo.Helpers.MailMessage();
            System.Net.Mail.MailMessage mail = new System.Net.Mail.MailMessage();
            // Sender, recipient, subject and HTML body all come from the translation resources.
            mail.From = new MailAddress(Translation.Strings.MAIL_SUPPORT_FROM);
            mail.To.Add(new MailAddress(Translation.Strings.MAIL_SUPPORT_TO));
            mail.Subject = Translation.Strings.MAIL_SUPPORT_SUBJECT;
            mail.IsBodyHtml = true;
            mail.Body = Translation.Strings.MAIL_SUPPORT_MESSAGE;

            mail.Attachments.Add(new System.Net.Mail.Attachment(zip_file));
            String fileName = "";
            // The helper saves the message with its attachment and fills fileName with the saved
            // file's path. Process.Start then opens it with whatever program is registered for
            // that file type.
            eml.SaveToEML(ref mail, ref fileName);
            Process.Start(fileName);

            this.Cursor = _cursor;
        }
    }
}
