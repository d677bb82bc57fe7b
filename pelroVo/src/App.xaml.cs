/*
 * Keeps the command-line arguments from startup in a static array, or an empty array when none are
 * given.
 */
using System.Windows;

namespace pelroVo
{
    public partial class App : Application
    {
        public static string[] Args;
        private void App_Startup(object sender, StartupEventArgs e)
        {
            if (e.Args.Length > 0)
                Args = e.Args;
            else
                Args = new string[] { };
        }
    }
}
