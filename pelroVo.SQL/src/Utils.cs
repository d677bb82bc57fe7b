/*
 * Builds and extends a local SQLite schema for presentations, speakers, records, events, rooms and
 * support rows, writes model objects into it, and fills in values measured from disk. Each upsert
 * first runs a COUNT(*) select made with SQLiteQuery, then calls Init on the same query object and
 * reuses it to build either an INSERT or an UPDATE keyed on the same identifier. CreateTables has
 * to run on a connection before the other methods, because columns such as ppt_file, room_name,
 * directory_size and video_length exist only after its column additions.
 * Save_Record_Directory_Size and Save_Record_Duration read record paths, measure the files on disk
 * and write the directory size or video length back into records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using Microsoft.CSharp.RuntimeBinder;
using pelroVo.Models;
using System.Data.SQLite;
using System.Data.SQLite.EF6;
using System.Data.SQLite.Linq;
using pelroVo.Basics;

namespace pelroVo.SQL
{
    /// <summary>
    /// Static helpers that take an open SQLiteConnection from the caller; none of them opens or
    /// closes it.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// Brings any database up to the current schema: CREATE TABLE IF NOT EXISTS leaves existing
        /// tables and their data untouched, so calling it on every start is harmless, and the
        /// Add_Field_In_Table calls below add columns that older databases lack.
        /// </summary>
        public static void CreateTables(SQLiteConnection pConn)
        {

            #region table stmt
            string xStmt = @"CREATE TABLE IF NOT EXISTS `presentations` (`id` INTEGER PRIMARY KEY AUTOINCREMENT, `name` VARCHAR(255), `presentation_id` VARCHAR(255), `event_id` VARCHAR(255), `room_id` VARCHAR(255), `speaker_id` VARCHAR(255), `event_slug` VARCHAR(255), `url` VARCHAR(255), `status` TEXT, `ppt_status` TEXT, `local_file_path` VARCHAR(255), `progress` FLOAT, `recorded` TINYINT(1), `uploaded` TINYINT(1), `deleted` TINYINT(1), `upload_error` VARCHAR(255), `upload_step` TEXT, `upload_progress` FLOAT, `createdAt` DATETIME NOT NULL, `updatedAt` DATETIME NOT NULL)";


            // One command is reused for all six CREATE statements by swapping CommandText, and it
            // is disposed once they have all run.
            SQLiteCommand xCmd = pConn.CreateCommand();
            xCmd.CommandText = xStmt;
            xCmd.ExecuteNonQuery();



            // picture_data is created here, but the speaker upsert below only writes name,
            // speaker_id and picture.
            xStmt = @"CREATE TABLE IF NOT EXISTS `speakers` (`id` INTEGER PRIMARY KEY AUTOINCREMENT, `name` VARCHAR(255), `speaker_id` VARCHAR(255), `picture` VARCHAR(255), `picture_data` BLOB)";


            xCmd.CommandText = xStmt;
            xCmd.ExecuteNonQuery();

            // The four video id and token columns are already part of this CREATE, so on a fresh
            // database the matching Add_Field_In_Table calls find them and add nothing; the calls
            // matter only for older records tables.
            xStmt = @"CREATE TABLE IF NOT EXISTS `records` (`id` INTEGER PRIMARY KEY AUTOINCREMENT, `presentation_id` VARCHAR(255), `event_id` VARCHAR(255), `room_id` VARCHAR(255), `local_path` VARCHAR(255), presentation_file VARCHAR(255), speaker_video_file VARCHAR(255), presentation_video_file VARCHAR(255), timings_file VARCHAR(255), `created_at` DATETIME NOT NULL, speaker_video_id VARCHAR(255), speaker_video_security_token varchar(255), presentation_video_id varchar(255), presentation_video_security_token varchar(255))";


            xCmd.CommandText = xStmt;
            xCmd.ExecuteNonQuery();

             xStmt = @"CREATE TABLE IF NOT EXISTS `events` (`id` INTEGER PRIMARY KEY AUTOINCREMENT, `event_id` VARCHAR(255), `room_id` VARCHAR(255), `name` VARCHAR(255), `slug` VARCHAR(255), `start` DATETIME NOT NULL, `end` DATETIME NOT NULL )";

            xCmd.CommandText = xStmt;

            xCmd.ExecuteNonQuery();

            xStmt = @"CREATE TABLE IF NOT EXISTS `rooms` (`id` INTEGER PRIMARY KEY AUTOINCREMENT, `room_id` VARCHAR(255))";

            xCmd.CommandText = xStmt;

            xCmd.ExecuteNonQuery();

            // id_records points at records.id; SQLite checks this reference only when foreign key
            // enforcement is switched on for the connection.
            xStmt = @"CREATE TABLE IF NOT EXISTS `support` (`id` INTEGER PRIMARY KEY AUTOINCREMENT, `id_records` INTEGER, `uploaded` TINYINT(1), `support_session_id` INTEGER, `upload_error` VARCHAR(255), `upload_step` TEXT, `upload_progress` FLOAT, upload_status INTEGER, uploaded_date DATETIME, FOREIGN KEY(id_records) REFERENCES records(id) )";

            xCmd.CommandText = xStmt;

            xCmd.ExecuteNonQuery();


            xCmd.Dispose();
            #endregion

            // New fields should be added below

            // 14/06/2021
            Add_Field_In_Table(pConn, "records", "speaker_video_id", "VARCHAR(255)");
            Add_Field_In_Table(pConn, "records", "speaker_video_security_token", "VARCHAR(255)");
            Add_Field_In_Table(pConn, "records", "presentation_video_id", "VARCHAR(255)");
            Add_Field_In_Table(pConn, "records", "presentation_video_security_token", "VARCHAR(255)");

            Add_Field_In_Table(pConn, "presentations", "ppt_file", "VARCHAR(255)");
            // The ppt_datetime column is filled by the presentation upsert with a "yyyy-MM-dd
            // HH:mm:ss" string, which is exactly 19 characters and fits VARCHAR(20).
            Add_Field_In_Table(pConn, "presentations", "ppt_datetime", "VARCHAR(20)");
            Add_Field_In_Table(pConn, "presentations", "presentation_file_download_datetime", "VARCHAR(20)");
            Add_Field_In_Table(pConn, "presentations", "presentation_file_download_size", "REAL");

            Add_Field_In_Table(pConn, "presentations", "ppt_should_be_uploaded", "INTEGER");

            // 30/06/2021
            Add_Field_In_Table(pConn, "presentations", "room_name", "VARCHAR(255)");

            // 08/08/2021 - To indicate which record has been selected for upload
            Add_Field_In_Table(pConn, "presentations", "selected_record", "INTEGER");

            // 19/11/2021
            Add_Field_In_Table(pConn, "records", "video_length", "INTEGER");
            Add_Field_In_Table(pConn, "presentations", "uploaded_date", "DATETIME");
            Add_Field_In_Table(pConn, "presentations", "uploaded_version", "INTEGER");
            Add_Field_In_Table(pConn, "presentations", "upload_status", "INTEGER");

            // 12/01/2022
            Add_Field_In_Table(pConn, "records", "deleted", "INTEGER");

            // directory_size starts as NULL on every existing row, and Save_Record_Directory_Size
            // treats NULL (through ifnull(..., -1) < 0) as not yet measured.
            Add_Field_In_Table(pConn, "records", "directory_size", "INTEGER");
        } // CreateTables

        /// <summary>
        /// Adds a rooms row for pRoom_ID only when none exists yet; when a row is already there the
        /// method does nothing, so repeated calls never create duplicates.
        /// </summary>
        public static void Insert_Or_Upadate_Room(SQLiteConnection pConn, string pRoom_ID)
        {
            SQLiteCommand xCmd = pConn.CreateCommand();

            SQLiteQuery xQry = new SQLiteQuery();
            xQry.Init();
            xQry.SQLType = QueryType.SelectStmt;
            xQry.AddColumn("COUNT(*)");
            xQry.AddFromTable("rooms");
            xQry.SQLWhere = "room_id = " + xQry.Eval(pRoom_ID);

            xCmd.CommandText = xQry.SQLNative();
            // With System.Data.SQLite, COUNT(*) comes back as a 64-bit integer, which is why the
            // boxed result is cast straight to long.
            long iRec = (long)xCmd.ExecuteScalar();

            if (iRec == 0)
            {
                // add this record

                xQry.Init();
                // Init clears the COUNT(*) select so that the same SQLiteQuery object can be
                // reused for the insert.
                xQry.SQLType = QueryType.InsertValuesStmt;
                xQry.AddColumn("room_id", pRoom_ID);
                xQry.IntoTable = "rooms";
                xCmd.CommandText = xQry.SQLNative();
                xCmd.ExecuteNonQuery();
            }
            else
            {
            }
        } // Insert_Or_Upadate_Room

            /// <summary>
            /// Upserts an events row keyed on pEvent._id: it inserts when no row has that event_id
            /// and otherwise overwrites name, slug, start and end on every row that matches.
            /// </summary>
            public static void Insert_Or_Upadate_Event(SQLiteConnection pConn, Event pEvent)
        {
            SQLiteCommand xCmd = pConn.CreateCommand();

            SQLiteQuery xQry = new SQLiteQuery();
            xQry.Init();
            xQry.SQLType = QueryType.SelectStmt;
            xQry.AddColumn("COUNT(*)");
            xQry.AddFromTable("events");
            xQry.SQLWhere = "event_id = " + xQry.Eval(pEvent._id);

            xCmd.CommandText = xQry.SQLNative();
            long iRec = (long)xCmd.ExecuteScalar();

            if (iRec == 0)
            {
                // add this record

                xQry.Init();
                xQry.SQLType = QueryType.InsertValuesStmt;
                xQry.AddColumn("event_id", pEvent._id);
                xQry.AddColumn("name", pEvent.name);
                xQry.AddColumn("slug", pEvent.slug);
                // Only the date part is stored ("yyyy-MM-dd"), so any time of day on start or end
                // is dropped before it reaches the DATETIME column.
                xQry.AddColumn("start", pEvent.start.ToString("yyyy-MM-dd"));
                xQry.AddColumn("end", pEvent.end.ToString("yyyy-MM-dd"));

                xQry.IntoTable = "events";
                xCmd.CommandText = xQry.SQLNative();
                xCmd.ExecuteNonQuery();
            }
            else
            {
                // update particulars here
                xQry.Init();
                // The update leaves event_id and room_id alone; room_id is never set by this
                // method, on insert or on update.
                xQry.SQLType = QueryType.UpdateStmt;
                xQry.AddColumn("name", pEvent.name);
                xQry.AddColumn("slug", pEvent.slug);
                xQry.AddColumn("start", pEvent.start.ToString("yyyy-MM-dd"));
                xQry.AddColumn("end", pEvent.end.ToString("yyyy-MM-dd"));

                xQry.IntoTable = "events";
                xQry.SQLWhere = "event_id = " + xQry.Eval(pEvent._id);
                xCmd.CommandText = xQry.SQLNative();
                xCmd.ExecuteNonQuery();
            }

        } // Insert_Or_Upadate_Event

        /// <summary>
        /// Upserts a presentations row keyed on pPresentation._id, copying the model fields and the
        /// details of its most recent ppt entry.
        /// </summary>
        public static void Insert_Or_Upadate_Presentation(SQLiteConnection pConn, Presentation pPresentation)
        {
            SQLiteCommand xCmd = pConn.CreateCommand();

            SQLiteQuery xQry = new SQLiteQuery();
            xQry.Init();
            xQry.SQLType = QueryType.SelectStmt;
            xQry.AddColumn("COUNT(*)");
            xQry.AddFromTable("presentations");
            xQry.SQLWhere = "presentation_id = " + xQry.Eval(pPresentation._id);

            xCmd.CommandText = xQry.SQLNative();
            long iRec = (long)xCmd.ExecuteScalar();

            if (iRec == 0)
            {
                // add this record

                xQry.Init();
                xQry.SQLType = QueryType.InsertValuesStmt;
                xQry.AddColumn("name", pPresentation.name);
                xQry.AddColumn("presentation_id", pPresentation._id);
                xQry.AddColumn("event_id", pPresentation.event_id);
                xQry.AddColumn("room_id", pPresentation.room_id);
                xQry.AddColumn("speaker_id", pPresentation.speaker_id);
                xQry.AddColumn("url", pPresentation.url);
                xQry.AddColumn("status", pPresentation.status);
                xQry.AddColumn("ppt_status", pPresentation.ppt_status);
                xQry.AddColumn("local_file_path", pPresentation.local_file_path);
                // A value of -1 or below means "unknown": the column is left out, so an insert
                // leaves it NULL and an update keeps whatever is stored. The same rule applies to
                // recorded, uploaded and deleted.
                if (pPresentation.progress > -1)
                    xQry.AddColumn("progress", pPresentation.progress);
                if (pPresentation.recorded > -1)
                    xQry.AddColumn("recorded", pPresentation.recorded);
                if (pPresentation.uploaded > -1)
                    xQry.AddColumn("uploaded", pPresentation.uploaded);
                if (pPresentation.deleted > -1)
                    xQry.AddColumn("deleted", pPresentation.deleted);

                // Only the last ppt entry is stored; with three entries Count is 3 and index 2 is
                // used. An empty list writes neither ppt_file nor ppt_datetime.
                int xLast = pPresentation.ppt.Count;
                if (xLast > 0)
                {
                    xQry.AddColumn("ppt_file", pPresentation.ppt[xLast - 1].file.ToString());
                    if (pPresentation.ppt[xLast - 1].date != null)
                        xQry.AddColumn("ppt_datetime", pPresentation.ppt[xLast - 1].date.ToString("yyyy-MM-dd HH:mm:ss"));
                }

                xQry.AddColumn("upload_error", pPresentation.upload_error);
                xQry.AddColumn("upload_progress", pPresentation.upload_progress);

                // createdAt and updatedAt are both built from the presentation's own date plus its
                // time string, for example "yyyy-MM-dd" followed by a space and the time text.
                // They are not taken from the clock.
                xQry.AddColumn("createdAt", pPresentation.date.ToString("yyyy-MM-dd") + " " + pPresentation.time);
                xQry.AddColumn("updatedAt", pPresentation.date.ToString("yyyy-MM-dd") + " " + pPresentation.time);
                xQry.AddColumn("room_name", pPresentation.room_name);
                xQry.IntoTable = "presentations";

                xCmd.CommandText = xQry.SQLNative();
                xCmd.ExecuteNonQuery();
            }
            else
            {
                // update particulars here
                xQry.Init();
                // The update sets presentation_id to the same value it is matched on, so the key
                // never changes here.
                xQry.SQLType = QueryType.UpdateStmt;
                xQry.AddColumn("name", pPresentation.name);
                xQry.AddColumn("presentation_id", pPresentation._id);
                xQry.AddColumn("event_id", pPresentation.event_id);
                xQry.AddColumn("room_id", pPresentation.room_id);
                xQry.AddColumn("speaker_id", pPresentation.speaker_id);
                xQry.AddColumn("url", pPresentation.url);
                xQry.AddColumn("status", pPresentation.status);
                xQry.AddColumn("ppt_status", pPresentation.ppt_status);
                xQry.AddColumn("local_file_path", pPresentation.local_file_path);
                if (pPresentation.progress > -1)
                    xQry.AddColumn("progress", pPresentation.progress);
                if (pPresentation.recorded > -1)
                    xQry.AddColumn("recorded", pPresentation.recorded);
                if (pPresentation.uploaded > -1)
                    xQry.AddColumn("uploaded", pPresentation.uploaded);
                if (pPresentation.deleted > -1)
                    xQry.AddColumn("deleted", pPresentation.deleted);

                // Same last-entry rule as the insert branch, so the stored ppt details always
                // reflect the final element of the list.
                int xLast = pPresentation.ppt.Count;
                if (xLast > 0)
                {
                    xQry.AddColumn("ppt_file", pPresentation.ppt[xLast - 1].file.ToString());
                    if (pPresentation.ppt[xLast - 1].date != null)
                        xQry.AddColumn("ppt_datetime", pPresentation.ppt[xLast - 1].date.ToString("yyyy-MM-dd HH:mm:ss"));
                }

                xQry.AddColumn("upload_error", pPresentation.upload_error);
                xQry.AddColumn("upload_progress", pPresentation.upload_progress);

                    // Always update these
                xQry.AddColumn("createdAt", pPresentation.date.ToString("yyyy-MM-dd") + " " + pPresentation.time);
                // Because createdAt is rewritten on every update, it ends up equal to updatedAt
                // and does not keep the time of the first insert.
                xQry.AddColumn("updatedAt", pPresentation.date.ToString("yyyy-MM-dd") + " " + pPresentation.time);
                xQry.AddColumn("room_name", pPresentation.room_name);

                xQry.IntoTable = "presentations";
                xQry.SQLWhere = "presentation_id = " + xQry.Eval(pPresentation._id);
                xCmd.CommandText = xQry.SQLNative();
                xCmd.ExecuteNonQuery();
            }

        } // Insert_Or_Upadate_Presentation

        /// <summary>
        /// Upserts a speakers row keyed on pSpeaker._id; only name, speaker_id and picture are
        /// written, so picture_data is never touched here.
        /// </summary>
        public static void Insert_Or_Upadate_Speaker(SQLiteConnection pConn, Speaker pSpeaker)
        {
            SQLiteCommand xCmd = pConn.CreateCommand();

            SQLiteQuery xQry = new SQLiteQuery();
            xQry.Init();
            xQry.SQLType = QueryType.SelectStmt;
            xQry.AddColumn("COUNT(*)");
            xQry.AddFromTable("speakers");
            xQry.SQLWhere = "speaker_id = " + xQry.Eval(pSpeaker._id);

            xCmd.CommandText = xQry.SQLNative();
            long iRec = (long)xCmd.ExecuteScalar();

            if (iRec == 0)
            {
                // add this record

                xQry.Init();
                xQry.SQLType = QueryType.InsertValuesStmt;
                xQry.AddColumn("name", pSpeaker.name);
                xQry.AddColumn("speaker_id", pSpeaker._id);
                xQry.AddColumn("picture", pSpeaker.picture);

                xQry.IntoTable = "speakers";
                xCmd.CommandText = xQry.SQLNative();
                xCmd.ExecuteNonQuery();
            }
            else
            {
                // update particulars here
                xQry.Init();
                // Rewriting speaker_id with the value it is matched on keeps the key stable while
                // the name and picture are refreshed.
                xQry.SQLType = QueryType.UpdateStmt;
                xQry.AddColumn("name", pSpeaker.name);
                xQry.AddColumn("speaker_id", pSpeaker._id);
                xQry.AddColumn("picture", pSpeaker.picture);

                xQry.IntoTable = "speakers";
                xQry.SQLWhere = "speaker_id = " + xQry.Eval(pSpeaker._id);
                xCmd.CommandText = xQry.SQLNative();
                xCmd.ExecuteNonQuery();
            }

        } // Insert_Or_Upadate_Speaker

        /// <summary>
        /// Upserts a records row keyed on its integer id and returns the id that the row ends up
        /// with: the given id when a row with it exists, otherwise the rowid SQLite assigns to the
        /// new row.
        /// </summary>
        public static long Insert_Or_Update_Record(SQLiteConnection pConn, pelroVo.Models.Record pRecord)
        {
            SQLiteCommand xCmd = pConn.CreateCommand();

            // A record that has not been saved yet carries an id that matches no row, so the count
            // below is zero and the insert path runs.
            long ret = pRecord.id;

            SQLiteQuery xQry = new SQLiteQuery();
            xQry.Init();
            xQry.SQLType = QueryType.SelectStmt;
            xQry.AddColumn("COUNT(*)");
            xQry.AddFromTable("records");
            xQry.SQLWhere = "id = " + xQry.Eval(ret);

            xCmd.CommandText = xQry.SQLNative();
            long iRec = (long)xCmd.ExecuteScalar();

            if (iRec == 0)
            {
                // add this record

                xQry.Init();
                xQry.SQLType = QueryType.InsertValuesStmt;
                xQry.AddColumn("presentation_id", pRecord.presentation_Id);
                xQry.AddColumn("event_id", pRecord.event_Id);
                xQry.AddColumn("room_id", pRecord.room_Id);
                xQry.AddColumn("local_path", pRecord.local_Path);
                xQry.AddColumn("presentation_file", pRecord.presentation_File);
                xQry.AddColumn("presentation_video_file", pRecord.presentation_Video_File);
                xQry.AddColumn("speaker_video_file", pRecord.speaker_Video_File);
                xQry.AddColumn("timings_file", pRecord.timings_File);
                // SQLite column names are case-insensitive, so "created_At" fills the created_at
                // column, which is NOT NULL and therefore must be supplied on insert. The local
                // clock time is written as "yyyy-MM-dd HH:mm:ss".
                xQry.AddColumn("created_At", Get_Date_As_String_For_Database(DateTime.Now, true));

                xQry.IntoTable = "records";

                xCmd.CommandText = xQry.SQLNative();

                // LastInsertRowId reports the rowid of the latest successful insert on this
                // connection, so it is read right after ExecuteNonQuery and before anything else
                // can insert on pConn.
                var xTx = pConn.BeginTransaction();
                xCmd.ExecuteNonQuery();

                // read for the id back
                ret = pConn.LastInsertRowId;

                // The commit comes after the rowid has been read back; ret already holds the new
                // id at that point.
                xTx.Commit();
            }
            else
            {
                // update particulars here
                xQry.Init();
                // The update changes only the local path and the file names; presentation_id,
                // event_id, room_id and created_at keep the values from the insert.
                xQry.SQLType = QueryType.UpdateStmt;
                xQry.AddColumn("local_path", pRecord.local_Path);
                xQry.AddColumn("presentation_file", pRecord.presentation_File);
                xQry.AddColumn("presentation_video_file", pRecord.presentation_Video_File);
                xQry.AddColumn("speaker_video_file", pRecord.speaker_Video_File);
                xQry.AddColumn("timings_file", pRecord.timings_File);

                xQry.IntoTable = "records";
                xQry.SQLWhere = "id = " + xQry.Eval(ret);
                xCmd.CommandText = xQry.SQLNative();
                xCmd.ExecuteNonQuery();
            }

            // Callers should store the returned value back on the record, since after an insert it
            // differs from the id that was passed in.
            return ret;

        } // Insert_Or_Update_Record

        /// <summary>
        /// Returns the presentation_id of every presentation that belongs to pEvent_id, in the
        /// order SQLite yields the rows, or an empty list when none match.
        /// </summary>
        public static List<string> Get_Presentation_List(SQLiteConnection pConn, string pEvent_id)
        {
            List<string> ret = new List<string>();

            using (SQLiteCommand cmd = pConn.CreateCommand())
            {
                SQLiteQuery xQry = new SQLiteQuery();

                xQry.Init();
                xQry.SQLType = QueryType.SelectStmt;
                xQry.AddColumn("presentation_id");
                xQry.AddFromTable("presentations");
                xQry.SQLWhere = "event_id = " + xQry.Eval(pEvent_id);

                cmd.CommandText = xQry.SQLNative();

                cmd.CommandType = System.Data.CommandType.Text;

                SQLiteDataReader r = cmd.ExecuteReader();
                while (r.Read())
                {
                    // Convert.ToString turns a NULL presentation_id (DBNull) into an empty string,
                    // so NULL rows appear as "" instead of throwing.
                    ret.Add(Convert.ToString(r["presentation_id"]));
                }

                r.Close();
            }
            return ret;

        } // Get_Presentation_List

        /// <summary>
        /// Adds column pFieldName of type pDataType to pTableName unless a column of that name
        /// already exists. It returns true when the column was already present, and otherwise true
        /// only when ExecuteNonQuery reports more than zero rows affected.
        /// </summary>
        static bool Add_Field_In_Table(SQLiteConnection pConn, string pTableName, string pFieldName, string pDataType)
        {

            bool ret = false;

            // Stored names are lowercased before the comparison but pFieldName is compared as
            // given, so a match is found only when the name passed in is lowercase, as every call
            // in CreateTables is.
            string xSql = "select count(*) from pragma_table_info('" + pTableName + "') tmp where lower(name) = '" + pFieldName + "'";

            SQLiteCommand xCmd = pConn.CreateCommand();

            xCmd.CommandText = xSql;
            long xRec = (long)xCmd.ExecuteScalar();
            if (xRec == 0)
            {
                // The name and type are joined as raw text, for example "ALTER TABLE records ADD
                // video_length INTEGER".
                xSql = "ALTER TABLE " + pTableName + " ADD " + pFieldName + " " + pDataType;

                xCmd = pConn.CreateCommand();

                xCmd.CommandText = xSql;
                int xRows = xCmd.ExecuteNonQuery();

                ret = (xRows > 0);
            }
            else
                ret = true;

            return ret;


        } // Add_Field_In_Table

        /// <summary>
        /// Formats a DateTime the way the tables store it. With the time included it uses 24-hour
        /// "HH", so 3:05:09 PM becomes "15:05:09".
        /// </summary>
        public static string Get_Date_As_String_For_Database(DateTime pDate, bool pWith_Time)
        {
            if (pWith_Time == true)
                return pDate.ToString("yyyy-MM-dd HH:mm:ss");
            else
                return pDate.ToString("yyyy-MM-dd");
        } // Get_Date_As_String_For_Database

        /// <summary>
        /// Returns the total bytes of every file under p, recursing into each subdirectory first.
        /// For example, files of 100 and 250 bytes plus a subdirectory holding one 50-byte file
        /// give 400. A missing or unreadable directory throws out of the whole call.
        /// </summary>
        public static long GetDirectorySize(string p)
        {
            // 1.
            // Add the sizes of all sub directories.
            long strSize = 0;

            string[] strings = Directory.GetDirectories(p);
            foreach (string name in strings)
                strSize += GetDirectorySize(name);

            // In .NET the "*.*" pattern also matches file names that have no extension, so every
            // file in the directory is counted.
            string[] files = Directory.GetFiles(p, "*.*");

            // 2.
            // Calculate total bytes of all files in a loop.
            foreach (string name in files)
            {
                // 3.
                // Use FileInfo to get length of each file.
                FileInfo info = new FileInfo(name);

                strSize += info.Length;
            }
            return strSize;
        }

        /// <summary>
        /// Measures each record's local_path on disk and stores the byte total in directory_size.
        /// With the default -1 it handles every record that has not been measured yet; otherwise it
        /// handles only the given id.
        /// </summary>
        public static void Save_Record_Directory_Size(SQLiteConnection pConn, int pRecord_id = -1)
        {
            try
            {
                Basics.Log_Helper.Info("Save_Record_Directory_Size starts with parameter " + pRecord_id,null);

                // source query on local database
                SQLiteQuery xQry = new SQLiteQuery();
                xQry.Init();
                xQry.SQLType = QueryType.SelectStmt;
                xQry.AddColumn("id");
                xQry.AddColumn("local_path");
                xQry.AddFromTable("records");
                // Rows whose directory_size is NULL or negative count as pending; once measured, a
                // row no longer matches this filter, so later runs skip it.
                if (pRecord_id == -1)
                    xQry.SQLWhere = "ifnull(directory_size, -1) < 0";
                else
                    xQry.SQLWhere = "id = " + xQry.Eval(pRecord_id);

                SQLiteCommand xCmd = pConn.CreateCommand();
                xCmd.CommandText = xQry.SQLNative();

                using (SQLiteDataReader xSrcReader = xCmd.ExecuteReader())
                {
                    if (xSrcReader.HasRows == true)
                    {
                        // Updates go through a second command while the reader is still open on
                        // the first one; each row's UPDATE is rebuilt on the same SQLiteQuery
                        // object.
                        SQLiteCommand xCmdUpd = pConn.CreateCommand();

                        while (xSrcReader.Read() == true)
                        {
                            // Records without a local_path are skipped and left NULL, so they stay
                            // pending for the next run.
                            if (xSrcReader[1] != null && xSrcReader[1] != DBNull.Value)
                            {
                                try
                                {
                                    // A failure for one directory is caught just below and logged,
                                    // and the loop goes on to the next record, so one bad path
                                    // does not stop the batch.
                                    long fileSize = GetDirectorySize(xSrcReader.GetString(1));

                                    Basics.Log_Helper.Info("Directory size of " + xSrcReader.GetString(1) + " : " + fileSize + " bytes",null);

                                    xQry.Init();
                                    xQry.SQLType = QueryType.UpdateStmt;
                                    xQry.AddColumn("directory_size", fileSize);

                                    xQry.IntoTable = "records";
                                    // xSrcReader[0] is the id column selected first, so each
                                    // update touches only the row that was just measured.
                                    xQry.SQLWhere = "id = " + xQry.Eval(xSrcReader[0]);

                                    xCmdUpd.CommandText = xQry.SQLNative();

                                    xCmdUpd.ExecuteNonQuery();

                                }
                                catch (Exception ex)
                                {
                                    Basics.Log_Helper.Error("Get directory size of : " + xSrcReader.GetString(1) + " error : " + ex.Message,ex);
                                }
                            }
                        } // while

                        xCmdUpd.Dispose();

                    } // HasRows



                    xSrcReader.Close();

                } // using xSourceCommand

                xCmd.Dispose();
            }
            catch (Exception ex)
            {
                // Failures outside the per-row handler, such as the select itself, are logged here
                // and not rethrown; the end message below is written either way.
                Basics.Log_Helper.Error("Save_Record_Directory_Size error : " + ex.Message, ex);
            }


            Basics.Log_Helper.Info("Save_Record_Directory_Size ends",null);
        } // Save_Record_Directory_Size

        /// <summary>
        /// Reads the duration of a record's video with FFProbe and stores it in video_length as
        /// whole seconds. A pRecord_id of -1 handles every record with NULL or negative
        /// video_length; any other value handles only that id. Errors are logged and also passed to
        /// pOnError when one is given.
        /// </summary>
        public static void Save_Record_Duration(SQLiteConnection pConn, int pRecord_id, Action<string> pOnError)
        {
            try
            {
                Basics.Log_Helper.Info("Save_Record_Duration starts with parameter " + pRecord_id, null);

                // source query on local database
                SQLiteQuery xQry = new SQLiteQuery();
                xQry.Init();
                xQry.SQLType = QueryType.SelectStmt;
                xQry.AddColumn("id");
                xQry.AddColumn("local_path");
                // IFNULL turns missing file names into '', so the GetString calls below receive a
                // string instead of a DBNull value.
                xQry.AddColumn("IFNULL(presentation_video_file, '')");
                xQry.AddColumn("IFNULL(speaker_video_file, '')");
                xQry.AddFromTable("records");
                if (pRecord_id == -1)
                    xQry.SQLWhere = "ifnull(video_length, -1) < 0";
                else
                    xQry.SQLWhere = "id = @id";

                SQLiteCommand xCmd = pConn.CreateCommand();
                xCmd.CommandText = xQry.SQLNative();
                xCmd.Parameters.AddWithValue("@id", pRecord_id);

                using (SQLiteDataReader xSrcReader = xCmd.ExecuteReader())
                {
                    SQLiteCommand xCmdUpd = pConn.CreateCommand();

                    while (xSrcReader.Read() == true)
                    {
                        // Without a local_path there is no folder to combine with a file name, so
                        // the row is skipped and stays pending.
                        if (xSrcReader[1] == DBNull.Value) continue;

                        // the screen video, else the webcam video
                        string xVideo = xSrcReader.GetString(2).Length > 0 ? xSrcReader.GetString(2) : xSrcReader.GetString(3);
                        // When both file names are empty, Path.Combine with "" returns local_path
                        // itself, so FFProbe is pointed at the folder.
                        xVideo = Path.Combine(xSrcReader.GetString(1), xVideo);
                        try
                        {
                            TimeSpan xDuration = new NReco.VideoInfo.FFProbe().GetMediaInfo(xVideo).Duration;

                            Basics.Log_Helper.Info("Video length of " + xVideo + " : " + xDuration.TotalSeconds + " s", null);

                            // The update uses parameters, and Clear is needed because the same
                            // command is reused for each row; otherwise AddWithValue would add
                            // another @length and @id each time round.
                            xCmdUpd.CommandText = "UPDATE records SET video_length = @length WHERE id = @id";
                            xCmdUpd.Parameters.Clear();
                            // Math.Round rounds halves to even by default, so 93.6 s is stored as
                            // 94 and 12.5 s as 12.
                            xCmdUpd.Parameters.AddWithValue("@length", (long)Math.Round(xDuration.TotalSeconds));
                            xCmdUpd.Parameters.AddWithValue("@id", xSrcReader.GetInt64(0));
                            xCmdUpd.ExecuteNonQuery();
                        }
                        catch (Exception ex)
                        {
                            Basics.Log_Helper.Error("Get video length of : " + xVideo + " error : " + ex.Message, ex);
                            // pOnError receives the same text that is logged; a null callback is
                            // skipped through the ?. operator.
                            pOnError?.Invoke("Get video length of : " + xVideo + " error : " + ex.Message);
                        }
                    } // while

                    xCmdUpd.Dispose();
                } // using xSrcReader

                xCmd.Dispose();
            }
            catch (Exception ex)
            {
                Basics.Log_Helper.Error("Save_Record_Duration error : " + ex.Message, ex);
                // Outer failures, such as the select itself failing, are reported the same way,
                // and the end log line below still runs.
                pOnError?.Invoke("Save_Record_Duration error : " + ex.Message);
            }

            Basics.Log_Helper.Info("Save_Record_Duration ends", null);
        } // Save_Record_Duration


    } // Utils


} // pelroVo.SQL
