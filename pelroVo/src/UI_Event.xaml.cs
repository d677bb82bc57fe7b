/*
 * Lets the user choose an event and stores the choice in the shared UserContext. In speaker mode
 * the context's full event list is shown as is. In other modes the event ids of non-deleted
 * presentations in the selected room are read from SQLite, and only the matching events are shown,
 * with those running today moved to the front. Resizing the window walks each generated item's
 * visual tree to find its title TextBlock and cap its width. Clicking an item sets mSelected_Event
 * and closes the dialog with DialogResult true.
 */
using pelroVo.Models;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using pelroVo.SQL;
using System.Windows.Media;
using System.Windows.Media.Effects;
using pelroVo.Translation;
using System.Linq;

namespace pelroVo
{
    public partial class UI_Event : Window
    {
        private UserContext mUser_Context;
        private DatabaseContext mDatabaseContext;

        public UI_Event(ref UserContext pUserContext, ref DatabaseContext pDatabaseContext)
        {
            InitializeComponent();

            mUser_Context = pUserContext;
            mDatabaseContext = pDatabaseContext;

            Init_Translation();
            InitList();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                this.DragMove();
            }
            catch (Exception)
            {
                // Ignore
            }
        }

        private void btn_Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Width example: a 600-pixel window gives titles 600 - 20 - 90 - 110 = 380. Items without
        /// a generated container yield null from FindElement and are skipped.
        /// </summary>
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Update items width
            for (int i = 0; i < lst_Events.Items.Count; i++)
            {
                TextBlock l_Title = FindElement("txt_title", i) as TextBlock;
                if (l_Title != null)
                    l_Title.MaxWidth = e.NewSize.Width - 20 - 90 - 110;
            }
        }

        private void Init_Translation()
        {
            Title = Strings.UI_CHOICE_EVENT_TITLE + (mUser_Context.isProduction_Mode ? "" : " - staging");
        }

        private void InitList()
        {
            // mSpeakerMode is set by the login window; any value other than Speaker takes the
            // room-filtered path.
            if (mUser_Context.mSpeakerMode != (Int32)UI.User_Actor.Speaker)
            {
                List<String> l_Events_Ids = new List<string>();
                List<Models.Event> l_Sorted_Events = new List<Models.Event>();

                // On récupère les event_id des présentations qui appartiennent à la salle en cours.
                SQLiteCommand cmd = ((SQLiteConnection)mDatabaseContext.Database.Connection).CreateCommand();
                // Builds a DISTINCT select of event_id from presentations for the selected room;
                // IFNULL makes a NULL deleted flag count as not deleted.
                SQLiteQuery l_Query = new SQLiteQuery();
                l_Query.Init();
                l_Query.SQLType = QueryType.select;
                l_Query.Distinct = true;
                l_Query.AddColumn("p.event_id");
                l_Query.AddFromTable("presentations p");
                l_Query.SQLWhere = "p.room_name = " + l_Query.Eval(mUser_Context.mSelected_Room.name) + " AND IFNULL(p.deleted, 0) = 0";
                cmd.CommandText = l_Query.SQLNative();
                SQLiteDataReader l_Data_Reader = cmd.ExecuteReader();
                if (l_Data_Reader.HasRows)
                {
                    while (l_Data_Reader.Read())
                    {
                        // GetString requires event_id to be a non-null text value for every
                        // returned row.
                        l_Events_Ids.Add(l_Data_Reader.GetString(0));
                    }
                }

                // On récupère les events correspondants dans la liste globale des evts
                for (int i = 0; i < mUser_Context.mEvents.Count; i++)
                {
                    // The order from mEvents is kept, except that each running event is inserted
                    // at index 0. So with A and C running and B not, the list becomes C, A, B.
                    if (l_Events_Ids.Contains(mUser_Context.mEvents[i]._id))
                    {
                        // Writes logo_url back onto the shared event objects, so the value stays
                        // in mEvents after this window closes.
                        mUser_Context.mEvents[i].logo_url = mUser_Context.Get_Media_URL(mUser_Context.mEvents[i].logo);
                        // Today is midnight of the current day. An event counts as running when
                        // its start is at or before that midnight and its end is at or after it,
                        // so an event starting later today is not counted.
                        if (DateTime.Today.CompareTo(mUser_Context.mEvents[i].start) >= 0 &&
                            DateTime.Today.CompareTo(mUser_Context.mEvents[i].end) <= 0)
                            l_Sorted_Events.Insert(0, mUser_Context.mEvents[i]);
                        else
                            l_Sorted_Events.Add(mUser_Context.mEvents[i]);
                    }
                }

                lst_Events.ItemsSource = l_Sorted_Events;
            }
            else
            {
                // Speaker mode shows every event unfiltered, without setting logo_url and without
                // the running-first ordering.
                lst_Events.ItemsSource = mUser_Context.mEvents;
            }
        }

        /// <summary>
        /// Returns the named element from the item template instance for the given index, or null
        /// when the list is empty or no container or presenter exists for that item.
        /// </summary>
        private object FindElement(string pObjectName, int pItemIndex)
        {
            if (this.lst_Events == null || lst_Events.Items.Count == 0 || lst_Events.Items.Count < pItemIndex)
                return null;

            ListBoxItem l_Item = lst_Events.ItemContainerGenerator.ContainerFromIndex(pItemIndex) as ListBoxItem;
            if (l_Item != null)
            {
                ContentPresenter l_Item_Presenter = GetFrameworkElementByName<ContentPresenter>(l_Item);
                DataTemplate l_Item_Template = lst_Events.ItemTemplate;
                if (l_Item_Template != null && l_Item_Presenter != null)
                    return l_Item_Template.FindName(pObjectName, l_Item_Presenter);
            }
            return null;
        }

        /// <summary>
        /// Depth-first search for the first descendant whose exact type is T; subclasses of T do
        /// not match. If no child at a level matches, the last child visited fails the "as T" cast
        /// and null is returned.
        /// </summary>
        private static T GetFrameworkElementByName<T>(FrameworkElement referenceElement) where T : FrameworkElement
        {
            FrameworkElement child = null;
            for (Int32 i = 0; i < VisualTreeHelper.GetChildrenCount(referenceElement); i++)
            {
                child = VisualTreeHelper.GetChild(referenceElement, i) as FrameworkElement;
                // Debug.WriteLine only has an effect in builds with DEBUG defined and logs every
                // element visited.
                Debug.WriteLine(child);
                if (child != null && child.GetType() == typeof(T))
                {
                    break;
                }
                else if (child != null)
                {
                    child = GetFrameworkElementByName<T>(child);
                    if (child != null && child.GetType() == typeof(T))
                    {
                        break;
                    }
                }
            }
            return child as T;
        }

        /// <summary>
        /// Handled on mouse up, so a release over the list while an item is already selected also
        /// confirms that item. A failed cast stores null but still closes the dialog with true.
        /// </summary>
        private void lst_Events_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (lst_Events.SelectedItem != null)
            {
                try
                {
                    mUser_Context.mSelected_Event = (Event)lst_Events.SelectedItem;
                }
                catch (Exception)
                {
                    mUser_Context.mSelected_Event = null;
                }
                this.DialogResult = true;
                this.Close();
            }
        }
    }
}
