/*
 * Exercises the Utils database helpers against a fresh SQLite file for each test instance. The
 * constructor creates a uniquely named temp folder and opens a DatabaseContext there. Each test
 * then works through the context's SQLiteConnection, and Scalar reads single values back with
 * plain SQL. Presentations are built from JSON, and the record tests run ffmpeg to make real short
 * videos so size and duration can be measured.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json;
using pelroVo.Models;
using pelroVo.SQL;
using Xunit;
using Record = pelroVo.Models.Record;

namespace pelroVo.Tests
{
    // The program's database (pelroVo.SQL) on a real SQLite file in a temp folder.
    public class SqlTests : IDisposable
    {
        /// <summary>
        /// A new GUID goes into the folder name because xUnit builds one instance per test, so
        /// tests do not share a database file.
        /// </summary>
        readonly string mDir = Path.Combine(Path.GetTempPath(), "pelroVo Data " + Guid.NewGuid().ToString("N"));
        readonly DatabaseContext mCtx;
        readonly SQLiteConnection mConn;

        public SqlTests()
        {
            Directory.CreateDirectory(mDir);
            mCtx = new DatabaseContext(Path.Combine(mDir, "pelroVo.db"));
            mConn = (SQLiteConnection)mCtx.Database.Connection;
        }

        public void Dispose()
        {
            // The context is disposed before the folder is deleted, so its connection no longer
            // holds the database file open during the delete.
            mCtx.Dispose();
            Directory.Delete(mDir, true);
        }

        object Scalar(string sql)
        {
            using (var cmd = mConn.CreateCommand()) { cmd.CommandText = sql; return cmd.ExecuteScalar(); }
        }

        /// <summary>
        /// The JSON is assembled by concatenation, so id, speaker and date must not contain quotes.
        /// ppt is inserted raw between the brackets as zero or more objects. Time, room and event
        /// are fixed at 10:00, r1 and e1.
        /// </summary>
        static Presentation Talk(string id, string speaker, string date, string ppt = "") =>
            JsonConvert.DeserializeObject<Presentation>("{\"_id\":\"" + id + "\",\"name\":\"Talk " + id + "\",\"date\":\"" + date +
                "\",\"time\":\"10:00\",\"room_id\":\"r1\",\"speaker_id\":\"" + speaker + "\",\"event_id\":\"e1\",\"room_name\":\"Room A\",\"ppt\":[" + ppt + "]}");

        [Fact]
        public void InsertThenUpdateRoomEventSpeakerPresentation()
        {
            var talk = Talk("p1", "s1", "2024-05-01T00:00:00", "{\"file\":\"old.pptx\",\"date\":\"2024-04-29T08:00:00\"},{\"file\":\"slides.pptx\",\"date\":\"2024-04-30T12:00:00\"}");
            var ev = new Event { _id = "e1", name = "Conf", slug = "conf", start = new DateTime(2024, 5, 1), end = new DateTime(2024, 5, 2) };
            var sp = new Speaker { _id = "s1", name = "Ada", picture = "ada.png" };
            // The first pass inserts. The second pass must update the same keys with the values
            // changed at the end of the first pass, so the count check below shows no duplicate
            // rows were added.
            for (int pass = 0; pass < 2; pass++)
            {
                Utils.Insert_Or_Upadate_Room(mConn, "r1");
                Utils.Insert_Or_Upadate_Event(mConn, ev);
                Utils.Insert_Or_Upadate_Speaker(mConn, sp);
                Utils.Insert_Or_Upadate_Presentation(mConn, talk);
                ev.name = "Conf 2024"; ev.end = new DateTime(2024, 5, 3); sp.name = "Ada L."; talk.name = "Renamed"; talk.progress = 0.5f;
            }
            Assert.Equal("1 1 1 1", Scalar("select (select count(*) from rooms) || ' ' || (select count(*) from events) || ' ' || (select count(*) from speakers) || ' ' || (select count(*) from presentations)"));
            // The event end is expected as a bare date, 2024-05-03, without a time part.
            Assert.Equal("Conf 2024|2024-05-03", Scalar("select name || '|' || `end` from events where event_id = 'e1'"));
            Assert.Equal("Ada L.", Scalar("select name from speakers where speaker_id = 's1'"));
            // The expected row stores progress 0.5 and the second ppt entry (slides.pptx,
            // 2024-04-30 12:00:00). createdAt is built from the talk's date plus its 10:00 time.
            Assert.Equal("Renamed|0.5|slides.pptx|2024-04-30 12:00:00|2024-05-01 10:00",
                Scalar("select name || '|' || progress || '|' || ppt_file || '|' || ppt_datetime || '|' || createdAt from presentations where presentation_id = 'p1'"));
        }

        [Fact]
        public void InsertRecordReturnsNewIdAndUpdatesIt()
        {
            var rec = new Record { presentation_Id = "p1", event_Id = "e1", room_Id = "r1", local_Path = mDir, presentation_Video_File = "screen.mp4", timings_File = "timings.json" };
            // On an empty table these two inserts return ids 1 and 2.
            long first = Utils.Insert_Or_Update_Record(mConn, rec);
            // This record has no id, so it is inserted as a new row even though it names the same
            // presentation.
            long second = Utils.Insert_Or_Update_Record(mConn, new Record { presentation_Id = "p1", local_Path = mDir });
            Assert.Equal(new long[] { 1, 2 }, new[] { first, second });
            rec.id = (int)first; rec.presentation_Video_File = "screen2.mp4";
            // With id set, the call updates that row and returns the same id instead of inserting.
            Assert.Equal(first, Utils.Insert_Or_Update_Record(mConn, rec));
            Assert.Equal("screen2.mp4", Scalar("select presentation_video_file from records where id = 1"));
        }

        /// <summary>
        /// Seeds event e1 with p1, p2 and p3, and event e2 with p4. p1 names a speaker that has no
        /// row, p3 is flagged deleted, and p4 shares p1's date. This lets one dataset test the
        /// event filter, the deleted flag and the outer join.
        /// </summary>
        void Three_Talks()
        {
            Utils.Insert_Or_Upadate_Speaker(mConn, new Speaker { _id = "s1", name = "Ada" });
            Utils.Insert_Or_Upadate_Presentation(mConn, Talk("p2", "s1", "2024-05-02T00:00:00"));
            Utils.Insert_Or_Upadate_Presentation(mConn, Talk("p1", "nobody", "2024-05-01T00:00:00"));
            var gone = Talk("p3", "s1", "2024-05-03T00:00:00"); gone.deleted = 1;
            Utils.Insert_Or_Upadate_Presentation(mConn, gone);
            var other = Talk("p4", "s1", "2024-05-01T00:00:00"); other.event_id = "e2";
            Utils.Insert_Or_Upadate_Presentation(mConn, other);
        }

        [Fact]
        public void PresentationListOfAnEvent()
        {
            Three_Talks();
            var list = Utils.Get_Presentation_List(mConn, "e1");
            // The list is sorted because its order is not under test. p3 appears, so deleted talks
            // are included, while p4 from e2 is left out.
            list.Sort();
            Assert.Equal(new List<string> { "p1", "p2", "p3" }, list);
        }

        // The query UI_Main.Load_Presentations builds: speakers outer-joined, deleted talks left out,
        // sorted by creation date.
        [Fact]
        public void SelectBuiltLikeTheTalkListReturnsItsRows()
        {
            Three_Talks();
            var s = new SQLiteQuery();
            s.Init();
            s.SQLType = QueryType.Select;
            s.AddColumn("p.presentation_id");
            s.AddColumn("s.name");
            s.AddColumn("cast(p.createdAt as text)");
            s.AddColumn("IFNULL(presentation_file_download_size, 0) presentation_file_download_size");
            s.AddFromTable("presentations p");
            s.AddOuterJoin("speakers s", "s.speaker_id = p.speaker_id");
            s.SQLWhere = "p.event_id = " + s.Eval("e1");
            s.SQLWhere += " AND IFNULL(p.deleted, 0) = 0";
            s.AddOrder("p.createdAt, p.presentation_id");

            var rows = new List<string>();
            var command = (SQLiteCommand)mCtx.Database.Connection.CreateCommand();
            command.CommandText = s.SQLNative();
            using (var dr = command.ExecuteReader())
                while (dr.Read())
                    rows.Add(dr.GetString(0) + "|" + (dr[1] == DBNull.Value ? "" : dr.GetString(1)) + "|" + dr.GetString(2) + "|" + dr["presentation_file_download_size"]);
            // p1 keeps an empty speaker name through the outer join and sorts first by its earlier
            // createdAt. p3 is dropped as deleted and p4 by the event filter. The download size
            // reads 0 via IFNULL.
            Assert.Equal(new List<string> { "p1||2024-05-01 10:00|0", "p2|Ada|2024-05-02 10:00|0" }, rows);
        }

        /// <summary>
        /// Creates a folder per video and inserts a record whose speaker video is that file and
        /// whose presentation video is empty. When make is true, ffmpeg on the PATH writes a
        /// 3-second 64x48 test pattern at 10 fps there, and a nonzero exit fails the test.
        /// </summary>
        string Record_With_Video(string videoFile, bool make)
        {
            string dir = Path.Combine(mDir, "rec_" + videoFile);
            Directory.CreateDirectory(dir);
            if (make)
            {
                var p = Process.Start(new ProcessStartInfo("ffmpeg", "-v error -f lavfi -i testsrc=duration=3:size=64x48:rate=10 -pix_fmt yuv420p \"" + Path.Combine(dir, videoFile) + "\"") { UseShellExecute = false });
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
            Utils.Insert_Or_Update_Record(mConn, new Record { local_Path = dir, presentation_Video_File = "", speaker_Video_File = videoFile });
            return dir;
        }

        [Fact]
        public void SavesSizeAndLengthOfARecord()
        {
            string dir = Record_With_Video("webcam.mp4", true);
            var errors = new List<string>();
            // Id 1 is the single record in this fresh database. The folder holds only the video,
            // so the directory size should equal that file's length.
            Utils.Save_Record_Directory_Size(mConn, 1);
            Utils.Save_Record_Duration(mConn, 1, e => errors.Add(e));
            Assert.Empty(errors);
            Assert.Equal(new FileInfo(Path.Combine(dir, "webcam.mp4")).Length, (long)Scalar("select directory_size from records where id = 1"));
            // ffmpeg was asked for duration=3, so the stored length of 3 shows it is kept in whole
            // seconds.
            Assert.Equal(3L, (long)Scalar("select video_length from records where id = 1"));
        }

        // -1 measures every record still without a length; a missing video is reported, the others are stored.
        [Fact]
        public void MissingVideoReachesOnError()
        {
            Record_With_Video("gone.mp4", false);
            Record_With_Video("here.mp4", true);
            var errors = new List<string>();
            Utils.Save_Record_Duration(mConn, -1, e => errors.Add(e));
            Assert.Single(errors);
            Assert.Contains("gone.mp4", errors[0]);
            // Record 1, gone.mp4, stays without a length and shows as empty, while record 2 gets
            // 3, giving '|3'.
            Assert.Equal("|3", Scalar("select group_concat(v, '|') from (select ifnull(video_length, '') v from records order by id)"));
        }
    }
}
