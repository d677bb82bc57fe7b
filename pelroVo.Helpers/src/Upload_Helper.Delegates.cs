/*
 * Callback signatures for reporting upload progress per presentation and record, the end of each
 * upload step with optional extra data, and the end of the whole upload.
 */
using System;
using PRINEVO.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FluentFTP;

using pelroVo.Models;

namespace  pelroVo.Helpers
{
    public partial class Upload_Helper
    {



        public delegate void UploadProgressHandler(string pPresentationId, int pRecord_Id, string pUploadStep, int pProgress);
        public delegate void UploadingStepTerminatedHandler(string pPresentationId, int pRecord_Id, string pUploadStep, Object pExtraData);
        public delegate void UploadTerminatedHandler();



    }
}
