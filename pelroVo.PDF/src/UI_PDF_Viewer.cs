/*
 * Shows a PDF in a WPF window by opening the given file in PDF_Drawer1 and forwarding the drawer's
 * page-change notices through its own OnNextPage_Handler event. The window closes when the drawer
 * signals close or Escape is released, and raises OnClose_Handler after closing.
 */
using pelroVo.Translation;
using System;
using System.Windows;
using System.Windows.Input;

namespace pelroVo.PDF
{
    public partial class UI_PDF_Viewer : Window
    {
        public UI_PDF_Viewer(string pFilename)
        {
            InitializeComponent();

            Title = Strings.UI_PDF_VIEWER_TITLE;
            PDF_Drawer1.OnNextPage_Handler += new pelroVo.WindowsForms.PDF_Drawer.OnNextPage(PDF_Drawer1_OnNextPage_Handler);
            PDF_Drawer1.OnClose_Handler += new pelroVo.WindowsForms.PDF_Drawer.OnClose(PDF_Drawer1_OnClose_Handler);
            // Outside code can only subscribe after the constructor returns, so any page event
            // raised during opening finds OnNextPage_Handler empty and is dropped.
            PDF_Drawer1.Open_File(pFilename);
        }

        public event OnNextPage OnNextPage_Handler;
        private void PDF_Drawer1_OnClose_Handler()
        {
            // WPF windows must be closed on their owning thread, so a call arriving on another
            // thread is marshalled through Dispatcher.Invoke.
            if(!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    Close();
                }));
            }
            else Close();
        }

        private void PDF_Drawer1_OnNextPage_Handler(int pPage_Index)
        {
            if (OnNextPage_Handler != null) OnNextPage_Handler(pPage_Index);
        }

        private void Window_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) Close();
        }

        public event OnClose OnClose_Handler;


        public delegate void OnNextPage(int pPage_Index);
        public delegate void OnClose();

        private void Window_Closed(object sender, EventArgs e)
        {
            // Raised from Closed, so it fires for every close path: drawer request, Escape, or the
            // window's own close button.
            if(OnClose_Handler != null) OnClose_Handler();
        }
    }
}
