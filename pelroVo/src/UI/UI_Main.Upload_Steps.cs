/*
 * Moves an entry of the upload list through its upload steps each time one step reports its end,
 * and marks it canceled or failed otherwise. The handler finds the entry in mUploadList by
 * presentation id and record id. On success it sets the entry's next step and persists the new
 * state through the Save_* methods. At fixed points it also reports a status string to the server
 * through Upload_Helper.Change_Status with the user's web token. Last, it puts the entry back into
 * the list shown by lst_uploads and redraws it on the dispatcher.
 */
using pelroVo.Basics;
using pelroVo.Controls;
using pelroVo.Helpers;
using pelroVo.Models;
using pelroVo.SQL;
using pelroVo.Translation;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ComboBox = System.Windows.Controls.ComboBox;
using DataGrid = System.Windows.Controls.DataGrid;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using TextBox = System.Windows.Controls.TextBox;
using Timer = System.Timers.Timer;

namespace pelroVo.UI
{
    public partial class UI_Main : Window
    {
        /// <summary>
        /// pExtraData must be an ExpandoObject. Its success field is 1 for success, 0 for cancel,
        /// and anything else for an error. The video steps also read infos.video_Id and
        /// infos.security_Token, the thumbnail step reads thumbnails, and the error case reads
        /// exception.
        /// </summary>
        private void Upload_List_OnUploadingStepTerminated(string pPresentation_Id, int pRecord_Id, string pUploadStep, object pExtraData)
        {
            // This cast sits outside the try, so an argument of another type throws out of the
            // handler instead of being logged.
            dynamic lExtraData = (ExpandoObject)pExtraData;
            // With no uploads in the list there is nothing to match, so the event is ignored.
            if (mUploadList == null || mUploadList.Count == 0) return;

            try
            {
                // Update UI
                List_Presentation pRes = Enumerable.First(mUploadList, pres => pres.presentation_Id == pPresentation_Id && pres.selected_Record_Id == pRecord_Id);

                if (lExtraData.success == 1)
                {
                    if (pUploadStep.Equals(Strings.STEP_PRESENTATION_FILE))
                    {
                        // A record id above zero means videos belong to this upload, so it goes on
                        // to the first video. Otherwise the entry stops here with progress -1 and
                        // an empty step, and its upload_Status is left as it was.
                        if (pRecord_Id > 0)
                        {
                            pRes.upload_Step = Strings.STEP_VIDEO_1;
                            pRes.upload_Progress = 0;
                            pRes.uploaded = Strings.UPLOADING;
                            pRes.upload_Status = 1;

                            // The persisted step names are literal strings, kept apart from the
                            // Strings step constants used in memory.
                            Save_Presentation_Upload_Status(pRes.presentation_Id, 0, "video_1", 0, pRes.upload_Status, pRes.selected_Record_Id);
                        }                    
                        else
                        {
                            pRes.upload_Step = "";
                            pRes.upload_Progress = -1;
                            pRes.uploaded = "";                        
                        }

                        // Both branches above report ppt-uploaded, to the server and in the local
                        // store.
                        Upload_Helper.Change_Status(pRes.presentation_Id, "ppt-uploaded", mUser_Context.mJSON_Web_Token, mUser_Context.mSpeakerMode);
                        Save_Presentation_PPT_Status(pRes.presentation_Id, "ppt-uploaded");
                    }
                    else if (pUploadStep.Equals(Strings.STEP_VIDEO_1))
                    {
                        pRes.upload_Step = Strings.STEP_VIDEO_2;
                        pRes.upload_Progress = 0;
                        pRes.uploaded = Strings.UPLOADING;
                        pRes.upload_Status = 1;

                        Save_Presentation_Upload_Status(pRes.presentation_Id, 0, "video_2", 0,  pRes.upload_Status, pRes.selected_Record_Id);

                        // The ids returned by the first video are stored as the presentation's
                        // video info. The second video's ids are stored as the speaker video
                        // below.
                        Save_Presentation_Video_Infos(pRes.presentation_Id, pRes.selected_Record_Id, lExtraData.infos.video_Id, lExtraData.infos.security_Token);
                    }
                    else if (pUploadStep.Equals(Strings.STEP_VIDEO_2))
                    {
                        pRes.upload_Step = Strings.STEP_THUMBNAILS;
                        pRes.upload_Progress = 0;
                        pRes.uploaded = Strings.UPLOADING;
                        pRes.upload_Status = 1;

                        Save_Presentation_Upload_Status(pRes.presentation_Id, 0, "thumbs", 0, pRes.upload_Status, pRes.selected_Record_Id);

                        Save_Speaker_Video_Infos(pRes.presentation_Id, pRes.selected_Record_Id, lExtraData.infos.video_Id, lExtraData.infos.security_Token);
                    }
                    else if (pUploadStep.Equals(Strings.STEP_THUMBNAILS))
                    {
                        pRes.upload_Step = Strings.STEP_SYNCHRO;
                        pRes.upload_Progress = 0;
                        pRes.uploaded = Strings.UPLOADING;
                        pRes.upload_Status = 1;

                        Save_Presentation_Upload_Status(pRes.presentation_Id, 0, "timings", 0, pRes.upload_Status, pRes.selected_Record_Id);
                        // The thumbnail data is written as JSON to the timings file in the entry's
                        // local folder, replacing any earlier content. Status is saved before this
                        // write, so a failing write is only logged and the list is not redrawn.
                        if(lExtraData.thumbnails != null)
                        {
                            JsonSerializer serializer = new JsonSerializer();
                            using (StreamWriter sw = new StreamWriter(Path.Combine(pRes.local_Path, pRes.timings_File)))
                            using (JsonWriter writer = new JsonTextWriter(sw))
                            {
                                serializer.Serialize(writer, lExtraData.thumbnails);
                            }
                        }
                    }
                    else if (pUploadStep.Equals(Strings.STEP_SYNCHRO))
                    {
                        // Status 0 with progress -1 marks a finished upload. The save below passes
                        // 1 where every earlier step passed 0.
                        pRes.upload_Status = 0;
                        pRes.upload_Step = Strings.STEP_FINISH;
                        pRes.upload_Progress = -1;
                        pRes.uploaded = Strings.YES;
                        pRes.image_Name = "icon-published";
                        Save_Presentation_Upload_Status(pRes.presentation_Id, 1, "", 0, pRes.upload_Status, pRes.selected_Record_Id);

                        Upload_Helper.Change_Status(pRes.presentation_Id, "published", mUser_Context.mJSON_Web_Token, mUser_Context.mSpeakerMode);
                    }
                }
                else
                {
                    // A cancel only changes the in-memory entry. Nothing is saved, so the stored
                    // status still holds the last step that was reached.
                    if (lExtraData.success == 0)
                    {
                        Log_Helper.Console_Write_Line("Upload aborted step " + pRes.upload_Step);
                        pRes.upload_Status = 2;
                        pRes.upload_Progress = -1;
                        pRes.uploaded = Strings.CANCELED;
                        pRes.upload_Step = Strings.STEP_FINISH;
                    }
                    else
                    {
                        pRes.upload_Status = 2;
                        pRes.upload_Progress = -1;
                        pRes.uploaded = Strings.ERROR;
                        // The inner exception's message is preferred when one is present, so the
                        // wrapped cause is shown.
                        pRes.upload_Error = lExtraData.exception.InnerException == null ? lExtraData.exception.Message : lExtraData.exception.InnerException.Message;
                        pRes.upload_Step = Strings.STEP_FINISH;

                        Save_Presentation_Upload_Status(pRes.presentation_Id, 0, pRes.upload_Step, pRes.upload_Progress, pRes.upload_Status, pRes.selected_Record_Id);
                        Save_Presentation_Upload_Progress(pRes.presentation_Id, -1); //Anulo upload_Progress anterior.
                    }

                }

                // Refresh List_Uploads
                try
                {
                    // A null or non-List ItemsSource throws here. The empty catch swallows that,
                    // so the redraw below still runs.
                    List<List_Presentation> lList = (List<List_Presentation>)lst_uploads.ItemsSource;

                    int lPos = lList.FindIndex(pres => pres.presentation_Id == pPresentation_Id && pres.selected_Record_Id == pRecord_Id);
                    if (lPos >= 0)
                    {
                        // pRes comes from mUploadList, so this slot may already hold the same
                        // object. The assignment keeps the displayed list in step when it does
                        // not.
                        lList[lPos] = pRes;
                    }
                }
                catch (Exception) {}

                // Refresh UI
                Dispatcher.Invoke(new Action(Refresh_Uploads), DispatcherPriority.Render);
            }
            catch (Exception ex)
            {
                // Failures anywhere above end here, such as no matching entry or a failing timings
                // write, and they skip the UI refresh.
                Log_Helper.Error("OnUploadTerminated exception", ex);
            }
        }        
    }
}
