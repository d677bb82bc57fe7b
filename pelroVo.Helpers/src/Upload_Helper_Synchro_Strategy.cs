/*
 * Uploads a presentation's timings file as the synchro step and reports each outcome through
 * OnUploadingStepTerminated, with success -1 for a missing file, 0 for a failed upload or 1. The
 * return value only tells the missing-file case (-1) from an attempted upload (0).
 */
using pelroVo.Basics;
using pelroVo.Models;
using pelroVo.Translation;
using System;
using System.Dynamic;
using System.IO;
using System.Net.NetworkInformation;
using System.Threading;

namespace pelroVo.Helpers
{
  public partial class Upload_Helper
  {
    public int Upload_Synchro(List_Presentation pPresentation, string pJSON_Web_Token, int pSpeaker_Mode)
    {
      Log_Helper.Info("Synchronisation starts");
      string _synchro_Path = Path.Combine(pPresentation.local_Path, pPresentation.timings_File);
      // An app-private copy of the timings file, when it exists, takes precedence over the
      // presentation's local path.
      string app_Private_Path = NativeMethods.Get_App_Private_Path(_synchro_Path);
      if (File.Exists(app_Private_Path))
        _synchro_Path = app_Private_Path;

      if (!File.Exists(_synchro_Path))
      {
        Log_Helper.Error("Upload_Synchro -> Timings not found : " + _synchro_Path);
        // Marks the presentation itself as failed as well, so its progress and upload status show
        // the error.
        pPresentation.upload_Progress = -1;
        pPresentation.uploaded = Strings.ERROR;
        dynamic _upload_Synchro_Step_Rslt = new ExpandoObject();
        _upload_Synchro_Step_Rslt.parent_Thread = null;
        _upload_Synchro_Step_Rslt.success = -1;
        _upload_Synchro_Step_Rslt.exception = new System.Exception(Strings.TIMINGS_NOT_FOUND);

        if (null != OnUploadingStepTerminated)
          OnUploadingStepTerminated(pPresentation.presentation_Id, pPresentation.selected_Record_Id, Strings.STEP_SYNCHRO, _upload_Synchro_Step_Rslt);
        return -1;

      }
      try
      {
        Log_Helper.Info("Upload_Synchro -> start synchro upload timings : " + _synchro_Path);
        Thread.Sleep(1000);
        dynamic _upload_Synchro_Rslt = new ExpandoObject();
        if (Upload_One_Synchro(pPresentation.presentation_Id, _synchro_Path, pJSON_Web_Token, pSpeaker_Mode))
          _upload_Synchro_Rslt.success = 1;
        else
          _upload_Synchro_Rslt.success = 0;

        if (null != OnUploadingStepTerminated)
          OnUploadingStepTerminated(pPresentation.presentation_Id, pPresentation.selected_Record_Id, Strings.STEP_SYNCHRO, _upload_Synchro_Rslt);
        // Returns 0 even when Upload_One_Synchro returned false, so callers must read success from
        // the event to see a failed upload.
        return 0;
      }
      finally
      { }
    }
  }
}
