/*
 * Overlays a gray text on a password box in the same grid cell and shows it only while the
 * password is empty, updating it whenever the password changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace pelroVo.Controls
{
    /// <summary>
    /// Champ mot de passe qui affiche PlaceHolder tant qu'il est vide
    /// </summary>
    public class PlaceHolder_PasswordBox : UserControl
    {
        private readonly PasswordBox mPassword_Box = new PasswordBox { VerticalContentAlignment = VerticalAlignment.Center };
        /// <summary>
        /// The text is not hit-test visible, so clicks on it reach the password box beneath.
        /// </summary>
        private readonly TextBlock mPlaceHolder = new TextBlock { Foreground = Brushes.Gray, IsHitTestVisible = false, Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };

        public PlaceHolder_PasswordBox()
        {
            var lGrid = new Grid();
            lGrid.Children.Add(mPassword_Box);
            lGrid.Children.Add(mPlaceHolder);
            Content = lGrid;
            mPassword_Box.PasswordChanged += (s, e) => Show_PlaceHolder();
        }

        public string Password
        {
            get => mPassword_Box.Password;
            // A null password is stored as empty, which shows the placeholder.
            set { mPassword_Box.Password = value ?? ""; Show_PlaceHolder(); }
        }

        public string PlaceHolder
        {
            get => mPlaceHolder.Text;
            set => mPlaceHolder.Text = value;
        }

        private void Show_PlaceHolder()
        {
            // A length of 0 shows the text; any character hides it.
            mPlaceHolder.Visibility = mPassword_Box.Password.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
