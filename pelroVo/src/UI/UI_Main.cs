/*
 * Builds the main window's presentation list for the selected event from the local SQLite database
 * and keeps that database in step with the web service. Load_Presentations reads presentations
 * joined to speakers, turns each row into a List_Presentation with display status, dates, file
 * size and a to-be-downloaded flag, then fills the list, the availability gauge and optionally the
 * room selection. Presentations and speakers come from the REST service either once through
 * Reload_Presentations_From_Site or every two minutes through the background worker loop, and both
 * raise OnRefreshPresentationsFromSiteTerminated with the fetched lists.
 * RefreshPresentationsFromSiteHandler takes that same pair of lists, writes them to SQLite, flags
 * absent presentations as deleted and reloads the list on the UI thread.
 */
using pelroVo.Basics;
using pelroVo.Helpers;
using pelroVo.Models;
using pelroVo.Translation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace pelroVo.UI
{
    public partial class UI_Main : Window
    {
        #region PRESENTATION LIST
        private void Load_Presentations(bool pSelect_First_Presentation, bool pShow_Nb_To_Download)
        {
            // With no selected event the method returns before touching the list or the gauge, so
            // both keep whatever they showed before.
            if (mUser_Context.mSelected_Event == null) return;

            Log_Helper.Info("Load_Presentations");

            cpb_PPT_Available.Value = 0;

            // vNb_Presentations counts every row read, and vNb_Available counts rows whose
            // presentation has a file on the website. Together they drive the percentage gauge.
            Int32 vNb_Presentations = 0; Int32 vNb_To_Download = 0; Int32 vNb_Available = 0;

            // The reader below reads columns by position: 0 id, 1 room, 2 event, 3 status, 4 name,
            // 5 speaker name, 6 created date, 7 ppt_status, 8 local path, 9 speaker id, 10
            // ppt_file, 11 ppt_datetime, 12 download datetime, 13 download size, 14 room name.
            // Adding or reordering columns shifts every index used below.
            pelroVo.SQL.SQLiteQuery s = new pelroVo.SQL.SQLiteQuery();
            s.Init();
            s.SQLType = pelroVo.SQL.QueryType.Select;
            s.AddColumn("p.presentation_id");
            s.AddColumn("p.room_id");
            s.AddColumn("p.event_id");
            s.AddColumn("p.status");
            s.AddColumn("p.name");
            s.AddColumn("s.name");
            s.AddColumn("cast(p.createdAt as text)");
            s.AddColumn("p.ppt_status");
            s.AddColumn("p.local_file_path");
            s.AddColumn("p.speaker_id");
            s.AddColumn("p.ppt_file");
            s.AddColumn("p.ppt_datetime");
            s.AddColumn("presentation_file_download_datetime");
            // IFNULL turns a missing download size into 0, so GetDouble(13) always reads a number
            // and a row with no download lands in the "nothing downloaded" branch.
            s.AddColumn("IFNULL(presentation_file_download_size, 0) presentation_file_download_size");
            s.AddColumn("p.room_name");
            s.AddFromTable("presentations p");
            s.AddOuterJoin("speakers s", "s.speaker_id = p.speaker_id");
            s.SQLWhere = "p.event_id = " + s.Eval(mUser_Context.mSelected_Event == null ? "" : mUser_Context.mSelected_Event._id);
            s.SQLWhere += " AND IFNULL(p.deleted, 0) = 0";
            // In speaker mode with a known user id, the list is narrowed to that user's own
            // presentations. Both sides of the single & are evaluated.
            if (mUser_Context.mSpeakerMode == (Int32)User_Actor.Speaker & mUser_Context.mUser_Id != null) s.SQLWhere += " AND s.speaker_id = " + s.Eval(mUser_Context.mUser_Id);
            // Ordering by creation time and then id keeps the row order stable between reloads,
            // which keeps index 0 the same first presentation when it is selected below.
            s.AddOrder("p.createdAt, p.presentation_id");

            List<List_Presentation> lPresentations = new List<List_Presentation>();
            System.Data.SQLite.SQLiteCommand command = (System.Data.SQLite.SQLiteCommand)mDb_Context.Database.Connection.CreateCommand();
            command.CommandText = s.SQLNative();
            using (var dr = command.ExecuteReader())
            {
                if (dr.HasRows)
                {
                    while (dr.Read())
                    {
                        string id = dr.GetString(0);
                        string room_id = dr.GetString(1);
                        string speaker_id = dr.GetString(9);
                        List_Presentation vPresentation = new List_Presentation(room_id, dr.GetString(2), id, speaker_id);

                        Boolean tbd_download = false;

                        // The status column is read by name here, and a null status gives the
                        // image name "no-ppt".
                        vPresentation.image_Name = dr["status"] == System.DBNull.Value ? "no-ppt" : dr.GetString(3);
                        vPresentation.name = dr[4] == System.DBNull.Value ? string.Empty : dr.GetString(4);
                        vPresentation.speaker = dr[5] == System.DBNull.Value ? string.Empty : dr.GetString(5);
                        // A null creation date becomes sixteen spaces so the length tests below
                        // still work. For text shaped like "YYYY-MM-DD HH:MM:SS", Substring(11, 5)
                        // gives "HH:MM". Text of length 11 to 15 keeps everything from position 11
                        // on, and anything shorter gives "00:00".
                        string date = dr[6] == System.DBNull.Value ? "                ": dr.GetString(6);
                        vPresentation.date = UI_Helper.Get_Date_As_String(date, mUser_Context.Get_Language_2_Letters(), false);
                        if (date.Length >= 11)
                        {
                            if (date.Length < 16) vPresentation.time = date.Substring(11);
                            else vPresentation.time = date.Substring(11, 5);
                        }
                        else vPresentation.time = "00:00";
                        vPresentation.room_Name = dr[14] == System.DBNull.Value ? "" : dr.GetString(14);
                        // Speaker Avatar
                        try
                        {
                            // Single throws InvalidOperationException when no avatar entry, or
                            // more than one, has this speaker id. Both handlers below leave the
                            // avatar null, so the row is still added.
                            var vAvatar = mAvatarList.Single(x => x.Key == dr.GetString(9));
                            vPresentation.speaker_Avatar = vAvatar.Value;
                        }
                        catch (InvalidOperationException)
                        {
                            vPresentation.speaker_Avatar = null;
                        }
                        catch (Exception)
                        {
                            vPresentation.speaker_Avatar = null;
                        }
                        // Presentation File
                        if (dr[7] == System.DBNull.Value || dr.GetString(7).Equals(string.Empty))
                        {
                            vPresentation.file_Status = "no-presentation";
                            if (dr[8] == System.DBNull.Value || dr.GetString(8).Equals(string.Empty)) vPresentation.file_Status = Strings.NO_PRESENTATION;
                            else vPresentation.file_Status = Strings.FILE_LOADED;
                        }
                        else
                        {
                            // The three known status values are mapped to display strings, and any
                            // other value is shown as it is stored.
                            if (dr.GetString(7).Equals("loaded")) vPresentation.file_Status = Strings.FILE_LOADED;
                            else if (dr.GetString(7).Equals("downloaded")) vPresentation.file_Status = Strings.FILE_DOWNLOADED;
                            else if (dr.GetString(7).Equals("to-be-downloaded")) vPresentation.file_Status = Strings.TO_BE_DOWNLOADED;
                            else vPresentation.file_Status = dr.GetString(7);
                        }
                        // ppt_file is kept both as a media URL and as the raw storage key. A
                        // non-empty URL is what counts the presentation as available on the
                        // website.
                        vPresentation.presentation_File_On_Website = dr[10] == System.DBNull.Value ? string.Empty : mUser_Context.Get_Media_URL(dr.GetString(10));
                        vPresentation.presentation_File_AWS_Key = dr[10] == System.DBNull.Value ? string.Empty : dr.GetString(10);
                        if (!vPresentation.presentation_File_On_Website.Equals(string.Empty)) vNb_Available += 1;
                        // A null datetime becomes blank text, so Trim yields an empty string and
                        // the display value stays empty instead of being formatted.
                        date = dr[11] == System.DBNull.Value ? "                    " : dr.GetString(11);
                        if (date.Trim().Equals(string.Empty)) vPresentation.presentation_File_Datetime_As_String = "";
                        else vPresentation.presentation_File_Datetime_As_String = UI_Helper.Get_Date_As_String(date, mUser_Context.Get_Language_2_Letters(), true);
                        date = dr[12] == System.DBNull.Value ? "                    " : dr.GetString(12);
                        if (date.Trim().Equals(string.Empty)) vPresentation.presentation_File_Download_Datetime = "";
                        else vPresentation.presentation_File_Download_Datetime = UI_Helper.Get_Date_As_String(date, mUser_Context.Get_Language_2_Letters(), true);
                        // The size column carries either a byte count or a status. A value of 0
                        // means nothing was downloaded, a positive value is the byte count, and
                        // the negative values are compared with File_Download_ErrorCode members.
                        // For example, 2621440 bytes gives 2560 after /1024, which is over 1024,
                        // so it shows "2.5 Mo". A size of 512000 gives "500 Ko".
                        if (dr.GetDouble(13) == 0) vPresentation.presentation_File_Download_Size = "";
                        else if (dr.GetDouble(13) > 0)
                        {
                            if (Math.Round(dr.GetDouble(13) / 1024, 2) > 1024) vPresentation.presentation_File_Download_Size = Math.Round(dr.GetDouble(13) / 1024 / 1024, 2).ToString() + " Mo";
                            else vPresentation.presentation_File_Download_Size = Math.Round(dr.GetDouble(13) / 1024, 2).ToString() + " Ko";
                            // The site and download datetimes are compared as plain strings. When
                            // they differ and the site still has a file, the local copy is treated
                            // as stale and marked for download again.
                            if (dr[11] != System.DBNull.Value && dr[12] != System.DBNull.Value)
                            {
                                // Compare datetime of the file loaded on the website and the file downloaded
                                tbd_download = dr.GetString(11).CompareTo(dr.GetString(12)) != 0 && !vPresentation.presentation_File_On_Website.Equals(string.Empty);
                            }
                        }
                        else if (dr.GetDouble(13) == (Int32)File_Download_ErrorCode.Canceled)
                        {
                            // Canceled and failed downloads are counted as still to download here.
                            // Their size text is not empty, so the check below cannot count them a
                            // second time.
                            vPresentation.presentation_File_Download_Size = Strings.CANCELED;
                            vNb_To_Download += 1;
                        }
                        else if (dr.GetDouble(13) == (Int32)File_Download_ErrorCode.Transmission_Download_Error)
                        {
                            vPresentation.presentation_File_Download_Size = Strings.ERROR;
                            vNb_To_Download += 1;
                        }
                        else vPresentation.presentation_File_Download_Size = "";
                        // A file on the site with an empty size text means it was never downloaded
                        // or has an unrecognised negative code. That case, or a stale copy,
                        // overrides the file status with TO_BE_DOWNLOADED.
                        if ((!vPresentation.presentation_File_On_Website.Equals(string.Empty) && vPresentation.presentation_File_Download_Size.Equals(string.Empty)) | tbd_download)
                        {
                            vPresentation.file_Status = Strings.TO_BE_DOWNLOADED;
                            vNb_To_Download += 1;
                        }
                        lPresentations.Add(vPresentation);
                        vNb_Presentations += 1;
                    }
                }
                dr.Close();
            }
            // A new list is assigned on every call, so the control always shows the latest rows
            // and never a mix of old and new items.
            lst_presentations.ItemsSource = lPresentations;

            // On request, the first row becomes the current presentation. The recording session
            // number restarts at 1, and the room in the user context is filled from that row, with
            // a Room created first if none exists.
            if (lPresentations.Count > 0 & pSelect_First_Presentation)
            {
                mRecording_Session_Number = 1;
                lst_presentations.SelectedIndex = 0;
                mUser_Context.mSelected_Presentation_Id = ((List_Presentation)lst_presentations.SelectedItem).presentation_Id;
                if (mUser_Context.mSelected_Room == null) mUser_Context.mSelected_Room = new Room();
                mUser_Context.mSelected_Room._id = ((List_Presentation)lst_presentations.SelectedItem).room_Id;
                mUser_Context.mSelected_Room.user_id = mUser_Context.mUser_Id;
                mUser_Context.mSelected_Room.name = ((List_Presentation)lst_presentations.SelectedItem).room_Name;
                mUser_Context.mSelected_Room.login = mUser_Context.mLogin;
                txt_Room.Text = mUser_Context.mSelected_Room.name;
            }

            // The gauge shows a value only when there are presentations and the Presentations tab
            // is selected, and otherwise it is forced to 0. For example, 3 available out of 4
            // gives (3/4)*100 = 75 and "75%", and the "##0" format still prints "0%" for zero.
            if (vNb_Presentations > 0 && tc_Action.SelectedItem != null && ((TabItem)tc_Action.SelectedItem).Name.Equals("tabPresentations"))
            {
                cpb_PPT_Available.Value = (Int32)(((Single)vNb_Available / (Single)vNb_Presentations) * 100);
                txt_cpb_PPT_Available.Text = string.Format("{0}%", cpb_PPT_Available.Value.ToString("##0"));
            }
            else
            {
                cpb_PPT_Available.Value = 0;
                txt_cpb_PPT_Available.Text = string.Format("{0}%", cpb_PPT_Available.Value.ToString("##0"));
            }

            // Download_New_PPT and the scroll button update run after the list and gauge are set,
            // on every call that gets past the event check.
            Download_New_PPT();

            Manage_Scroll_Presentations_Buttons(0);
        }

        /// <summary>
        /// Runs one fetch on the calling thread and blocks on .Result until the body arrives. The
        /// endpoint depends on speaker mode. A non-success status returns without logging or
        /// raising the event.
        /// </summary>
        private void Reload_Presentations_From_Site()
        {
            Log_Helper.Info("Reload_Presentations_From_Site starts");
            try
            {
                var vHTTP_Response = "";
                HttpResponseMessage mesg;
                if (mUser_Context.mSpeakerMode == (Int32)User_Actor.Speaker) mesg = REST_Helper.Get_Message("speaker/presentations", mUser_Context.mJSON_Web_Token);
                else mesg = REST_Helper.Get_Message("room/presentations", mUser_Context.mJSON_Web_Token);
                if (!mesg.IsSuccessStatusCode)
                {
                    return;
                }
                var responseBody = mesg.Content.ReadAsStringAsync();
                vHTTP_Response = responseBody.Result;

                dynamic result = JObject.Parse(vHTTP_Response);
                // The response must hold data.presentations and data.speakers arrays. If either is
                // missing, an exception is thrown and logged, and no event is raised.
                List<Presentation> vPresentations = ((JArray)result.data.presentations).ToObject<Presentation[]>().OfType<Presentation>().ToList();
                // OfType drops null entries from the deserialized arrays, so listeners never
                // receive null items.
                List<Speaker> vSpeakers = ((JArray)result.data.speakers).ToObject<Speaker[]>().OfType<Speaker>().ToList();

                // Raise new presentations list event
                OnRefreshPresentationsFromSiteTerminated?.Invoke(vPresentations, vSpeakers);
            }
            catch (Exception e)
            {
                Log_Helper.Error("Reload_Presentations_From_Site", e);
            }
        }

        /// <summary>
        /// Loops until the parent worker asks to cancel. Each pass sleeps 120000 ms (two minutes)
        /// before fetching, so the first fetch comes two minutes after start, and a cancel request
        /// is only seen at the top of the loop after a sleep and fetch finish. The endpoint follows
        /// the speaker mode passed in vParams, while the token is read from the user context on
        /// every pass.
        /// </summary>
        private void Bgw_refresh_presentation_from_site_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            RefreshPresentationsFromSiteParams vParams = e.Argument as RefreshPresentationsFromSiteParams;

            // The thread name is set only if none exists yet, because a thread name can be
            // assigned only once.
            if (Thread.CurrentThread.Name == null)
            {
                Thread.CurrentThread.Name = "Bgw_refresh_presentation_from_site";
            }

            while (!vParams.parent_Thread.CancellationPending)
            {
                try
                {
                    Thread.Sleep(120000);
                    Log_Helper.Info("Get presentations from site");

                    var vHTTP_Response = "";
                    HttpResponseMessage mesg;
                    if (vParams.speaker_Mode == (Int32)User_Actor.Speaker) mesg = REST_Helper.Get_Message("speaker/presentations", mUser_Context.mJSON_Web_Token);
                    else mesg = REST_Helper.Get_Message("room/presentations", mUser_Context.mJSON_Web_Token);
                    // A failed status is logged and the loop goes back to sleep, so the worker
                    // keeps polling instead of stopping.
                    if (!mesg.IsSuccessStatusCode)
                    {
                        Log_Helper.Info("Can't get presentations from site " + mesg.Content.ToString());
                        continue;
                    }
                    var responseBody = mesg.Content.ReadAsStringAsync();
                    vHTTP_Response = responseBody.Result;

                    dynamic result = JObject.Parse(vHTTP_Response);
                    List<Presentation> vPresentations = ((JArray)result.data.presentations).ToObject<Presentation[]>().OfType<Presentation>().ToList();
                    List<pelroVo.Models.Speaker> vSpeakers = ((JArray)result.data.speakers).ToObject<Speaker[]>().OfType<Speaker>().ToList();

                    // Raise new presentations list event
                    OnRefreshPresentationsFromSiteTerminated?.Invoke(vPresentations, vSpeakers);
                }
                catch (Exception ex)
                {
                    // Any exception in a pass is logged and the loop continues, so one bad
                    // response does not end periodic refreshing.
                    Log_Helper.Error("Bgw_refresh_presentation_from_site_DoWork", ex);
                }
            }
        }

        /// <summary>
        /// Writes the fetched data to SQLite on whatever thread raised the event, then reloads the
        /// list on the UI thread. Each presentation and speaker write has its own try/catch, so one
        /// failing record is logged and the rest are still saved.
        /// </summary>
        private void RefreshPresentationsFromSiteHandler(List<Presentation> pPresentations, List<Speaker> pSpeakers)
        {
            Log_Helper.Info("RefreshPresentationsFromSiteHandler starts");

            try
            {
                if (pPresentations != null)
                {
                    Boolean r = false;
                    foreach (Presentation r_Presentation in pPresentations)
                    {
                        try
                        {
                            pelroVo.SQL.Utils.Insert_Or_Upadate_Presentation((System.Data.SQLite.SQLiteConnection)mDb_Context.Database.Connection, r_Presentation);
                        }
                        catch (Exception ex)
                        {
                            Log_Helper.Error("RefreshPresentationsFromSiteHandler Insert_Or_Upadate_Presentation failed " + r_Presentation._id, ex);
                        }
                    }
                    // Every stored presentation of the selected event is checked against the
                    // fetched list. An id that was not received is flagged deleted, and one that
                    // was received has the flag cleared by passing false. An empty list that is
                    // not null therefore flags every stored presentation of the event.
                    if (mUser_Context.mSelected_Event != null)
                    {
                        List<string> vPresentation_IDs = pelroVo.SQL.Utils.Get_Presentation_List((System.Data.SQLite.SQLiteConnection)mDb_Context.Database.Connection, mUser_Context.mSelected_Event._id);
                        foreach (string s_ID in vPresentation_IDs)
                        {
                            r = false;
                            foreach (Presentation r_Presentation in pPresentations)
                            {
                                if (r_Presentation._id.Equals(s_ID))
                                {
                                    r = true;
                                    break;
                                }
                            }
                            Save_Presentation_As_Deleted(s_ID, !r);
                        }
                    }
                }
                if (pSpeakers != null)
                {
                    foreach (Speaker r_Speaker in pSpeakers)
                    {
                        try
                        {
                            pelroVo.SQL.Utils.Insert_Or_Upadate_Speaker((System.Data.SQLite.SQLiteConnection)mDb_Context.Database.Connection, r_Speaker);
                        }
                        catch (Exception ex)
                        {
                            Log_Helper.Error("RefreshPresentationsFromSiteHandler Insert_Or_Upadate_Speaker failed " + r_Speaker._id, ex);
                        }
                    }
                }
                // Load_Presentations reads and sets WPF controls, so when this handler runs on the
                // background worker it is marshalled to the window's dispatcher. The call passes
                // false so the current selection is not reset.
                if (!this.Dispatcher.CheckAccess()) this.Dispatcher.Invoke(
                    () =>
                    {
                        Load_Presentations(false, true);
                    }
                );
                else Load_Presentations(false, true);
            }
            catch (Exception e)
            {
                Log_Helper.Error("RefreshPresentationsFromSiteHandler error", e);
            }
            Log_Helper.Info("RefreshPresentationsFromSiteHandler ends");
        }
        #endregion
    }
}
