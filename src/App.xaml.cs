/*
 * Holds startup arguments for the window: built-in defaults, replaced as a whole by command-line
 * arguments when any are given.
 */
using System.Windows;

namespace sra
{
    public partial class App : System.Windows.Application
    {
        public static string[] mArgs;

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            mArgs =  new string[] { "-b", "127.255.255.255:2010", "-p", "off", "-g", "grammar.grxml"};
            if (e.Args.Length > 0) mArgs = e.Args;
        }
    }
}
