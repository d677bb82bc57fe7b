/*
 * Helper members of the main window: visual-tree walks that locate list rows and buttons, a
 * message box wrapper, layout handlers that refresh the scroll buttons of whichever list's tab is
 * selected, three image-path dependency properties and a cancel handler for presentation
 * downloads.
 */
using pelroVo.Basics;
using pelroVo.Controls;
using pelroVo.Models;
using pelroVo.Translation;
using Hardcodet.Wpf.TaskbarNotification;
using System;
using System.ComponentModel;
using System.Data.Entity;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using pelroVo.Helpers;

namespace pelroVo.UI {
    public partial class UI_Main : Window {

        /// <summary>
        /// Walks up from element to listView, keeping the nearest Border named
        /// pnl_btn_Show_Records; unnamed Borders are cleared so the search continues. listBoxItem
        /// is overwritten on each match, so the outermost ListBoxItem below listView wins. Returns
        /// true only if some ListBoxItem was passed.
        /// </summary>
        private static bool TrackItem(DependencyObject element, ListBox listView, out Border border, out ListBoxItem listBoxItem) {
            border = null;
            listBoxItem = null;

            for (DependencyObject curr = element; curr != listView; curr = VisualTreeHelper.GetParent(curr)) {
                if ((border == null) && (curr is Border)) {
                    border = curr as Border;
                    if (border.Name != "pnl_btn_Show_Records")
                        border = null;
                }
                else if (curr is ListBoxItem) {
                    listBoxItem = curr as ListBoxItem;
                }
            }
            return (listBoxItem != null);
        }

        /// <summary>
        /// Tests obj itself before its parents, so a T passed in is returned unchanged; returns
        /// null when the root is reached without a match.
        /// </summary>
        public T FindAncestor<T>(DependencyObject obj) where T : DependencyObject {
            while (obj != null) {
                T objTest = obj as T;
                if (objTest != null)
                    return objTest;
                obj = VisualTreeHelper.GetParent(obj);
            }
            return null;
        }

        private void Show_Message(string pMessage, MessageBoxImage pIcon) {
            MessageBox.Show(pMessage, "Information", MessageBoxButton.OK, pIcon);
        }

        private void Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            if (e.ClickCount % 2 == 0) {
            }
        }

        /// <summary>
        /// LayoutUpdated fires after every layout pass, so the tab check limits scroll-button
        /// updates to the visible presentations list.
        /// </summary>
        private void lst_presentations_LayoutUpdated(object sender, EventArgs e) {
            if (tc_Action.SelectedItem != null && ((TabItem)tc_Action.SelectedItem).Name.Equals("tabPresentations"))
                Manage_Scroll_Presentations_Buttons(0);
        }

        /// <summary>
        /// Same guard as the presentations handler, for the uploads tab.
        /// </summary>
        private void lst_records_LayoutUpdated(object sender, EventArgs e) {
            if (tc_Action.SelectedItem != null && ((TabItem)tc_Action.SelectedItem).Name.Equals("tabUploads"))
                Manage_Scroll_Uploads_Buttons(0);
        }

        internal class RefreshPresentationsFromSiteParams {
            public UserContext user_Context;
            public BackgroundWorker parent_Thread;
            public Int32 speaker_Mode;
        }

        /// <summary>
        /// Each of the three string properties is registered on UI_Main with an empty-string
        /// default.
        /// </summary>
        public static readonly DependencyProperty previous_Presentation_ImageProperty =
            DependencyProperty.Register("previous_Presentation_Image", typeof(string), typeof(UI_Main), new UIPropertyMetadata(string.Empty));
        public static readonly DependencyProperty current_Presentation_ImageProperty =
            DependencyProperty.Register("current_Presentation_Image", typeof(string), typeof(UI_Main), new UIPropertyMetadata(string.Empty));
        public static readonly DependencyProperty next_Presentation_ImageProperty =
            DependencyProperty.Register("next_Presentation_Image", typeof(string), typeof(UI_Main), new UIPropertyMetadata(string.Empty));

        /// <summary>
        /// A null sender or null download object makes this a no-op.
        /// </summary>
        private void btn_Cancel_PPT_Download_Click(object sender, RoutedEventArgs e) {
            // Only the row being downloaded shows the cancel text
            if (Strings.CANCEL.Equals((sender as Button)?.Content))
                mDownload_PPT?.Cancel_Current_Download();
        }
    }
}
