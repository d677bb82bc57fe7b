/*
 * Main-window logic that downloads presentation files one at a time. The button click turns on
 * downloading and reloads the presentation list. Download_New_PPT then finds the first entry
 * marked as waiting for download, builds its destination path, and passes it to Download_PPT.
 * Download_PPT starts the transfer through a Download_Helper that is reused between downloads. The
 * mDownloading flag makes both entry points return early while a transfer is running.
 */
using pelroVo.Basics;
using pelroVo.Helpers;
using pelroVo.Models;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace pelroVo.UI
{
	/// <summary>
	/// Logique d'interaction pour UI_Main.xaml
	/// </summary>
	public partial class UI_Main : Window
	{
		/// <summary>
		/// Function that download new presentation files
		/// </summary>
		private void btn_Download_New_Presentation_Files_Click(object pSender, EventArgs e)
		{
            // Clicks during an active transfer are ignored, so a second download cannot start
            // alongside the first.
            if (mDownloading)
            {
                return;
            }
			mCan_Download_PPT = true;
            Reset_Downloaded_Datetime_If_Error(mUser_Context.mSelected_Event._id);
            Load_Presentations(false, true);
        }
		/// <summary>
		/// Download PPT on local storage folder
		/// </summary>
		private void Download_New_PPT()
		{
			if (mDownloading || !mCan_Download_PPT) return;
			// ItemsSource must hold a List<List_Presentation>, because this cast sits outside the
			// try block.
			List<List_Presentation> list_prest = (List<List_Presentation>)lst_presentations.ItemsSource;
			for (int i = 0; i < list_prest.Count; i++)
			{
				if (list_prest[i].presentation_File_On_Website != null && !list_prest[i].presentation_File_On_Website.Equals(string.Empty))
				{
					try
					{
						string ppt_File_Name = list_prest[i].presentation_File_On_Website;
						string dest_Ppt_File = System.IO.Path.Combine(GetDirectory(list_prest[i].room_Id, list_prest[i].event_Id, list_prest[i].presentation_Id), System.IO.Path.GetFileName(ppt_File_Name));
						string path_to_check = NativeMethods.Get_App_Private_Path(dest_Ppt_File);
						// If the full private path is longer than 255 characters, the file name is
						// replaced by "pres" plus the original extension in the same directory, so
						// "very long title.pptx" becomes "pres.pptx".
						if (path_to_check.Length > 255)
						{
							Log_Helper.Info("The presentation file path will be greater than 255 characters. Reduce the filename length");
							dest_Ppt_File = System.IO.Path.Combine(GetDirectory(list_prest[i].room_Id, list_prest[i].event_Id, list_prest[i].presentation_Id), "pres" + System.IO.Path.GetExtension(dest_Ppt_File));
						} 
						if (list_prest[i].file_Status == Translation.Strings.TO_BE_DOWNLOADED)
						{
							Download_PPT(list_prest[i], dest_Ppt_File);
							// The loop stops at the first pending file, so only one transfer is
							// started per call.
							break;
						}
					}
					catch (Exception ex)
					{
						// An error on one entry is logged and the loop moves on to the next entry.
						Log_Helper.Error("Download_New_PPT error", ex);
					}
				}
			}
		}
        /// <summary>
        /// Download a new PPT
        /// </summary>
        private void Download_PPT(List_Presentation elem, string pDestination_File_Path)
        {
            // The helper and its two handlers are created only once, so later downloads do not
            // attach the handlers again.
            if (mDownload_PPT == null)
            {
                mDownload_PPT = new Download_Helper();
                mDownload_PPT.OnDownloadProgress += new Download_Helper.DownloadProgressHandler(Download_PPT_OnDownloadProgress);
                mDownload_PPT.OnDownloadTerminated += new Download_Helper.DownloadTerminatedHandler(Download_PPT_OnDownloadTerminated);
            }
            // The flag is set before the transfer starts, so both entry points return early until
            // it ends.
            mDownloading = true;
            mDownload_PPT.Download_Presentation_File(elem.presentation_Id, elem.event_Id, elem.speaker_Id, elem.presentation_File, pDestination_File_Path, elem.presentation_File_AWS_Key, mUser_Context.mJSON_Web_Token);
        }
    }
}
