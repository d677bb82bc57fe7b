/*
 * Opens the presentation to be recorded in the PDF viewer for a .pdf path, and otherwise in one
 * PowerPoint instance that is created on first use and then reused. Slide changes from either
 * source reach OnNextSlideHandler as an index. The end of a PowerPoint show, or a user closing the
 * viewer, reaches OnSlideShowEndHandler. The PowerPoint handlers are attached once, when the
 * application is created, and detached in Close_PowerPoint_App. That method also closes the viewer
 * and clears the fields, so the next OpenPresentation starts a new instance.
 */
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using pelroVo.Basics;
using pelroVo.PDF;
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace pelroVo.Helpers
{
    /// <summary>
    /// Shows the presentation being recorded: PowerPoint files through PowerPoint automation, PDF
    /// files in the PDF viewer. Both raise the slide changes and the end of the show.
    /// </summary>
    public class Presentation_Helper
    {
        public delegate void NextSlideHandler(int pSlideIndex);
        public delegate void SlideShowEndHandler();

        public event NextSlideHandler OnNextSlideHandler;
        public event SlideShowEndHandler OnSlideShowEndHandler;

        private Application mPowerPoint_App = null;
        private Presentation mPresentation = null;
        private UI_PDF_Viewer mPDF_Viewer = null;

        // The interop types are embedded, so the events are joined through their COM source interface.
        private static readonly ComAwareEventInfo mNextSlideEvent = new ComAwareEventInfo(typeof(EApplication_Event), "SlideShowNextSlide");
        private static readonly ComAwareEventInfo mSlideShowEndEvent = new ComAwareEventInfo(typeof(EApplication_Event), "SlideShowEnd");
        private static readonly ComAwareEventInfo mCloseEvent = new ComAwareEventInfo(typeof(EApplication_Event), "PresentationClose");
        private static readonly ComAwareEventInfo mCloseFinalEvent = new ComAwareEventInfo(typeof(EApplication_Event), "PresentationCloseFinal");
        private EApplication_SlideShowNextSlideEventHandler mNextSlideDelegate;
        private EApplication_SlideShowEndEventHandler mSlideShowEndDelegate;
        private EApplication_PresentationCloseEventHandler mCloseDelegate;
        private EApplication_PresentationCloseFinalEventHandler mCloseFinalDelegate;

        public void OpenPresentation(string pPath)
        {
            Log_Helper.Info("OpenPresentation: " + pPath);

            // The extension test ignores case, so .PDF also goes to the viewer; every other
            // extension is handed to PowerPoint.
            if (Path.GetExtension(pPath).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                mPDF_Viewer = new UI_PDF_Viewer(pPath);
                mPDF_Viewer.OnNextPage_Handler += PDF_Viewer_OnNextPage;
                mPDF_Viewer.OnClose_Handler += PDF_Viewer_OnClose;
                mPDF_Viewer.Show();
                return;
            }

            if (mPowerPoint_App == null)
            {
                mPowerPoint_App = new Application();
                // The delegates are kept in fields so that RemoveEventHandler later receives the
                // same instances that were added.
                mNextSlideDelegate = PowerPoint_SlideShowNextSlide;
                mSlideShowEndDelegate = PowerPoint_SlideShowEnd;
                mCloseDelegate = PowerPoint_PresentationClose;
                // Both close events go to the same method, which only forgets the presentation if
                // it is the one opened here.
                mCloseFinalDelegate = PowerPoint_PresentationClose;
                mNextSlideEvent.AddEventHandler(mPowerPoint_App, mNextSlideDelegate);
                mSlideShowEndEvent.AddEventHandler(mPowerPoint_App, mSlideShowEndDelegate);
                mCloseEvent.AddEventHandler(mPowerPoint_App, mCloseDelegate);
                mCloseFinalEvent.AddEventHandler(mPowerPoint_App, mCloseFinalDelegate);
            }
            mPowerPoint_App.Visible = MsoTriState.msoTrue;
            // Opened read-only, not as untitled, and with a window.
            mPresentation = mPowerPoint_App.Presentations.Open(pPath, MsoTriState.msoTrue, MsoTriState.msoFalse, MsoTriState.msoTrue);
        }

        public void Activate()
        {
            // The viewer, when open, takes precedence over PowerPoint; with neither open nothing
            // happens.
            if (mPDF_Viewer != null)
                mPDF_Viewer.Activate();
            else
                mPowerPoint_App?.Activate();
        }

        public void Start_SlideShow()
        {
            if (mPDF_Viewer != null)
            {
                // For a PDF the show is the maximized viewer window itself; PowerPoint runs the
                // presentation with its own slide show settings.
                mPDF_Viewer.WindowState = System.Windows.WindowState.Maximized;
                mPDF_Viewer.Activate();
            }
            else
                mPresentation.SlideShowSettings.Run();
        }

        public void Close_PowerPoint_App()
        {
            if (mPDF_Viewer != null)
            {
                // The field is cleared and the close handler removed before Close, so closing from
                // code does not raise OnSlideShowEndHandler the way a user close would.
                UI_PDF_Viewer lViewer = mPDF_Viewer;
                mPDF_Viewer = null;
                lViewer.OnClose_Handler -= PDF_Viewer_OnClose;
                lViewer.Close();
            }

            // Errors from the COM calls are logged, and the fields are cleared whatever happened,
            // so a later OpenPresentation creates a new Application.
            if (mPowerPoint_App == null) return;
            try
            {
                mNextSlideEvent.RemoveEventHandler(mPowerPoint_App, mNextSlideDelegate);
                mSlideShowEndEvent.RemoveEventHandler(mPowerPoint_App, mSlideShowEndDelegate);
                mCloseEvent.RemoveEventHandler(mPowerPoint_App, mCloseDelegate);
                mCloseFinalEvent.RemoveEventHandler(mPowerPoint_App, mCloseFinalDelegate);
                if (mPresentation != null)
                {
                    mPresentation.Close();
                    Marshal.ReleaseComObject(mPresentation);
                }
                // A slide show of another presentation keeps PowerPoint open.
                if (mPowerPoint_App.SlideShowWindows.Count == 0)
                    mPowerPoint_App.Quit();
                Marshal.ReleaseComObject(mPowerPoint_App);
            }
            catch (Exception ex)
            {
                Log_Helper.Error("Close_PowerPoint_App error", ex);
            }
            mPresentation = null;
            mPowerPoint_App = null;
        }

        private void PowerPoint_SlideShowNextSlide(SlideShowWindow Wn)
        {
            // CurrentShowPosition is the position of the shown slide within the running show,
            // passed on as the slide index.
            OnNextSlideHandler?.Invoke(Wn.View.CurrentShowPosition);
        }

        private void PowerPoint_SlideShowEnd(Presentation Pres)
        {
            OnSlideShowEndHandler?.Invoke();
        }

        private void PowerPoint_PresentationClose(Presentation Pres)
        {
            // Closed by the user: it must not be used again.
            if (Pres == mPresentation)
                mPresentation = null;
        }

        private void PDF_Viewer_OnNextPage(int pPage_Index)
        {
            OnNextSlideHandler?.Invoke(pPage_Index);
        }

        private void PDF_Viewer_OnClose()
        {
            // The viewer the user closed is forgotten first, so a later Activate or
            // Start_SlideShow falls back to PowerPoint.
            mPDF_Viewer = null;
            OnSlideShowEndHandler?.Invoke();
        }
    }
}
