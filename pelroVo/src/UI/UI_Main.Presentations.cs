/*
 * Drives the presentations part of the main window, from picking an item in the list to opening
 * its file for recording. Picking a presentation stores its id and room in mUser_Context.
 * Load_Speaker_Mode then queries SQLite for that presentation and its neighbours in the same event
 * and room, and fills the previous, current and next panels. Clicking a neighbour panel makes it
 * the selection and reloads. Opening a file creates the record dialog and presentation helper on
 * first use, then shows the dialog and hides this window. A background loop refreshes the clock
 * through the dispatcher.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using System.Windows.Media.TextFormatting;
using pelroVo.Basics;
using pelroVo.Helpers;
using pelroVo.Models;
using pelroVo.SQL;
using pelroVo.Translation;


namespace pelroVo.UI
{
  public partial class UI_Main : Window
  {
    /// <summary>
    /// Finds the list row by presentation id and shows the progress in its date text, so 42 becomes
    /// "42 %". ItemsSource must be null or a List&lt;List_Presentation&gt;, because the cast runs
    /// outside the try.
    /// </summary>
    private void Download_PPT_OnDownloadProgress(string pPresentationId, int pProgress)
    {
      var rs = (List<List_Presentation>)lst_presentations.ItemsSource; //We Prepare the resource

      if (rs != null)
      {
        try
        {
          List_Presentation presentation = rs.FirstOrDefault(pres => pres.presentation_Id == pPresentationId);
          if (presentation != null)
          {
            presentation.presentation_File_Datetime_As_String = pProgress.ToString() + " %";
            presentation.presentation_File_Download_Size = Strings.CANCEL;
          }
        }
        catch (System.Exception exc)
        {
          Log_Helper.Console_Write_Line(exc.Message);
        }
      }
    }

    /// <summary>
    /// Checks the event before the presentation, so at most one warning is shown. An empty id
    /// counts as nothing selected.
    /// </summary>
    private bool Assert_Presentation_Selected()
    {
      if (mUser_Context.mSelected_Event == null || mUser_Context.mSelected_Event._id.Length == 0)
      {
        MessageBox.Show(UI_Helper.Get_Formatted_String_For_MessageBox(Strings.SELECT_EVENT), Strings.WARNING,
          MessageBoxButton.OK, MessageBoxImage.Exclamation);

        return false;
      }
      else if (mUser_Context.mSelected_Presentation_Id == null || mUser_Context.mSelected_Presentation_Id.Length == 0)
      {
        MessageBox.Show(UI_Helper.Get_Formatted_String_For_MessageBox(Strings.SELECT_PRESENTATION), Strings.WARNING,
          MessageBoxButton.OK, MessageBoxImage.Exclamation);

        return false;
      }

      return true;
    }


    private void lst_presentations_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
      Log_Helper.Debug("lst_presentations_MouseLeftButtonUp");

      // The session number is reset on every click, even when the click leaves no item selected.
      mRecording_Session_Number = 1; //New presentation selected

      if (lst_presentations.SelectedItem != null)
      {
        //Store selected presentation and room in context      

        mUser_Context.mSelected_Presentation_Id = ((pelroVo.Models.List_Presentation)lst_presentations.SelectedItem).presentation_Id;

        // The room is created only when missing; its id, name, user and login are then overwritten
        // from the clicked row.
        if (mUser_Context.mSelected_Room == null) mUser_Context.mSelected_Room = new pelroVo.Models.Room();

        mUser_Context.mSelected_Room._id = ((pelroVo.Models.List_Presentation)lst_presentations.SelectedItem).room_Id;
        mUser_Context.mSelected_Room.user_id = mUser_Context.mUser_Id;
        mUser_Context.mSelected_Room.name = ((pelroVo.Models.List_Presentation)lst_presentations.SelectedItem).room_Name;
        mUser_Context.mSelected_Room.login = mUser_Context.mLogin;

        txt_Room.Text = mUser_Context.mSelected_Room.name;

        this.grd_presentations_speaker.Visibility = Visibility.Visible;

        btn_Mode_Click(btn_Mode, new RoutedEventArgs());
      }
    }

    private void lst_presentations_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
      Manage_Scroll_Presentations_Buttons(e.Delta);
    }

    private void btn_Scroll_Presentations_Up_Click(object sender, RoutedEventArgs e)
    {
      Manage_Scroll_Presentations_Buttons(80);
    }

    private void btn_Scroll_Presentations_Down_Click(object sender, RoutedEventArgs e)
    {
      Manage_Scroll_Presentations_Buttons(-80);
    }

    /// <summary>
    /// A positive value scrolls up, because it is subtracted from the offset; the buttons use 80
    /// and -80. Button visibility is judged on the offset minus the value, the target of the
    /// scroll. A value of 0 only refreshes visibility.
    /// </summary>
    private void Manage_Scroll_Presentations_Buttons(int pScroll_Value)
    {
      if (pScroll_Value != 0) sv_Presentations.ScrollToVerticalOffset(sv_Presentations.VerticalOffset - pScroll_Value);

      btn_Scroll_Presentations_Up.Visibility =
        (sv_Presentations.VerticalOffset - pScroll_Value > 0) && (sv_Presentations.ScrollableHeight > 0) ? Visibility.Visible : Visibility.Hidden;

      btn_Scroll_Presentations_Down.Visibility = sv_Presentations.VerticalOffset - pScroll_Value < sv_Presentations.ScrollableHeight ? Visibility.Visible : Visibility.Hidden;
    }

    private void Load_Speaker_Mode()
    {
      Log_Helper.Info("Load Speaker Mode");

      // Panels start hidden, so a missing neighbour row leaves its panel hidden.
      rgp_Previous_Presentation.Visibility = Visibility.Hidden;
      rgp_Next_Presentation.Visibility     = Visibility.Hidden;
      btn_Launch_Downloaded_Presentation_File.Visibility = Visibility.Hidden;

      if (mUser_Context.mSelected_Event == null) return;

      // The CTE numbers the live presentations of one event and room by creation time (rang). It
      // also reads createdAt as text so the reader can slice out the time.
      string lSQL = "with tmp as (" +
        "select row_number() over(partition by event_id, room_id order by createdAt) rang, " +
        "  createdAt presentation_time, " +
        "(select createdat from presentations p2 where p2.presentation_id = @presentation_id and IFNULL(deleted, 0) = 0) timestamp_reference, " +
        "  p.presentation_id, p.name, cast(p.createdAt as text) timestamp_presentation, IFNULL(s.name, '') speaker_name, s.speaker_id, IFNULL(p.local_file_path, '') local_file_path, " +
        "  IFNULL(p.recorded, 0) recorded, cast(p.presentation_file_download_datetime as text) presentation_file_download_datetime, IFNULL(p.status, 'no-ppt') status, p.room_name " +
        "from presentations p " +
        "       inner join speakers s on p.speaker_id = s.speaker_id " +
        "where event_id = @event_id " +
        "   and room_id = @room_id " +
        "   and IFNULL(p.deleted, 0) = 0 ";

      // In speaker mode only the user's own presentations are numbered, so neighbours are the
      // user's previous and next talks. The id is inlined through Eval rather than bound as a
      // parameter.
      if (mUser_Context.mSpeakerMode == (Int32)User_Actor.Speaker && mUser_Context.mUser_Id != null) lSQL += " AND s.speaker_id = " + SQLiteQuery.Eval(mUser_Context.mUser_Id);

      // Keeps the selected row and the rows one rang either side. pos is -1 when the selected rang
      // equals rang+1, 0 for the selected row, and 1 otherwise. Example: selected rang 3 gives
      // rows 2, 3, 4 with pos -1, 0, 1. If the selected id is not in tmp, every subquery yields
      // null and no row is returned.
      lSQL +=
        " order by p.createdAt, p.presentation_id) " +
        " select rang, case (select rang from tmp where presentation_id = @presentation_id) when rang+1  then -1 when rang then 0 else 1 end pos, name, timestamp_presentation, speaker_name, speaker_id, local_file_path, recorded, presentation_id, presentation_file_download_datetime, status  " +
        "   from tmp " +
        "   where tmp.rang = (select rang from tmp where presentation_id = @presentation_id /*timestamp_presentation = timestamp_reference*/)  " +
        "     or tmp.rang = (select rang - 1 from tmp where presentation_id = @presentation_id /*timestamp_presentation = timestamp_reference*/)  " +
        "     or tmp.rang = (select rang + 1 from tmp where presentation_id = @presentation_id /*timestamp_presentation = timestamp_reference*/)" +
        "   order by rang";

      // With no presentation selected, a different query lists every live presentation of the
      // event and room. Its columns keep the same ordinal layout so the reading loop below works
      // for both queries. Every row has pos 1, so each row takes the next branch and overwrites
      // it; the last row by createdAt stays shown.
      if (mUser_Context.mSelected_Presentation_Id.Equals(string.Empty))
      {
        SQLiteQuery lSQLiteQuery = new SQLiteQuery();
        lSQLiteQuery.Init();
        lSQLiteQuery.SQLType = QueryType.SELECT;
        lSQLiteQuery.AddColumn("1 rang");
        lSQLiteQuery.AddColumn("1 pos");
        lSQLiteQuery.AddColumn("p.name");
        lSQLiteQuery.AddColumn("cast(p.createdAt as text) createdAt");
        lSQLiteQuery.AddColumn("IFNULL(s.name, '') speaker_name");
        lSQLiteQuery.AddColumn("s.speaker_id");
        lSQLiteQuery.AddColumn("IFNULL(p.local_file_path, '') local_file_path");
        lSQLiteQuery.AddColumn("IFNULL(p.recorded, 0) recorded");
        lSQLiteQuery.AddColumn("p.presentation_id");
        lSQLiteQuery.AddColumn("cast(p.createdAt as text) createdAt");
        lSQLiteQuery.AddColumn("'no-ppt' status");
        lSQLiteQuery.AddFromTable("presentations p");
        lSQLiteQuery.AddOuterJoin("speakers s", "s.speaker_id = p.speaker_id");

        lSQLiteQuery.SQLWhere = $"p.event_id = {lSQLiteQuery.Eval(mUser_Context.mSelected_Event == null ? "-1" : mUser_Context.mSelected_Event._id)}";
        lSQLiteQuery.SQLWhere += $" AND p.room_id = {lSQLiteQuery.Eval(mUser_Context.mSelected_Room == null ? "-1" : mUser_Context.mSelected_Room._id)}";
        lSQLiteQuery.SQLWhere += " AND IFNULL(p.deleted, 0) = 0";

        lSQLiteQuery.AddOrder("createdAt");
        
        lSQL = lSQLiteQuery.SQLNative();
      }

      // The parameters are bound for both queries, though the fallback query does not use them. A
      // missing event or room binds "-1".
      SQLiteCommand lCmd = (SQLiteCommand)((SQLiteConnection)mDb_Context.Database.Connection).CreateCommand();
      lCmd.CommandText = lSQL;
      lCmd.Parameters.AddWithValue("@presentation_id", mUser_Context.mSelected_Presentation_Id);
      lCmd.Parameters.AddWithValue("@event_id", mUser_Context.mSelected_Event == null ? "-1" : mUser_Context.mSelected_Event._id);
      lCmd.Parameters.AddWithValue("@room_id", mUser_Context.mSelected_Room == null ? "-1" : mUser_Context.mSelected_Room._id);

      SQLiteDataReader dr = lCmd.ExecuteReader();

      int recNum = 0;

      if (dr.HasRows)
        while (dr.Read())
        {
          // The text is padded to 16 characters so Substring(11, 5) cannot fail. For text shaped
          // like "YYYY-MM-DD HH:MM:SS", characters 11 to 15 give "HH:MM"; a blank value yields
          // spaces.
          string lScheduled = dr[3] != DBNull.Value && !dr.GetString(3).Equals(string.Empty) ? dr.GetString(3) : "                ";

          // Column 1 is pos: negative means previous, positive means next, zero means the selected
          // presentation.
          if (dr.GetInt32(1) < 0)
          {
            txt_previous_presentation_name.Text = dr.GetString(2);
            txt_previous_presentation_speaker.Text = dr.GetString(4);
            txt_previous_presentation_scheduled.Text = string.Format(Strings.SCHEDULED_AT, lScheduled.PadRight(16).Substring(11, 5));

            rgp_Previous_Presentation.Visibility = Visibility.Visible;
            // The Tag holds the neighbour's presentation id, which the panel's click handler reads
            // back.
            rgp_Previous_Presentation.Tag = dr.GetString(8);

            // The null check is by name but the read is by index 10; both refer to the status
            // column in each query.
            previous_Presentation_Image = dr["status"] != DBNull.Value ? dr.GetString(10) : "no-ppt";
          }
          else if (dr.GetInt32(1) > 0)
          {
            txt_next_presentation_name.Text = dr.GetString(2);
            txt_next_presentation_speaker.Text = dr.GetString(4);
            txt_next_presentation_scheduled.Text = string.Format(Strings.SCHEDULED_AT, lScheduled.PadRight(16).Substring(11, 5));

            rgp_Next_Presentation.Visibility = Visibility.Visible;
            rgp_Next_Presentation.Tag = dr.GetString(8);

            next_Presentation_Image = dr["status"] != DBNull.Value ? dr.GetString(10) : "no-ppt";
          }
          else
          {
            lbl_Presentation_Name_Value.Text = dr.GetString(2);
            lbl_Presentation_Speaker_Value.Text = dr.GetString(4);
            // Strings of 16 or more characters give "HH:MM". Lengths 11 to 15 give whatever
            // follows position 11. Anything shorter shows "00:00".
            if (lScheduled.Length >= 11)
              if (lScheduled.Length < 16)
                lbl_Presentation_Time_Value.Text = lScheduled.Substring(11);
              else
                lbl_Presentation_Time_Value.Text = lScheduled.Substring(11, 5);
            else
              lbl_Presentation_Time_Value.Text = "00:00";

            current_Presentation_Image = dr["status"] != DBNull.Value ? dr.GetString(10) : "no-ppt";

            try
            {
              // Single throws InvalidOperationException when no avatar, or more than one, matches
              // the speaker id. Both catches clear the image, so any failure leaves no avatar
              // shown.
              var lAvatar_Speaker = mAvatarList.Single(x => x.Key == dr.GetString(5) );
              img_speaker_avatar.Source = lAvatar_Speaker.Value;              
            }
            catch (System.InvalidOperationException)
            {
                img_speaker_avatar.Source = null;
            }
            catch (System.Exception)
            {
                img_speaker_avatar.Source = null;
            }    

            // The stored path is what the launch button opens later; an empty string disables that
            // button's click.
            if (dr[6] != DBNull.Value && !dr.GetString(6).Equals(string.Empty))
              mCurrent_Presentation_File = dr.GetString(6);
            else
              mCurrent_Presentation_File = "";
        
            // Column 9 is the download time in the main query but createdAt in the fallback query.
            // When present, the launch button shows and its Tag carries the formatted date and
            // time. lScheduled is reused here for the date part.
            if (dr[9] != DBNull.Value)
            {
              lScheduled = UI_Helper.Get_Date_As_String(dr.GetString(9), mUser_Context.Get_Language_2_Letters(), false);
              string lTime = UI_Helper.Get_Time_As_String(dr.GetString(9), mUser_Context.Get_Language_2_Letters(), false);

              btn_Launch_Downloaded_Presentation_File.Tag = string.Format(Strings.DOWNLOADED_AT, lScheduled, lTime);
              btn_Launch_Downloaded_Presentation_File.Visibility = Visibility.Visible;
            }
            else
            {
              btn_Launch_Downloaded_Presentation_File.Visibility = Visibility.Hidden;
            }
          }

          recNum++;
        }

      dr.Close();
    }

    static BitmapImage GetImage(string imageUri)
    {
      BitmapImage logo = new BitmapImage();
      logo.BeginInit();
      logo.UriSource = new Uri("pack://siteoforigin:,,," + "/" + imageUri, UriKind.RelativeOrAbsolute);
      logo.EndInit();

      return logo;
    }

    /// <summary>
    /// Making the previous presentation the selection and reloading shifts the whole window back
    /// one step. The room stays the same.
    /// </summary>
    private void rgp_Previous_Presentation_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      Log_Helper.Debug("rgp_Previous_Presentation_PreviewMouseLeftButtonDown");
      
      if (rgp_Previous_Presentation.Tag != null)
      {
           mUser_Context.mSelected_Presentation_Id = (string) rgp_Previous_Presentation.Tag;
           Load_Speaker_Mode();
      }
    }

    private void rgp_Next_Presentation_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      Log_Helper.Debug("rgp_Next_Presentation_PreviewMouseLeftButtonDown");

      if (rgp_Next_Presentation.Tag != null)
      {
        mUser_Context.mSelected_Presentation_Id = (string) rgp_Next_Presentation.Tag;
        Load_Speaker_Mode();
      }
    }


    /// <summary>
    /// Needs an event, a presentation and a stored file path from Load_Speaker_Mode; otherwise it
    /// returns silently or after a warning.
    /// </summary>
    private void btn_Launch_Downloaded_Presentation_File_Click(object sender, RoutedEventArgs e)
    { 
      if (!Assert_Presentation_Selected() || mCurrent_Presentation_File.Equals(string.Empty)) return;

      Log_Helper.Debug("btn_Load_Downloaded_Presentation_File_Click");

      mIs_Local_File = false;
      Open_Presentation(mCurrent_Presentation_File);
    }

    [HandleProcessCorruptedStateExceptions()]
    private void btn_Open_Local_File_Click(object sender, RoutedEventArgs e)
    {
      if (!Assert_Presentation_Selected()) return;

      Log_Helper.Debug("btn_Launch_Local_Presentation_File_Click");

      mIs_Local_File = false;
      // Open_Presentation ignores a null or empty path, so cancelling the file choice does
      // nothing.
      Open_Presentation(Load_Local_File());
    }
    
    /// <summary>
    /// Maps the path through Get_App_Private_Path before opening it. The dialog and helper are
    /// created once and reused; handlers are attached only at creation, so repeated opens do not
    /// subscribe twice.
    /// </summary>
    private void Open_Presentation(string pPresentation_File)
    {
      Log_Helper.Debug("Open presentation: " + pPresentation_File);
      
      string path = pPresentation_File;

      if (path != null && !path.Equals(string.Empty))
      {
        path = NativeMethods.Get_App_Private_Path(path);

        Log_Helper.Info("New Presentation file path : " + path);

        if (mDlg_Record == null)
        {
          mDlg_Record = new UI_Record(mUser_Context.Language);
          mDlg_Record.OnStopRecording += Dlg_Record_OnStopRecording;
          mDlg_Record.OnStartRecording += Dlg_Record_OnStartRecording;
          mDlg_Record.OnHide         += Dlg_Record_OnHide;
        }

        if (mPresentation_Helper == null)
        {
          mPresentation_Helper = new pelroVo.Helpers.Presentation_Helper();
          mPresentation_Helper.OnNextSlideHandler += Presentation_Helper_OnNextSlideHandler;
          mPresentation_Helper.OnSlideShowEndHandler += Presentation_Helper_OnSlideShowEndHandler;
        }

        try
        {
          // On DirectoryNotFoundException, the provided path is used when the mapped one does not
          // exist. PowerPoint is closed and the open is retried. A failed retry reaches the outer
          // catch and is only logged; the main window stays visible because Hide has not run.
          try
          {
            mPresentation_Helper.OpenPresentation(path);
          }
          catch (DirectoryNotFoundException)
          {
            if (!File.Exists(path))
            {
              path = pPresentation_File;
              Log_Helper.Info("Presentation file not found, use provided path : " + path);
            }

            mPresentation_Helper.Close_PowerPoint_App(); //Office Power issue

            mPresentation_Helper.OpenPresentation(path);
          }

          // Runs only after a successful open. The dialog takes the current language and the
          // device names from the combo boxes before this window hides.
          mDlg_Record.Set_Language(mUser_Context.Language);
          mDlg_Record.Init_Selected_Devices(cb_Microphone.Text, cb_Screen.Text, cb_Webcam.Text);
          mDlg_Record.Show();
          Hide();

          // Keeps the path that actually opened, which may be the mapped one.
          mCurrent_Presentation_File = path;

          mPresentation_Helper.Activate();
        }
        catch (Exception exc)
        {
          Log_Helper.Error("Open presentation error", exc);

        }
      }
    }

    /// <summary>
    /// Loops on the calling thread until mShowDateTime is false, checked once per pass, so it is
    /// meant to run on its own thread. Each pass queues a UI update at Render priority and sleeps
    /// 500 ms, so the display refreshes about twice a second.
    /// </summary>
    public void ShowDatetime()
    {
      if (Thread.CurrentThread.Name == null)
      {
        Thread.CurrentThread.Name = "thrd_Show_DateTime";
      }

      while (mShowDateTime)
      {
        try
        {
          this.Dispatcher.BeginInvoke(new Action(() =>
          {
            DateTime now = DateTime.Now;

            // Puts the weekday on one line and "day month year" on the next. Time reads like
            // "14h05 09s".
            txt_Current_Date.Text = now.ToString("dddd\r\nd MMMM yyyy");
            txt_Current_Time.Text = now.ToString("HH") + "h" + now.ToString("mm ss") + "s";

            // Minutes turn 6 degrees each and hours 30 degrees each, plus 30*minute/60 in integer
            // maths. At 14:45 the hour hand gets 420 + 22 = 442 degrees, the same position as 82
            // degrees.
            minuteHand.Angle = now.Minute * 6;
            hourHand.Angle = (now.Hour * 30) + (30 * now.Minute / 60);
          }
          ), System.Windows.Threading.DispatcherPriority.Render);
        }
        catch (Exception exc)
        {
          Log_Helper.Error("ShowDatetime", exc);
        }
        
        Thread.Sleep(500);
      }
    }
  }
}
