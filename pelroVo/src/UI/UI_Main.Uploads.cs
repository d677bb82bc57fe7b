/*
 * Builds the uploads view of the main window from the database and starts batch uploads.
 * Load_Uploads runs two queries: one for per-event totals, and one whose joined rows it folds into
 * one List_Presentation per presentation, each with one selected record. Refresh_Uploads turns the
 * totals into two percentage gauges and binds the list to lst_uploads. The 'Upload all' handler
 * picks the presentations that still need sending from that bound list and resolves the record to
 * send for each. It then hands the batch to a shared Upload_Helper on a background task.
 * mUploading and mUploadList are shared with the termination callback, which resets them when the
 * helper reports the end.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace pelroVo.UI
{
    public partial class UI_Main : Window
    {
        #region Uploads
        /// <summary>
        /// function permettant de lister les téléversements en cours
        /// </summary>
        /// <returns></returns>
        public List<Models.List_Presentation> Load_Uploads(out int pNb_pres, out int pNb_recorded, out int pNb_uploaded)
        {
            Basics.Log_Helper.Info("Load_Uploads");

            // Out parameters must be assigned before any return, so all three totals start at zero
            // for the early exit below.
            pNb_pres = 0;
            pNb_recorded = 0;
            pNb_uploaded = 0;
            // With no selected event there is nothing to count; callers get an empty list rather
            // than null.
            if (mUser_Context.mSelected_Event == null) return new List<Models.List_Presentation>();

            // One command serves both queries; the first reader is closed before the second
            // ExecuteReader runs on the same connection.
            var lCommand = mDb_Context.Database.Connection.CreateCommand();

            var lQuery = new SQL.SQLiteQuery();
            lQuery.Init();
            lQuery.SQLType = SQL.QueryType.SELECT;
            // Totals query: the inner ifnull turns a missing flag into 0 and the outer one turns
            // an empty sum into 0, so GetInt32 below never meets NULL.
            lQuery.AddColumn("count(*) nb_pres");
            lQuery.AddColumn("ifnull(sum(ifnull(recorded, 0)), 0) nb_recorded");
            lQuery.AddColumn("ifnull(sum(ifnull(uploaded, 0)), 0) nb_uploaded");
            lQuery.AddFromTable("presentations p");
            lQuery.SQLWhere = "p.event_id = " + lQuery.Eval(mUser_Context.mSelected_Event == null ? "" : mUser_Context.mSelected_Event._id);
            // In speaker mode with a known user, both the totals and the list cover only that
            // speaker's presentations.
            if (mUser_Context.mSpeakerMode == (Int32)User_Actor.Speaker && mUser_Context.mUser_Id != null) 
                lQuery.SQLWhere += " AND p.speaker_id = " + lQuery.Eval(mUser_Context.mUser_Id);
            lCommand.CommandText = lQuery.SQLNative();
            var dr = lCommand.ExecuteReader();
            if (dr.Read())
            {
                pNb_pres = dr.GetInt32(0);
                pNb_recorded = dr.GetInt32(1);
                pNb_uploaded = dr.GetInt32(2);
            }
            else
            {
                pNb_pres = 0;
                pNb_recorded = 0;
                pNb_uploaded = 0;
            }
            dr.Close();

            // The builder is reset and reused. The reader below reads this list by position (0 =
            // presentation_id … 26 = directory_size), so adding or moving a column shifts every
            // index used in the loop.
            lQuery.Init();
            lQuery.SQLType = SQL.QueryType.SELECT;
            lQuery.AddColumn("p.presentation_id");
            lQuery.AddColumn("p.event_id");
            lQuery.AddColumn("p.room_id");
            lQuery.AddColumn("p.status");
            lQuery.AddColumn("p.name");
            lQuery.AddColumn("IFNULL(p.recorded, 0) recorded");
            lQuery.AddColumn("IFNULL(p.uploaded, 0) uploaded");
            lQuery.AddColumn("p.upload_error");
            lQuery.AddColumn("IFNULL(p.upload_step, 0) upload_step");
            lQuery.AddColumn("cast(IFNULL(p.upload_progress, -1) as integer) upload_progress");
            lQuery.AddColumn("p.speaker_id");
            lQuery.AddColumn("IFNULL(p.ppt_should_be_uploaded, 0) ppt_should_be_uploaded");
            lQuery.AddColumn("IFNULL(p.local_file_path, '') local_file_path");
            lQuery.AddColumn("cast(p.createdAt as text)");
            // Selected record falls back from p.selected_record to the highest non-deleted record
            // id of the presentation, then to -1 when neither exists.
            lQuery.AddColumn("ifnull(ifnull(p.selected_record, (select max(r2.id) from records r2 where r2.presentation_id = p.presentation_id AND IFNULL(r2.deleted, 0) = 0)), -1) selected_record");
            lQuery.AddColumn("s.name");
            lQuery.AddColumn("IFNULL(r.id, -1) record_id");
            lQuery.AddColumn("IFNULL(r.local_path, '') local_path");
            lQuery.AddColumn("IFNULL(r.presentation_file, '') presentation_file");
            lQuery.AddColumn("IFNULL(r.speaker_video_file, '') speaker_video_file");
            lQuery.AddColumn("IFNULL(r.presentation_video_file, '') presentation_video_file");
            // A missing record date becomes 19 spaces, the length of the text that the created_At
            // substrings read.
            lQuery.AddColumn("IFNULL(cast(r.created_at as text), '                   ') record_created_at");
            lQuery.AddColumn("IFNULL(r.timings_file, '') timings_file");
            lQuery.AddColumn("IFNULL(r.video_length, -1)");
            lQuery.AddColumn("IFNULL(p.uploaded_version, -1)");
            lQuery.AddColumn("IFNULL(p.upload_status, 0)");
            lQuery.AddColumn("IFNULL(r.directory_size, 0)");
            lQuery.AddFromTable("presentations p");
            lQuery.AddInnerJoin("speakers s", "s.speaker_id = p.speaker_id");
            // Inner joins: a presentation with no matching speaker, or no non-deleted record
            // sharing its room, event and presentation ids, yields no row and does not appear in
            // the result.
            lQuery.AddInnerJoin("records r", "r.room_id = p.room_id AND r.event_id = p.event_id AND r.presentation_id = p.presentation_id AND IFNULL(r.deleted, 0) = 0");
            lQuery.SQLWhere = "p.event_id = " + lQuery.Eval(mUser_Context.mSelected_Event == null ? "" : mUser_Context.mSelected_Event._id) + " AND IFNULL(p.deleted, 0) = 0";
            if (mUser_Context.mSpeakerMode == (Int32)User_Actor.Speaker && mUser_Context.mUser_Id != null) lQuery.SQLWhere += " AND s.speaker_id = " + lQuery.Eval(mUser_Context.mUser_Id);
            // This ordering keeps each presentation's rows contiguous, which the group-change test
            // in the loop relies on, and returns its records newest first.
            lQuery.AddOrder("p.createdAt");
            lQuery.AddOrder("p.presentation_id");
            lQuery.AddOrder("r.created_at", "desc");
            lCommand.CommandText = lQuery.SQLNative();
            dr = lCommand.ExecuteReader();
            var lResult = new List<Models.List_Presentation>();
            // Starts empty so the first row opens a new presentation, unless its id is itself
            // empty.
            var lCurrentPresentation = "";
            int lSelected_Record_Id = -1;
            Models.List_Presentation pres = null;
            if (dr.HasRows)
            {
                while (dr.Read())
                {
                    // A change of presentation id closes the previous presentation, then builds a
                    // new one from this row's presentation columns; the record columns are read
                    // further down for every row.
                    if (!lCurrentPresentation.Equals(dr.GetString(0)))
                    {
                        if (pres != null)
                        {

                            // on vérifie qu'au moins un l'enregistrement est sélectionné
                            try
                            {
                                // Applies the selection remembered from the previous group's first
                                // row and flags the matching record; if no record has that id,
                                // none is flagged.
                                if (lSelected_Record_Id > -1)
                                {
                                    // on enregistrement le nouvelle enregistrement sélectionné
                                    pres.selected_Record_Id = lSelected_Record_Id;
                                    var liSelected = pres.records.FindIndex(x => x.id == pres.selected_Record_Id);
                                    if (liSelected >= 0)
                                        pres.records[liSelected].selected = true;
                                }
                                else if (pres.records.Count > 0)
                                {
                                    Basics.Log_Helper.Info("selected_Record_Id not initialized, set the last record as selected (" + pres.records[pres.records.Count - 1].id + ")");
                                    pres.selected_Record_Id = pres.records[0].id;
                                    pres.records[0].selected = true;
                                }
                            }
                            catch (Exception ex )
                            {
                                // On an error while selecting, this branch falls back to the
                                // record at the end of the list.
                                if (pres.records.Count > 0)
                                {
                                    Basics.Log_Helper.Error("set selected_Record_Id error, set the last one (" + pres.records[pres.records.Count - 1].id + ")", ex);
                                    pres.selected_Record_Id = pres.records[pres.records.Count - 1].id;
                                }
                                else
                                {
                                    Basics.Log_Helper.Error("set selected_Record_Id error, no records for this presentation " + pres.presentation_Id, ex);
                                }
                            }
                            // The presentation is added only after its selection is settled, so
                            // each list entry is complete.
                            lResult.Add(pres);
                        }
                        // Constructor arguments come from columns 2, 1, 0 and 10: room, event,
                        // presentation and speaker ids.
                        pres = new Models.List_Presentation(dr.GetString(2), dr.GetString(1), dr.GetString(0), dr.GetString(10));
                        // A NULL status gives the image name "no-ppt".
                        pres.image_Name = dr["status"] != DBNull.Value ? dr.GetString(3) : "no-ppt";
                        pres.name = dr[4] != DBNull.Value ? dr.GetString(4) : string.Empty;
                        pres.speaker = dr[15] != DBNull.Value ? dr.GetString(15) : string.Empty;
                        pres.recorded = dr.GetInt16(5) != 0 ? Translation.Strings.YES : Translation.Strings.NO;
                        // Time is read from character 11: a full "yyyy-MM-dd HH:mm:ss" value gives
                        // its five "HH:mm" characters, a 13-character value gives just "HH", and
                        // anything shorter than 11 gives "00:00".
                        var lDate = dr[13] != DBNull.Value ? dr.GetString(13) : "                ";
                        pres.date = Helpers.UI_Helper.Get_Date_As_String(lDate, mUser_Context.Get_Language_2_Letters(), false);
                        if (lDate.Length >= 11)
                        {
                            if (lDate.Length < 16)
                                pres.time = lDate.Substring(11);
                            else
                                pres.time = lDate.Substring(11, 5);
                        }
                        else
                            pres.time = "00:00";
                        try
                        {
                            // Single throws InvalidOperationException when no avatar, or more than
                            // one, has this speaker id; both catches leave the avatar null.
                            var lSpeaker = mAvatarList.Single(x => x.Key == dr.GetString(10));
                            pres.speaker_Avatar = lSpeaker.Value;
                        }
                        catch (InvalidOperationException ex) { pres.speaker_Avatar = null; }
                        catch (Exception ex) { pres.speaker_Avatar = null; }
                        // uploaded_version, -1 when NULL, is compared with the selected record by
                        // the 'Upload all' filter.
                        pres.uploaded_Record_Id = dr.GetInt32(24);
                        pres.ppt_Should_Be_Uploaded = dr.GetInt32(11) == 1 ? true : false;

                        var lStep = "";
                        // A NULL upload_step comes back as the integer 0 from IFNULL, so it
                        // matches none of these strings and falls to the last branch.
                        if (dr["upload_step"].Equals("video") || dr["upload_step"].Equals("video_1"))
                            lStep = Translation.Strings.STEP_VIDEO_1;
                        else if (dr["upload_step"].Equals("video_2"))
                            lStep = Translation.Strings.STEP_VIDEO_2;
                        else if (dr["upload_step"].Equals("thumbs"))
                            lStep = Translation.Strings.STEP_THUMBNAILS;
                        else if (dr["upload_step"].Equals("timings"))
                            lStep = Translation.Strings.STEP_SYNCHRO;
                        else if (lStep.Equals(string.Empty))
                        {
                            if (dr.GetInt16(6) != 0)
                                lStep = Translation.Strings.STEP_FINISH;
                            else if (pres.ppt_Should_Be_Uploaded)
                                lStep = Translation.Strings.STEP_PRESENTATION_FILE;
                            else
                                lStep = Translation.Strings.STEP_VIDEO_1;
                        }
                        pres.upload_Step = lStep;
                        pres.upload_Progress = dr.GetInt32(9);
                        pres.upload_Status = dr.GetInt32(25);
                        // Label rules: uploaded gives NEW_UPLOAD; otherwise status 2 gives
                        // ERROR_RETRY, progress below 0 (-1 when NULL) gives UPLOAD, and anything
                        // else gives UPLOADING.
                        if (dr.GetInt16(6) != 0)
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
                        // Kept until this group ends, because the selection can only be applied
                        // once all of its records have been added.
                        lSelected_Record_Id = dr.GetInt32(14);
                    }

                    // A record id of -1 means the row has no record data, so only the presentation
                    // part is used.
                    if (dr.GetInt32(16) > -1)
                    {
                        var lRecord = new Models.Record()
                        {
                            id = dr.GetInt32(16)
                        };
                        lRecord.presentation_Id = dr.GetString(0);
                        lRecord.local_Path = dr.GetString(17);
                        lRecord.presentation_File = dr.GetString(18);
                        lRecord.speaker_Video_File = dr.GetString(19);
                        lRecord.presentation_Video_File = dr.GetString(20);
                        // Parses the text as "yyyy-MM-dd HH:mm:ss" by fixed offsets 0, 5, 8, 11,
                        // 14 and 17.
                        lRecord.created_At = new DateTime(
                                            Convert.ToInt32(dr.GetString(21).Substring(0, 4)),
                                            Convert.ToInt32(dr.GetString(21).Substring(5, 2)),
                                            Convert.ToInt32(dr.GetString(21).Substring(8, 2)),
                                            Convert.ToInt32(dr.GetString(21).Substring(11, 2)),
                                            Convert.ToInt32(dr.GetString(21).Substring(14, 2)),
                                            Convert.ToInt32(dr.GetString(21).Substring(17, 2))
                                            );
                        lRecord.timings_File = dr.GetString(22);
                        lRecord.video_length = dr.GetInt64(23);
                        lRecord.directory_size = dr.GetInt64(26);

                        // Each video path stays empty when its file name is empty, so the tag
                        // keeps four '?'-separated fields.
                        var lLVideoFilePath = "";
                        var rVideoFilePath = "";
                        if (lRecord.speaker_Video_File.Length > 0)
                            lLVideoFilePath = Path.Combine(lRecord.local_Path, lRecord.speaker_Video_File);
                        if (lRecord.presentation_Video_File.Length > 0)
                            rVideoFilePath = Path.Combine(lRecord.local_Path, lRecord.presentation_Video_File);

                        // Tag layout: localized date ? localized time ? speaker video path ?
                        // presentation video path.
                        lRecord.tag = Helpers.UI_Helper.Get_Date_As_String(lRecord.created_At, mUser_Context.Get_Language_2_Letters(), false) + "?" + Helpers.UI_Helper.Get_Time_As_String(lRecord.created_At, mUser_Context.Get_Language_2_Letters(), false) + "?" + lLVideoFilePath + "?" + rVideoFilePath;
                        lRecord.selected = pres.selected_Record_Id == lRecord.id;

                        pres.Add_Record(lRecord);
                    }

                    // Updated after the record is handled, so the next row's comparison sees this
                    // presentation's id.
                    lCurrentPresentation = dr.GetString(0);

                }

                // on vérifie qu'au moins un l'enregistrement est sélectionné
                if (pres != null)
                {
                    try
                    {
                        if (lSelected_Record_Id > -1)
                        {
                            // on enregistrement le nouvelle enregistrement sélectionné
                            pres.selected_Record_Id = lSelected_Record_Id;
                            var liSelected = pres.records.FindIndex(x => x.id == pres.selected_Record_Id);
                            if (liSelected >= 0)
                                pres.records[liSelected].selected = true;
                        }
                        else if (pres.records.Count > 0)
                        {
                            Basics.Log_Helper.Info("selected_Record_Id not initialized, set the last record as selected (" + pres.records[0].id + ")");
                            pres.selected_Record_Id = pres.records[0].id;
                            pres.records[0].selected = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        if (pres.records.Count > 0)
                        {
                            Basics.Log_Helper.Error("set selected_Record_Id error, set the last one (" + pres.records[0].id + ")", ex);
                            pres.selected_Record_Id = pres.records[0].id;
                            pres.records[0].selected = true;
                        }
                        else
                        {
                            Basics.Log_Helper.Error("set selected_Record_Id error, no records for this presentation " + pres.presentation_Id, ex);
                        }
                    }
                    lResult.Add(pres);
                }
            }

            // The same command's second reader is closed before the list is returned.
            dr.Close();
            return lResult;
        }

        private void Refresh_Uploads()
        {
            Basics.Log_Helper.Info("Refresh_Upload");
            int lNb_presentations_total, lNb_presentations_recorded, lNb_presentations_uploaded;
            var x = Load_Uploads(out lNb_presentations_total, out lNb_presentations_recorded, out lNb_presentations_uploaded);
            if (x == null) return;

            if (lNb_presentations_total > 0)
            {
                // Integer cast truncates: 2 recorded of 3 gives 66, and 3 of 4 gives 75; the
                // zero-total branch avoids dividing by zero.
                cpb_PPT_Recorded.Value = (int)(((float)lNb_presentations_recorded / (float)lNb_presentations_total) * 100f);
                cpb_Video_Uploaded.Value = (int)(((float)lNb_presentations_uploaded / (float)lNb_presentations_total) * 100f);
            }
            else
            {
                cpb_PPT_Recorded.Value = 0;
                cpb_Video_Uploaded.Value = 0;
            }

            // The bound list holds the same objects that the 'Upload all' handler later reads back
            // and edits.
            lst_uploads.ItemsSource = x;

            if (x.Count > 0)
            {
                // Selects the first presentation whenever the list is not empty.
                lst_uploads.SelectedIndex = 0;
            }
        }

        #endregion

        #region Uploads list list events

        // Fonction appelée quand le bouton 'Upload all' est cliqué
        // on tri la liste pour ne garder que les éléments à uploader
        // puis on vérifie qu'un enregistremnt est bien actif
        private void btn_Upload_All_Click(object sender, RoutedEventArgs e)
        {
            // Only one batch may run; mUploading is cleared by the termination callback.
            if (mUploading)
            {
                // si un upload est en cours, on averti l'utilisateur qu'il faut attendre la fin
                Show_Message(Translation.Strings.SYSTEM_CURRENTLY_UPLOADING, MessageBoxImage.Error);
                return;
            }

            if (lst_uploads.ItemsSource == null || lst_uploads.Items.Count == 0)
                return;

            // on vérifie que l'enregistrement actif est bien à jour. sinon on met à jour avant de lancer l'upload
            mUploadList = ((List<Models.List_Presentation>)(lst_uploads.ItemsSource)).FindAll(x =>
                x.uploaded.Equals(Translation.Strings.CANCELED) ||
                x.uploaded.Equals(Translation.Strings.UPLOAD) ||
                x.uploaded.Equals(Translation.Strings.ERROR_RETRY) ||
                x.selected_Record_Id != x.uploaded_Record_Id
                );

            // si aucun fichier trouvé, on sort de la fonction
            if (mUploadList == null || mUploadList.Count == 0)
                return;

            // sinon
            // on traite chaque enregistrement 1 par 1
            for (int i = 0; i < mUploadList.Count; i++)
            {
                // These objects are shared with lst_uploads' source, so the step and empty label
                // are set on the listed items themselves. selected_Record_Id is then rebuilt from
                // the first record flagged as selected.
                mUploadList[i].upload_Step = Translation.Strings.STEP_PRESENTATION_FILE;
                mUploadList[i].uploaded = "";
                mUploadList[i].selected_Record_Id = -1;
                for (int j = 0; j < mUploadList[i].records.Count; j++)
                {
                    if (mUploadList[i].records[j].selected)
                    {
                        mUploadList[i].selected_Record_Id = mUploadList[i].records[j].id;
                        break;
                    }
                }
            }
            // Presentations with no flagged record are dropped, so every entry handed to the
            // helper has a record id of 0 or more.
            mUploadList.RemoveAll(x => x.selected_Record_Id < 0);

            if (mUploadList.Count <= 0)
                return;

            // on inititalise l'upload
            if (mUpload == null)
            {
                mUpload = new Helpers.Upload_Helper();
                mUpload.OnUploadProgress += Upload_List_OnUploadProgress;
                mUpload.OnUploadingStepTerminated += Upload_List_OnUploadingStepTerminated;
                mUpload.OnUploadTerminated += Upload_List_OnUploadTerminated;
            }

            // Set before the task starts, so a click during the upload hits the guard above.
            mUploading = true;
            // The upload runs on a thread-pool task and the click handler returns at once;
            // progress and completion come back through the subscribed events.
            var uploadTask = Task.Factory.StartNew(() =>
            {
                mUpload.Upload(mUploadList, mUser_Context.mJSON_Web_Token, mUser_Context.mSpeakerMode);
            });
        }

        // fonction appelée quand l'upload est terminée
        private void Upload_List_OnUploadTerminated()
        {
            // Clears the busy flag and empties the shared batch so that the next 'Upload all'
            // builds a new one.
            mUploading = false;
            mUploadList.Clear();
        }
    }
#endregion
}
