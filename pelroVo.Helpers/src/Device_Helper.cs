/*
 * Lists the capture sources available for recording and opens a webcam driver's own settings
 * dialog. Webcams and microphones come from MFVideoCaptureSource and MFAudioCaptureSource, and
 * screens from Windows Forms. Show_Webcam_Config links the two device models: it takes the
 * descriptor from Get_Webcams, finds the DirectShow device with the same name, builds a throwaway
 * filter graph around it and asks OLE to show the filter's property pages. All members are static
 * and keep no state between calls.
 */
using DirectShowLib;
using pelroVo.Basics;
using pelroVo.Models;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using PRINEVO.Capture;
using pelroVo.Translation;

namespace pelroVo.Helpers
{
    public class Device_Helper
    {
        # region webcam device

        /// <summary>
        /// Win32 OLE call that shows a modal property sheet for the given COM objects and page
        /// CLSIDs; it returns an HRESULT, which the caller turns into an exception.
        /// </summary>
        [DllImport("oleaut32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int OleCreatePropertyFrame(
            IntPtr hwndOwner,
            int x,
            int y,
            [MarshalAs(UnmanagedType.LPWStr)] string lpszCaption,
            int cObjects,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.IUnknown, SizeParamIndex = 4)]
            object[] lplpUnk,
            int cPages,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 6)] Guid[] lpPageClsID,
            int lcid,
            int dwReserved,
            int lpvReserved);

        /// <summary>
        /// Logs the call and returns the list from MFVideoCaptureSource.EnumerateDevices as it is.
        /// </summary>
        public static List<VideoCaptureDeviceDescriptor> Get_Webcams(Boolean pDirectShow_Devices)
        {
            Log_Helper.Info("Get_Webcams", null);

            List<VideoCaptureDeviceDescriptor> lReturn = MFVideoCaptureSource.EnumerateDevices();

            return lReturn;
        }

        public static List<Webcam_Settings> Get_Webcam_Capabilities(VideoCaptureDeviceDescriptor pDevice)
        {
            List<Webcam_Settings> lReturn = new List<Webcam_Settings>();

            // A null device or a null mode list gives an empty list.
            if (pDevice != null && pDevice.CaptureModes != null)
            {
                // One entry per capture mode, in the descriptor's order. The int cast truncates
                // the frame rate, so 29.97 becomes 29 and 7.5 becomes 7; BitCount is always 0.
                foreach (VideoCaptureMode lMode in pDevice.CaptureModes)
                    lReturn.Add(new Webcam_Settings()
                    {
                        Width = lMode.Width,
                        Height = lMode.Height,
                        FPS = (int)lMode.Framerate,
                        BitCount = 0,
                    });
            }

            return lReturn;
        }

        /// <summary>
        /// Shows the driver's settings dialog owned by pWindowOwner and returns when the user
        /// closes it. If no DirectShow video input device has exactly the name of pDevice, nothing
        /// is shown; COM errors are logged at Info level and swallowed.
        /// </summary>
        public static void Show_Webcam_Config(VideoCaptureDeviceDescriptor pDevice, IntPtr pWindowOwner)
        {
            Log_Helper.Info("Show_Webcam_Config starts", null);

            DsDevice[] lSystemCamereas = DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice);
            DsDevice lDirectX_Device = null;

            // Matching is by exact, case-sensitive name and stops at the first hit, so with two
            // cameras of the same name the first one enumerated is the one configured.
            foreach (DsDevice lCamera_Device in lSystemCamereas)
            {
                if (lCamera_Device.Name.Equals(pDevice.Name))
                {
                    lDirectX_Device = lCamera_Device;
                    break;
                }
            }

            if (lDirectX_Device != null)
            {
                try
                {
                    IBaseFilter lIBaseFilter_Camera = null;
                    ICaptureGraphBuilder2 lCaptureGraphBuilder = (ICaptureGraphBuilder2)new CaptureGraphBuilder2();
                    IFilterGraph2 lFilterGraph = new FilterGraph() as IFilterGraph2;

                    // Binding the moniker into a new filter graph yields the camera's IBaseFilter;
                    // the graph exists only to host the filter for the dialog.
                    int lReturn = lFilterGraph.AddSourceFilterForMoniker(lDirectX_Device.Mon, null, lDirectX_Device.Name, out lIBaseFilter_Camera);
                    DsError.ThrowExceptionForHR(lReturn);

                    lReturn = lCaptureGraphBuilder.SetFiltergraph(lFilterGraph);

                    IPin pRaw = DsFindPin.ByCategory(lIBaseFilter_Camera, PinCategory.Capture, 0);

                    ISpecifyPropertyPages lLeftPinISpecify = pRaw as ISpecifyPropertyPages;
                    ISpecifyPropertyPages lCameraISpecify = lIBaseFilter_Camera as ISpecifyPropertyPages;

                    FilterInfo lFilterInfo;
                    lReturn = lIBaseFilter_Camera.QueryFilterInfo(out lFilterInfo);
                    DsError.ThrowExceptionForHR(lReturn);

                    DsCAUUID lPropInfo;
                    // GetPages fills a CAUUID whose pElems array is allocated with CoTaskMemAlloc,
                    // so it has to be freed after the dialog closes.
                    lReturn = lCameraISpecify.GetPages(out lPropInfo);
                    DsError.ThrowExceptionForHR(lReturn);

                    object[] lCameraPins = new object[] { lIBaseFilter_Camera };

                    // Blocks until the user closes the property sheet.
                    lReturn = OleCreatePropertyFrame(
                        pWindowOwner,    // Owner window
                        0, 0,            // Reserved
                        lFilterInfo.achName,    // Caption for the dialog box
                        1,               // # of outer objects (just the camera)
                        lCameraPins,  // Array of object pointers.
                        lPropInfo.cElems,                // Count of property pages
                        lPropInfo.ToGuidArray(),         // Array of CLSIDs
                        0,               // Locale ID
                        0, 0);           // Reserved
                    DsError.ThrowExceptionForHR(lReturn);

                    // Frees the CLSID array from GetPages and drops the property-page interface;
                    // pGraph from QueryFilterInfo holds its own reference to the graph and is
                    // released below.
                    Marshal.FreeCoTaskMem(lPropInfo.pElems);
                    Marshal.ReleaseComObject(lCameraISpecify);

                    if (lFilterInfo.pGraph != null)
                    {
                        Marshal.ReleaseComObject(lFilterInfo.pGraph);
                    }
                }
                catch (Exception ex)
                {
                    Log_Helper.Info("Show_Webcam_Config error",ex);
                }
            }

        }

        # endregion

        #region Screen Device

        /// <summary>
        /// Builds one entry per monitor in Screen.AllScreens order. DeviceOptionIndex is the
        /// 0-based position while the display name uses the 1-based number, so the second monitor
        /// gets index 1 and a name ending in 2; DevicePath holds the Windows device name and
        /// IsPrimary marks the main display.
        /// </summary>
        public static List<RecordingDeviceInfo> Get_Screens()
        {
            Log_Helper.Info("Get_Screens", null);
            List<RecordingDeviceInfo> lSystem_Microphones = new List<RecordingDeviceInfo>();

            Int32 lPosition = 0;

            foreach (System.Windows.Forms.Screen tmpScreen in System.Windows.Forms.Screen.AllScreens)
            {
                Log_Helper.Info("  device founded : Screen " + (lPosition + 1) + " path: " + tmpScreen.DeviceName, null);

                lSystem_Microphones.Add(
                    new RecordingDeviceInfo()
                    {
                        DeviceName = Strings.SCREEN + " " + (lPosition + 1),
                        DeviceOptionIndex = lPosition,
                        DevicePath = tmpScreen.DeviceName,
                        IsPrimary = tmpScreen.Primary
                    });

                lPosition++;
            }

            return lSystem_Microphones;
        }

        #endregion

        # region microhpone device

        /// <summary>
        /// Logs the call and returns the list from MFAudioCaptureSource.EnumerateDevices as it is.
        /// </summary>
        public static List<AudioCaptureDeviceDescriptor> Get_Microphones(Boolean pDirectShow_Devices)
        {
            Log_Helper.Info("Get_Microphones", null);

            List<AudioCaptureDeviceDescriptor> lReturn = MFAudioCaptureSource.EnumerateDevices();

            return lReturn;
        }

        #endregion
    }
}
