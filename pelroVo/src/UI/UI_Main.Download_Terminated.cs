/*
 * Finishes a presentation download by reading its outcome from a dynamic extra-data object,
 * recording the result through Save_Presentation_Download_Infos, removing the destination file
 * when the download did not succeed, and then reloading the presentation list on the UI thread.
 */
using pelroVo.Basics;
using pelroVo.Controls;
using pelroVo.Helpers;
using pelroVo.Models;
using pelroVo.Properties;
using pelroVo.Translation;
using Hardcodet.Wpf.TaskbarNotification;
using log4net;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Dynamic;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using PRINEVO.Common;
using PRINEVO.Common.Ext.Win32;

namespace pelroVo.UI
{
    /// <summary>
    /// Logique d'interaction pour UI_Main.xaml
    /// </summary>
    public partial class UI_Main : Window
    {
        /// <summary>
        /// pExtraData must be an ExpandoObject, or the cast throws; success 1 means finished, 0
        /// means aborted, and any other value is an error carrying an exception member.
        /// </summary>
        private void Download_PPT_OnDownloadTerminated(string pPresentationId, object pExtraData)
        {
            // The flag is reset first, so it is cleared even if a later step throws.
            mDownloading = false;
            dynamic lDynamic_Extra_Data = (ExpandoObject)pExtraData;

            if (lDynamic_Extra_Data.success == 1)
            {
                Log_Helper.Console_Write_Line("File downloaded");
                FileInfo lFileInfo = new FileInfo(lDynamic_Extra_Data.destination_Presentation_File_Path);
                long lFileSize = lFileInfo.Length;
                // Only this branch checks the save result and throws unless it returns 1; the
                // cancel and error saves ignore theirs.
                if (Save_Presentation_Download_Infos(pPresentationId, lDynamic_Extra_Data.destination_Presentation_File_Path, lFileSize, "downloaded") != 1)
                    throw new Exception("Presentation not updated in the DB !");
            }
            else if (lDynamic_Extra_Data.success == 0)
            {
                Log_Helper.Console_Write_Line("Download aborted : " + lDynamic_Extra_Data.source_Presentation_File_Path);
                try
                {
                    // A failed delete is ignored so the cancel status is still saved.
                    File.Delete(lDynamic_Extra_Data.destination_Presentation_File_Path);
                }
                catch (Exception)
                {
                }

                // A size of -1 marks a cancel, and -2 below marks an error.
                Save_Presentation_Download_Infos(pPresentationId, "", -1, "canceled");
            }
            else
            {
                // The inner exception's message is logged when there is one, otherwise the outer
                // message.
                Log_Helper.Console_Write_Line("Download error : " + lDynamic_Extra_Data.source_Presentation_File_Path + "\n\t" + lDynamic_Extra_Data.destination_Presentation_File_Path +
                                      "\n" + (lDynamic_Extra_Data.exception.InnerException != null
                                          ? lDynamic_Extra_Data.exception.InnerException.Message
                                          : lDynamic_Extra_Data.exception.Message));
                try
                {
                    File.Delete(lDynamic_Extra_Data.destination_Presentation_File_Path);
                }
                catch (Exception)
                {
                }

                Save_Presentation_Download_Infos(pPresentationId, "", -2, "error");
            }

            // When called off the UI thread, the reload is queued with BeginInvoke and does not
            // wait; otherwise it runs directly.
            if (!Dispatcher.CheckAccess())
                Dispatcher.BeginInvoke(new Two_Bool_Parameter_Delegate(Load_Presentations), false, false);
            else
            {
                Load_Presentations(false, false);
            }
        }
    }
}
