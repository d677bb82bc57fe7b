/*
 * Uploads locally recorded presentation files, thumbnails and optionally log files to an FTP
 * server, and cleans up local record files and rows in a SQLite database. The constructor fetches
 * FTP settings through a REST call and builds the shared FtpClient, which Upload retries once if
 * it is still null. Upload walks each presentation through Upload_Data, which calls Send_File per
 * media file and reports progress and step completion through the events. Delete_Record,
 * Reset_Downloads and Delete_Logs work on the local disk and database only and do not touch the
 * FTP client.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Authentication;
using pelroVo.Basics;
using pelroVo.Models;
using pelroVo.SQL;
using pelroVo.Translation;
using FluentFTP;
using Newtonsoft.Json.Linq;

namespace pelroVo.Helpers
{
    public class Support_Helper
    {
        private UserContext mUser_Context;
        private DatabaseContext mDb_Context;

        public delegate void UploadProgressHandler(string pPresentationId, int pRecord_Id, long pSupport_Session_Id, string pUploadStep, int pProgress);

        /// <summary>
        /// Starting each event with an empty delegate lets the code raise it directly without a
        /// null check, even when no handler is subscribed.
        /// </summary>
        public event UploadProgressHandler OnUploadProgress = delegate (string pPresentationId, int pRecord_Id, long pSupport_Session_Id, string pUploadStep, int pProgress) {  };


        public delegate void UploadingStepTerminatedHandler(string pPresentationId, int pRecord_Id, long pSupport_Session_Id, string pUploadStep, object pExtraData);

        public event UploadingStepTerminatedHandler OnUploadingStepTerminated = delegate (string pPresentationId, int pRecord_Id, long pSupport_Session_Id, string pUploadStep, object pExtraData) {  };


        public delegate void UploadTerminatedHandler();

        public event UploadTerminatedHandler OnUploadTerminated = delegate {  };


        /// <summary>
        /// Shared by all upload methods and built by Init_FTP_Client; it stays null when the
        /// settings request fails, which Upload checks before any transfer.
        /// </summary>
        private FtpClient oFTP;
        /// <summary>
        /// When true, Upload sends the .log and .db files after all presentations have been
        /// uploaded.
        /// </summary>
        private bool mSend_Logs;


        public bool Send_Logs
        {
            get { return mSend_Logs; }
            set { mSend_Logs = value; }
        }
        /// <summary>
        /// Only the references are stored, but the constructor already makes the settings request,
        /// so building an instance needs the REST service and a valid token.
        /// </summary>
        public Support_Helper(ref UserContext pUserContext, ref DatabaseContext pDatabaseContext)
        {
            mUser_Context = pUserContext;
            mDb_Context = pDatabaseContext;
            Init_FTP_Client();
        }
        /// <summary>
        /// The writer is flushed so the text reaches the MemoryStream, and the position is rewound
        /// to 0 so readers start at the beginning; the writer is not disposed because that would
        /// also close the returned stream.
        /// </summary>
        private static Stream GenerateStreamFromString(string s)
        {
            MemoryStream stream = new MemoryStream();
            StreamWriter writer = new StreamWriter(stream);
            writer.Write(s);
            writer.Flush();
            stream.Position = 0;
            return stream;
        }
        /// <summary>
        /// Asks the support service for FTP settings for the current user and, on success,
        /// configures oFTP for implicit TLS 1.2 with binary transfers.
        /// </summary>
        private void Init_FTP_Client()
        {
            Log_Helper.Debug("Init_FTP_Client");

            HttpResponseMessage response;

            dynamic post_data = new ExpandoObject();
            post_data.user_id = mUser_Context.mUser_Id;
            post_data.user_name = mUser_Context.mLogin;

            response = REST_Helper.Post_Message("support/getSettings", post_data, mUser_Context.mJSON_Web_Token);

            // An HTTP failure clears oFTP so that Upload knows it must try again.
            if (!response.IsSuccessStatusCode)
            {
                Log_Helper.Error("Update website error \n  " + response.Content.ToString());
                this.oFTP = null;
            }
            else
            {
                var res = response.Content.ReadAsStringAsync();
                dynamic get_data = JObject.Parse(res.Result);
                FTP_Info tFTP_Info = new FTP_Info();

                // Success is judged by the statusCode inside the JSON body, not by the HTTP
                // status; any value other than 201 only logs the message and leaves oFTP as it
                // was.
                if (get_data.statusCode == 201)
                {
                    tFTP_Info.server = get_data.data.server;
                    tFTP_Info.port = get_data.data.port;
                    tFTP_Info.login = get_data.data.login;
                    tFTP_Info.password = get_data.data.password;

                    oFTP = new FtpClient(tFTP_Info.server, tFTP_Info.login, tFTP_Info.password);
                    oFTP.Port = tFTP_Info.port;
                    oFTP.EncryptionMode = FtpEncryptionMode.Implicit;
                    oFTP.SslProtocols = SslProtocols.Tls12;
                    oFTP.UploadDataType = FtpDataType.Binary;
                }
                else
                {
                    Log_Helper.Error("Unable to get FTP info: " + get_data.message);
                }


            }
        }
        /// <summary>
        /// Sends the media files and thumbnails of each selected record in the presentation,
        /// raising progress events per step and a finish event per record. An exception from
        /// Send_File is not caught here, so it stops the remaining records and propagates to
        /// Upload.
        /// </summary>
        private void Upload_Data (ref List_Presentation pPresentation, long pSupport_Session_Id)
        {
            // upload des fichiers
            foreach (Record oRecord in pPresentation.records)
            {
                if (oRecord.selected)
                {
                    string distant_file;
                    string folder;
                    // Written back so the presentation shows which record is being uploaded; the
                    // same value is passed to Send_File as the record id.
                    pPresentation.selected_Record_Id = oRecord.id;

                    // The remote folder is user id / event id / presentation id / record id, for
                    // example 12/3/abc/7, so each record gets its own folder.
                    folder = mUser_Context.mUser_Id + "/"+ pPresentation.event_Id + "/"+ pPresentation.presentation_Id + "/"+ oRecord.id;
                    // The local file names come from the presentation, not the record, so every
                    // selected record uploads the same three files into its own remote folder.
                    var local_file = System.IO.Path.Combine(pPresentation.local_Path, pPresentation.presentation_File);

                    if (File.Exists(local_file))
                    {
                        distant_file = System.IO.Path.Combine(folder, Path.GetFileName(local_file));
                        Send_File(local_file, distant_file, pPresentation.presentation_Id, pPresentation.selected_Record_Id
                                                           , pSupport_Session_Id, Strings.STEP_PRESENTATION_FILE);
                    }

                    local_file = System.IO.Path.Combine(pPresentation.local_Path, pPresentation.speaker_Video_File);
                    if (File.Exists(local_file))
                    {
                        distant_file = System.IO.Path.Combine(folder, Path.GetFileName(local_file));
                        Send_File(local_file, distant_file, pPresentation.presentation_Id, pPresentation.selected_Record_Id
                                                           , pSupport_Session_Id, Strings.STEP_VIDEO_1);
                    }

                    local_file = System.IO.Path.Combine(pPresentation.local_Path, pPresentation.presentation_Video_File);
                    if (File.Exists(local_file))
                    {
                        distant_file = System.IO.Path.Combine(folder, Path.GetFileName(local_file));
                        Send_File(local_file, distant_file, pPresentation.presentation_Id, pPresentation.selected_Record_Id
                                                          , pSupport_Session_Id, Strings.STEP_VIDEO_2);
                    }

                    folder = mUser_Context.mUser_Id + "/"+ pPresentation.event_Id + "/"+ pPresentation.presentation_Id + "/"+ oRecord.id.ToString() + "/jpg";
                    // Enumerates only .jpg files directly inside the local jpg subfolder;
                    // subfolders are not searched.
                    IEnumerable<string> jpg_files = Directory.EnumerateFiles(Path.Combine(pPresentation.local_Path, "jpg"), "*.jpg", SearchOption.TopDirectoryOnly);
                    // Copied into a local so the progress lambda below captures a plain string
                    // instead of the ref parameter, which a lambda cannot capture.
                    string tmp_id = pPresentation.presentation_Id;
                    // The current rate limit is saved so the thumbnail upload can be throttled to
                    // 10 and the previous limit restored right after.
                    uint tmp_rate_limit = oFTP.UploadRateLimit;

                    oFTP.UploadRateLimit = 10;

                    // Existing remote files are overwritten and missing folders are created; every
                    // thumbnail progress report is raised as the STEP_THUMBNAILS step.
                    oFTP.UploadFiles(jpg_files, folder, FtpRemoteExists.Overwrite, true, FtpVerify.None, FtpError.None, (FtpProgress pFTPProgress) =>
                    {
                        OnUploadProgress(tmp_id, oRecord.id, pSupport_Session_Id, Strings.STEP_THUMBNAILS, (int)pFTPProgress.Progress);
                    });

                    oFTP.UploadRateLimit = tmp_rate_limit;

                    // Raised after the thumbnails of each record, with no extra data.
                    OnUploadingStepTerminated(pPresentation.presentation_Id, oRecord.id, pSupport_Session_Id, Strings.STEP_FINISH, null);
                }
            }
        }
        /// <summary>
        /// Uploads every file in the user's base folder whose name ends in .log or .db into a
        /// remote folder named after the user id. Unlike the record uploads, the remote folder is
        /// not created, so it must already exist.
        /// </summary>
        private void Send_Logs_By_FTP()
        {
            var folder = mUser_Context.mUser_Id;
            oFTP.Connect();

            IEnumerable<string> log_files = Directory.EnumerateFiles(mUser_Context.mBaseFolderPath, "*.*")
                                                     .Where(s => s.EndsWith(".log") || s.EndsWith(".db"));
            oFTP.UploadFiles(log_files, folder, FtpRemoteExists.Overwrite, false);

            oFTP.Disconnect();

        }
        /// <summary>
        /// Opens a connection for this one file and closes it afterwards, so each media file uses
        /// its own connection.
        /// </summary>
        private void Send_File(string pLocal_file, string pDistant_File, string pPresentation_Id, int pRecord_Id, long pSupport_Session_Id, string pStep)
        {
            oFTP.Connect();
            try
            {
                // Overwrites any remote file, creates missing remote folders, skips verification
                // and forwards each progress report as an OnUploadProgress event for the given
                // step.
                oFTP.UploadFile(pLocal_file, pDistant_File, FtpRemoteExists.Overwrite, true, FtpVerify.None, (FtpProgress pFTPProgress) =>
                {
                    OnUploadProgress(pPresentation_Id, pRecord_Id, pSupport_Session_Id, pStep, (int)pFTPProgress.Progress);
                });
            }
            catch (Exception pErr)
            {
                Log_Helper.Error("UploadFile : " + pErr.Message);
                // The connection is closed before the exception is rethrown, so a failed upload
                // does not leave the client connected.
                oFTP.Disconnect();
                throw;
            }
            oFTP.Disconnect();
        }
        /// <summary>
        /// Builds an UPDATE on the records table that sets one column for the given record id and
        /// runs it on the context's SQLite connection.
        /// </summary>
        private void Update_Record(String pField_Name, string pValue, int pRecord_Id)
        {
            Log_Helper.Debug("Update_Record_In_Db " + pRecord_Id.ToString());
            SQLiteCommand Command = ((SQLiteConnection)mDb_Context.Database.Connection).CreateCommand();
            SQLiteQuery Qry = new SQLiteQuery();
            Qry.Init();
            Qry.SQLType = QueryType.qrSQLUpdate;

            Qry.AddColumn(pField_Name, pValue);

            Qry.IntoTable = "records";
            Qry.SQLWhere = "id = " + Qry.Eval(pRecord_Id);
            Command.CommandText = Qry.SQLNative();
            Command.ExecuteNonQuery();
        }
        /// <summary>
        /// Returns 1 only when the file existed and is gone after the delete attempt; a missing
        /// file or a failed delete returns 0. A delete error is logged and not thrown, so callers
        /// that count results see it only as a 0.
        /// </summary>
        private int Delete_File(string file)
        {
            Log_Helper.Debug("  Delete_File " + file);
            if (File.Exists(file))
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception pErr)
                {
                    Log_Helper.Error("    Delete_File error" + pErr.Message);
                }

                if (!File.Exists(file))
                {
                    return 1;
                }
            }
            return 0;
        }
        /// <summary>
        /// Runs the whole upload: ensures an FTP client, uploads each presentation in list order,
        /// then sends the logs if Send_Logs is set. An exception from an upload stops the loop, and
        /// the logs are then not sent.
        /// </summary>
        public void Upload (List<List_Presentation> pList_Uploads, long pSupport_Session_Id)
        {
            if(this.oFTP == null)
            {
                Init_FTP_Client();
                if (this.oFTP == null)
                    throw new Exception("Informations FTP manquantes");
            }

            
            for (int i = 0; i < pList_Uploads.Count; i++)
            {
                List_Presentation tPresentation = pList_Uploads[i];
                Upload_Data(ref tPresentation, pSupport_Session_Id);
            }
            if (this.mSend_Logs)
                Send_Logs_By_FTP();
        }

        /// <summary>
        /// Deletes the local files of one record and marks it deleted when no step failed. Returns
        /// deleted files plus errors divided by 1000, for example 5 files and 2 errors gives 5.002;
        /// from 1000 errors on, the error count reaches the integer part.
        /// </summary>
        public double Delete_Record(int pRecord_Id)
        {
            Log_Helper.Debug("Delete_Record " + pRecord_Id.ToString());

            SQLiteCommand Command = ((SQLiteConnection)mDb_Context.Database.Connection).CreateCommand();
            SQLiteQuery Qry = new SQLiteQuery();
            Qry.Init();
            Qry.SQLType = QueryType.qrSQLSelect;
            // IFNULL turns missing values into -1 or an empty string so the GetString calls below
            // do not fail on NULL columns.
            Qry.AddColumn("IFNULL(r.id, -1) record_id");
            Qry.AddColumn("IFNULL(r.local_path, '') local_path");
            Qry.AddColumn("IFNULL(r.presentation_file, '') presentation_file");
            Qry.AddColumn("IFNULL(r.speaker_video_file, '') speaker_video_file");
            Qry.AddColumn("IFNULL(r.presentation_video_file, '') presentation_video_file");
            Qry.AddColumn("IFNULL(r.timings_file, '') timings_file");
            Qry.AddFromTable("records r");
            Qry.SQLWhere = "r.id = " + Qry.Eval(pRecord_Id);
            Command.CommandText = Qry.SQLNative();
            SQLiteDataReader DataReader = Command.ExecuteReader();

            int done_count = 0;
            int error_count = 0;
            if (DataReader.HasRows)
            {
                while (DataReader.Read())
                {
                    string file;
                    // Column 1 is local_path and columns 2 to 4 are the file names; an empty name
                    // skips that file.
                    if (DataReader.GetString(2).Length > 0)
                    {
                        // fichier de la présentation pptx
                        try
                        {
                            file = Path.Combine(DataReader.GetString(1), DataReader.GetString(2));
                            done_count += Delete_File(file);
                        }
                        catch (Exception pErr)
                        {
                            Log_Helper.Debug("Error while deleting presentation file : " + pErr.Message);
                            error_count++;
                        }
                    }
                    if (DataReader.GetString(3).Length > 0)
                    {
                        // fichier de la vidéo du présentateur
                        try
                        {
                            file = Path.Combine(DataReader.GetString(1), DataReader.GetString(3));
                            done_count += Delete_File(file);
                        }
                        catch (Exception pErr)
                        {
                            Log_Helper.Debug("Error while deleting speaker video file : " + pErr.Message);
                            error_count++;
                        }
                    }
                    if (DataReader.GetString(4).Length > 0)
                    {
                        // fichier de la vidéo de la présentation
                        try
                        {
                            file = Path.Combine(DataReader.GetString(1), DataReader.GetString(4));
                            done_count += Delete_File(file);
                        }
                        catch (Exception pErr)
                        {
                            Log_Helper.Debug("Error while deleting screen video file : " + pErr.Message);
                            error_count++;
                        }
                    }
                    // fichiers du dossier jpg
                    try
                    {
                        // A missing jpg folder throws here, which counts one error and also skips
                        // the timings file in the same try block.
                        string[] jpeg_files = Directory.GetFiles(Path.Combine(DataReader.GetString(1), "jpg"), "*.*");
                        foreach (string file_jpg in jpeg_files)
                        {
                            done_count += Delete_File(file_jpg);
                        }

                        // fichier des infos (normalement il ne se trouve pas dans le répertoire jpg ...)
                        file = Path.Combine(DataReader.GetString(1), DataReader.GetString(5));
                        done_count += Delete_File(file);
                    }
                    catch (Exception pErr)
                    {
                        Log_Helper.Debug("Error while deleting thumbnails : " + pErr.Message);
                        error_count++;
                    }

                    try
                    {
                        // fichier du carrousel
                        file = Path.Combine(DataReader.GetString(1), "video_preview.html");
                        done_count += Delete_File(file);
                    }
                    catch (Exception pErr)
                    {
                        Log_Helper.Debug("Error while deleting thumbnails : " + pErr.Message);
                        error_count++;
                    }

                    // error_count builds up over every row read, so the record is flagged deleted
                    // only if every try block succeeded; a file that is missing or fails to delete
                    // inside Delete_File does not count as an error.
                    if (error_count == 0)
                        Update_Record("deleted", "1", pRecord_Id);

                }
            }
            return done_count + error_count / 1000.0;
        }
        /// <summary>
        /// The UPDATE has no WHERE clause, so it clears the four download columns in every row of
        /// presentations and returns the number of rows changed.
        /// </summary>
        public int Reset_Downloads()
        {
            SQLiteCommand Command = ((SQLiteConnection)mDb_Context.Database.Connection).CreateCommand();
            SQLiteQuery Qry = new SQLiteQuery();
            Qry.Init();
            Qry.SQLType = QueryType.qrSQLUpdate;
            // AddColumnWithoutEval is used so NULL goes into the SQL as the literal NULL rather
            // than as a value to be evaluated.
            Qry.AddColumnWithoutEval("ppt_status", "NULL");
            Qry.AddColumnWithoutEval("local_file_path", "NULL");
            Qry.AddColumnWithoutEval("presentation_file_download_datetime", "NULL");
            Qry.AddColumnWithoutEval("presentation_file_download_size", "NULL");

            Qry.IntoTable = "presentations";
            Command.CommandText = Qry.SQLNative();
            return (Command.ExecuteNonQuery());

        }
        /// <summary>
        /// Removes only *.log files directly in the user's base folder; .db files are kept, and
        /// files that fail to delete are logged and skipped.
        /// </summary>
        public void Delete_Logs()
        {
            IEnumerable<string> log_files = Directory.EnumerateFiles(mUser_Context.mBaseFolderPath, "*.log", SearchOption.TopDirectoryOnly);

            foreach (string log_file in log_files)
            {
                Delete_File(log_file);
            }

        }
    }
}
