/*
 * Maps presentations to folders under the user's base folder and manages the capture devices shown
 * on the settings tab. Rename_Directories walks every presentation ordered by room, event and
 * presentation and calls Rename_Folder for each one. Rename_Folder moves each folder from a name
 * built from string ids to a name built from numeric record ids, then rewrites the stored paths in
 * the presentations and records tables. GetDirectory and the Get_File_Path overloads rebuild the
 * record-id layout (room_<n>\event_<n>\pres_<n>) for slides, recordings and presentation files.
 * Init_Devices fills the screen, webcam and microphone combos, and each list ends with a "None"
 * entry that the handlers recognise by its last index. The Configure_*_Preview and Stop_* methods
 * start and release the preview sources and the WASAPI level meter around those selections.
 */
using pelroVo.Basics;
using pelroVo.Helpers;
using pelroVo.Models;
using pelroVo.SQL;
using pelroVo.Translation;
using Hardcodet.Wpf.TaskbarNotification;
using log4net;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Data.Entity;
using System.Data.SQLite;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PRINEVO.Common;
using PRINEVO.Capture;
using Microsoft.Win32;
using PRINEVO.Common.Ext.Win32.Native;
using System.Windows.Input;
using static PRINEVO.Capture.WasapiMonitor;

namespace pelroVo.UI
{
    public partial class UI_Main : Window
    {
        /// <summary>
        /// Converts the folder tree from id names to record-id names. Example: room_id "A1" (record
        /// 3), event "E7" (record 12) and presentation "P9" (record 40) gives these moves:
        /// base\A1\E7\P9 to base\A1\E7\pres_40, then base\A1\E7 to base\A1\event_12, then base\A1
        /// to base\room_3. Children are moved before their parents, so each move still finds its
        /// source under the id-named parent. The method first calls Ensure_Rooms_Exist and then
        /// sleeps one second on the calling thread before querying.
        /// </summary>
        private void Rename_Directories()
        {
            Log_Helper.Debug("Rename_Directories starts");
            Ensure_Rooms_Exist();
            Thread.Sleep(1000);

            var base_folder_path = mUser_Context.mBaseFolderPath;
            var new_dir = "";
            var old_dir = "";

            // Reader column indexes used below: 0 room record id, 1 event record id, 2
            // presentation record id, 3 room_id, 4 event_id, 5 presentation_id. The ordering by
            // room, event and presentation is what makes the break detection in the loop work.
            var q = new SQLiteQuery();
            q.Init();
            q.SQLType = QueryType.Select;
            q.AddColumn("r.id room_record_id");
            q.AddColumn("e.id event_record_id");
            q.AddColumn("p.id presentation_record_id");
            q.AddColumn("p.room_id");
            q.AddColumn("p.event_id");
            q.AddColumn("p.presentation_id");
            q.AddColumn("p.name presentation");
            q.AddFromTable("presentations p");
            q.AddInnerJoin("events e", "e.event_id = p.event_id");
            q.AddInnerJoin("rooms r", "r.room_id = p.room_id");
            q.AddOrder("p.room_id");
            q.AddOrder("p.event_id");
            q.AddOrder("p.presentation_id");
            var SQL = q.SQLNative();
            var my_command = ((SQLiteConnection)mDb_Context.Database.Connection).CreateCommand();
            my_command.CommandText = SQL;
            var reader = my_command.ExecuteReader();
            // These hold the previous row's ids, so the loop can tell when an event or room group
            // has ended. The empty string means no row has been read yet.
            var previous_room = "";
            var previous_room_record = 0; // record id !
            var previous_event = "";
            int previous_event_record = 0; // record id !
            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    // When the event id changes, the previous event folder is moved. This runs
                    // before the room check, because the event path is built from the previous
                    // room's id-named folder, which the room move would take away.
                    if (previous_event != reader.GetString(4) && previous_event != "") //event Id break
                    {
                        new_dir = Path.Combine(base_folder_path, previous_room);
                        new_dir = Path.Combine(new_dir, previous_event);
                        old_dir = Path.Combine(base_folder_path, previous_room);
                        old_dir = Path.Combine(old_dir, "event_" + previous_event_record);
                        Rename_Folder(new_dir, old_dir);
                    }
                    // When the room id changes, the previous room folder is moved. By now its
                    // event folders already carry record-id names.
                    if (previous_room != reader.GetString(3) && previous_room != "")//room Id break
                    {
                        new_dir = Path.Combine(base_folder_path, previous_room);
                        old_dir = Path.Combine(base_folder_path, "room_" + previous_room_record);
                        Rename_Folder(new_dir, old_dir);
                    }
                    // Presentation rename
                    new_dir = Path.Combine(base_folder_path, reader.GetString(3));
                    new_dir = Path.Combine(new_dir, reader.GetString(4));
                    new_dir = Path.Combine(new_dir, reader.GetString(5));
                    old_dir = Path.Combine(base_folder_path, reader.GetString(3));
                    old_dir = Path.Combine(old_dir, reader.GetString(4));
                    // The presentation folder is renamed inside the still id-named room and event
                    // folders. Those parents are only moved later, when their group ends.
                    old_dir = Path.Combine(old_dir, "pres_" + reader[2]);
                    Rename_Folder(new_dir, old_dir);
                    // The trackers are updated only after the renames, so the next row compares
                    // against this row's room and event.
                    previous_room_record = reader.GetInt32(0);
                    previous_room = reader.GetString(3);
                    previous_event_record = reader.GetInt32(1);
                    previous_event = reader.GetString(4);
                }
                // The loop only moves a group when the next group starts, so the last event and
                // the last room are moved here, in the same event-then-room order.
                if (previous_event != "")
                {
                    new_dir = Path.Combine(base_folder_path, previous_room);
                    new_dir = Path.Combine(new_dir, previous_event);
                    old_dir = Path.Combine(base_folder_path, previous_room);
                    old_dir = Path.Combine(old_dir, "event_" + previous_event_record);
                    Rename_Folder(new_dir, old_dir);
                }
                if (previous_room != "")
                {
                    new_dir = Path.Combine(base_folder_path, previous_room);
                    old_dir = Path.Combine(base_folder_path, "room_" + previous_room_record);
                    Rename_Folder(new_dir, old_dir);
                }
            }
            Log_Helper.Debug("Rename_Directories ends");
        }

        /// <summary>
        /// Moves pOld_Folder to pNew_Folder when the source exists. It then rewrites every stored
        /// path containing the old folder in the presentations and records tables.
        /// Rename_Directories passes the id-named path as pOld_Folder and the record-id path as
        /// pNew_Folder.
        /// </summary>
        private void Rename_Folder(string pOld_Folder, string pNew_Folder)
        {
            string SQL;
            var my_command = ((SQLiteConnection)mDb_Context.Database.Connection).CreateCommand();
            var q = new SQLiteQuery();

            // Directory.Exists(pOld_Folder) is probably useless
            if (Directory.Exists(pOld_Folder) || true)
            {
                try
                {
                    // The move happens only if the source folder exists. The two table updates
                    // below run either way, so stored paths are rewritten even when nothing was on
                    // disk.
                    if (Directory.Exists(pOld_Folder))
                    {
                        Log_Helper.Debug("Move Folder " + pOld_Folder + " to " + pNew_Folder);
                        Directory.Move(pOld_Folder, pNew_Folder);
                    }

                    q.Init();
                    q.SQLType = QueryType.Update;
                    // The update has no WHERE clause, so SQLite's REPLACE runs on every row and
                    // rewrites the old folder text wherever it appears. Example:
                    // "base\A1\E7\P9\1\x.pptx" becomes "base\A1\E7\pres_40\1\x.pptx".
                    q.AddColumnWithoutEval("local_file_path", "REPLACE(local_file_path, " + q.Eval(pOld_Folder) + "," + q.Eval(pNew_Folder) + ")");
                    q.IntoTable = "presentations";
                    SQL = q.SQLNative();
                    my_command.CommandText = SQL;
                    my_command.ExecuteNonQuery();
                    q.Init();
                    q.SQLType = QueryType.Update;
                    // The same substring rewrite is applied to records.local_path, so recording
                    // paths follow the moved folder.
                    q.AddColumnWithoutEval("local_path", "REPLACE(local_path, " + q.Eval(pOld_Folder) + "," + q.Eval(pNew_Folder) + ")");
                    q.IntoTable = "records";
                    SQL = q.SQLNative();
                    my_command.CommandText = SQL;
                    my_command.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    // The move and both updates share one try block. If the move fails, the
                    // updates for this pair are skipped, the error is only logged, and the caller
                    // continues with the next folder.
                    Log_Helper.Error("Rename_Folder error", ex);
                }
            }
        }

        /// <summary>
        /// Builds base\room_&lt;room record&gt;\event_&lt;event record&gt;\pres_&lt;presentation
        /// record&gt; for a presentation that is not deleted. If no row matches, the base folder is
        /// returned unchanged.
        /// </summary>
        private string GetDirectory(string pRoom_Id, string pEvent_Id, string pPresentation_Id )
        {
            var fpath = mUser_Context.mBaseFolderPath;

            var q = new SQLiteQuery();
            q.Init();
            q.SQLType = QueryType.Select;
            q.AddColumn("r.id room_record_id");
            q.AddColumn("e.id event_record_id");
            q.AddColumn("p.id presentation_record_id");
            q.AddColumn("p.presentation_id");
            q.AddFromTable("presentations p");
            q.AddInnerJoin("events e", "e.event_id = p.event_id");
            q.AddInnerJoin("rooms r", "r.room_id = p.room_id");
            q.SQLWhere = "p.presentation_id = " + q.Eval(pPresentation_Id);
            q.SQLWhere = q.SQLWhere + " AND p.room_id = " + q.Eval(pRoom_Id) + " AND p.event_id = " + q.Eval(pEvent_Id);
            // IFNULL treats a NULL deleted flag as 0, so rows that were never flagged count as
            // live.
            q.SQLWhere += " AND IFNULL(p.deleted, 0) = 0";

            q.AddOrder("createdAt");
            var SQL = q.SQLNative();
            var my_sqlite_command = ((SQLiteConnection)mDb_Context.Database.Connection).CreateCommand();
            my_sqlite_command.CommandText = SQL;
            var reader = my_sqlite_command.ExecuteReader();

            if (reader.HasRows)
            {
                // Each row read appends three segments to fpath. With one match and records 3, 12
                // and 40, the result is base\room_3\event_12\pres_40.
                while (reader.Read())
                {
                    fpath = Path.Combine(fpath, "room_" + (reader[0]));
                    fpath = Path.Combine(fpath, "event_" + (reader[1]));
                    fpath = Path.Combine(fpath, "pres_" + (reader[2]));
                }
            }
            return fpath;
        }

        /// <summary>
        /// Resolves a folder for the presentation currently selected in mUser_Context. Slides and
        /// Record add the current recording session number. Only Slides creates folders and the
        /// preview page. GetDirectory's query runs even for Logs, whose result ignores it.
        /// </summary>
        private string Get_File_Path(Path_Type pType)
        {
            string fpath = GetDirectory(mUser_Context.mSelected_Room._id, mUser_Context.mSelected_Event._id, mUser_Context.mSelected_Presentation_Id);
            if (pType == Path_Type.Slides)
            {
                fpath = Path.Combine(fpath, mRecording_Session_Number.ToString());
                if (!Directory.Exists(fpath))
                {
                    Directory.CreateDirectory(fpath);
                }
                // The preview page is written only if it is missing, so an existing page in the
                // session folder is left untouched. FileMode.Append creates the file when it is
                // absent.
                if (!File.Exists(Path.Combine(fpath, "video_preview.html")))
                {
                    FileStream f1 = new FileStream(Path.Combine(fpath, "video_preview.html"), FileMode.Append);
                    string hmtl_content = @"<html><head></head><body><video src=""speaker.mp4""></video><video src=""presentation.mp4""></video></body></html>";
                    // The content is pure ASCII, so its byte count equals hmtl_content.Length and
                    // the whole page is written.
                    f1.Write(System.Text.Encoding.ASCII.GetBytes(hmtl_content), 0, hmtl_content.Length);
                    f1.Close();
                }
                fpath = Path.Combine(fpath, "jpg");
                if (!Directory.Exists(fpath))
                {
                    Directory.CreateDirectory(fpath);
                }
            }
            else
            {
                if (pType == Path_Type.Presentation)
                {
                    return fpath;
                }
                // Logs resolves to the base folder itself, not to a presentation folder.
                if (pType == Path_Type.Logs)
                {
                    return mUser_Context.mBaseFolderPath;
                }
                // Record returns the session folder without creating it. Callers that write there
                // must create it themselves.
                if (pType == Path_Type.Record)
                {
                    fpath = Path.Combine(fpath, mRecording_Session_Number.ToString());
                }
                else
                {
                    // Any other Path_Type is logged and rejected with
                    // InvalidEnumArgumentException.
                    Log_Helper.Error("Get_File_Path called with bad argument " + pType.ToString());
                    throw new InvalidEnumArgumentException(Strings.INVALID_PATH_TYPE);
                }
            }
            return fpath;
        }

        /// <summary>
        /// Same layout as the overload above, but with explicit ids and an explicit record number
        /// in place of the current selection and session number. Unlike that overload, an unknown
        /// Path_Type throws here without writing a log entry.
        /// </summary>
        private string Get_File_Path(string pRoom_Id, string pEvent_Id, string pPresentation_Id, int pRecord_Id, Path_Type pType)
        {
            string fpath = GetDirectory(pRoom_Id, pEvent_Id, pPresentation_Id);
            if (pType == Path_Type.Slides)
            {
                fpath = Path.Combine(fpath, pRecord_Id.ToString());
                if (!Directory.Exists(fpath))
                {
                    Directory.CreateDirectory(fpath);
                }
                if (!File.Exists(Path.Combine(fpath, "video_preview.html")))
                {
                    FileStream f1 = new FileStream(Path.Combine(fpath, "video_preview.html"), FileMode.Append);
                    string hmtl_content = @"<html><head></head><body><video src=""speaker.mp4""></video><video src=""presentation.mp4""></video></body></html>";
                    f1.Write(System.Text.Encoding.ASCII.GetBytes(hmtl_content), 0, hmtl_content.Length);
                    f1.Close();
                }
                fpath = Path.Combine(fpath, "jpg");
                if (!Directory.Exists(fpath))
                {
                    Directory.CreateDirectory(fpath);
                }
            }
            else
            {
                if (pType == Path_Type.Presentation)
                {
                    return fpath;
                }
                if (pType == Path_Type.Record)
                {
                    fpath = Path.Combine(fpath, pRecord_Id.ToString());
                }
                else
                {
                    // Logs is resolved in this branch and returns the base folder. Any type other
                    // than Slides, Presentation, Record or Logs reaches the throw.
                    if (pType == Path_Type.Logs)
                    {
                        return mUser_Context.mBaseFolderPath;
                    }
                    if (pType == Path_Type.Presentation)
                    {
                        return fpath;
                    }
                    throw new InvalidEnumArgumentException(Strings.INVALID_PATH_TYPE);
                }
            }
            return fpath;
        }

        /// <summary>
        /// Shows the file picker for one presentation file. It returns the full path and sets
        /// mIs_Local_File when a file is chosen. On cancel it returns an empty string and leaves
        /// mIs_Local_File as it was.
        /// </summary>
        private string Load_Local_File()
        {
            var dlgLoadPresentation = new OpenFileDialog
            {
                Title = Strings.UI_OPEN_FILE_PRESENTATION,
                Filter = Strings.UI_OPEN_FILE_FILTERS,
                FilterIndex = 0,
                CheckFileExists = true,
                CheckPathExists = true,
                Multiselect = false
            };

            if (dlgLoadPresentation.ShowDialog() == true)
            {
                Log_Helper.Debug("file selected: " + dlgLoadPresentation.FileName);
                mIs_Local_File = true;
                return dlgLoadPresentation.FileName;
            }
            else
                return "";
        }

        /// <summary>
        /// Rebuilds the three device combos from Device_Helper and restores the saved selections
        /// from mRecording_Settings. Each combo gets a trailing "None" entry, so index Count - 1
        /// always means no device; the selection handlers and preview methods test this index. A
        /// refresh rebuilds the lists and clears mShould_Refresh_devices.
        /// </summary>
        private void Init_Devices()
        {
            if (mRecording_Settings == null) mRecording_Settings = new Recording_Settings();
            cb_Screen.Items.Clear();
            int first_secondary_index = -1;
            int index = -1;
            // first_secondary_index keeps the position of the first screen that is not the primary
            // one. It is the preferred default when no saved screen matches.
            foreach (var screen in Device_Helper.Get_Screens())
            {
                index = cb_Screen.Items.Add(screen);
                if (!screen.IsPrimary && first_secondary_index == -1) first_secondary_index = index;
            }

            // The "None" placeholder goes last, so the real screens keep indexes 0..n-1 in the
            // order Get_Screens returned them.
            cb_Screen.Items.Add(new RecordingDeviceInfo()
            {
                DeviceName = Strings.NONE,
                DeviceOptionIndex = -1,
                DevicePath = ""
            });
            if (!mRecording_Settings.screen.Equals(string.Empty))
            {
                cb_Screen.SelectedValue = mRecording_Settings.screen;
                // The saved name may come from a session in the other UI language. Under fr-FR the
                // "Screen " prefix is swapped for "Ecran ", otherwise the reverse. Example:
                // "Screen 2" is retried as "Ecran 2".
                if (cb_Screen.SelectedIndex == -1) // try to find compatible items (Ecran 1 vs Screen 1)
                {
                    cb_Screen.SelectedValue = mRecording_Settings.screen.Replace(mUser_Context.Language.Equals("fr-FR") ? "Screen " : "Ecran ",
                                                                    mUser_Context.Language.Equals("fr-FR") ? "Ecran " : "Screen ");
                }

            }
            // Without a usable saved screen, two or more items mean at least one real screen
            // exists, so the first secondary screen is picked, or index 0 if all are primary. A
            // single item can only be "None".
            if (cb_Screen.SelectedIndex == -1)
            {
                if (cb_Screen.Items.Count >= 2)
                {
                    if (first_secondary_index > -1) cb_Screen.SelectedIndex = first_secondary_index; else cb_Screen.SelectedIndex = 0;
                }
                else cb_Screen.SelectedIndex = cb_Screen.Items.Count - 1;
            }

            // The handler is detached while the list is cleared and refilled, so it does not run
            // for each intermediate change. It is reattached and called once at the end.
            cb_Webcam.SelectionChanged -= cb_Webcam_SelectionChanged;
            cb_Webcam.Items.Clear();
            foreach (var color in Device_Helper.Get_Webcams(mUse_DirectShow))
            {                
                // Devices whose lowercased name starts with this prefix are skipped. A device is
                // kept only when its Framework matches the mode: DShow while mUse_DirectShow is
                // set, Wdm otherwise.
                if (!color.Name.ToLower().StartsWith("visioforge"))  // no visioforge source
                {
                    if (color.Framework == MediaFramework.DShow && mUse_DirectShow)
                        cb_Webcam.Items.Add(color);
                    else
                    if (color.Framework == MediaFramework.Wdm && !mUse_DirectShow)
                        cb_Webcam.Items.Add(color);
                }
            }
            cb_Webcam.Items.Add(new VideoCaptureDeviceDescriptor()
            {
                Name = Strings.NONE,
                CaptureModes = null,
                DefaultCaptureMode = -1,
                DeviceId = "",
                Framework = (MediaFramework)(-1)
            });
            // The saved webcam name is matched through SelectedValue. If nothing matches,
            // SelectedIndex stays -1 and the first device (index 0) is chosen, or "None" when it
            // is the only item.
            if (!mRecording_Settings.webcam.Equals(string.Empty)) cb_Webcam.SelectedValue = mRecording_Settings.webcam;
            if (cb_Webcam.SelectedIndex == -1)
            {
                if (cb_Webcam.Items.Count >= 2)
                    cb_Webcam.SelectedIndex = 0;
                else
                    cb_Webcam.SelectedIndex = cb_Webcam.Items.Count - 1;
            }
            cb_Webcam.SelectionChanged += new SelectionChangedEventHandler(cb_Webcam_SelectionChanged);
            // The handler is called once by hand, so the capture-mode list and the webcam visuals
            // reflect the selection made while it was detached.
            cb_Webcam_SelectionChanged(cb_Webcam, null);

            cb_Microphone.Items.Clear();
            foreach (var mic in Device_Helper.Get_Microphones(mUse_DirectShow))
            {

                Debug.WriteLine("Mic " + mic.Name + " " + mic.Direction.ToString());
                if (!mic.Name.ToLower().StartsWith("visioforge")) // no visioforge source
                {
                    // In DShow mode only DirectSound devices with a Capture direction are listed,
                    // which excludes output endpoints. In Wdm mode every Wdm device passes.
                    if (mic.Framework == MediaFramework.DirectSound && mUse_DirectShow && mic.Direction == AudioCaptureDeviceDescriptor.FlowDirection.Capture)
                        cb_Microphone.Items.Add(mic);
                    else
                    if (mic.Framework == MediaFramework.Wdm && !mUse_DirectShow)
                        cb_Microphone.Items.Add(mic);
                }
            }
            cb_Microphone.Items.Add(new AudioCaptureDeviceDescriptor()
            {
                Name = Strings.NONE,
                DefaultCaptureMode = -1,
                DeviceId = "",
                Direction = AudioCaptureDeviceDescriptor.FlowDirection.Capture,
                Framework = (MediaFramework)(-1)
            });
            if (!mRecording_Settings.microphone.Equals(string.Empty)) cb_Microphone.SelectedValue = mRecording_Settings.microphone;
            if (cb_Microphone.SelectedIndex == -1)
            {
                if (cb_Microphone.Items.Count >= 2)
                    cb_Microphone.SelectedIndex = 0;
                else
                    cb_Microphone.SelectedIndex = cb_Microphone.Items.Count - 1;
            }
            // The flag is cleared only after all three lists are rebuilt.
            mShould_Refresh_devices = false;            
        }
        /// <summary>
        /// The meter is stopped first because Configure_Microphone_Preview skips starting when
        /// mAudioPreview is still set. Passing true lets the restart happen outside the settings
        /// tab.
        /// </summary>
        private void cb_Microphone_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Stop_Microphone_Preview();
            Configure_Microphone_Preview(true);
        }
        /// <summary>
        /// Reloads the capture modes for the chosen webcam and toggles between the webcam and
        /// no-webcam visuals. It then preselects a 640-wide mode.
        /// </summary>
        private void cb_Webcam_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            bool search_640 = true;
            cb_Webcam_Params.ItemsSource = null;
            // Only a real device index, not -1 and not the trailing "None", loads the capability
            // list.
            if (cb_Webcam.SelectedIndex > -1 && cb_Webcam.SelectedIndex < cb_Webcam.Items.Count - 1)
            {
                cb_Webcam_Params.ItemsSource = Device_Helper.Get_Webcam_Capabilities((VideoCaptureDeviceDescriptor)cb_Webcam.SelectedItem);
                img_No_Webcam.Visibility = Visibility.Hidden;
                bor_Webcam.Visibility = Visibility.Visible;
                bor_Webcam_Speaker.Visibility = Visibility.Visible;
                bor_No_Webcam_Speaker.Visibility = Visibility.Collapsed;
            }

            // Both -1 and the "None" index collapse the parameter controls and show the no-webcam
            // image.
            if (cb_Webcam.SelectedIndex < 0 || cb_Webcam.SelectedIndex >= cb_Webcam.Items.Count - 1)
            {
                cb_Webcam_Params.Visibility = Visibility.Collapsed;
                btn_Webcam_Params.Visibility = cb_Webcam_Params.Visibility;
                chk_Use_Direct_Show.Visibility = cb_Webcam_Params.Visibility;
                img_No_Webcam.Visibility = Visibility.Visible;
                bor_Webcam.Visibility = Visibility.Hidden;
                bor_Webcam_Speaker.Visibility = Visibility.Collapsed;
                bor_No_Webcam_Speaker.Visibility = Visibility.Visible;
            }
            else
            {
                // If the device is capable of capturing video at 640x480, select the nearest item in the dropdown
                if (cb_Webcam_Params.Items.Count > 0)
                {
                    // The position in CaptureModes is used as the index into cb_Webcam_Params, so
                    // the capability list must keep the order of CaptureModes. Example: modes
                    // [1280x720, 640x360, 640x480] select index 1, because the first match ends
                    // the search.
                    VideoCaptureDeviceDescriptor selected = (VideoCaptureDeviceDescriptor)cb_Webcam.SelectedItem;
                    int index = 0;
                    foreach (var mode in selected.CaptureModes)
                    {
                        if ((mode.Width == 640 && mode.Height == 480)
                            || (mode.Width == 640 && mode.Height == 360))
                        {
                            cb_Webcam_Params.SelectedIndex = index;
                            search_640 = false; // ok found 640 mode, no need to search further to wrong params
                            break;
                        }
                        index++;
                    }
                }
            }
            // With no 640x480 or 640x360 mode, the first capability is selected when any exist.
            if (search_640)
            {
                if(cb_Webcam_Params.Items.Count > 0) cb_Webcam_Params.SelectedIndex = 0;
                // else 640 capability not supported => keep 0 index
            }
        }
        /// <summary>
        /// Release is paired with the AddRef in Configure_Webcam_Preview. The field is cleared only
        /// once the source reports IsDisposed; otherwise the same object is kept and reused by the
        /// next configure call.
        /// </summary>
        private void Stop_Webcam_Source()
        {
            if (mWebcam_Source != null)
            {
                mWebcam_Source.Release();
                if(mWebcam_Source.IsDisposed) mWebcam_Source = null;
            }
        }
        /// <summary>
        /// Runs only while the settings tab is selected or pForce is set, and only when
        /// mCan_Create_Previews allows it. Any running source is released before the new one is set
        /// up.
        /// </summary>
        private void Configure_Webcam_Preview(bool pForce)
        {
            var ti = tc_Action.SelectedItem as TabItem;
            if (ti == null || (!ti.Name.Equals("tabSettings") && !pForce) || !mCan_Create_Previews) return;

            Stop_Webcam_Source();

            string vidname = "";
            // Any index below Count - 1 takes the combo text. An index of -1 passes this test, and
            // the empty-name check below then decides whether a preview starts.
            if (cb_Webcam.SelectedIndex < cb_Webcam.Items.Count - 1)
                vidname = cb_Webcam.Text;
            if (!vidname.Equals(""))
            {
                if (mWebcam_Source == null)
                    mWebcam_Source = new MFVideoCaptureSource();
                mWebcam_Source.SetSource(VideoSourceKind.Video, ((VideoCaptureDeviceDescriptor)cb_Webcam.SelectedItem).DeviceId, null);

                // The selected capture mode is taken from CaptureModes at the params index,
                // relying on the same ordering as in cb_Webcam_SelectionChanged.
                if (cb_Webcam_Params.SelectedIndex >= 0)
                {
                    VideoCaptureDeviceDescriptor desc = (VideoCaptureDeviceDescriptor)cb_Webcam.SelectedItem;
                    VideoCaptureMode mode = desc.CaptureModes[cb_Webcam_Params.SelectedIndex];
                    mWebcam_Source.SetCaptureMode(VideoSourceKind.Video, desc.DeviceId, mode);
                }

                // Preview output is fixed at 640x480 whatever capture mode was chosen.
                mWebcam_Source.Width = 640;
                mWebcam_Source.Height = 480;
                mWebcam_Source.PreviewControl = new MFPreviewControl(img_Webcam.Handle);
                // AddRef before Start is matched by the Release in Stop_Webcam_Source.
                mWebcam_Source.AddRef();
                mWebcam_Source.Start();
            }
            else
            {
                img_Webcam.Image = null;
            }
        }
        private void cb_Webcam_Params_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Configure_Webcam_Preview(false);
        }

        private void Stop_Screen_Source()
        {
            if (mScreen_Source != null)
            {
                mScreen_Source.Release();
                if(mScreen_Source.IsDisposed) mScreen_Source = null;
            }
        }
        /// <summary>
        /// Same guard as the webcam preview. It also switches the screen and no-screen visuals,
        /// based on whether a real screen (not "None") is selected.
        /// </summary>
        private void Configure_Screen_Preview(bool pForce)
        {
            var ti = tc_Action.SelectedItem as TabItem;
            if (ti == null || (!ti.Name.Equals("tabSettings") && !pForce) || !mCan_Create_Previews) return;

            Stop_Screen_Source();
            string scrname = "";
            if (cb_Screen.SelectedIndex >= 0 && cb_Screen.SelectedIndex < cb_Screen.Items.Count -1)
            {
                if (cb_Screen.SelectedItem != null) scrname = cb_Screen.SelectedItem.ToString();
                img_No_Screen.Visibility = Visibility.Hidden;
                bor_Screen.Visibility = Visibility.Visible;
                bor_Screen_Speaker.Visibility = Visibility.Visible;
                bor_No_Screen_Speaker.Visibility = Visibility.Collapsed;
            }
            else
            {
                img_No_Screen.Visibility = Visibility.Visible;
                bor_Screen.Visibility = Visibility.Hidden;
                bor_Screen_Speaker.Visibility = Visibility.Collapsed;
                bor_No_Screen_Speaker.Visibility = Visibility.Visible;
            }
            if (!scrname.Equals(""))
            {
               if (mScreen_Source == null) mScreen_Source = new MFVideoCaptureSource();

                // The combo index is used directly on AllScreens, so this needs the combo's real
                // screens to be in AllScreens order with "None" after them.
                var curscreen = System.Windows.Forms.Screen.AllScreens[cb_Screen.SelectedIndex];
                // Captures the whole monitor at 30 fps. Example: a secondary screen at Left 1920,
                // Top 0, Right 3840, Bottom 1080 gives that region, while the source is placed at
                // 0,0 with size 1920x1080.
                mScreen_Source.SetCaptureMode(VideoSourceKind.Screen, curscreen.DeviceName, new VideoCaptureMode
                {
                    Region = new PRINEVO.Common.Rect
                    {
                        Left = curscreen.Bounds.Left,
                        Top = curscreen.Bounds.Top,
                        Right = curscreen.Bounds.Right,
                        Bottom = curscreen.Bounds.Bottom
                    },
                    Framerate = 30
                });

                var width = curscreen.Bounds.Width;
                var height = curscreen.Bounds.Height;

                mScreen_Source.SetSource(VideoSourceKind.Screen, curscreen.DeviceName, new VideoSourceAdditionalParameters
                {
                    ZOrder = 0,
                    Location = new PRINEVO.Common.Rect(0, 0, width, height)
                });

                // The preview size follows the monitor's own size, unlike the fixed 640x480 webcam
                // preview.
                mScreen_Source.PreviewControl = new MFPreviewControl(img_Screen.Handle);
                mScreen_Source.Width = width;
                mScreen_Source.Height = height;
                mScreen_Source.AddRef();
                mScreen_Source.Start();
            }
            else
            {
                img_Screen.Image = null;
            }
        }
        /// <summary>
        /// Same pattern as Stop_Webcam_Source: Release, then the field is cleared only once the
        /// source reports it is disposed.
        /// </summary>
        private void Stop_Microphone_Source()
        {
            if (mMicrophone_Source != null)
            {
                mMicrophone_Source.Release();
                if(mMicrophone_Source.IsDisposed) mMicrophone_Source = null;
            }
        }
        /// <summary>
        /// Stops and disposes the level meter. mAudioPreview is reset only when a meter existed.
        /// </summary>
        private void Stop_Microphone_Preview()
        {
            if (mMic_Meter != null)
            {
                mMic_Meter.Stop();
                mMic_Meter.Dispose();
                mMic_Meter = null;
                mAudioPreview = false;
            }
        }
        /// <summary>
        /// Starts a WASAPI level meter for the selected microphone, subject to the same tab and
        /// mCan_Create_Previews guard. Selecting "None" marks the preview off and resets the VU
        /// meter.
        /// </summary>
        private void Configure_Microphone_Preview(bool pForce)
        {
            var ti = tc_Action.SelectedItem as TabItem;
            if (ti == null || (!ti.Name.Equals("tabSettings") && !pForce) || !mCan_Create_Previews) return;

            if (cb_Microphone.SelectedIndex < cb_Microphone.Items.Count - 1 && cb_Microphone.SelectedIndex >= 0)
            {
                // An already running preview is left alone. Switching devices needs
                // Stop_Microphone_Preview first, as cb_Microphone_SelectionChanged does.
                if (!mAudioPreview)
                {
                    try
                    {
                        AudioCaptureDeviceDescriptor desc = (AudioCaptureDeviceDescriptor)cb_Microphone.SelectedItem;
                        mMic_Meter = new WasapiMonitor(desc.DeviceId, true);
                        mMic_Meter.MeterUpdated += MicMeter_MeterUpdated;
                        mMic_Meter.StateChanged += MicMeter_StateChanged;
                        mMic_Meter.Start();
                        mAudioPreview = true;
                        pnl_micro.ToolTip = Strings.TOOLTIP_MICROPHONE_ACTIVATED;
                        pnl_micro_speaker.ToolTip = Strings.TOOLTIP_MICROPHONE_ACTIVATED;
                    }
                    catch (Exception ex)
                    {
                        // On failure the partly built meter is disposed and cleared. mAudioPreview
                        // stays false, so the next configure call tries again.
                        Log_Helper.Error("mMic_Meter.Start() error", ex);
                        mMic_Meter?.Dispose();
                        mMic_Meter = null;
                    }
                }
            }
            else
            {
                // This branch covers both -1 and the trailing "None" index.
                pnl_micro.ToolTip = Strings.TOOLTIP_MICROPHONE_DESACTIVATED;
                pnl_micro_speaker.ToolTip = Strings.TOOLTIP_MICROPHONE_DESACTIVATED;
                mAudioPreview = false;
                Reset_VU_Meter();
            }
        }
        private void cb_Screen_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Configure_Screen_Preview(false);
        }
        /// <summary>
        /// Configures all three previews in turn: webcam, screen, then microphone. Each of them
        /// checks the tab and mCan_Create_Previews guard again.
        /// </summary>
        private void Start_Video_And_Audio_Preview(bool pForce)
        {
            var ti = tc_Action.SelectedItem as TabItem;
            if (!ti.Name.Equals("tabSettings") && !pForce) return;
            if (!mCan_Create_Previews) return;

            Configure_Webcam_Preview(pForce);
            Configure_Screen_Preview(pForce);
            Configure_Microphone_Preview(pForce);
        }
        /// <summary>
        /// The meter level is scaled to an integer percentage. Example: 0.37 becomes 37.
        /// </summary>
        private void MicMeter_MeterUpdated(object sender, float e)
        {
            OnAudioVUMeter(this, (int)(e * 100.0f));        // May not be the proper value conversion, since %100 is for single channel audio only
        }
        private void MicMeter_StateChanged(object sender, DeviceState e)
        {
        }
        /// <summary>
        /// Stops every capture: webcam and screen sources, then the microphone meter and the
        /// microphone source.
        /// </summary>
        private void Stop_Capture()
        {
            Log_Helper.Info("Stop_Capture starts");
            Stop_Webcam_Source();
            Stop_Screen_Source();
            Stop_Microphone_Preview();
            Stop_Microphone_Source();
            Log_Helper.Info("Stop_Capture ends");
        }
        /// <summary>
        /// Captures are stopped before the lists are rebuilt, so no preview keeps using a device
        /// from the old lists.
        /// </summary>
        private void btn_Refresh_Devices_Click(object sender, RoutedEventArgs e)
        {
            Stop_Capture();
            Init_Devices();
        }
        /// <summary>
        /// Enables or disables the three device combos together with the refresh and logout
        /// buttons.
        /// </summary>
        private void UpdateUserInputsEnability(bool isSetToEnabled)
        {
            cb_Webcam.IsEnabled = isSetToEnabled;
            cb_Microphone.IsEnabled = isSetToEnabled;
            cb_Screen.IsEnabled = isSetToEnabled;
            btn_Refresh_Devices.IsEnabled = isSetToEnabled;
            btn_Logout.IsEnabled = isSetToEnabled;
        }
        /// <summary>
        /// Saves the combos' display texts, not device ids. Init_Devices later restores selections
        /// by matching these same strings.
        /// </summary>
        private void btn_Save_Params_Click(object sender, RoutedEventArgs e)
        {
            var o_cursor = Cursor;
            Cursor = Cursors.Wait;
            mRecording_Settings.webcam = cb_Webcam.Text;
            mRecording_Settings.video_format = cb_Webcam_Params.Text;
            mRecording_Settings.microphone = cb_Microphone.Text;
            mRecording_Settings.screen = cb_Screen.Text;
            mRecording_Settings.Save();
            Cursor = o_cursor;
            // The confirmation appears only when the save button has keyboard focus. A call made
            // while focus is elsewhere saves without a message.
            if (btn_Save_Params.IsFocused)
                Show_Message(Strings.SETTINGS_SAVED, MessageBoxImage.Asterisk);
        }

        /// <summary>
        /// Toggles the capture-mode controls for a real webcam. With no device or "None" selected,
        /// they are forced to collapse. All three controls share one visibility.
        /// </summary>
        private void Pnl_Webcam_Params_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (cb_Webcam.SelectedIndex < 0 || cb_Webcam.SelectedIndex >= cb_Webcam.Items.Count - 1)
            {
                cb_Webcam_Params.Visibility = Visibility.Collapsed;
                btn_Webcam_Params.Visibility = cb_Webcam_Params.Visibility;
                chk_Use_Direct_Show.Visibility = cb_Webcam_Params.Visibility;
            }
            else
            {
                cb_Webcam_Params.Visibility = cb_Webcam_Params.IsVisible ? Visibility.Collapsed : Visibility.Visible;
                btn_Webcam_Params.Visibility = cb_Webcam_Params.Visibility;
                chk_Use_Direct_Show.Visibility = cb_Webcam_Params.Visibility;
            }
        }

        /// <summary>
        /// Opens the driver's configuration dialog for a real webcam, owned by this window through
        /// its native handle.
        /// </summary>
        private void btn_Webcam_Params_Click(object sender, RoutedEventArgs e)
        {
            if (cb_Webcam.SelectedIndex >= 0 && cb_Webcam.SelectedIndex < cb_Webcam.Items.Count - 1)
                Device_Helper.Show_Webcam_Config((VideoCaptureDeviceDescriptor)cb_Webcam.SelectedItem, new System.Windows.Interop.WindowInteropHelper(this).Handle);
        }

        /// <summary>
        /// Replaces the image with one white pixel scaled to the control's Width and Height.
        /// </summary>
        private void ClearImage(System.Windows.Controls.Image pImg)
        {
            // One Bgr24 pixel is three bytes, so the byte array holds 255,255,255 and the stride
            // is 3.
            var src = BitmapSource.Create(1, 1, 96, 96, PixelFormats.Bgr24, null, new byte[] { 255, 255, 255 }, 3);
            var s = new TransformedBitmap(src, new System.Windows.Media.ScaleTransform(pImg.Width, pImg.Height));
            pImg.Source = s;
        }

        /// <summary>
        /// The device filters in Init_Devices depend on mUse_DirectShow, so changing it triggers a
        /// full refresh of all devices.
        /// </summary>
        private void chk_Use_Direct_Show_Click(object sender, RoutedEventArgs e)
        {
            mUse_DirectShow = chk_Use_Direct_Show.IsChecked.Value;
            btn_Refresh_Devices_Click(btn_Refresh_Devices, new RoutedEventArgs());
        }

        /// <summary>
        /// Reloads the presentation list from the site first, then runs the download handler with
        /// the same sender and arguments.
        /// </summary>
        private void btn_Refresh_Presentations_Click(object sender, RoutedEventArgs e)
        {
            Reload_Presentations_From_Site();
            btn_Download_New_Presentation_Files_Click(sender, e);
        }
    }
}
