/*
 * Screen saver entry point: reads logging settings from the registry, then picks a mode from the
 * first command-line switch. The modes are the options dialog, a preview inside a host window, or
 * full-screen forms on every monitor. Errors in full-screen mode are saved to the registry rather
 * than shown.
 */
using System;
using SharedCode;
using System.Windows.Forms;
using System.Globalization;
namespace Pelsatec
{
    static class Program
    {
        private static bool doLogging = false;

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Registry reg = new SharedCode.Registry();
            // Logging is on whenever DoLogging holds any non-empty value; log files then go to a
            // Log folder beside the folder in the NowPlaying key.
            if (reg.GetKey("DoLogging") != string.Empty)
            {
                Log.DirectoryPath = reg.GetKey("NowPlaying") + "\\..\\Log\\";
                doLogging = true;
            }
            Log.WriteLine("Pelsatec invoked with args: " + string.Join(" ", args));

            if (args.Length > 0)
            {
                // Fetch the first argument and keep only the first 2 characters. 
                // Some people may pass in "/c:1234567" for example to show a window. We want to keep away the ":1234567"
                switch ((args[0].ToLower(CultureInfo.InvariantCulture).Trim()).Substring(0, 2))
                {
                    // /c opens the options form; /p needs the host window handle as the second
                    // argument; /s and any unrecognised switch start the full-screen saver, as
                    // does running with no arguments.
                    case "/c":
                        ShowOptions();
                        return;
                    case "/p":
                        ShowPreview(args);
                        return;
                    case "/s":
                        ShowScreenSaver();
                        return;
                    default:
                        ShowScreenSaver();
                        return;
                }
            }
            else
            {
                ShowScreenSaver();
                return;
            }
        }

        private static void ShowPreview(string[] args)
        {
            try
            {
                // args[1] is read as a decimal window handle; a missing or non-numeric value lands
                // in the catch below, which falls back to the full-screen saver.
                IntPtr handle = new IntPtr(long.Parse(args[1]));
                ScreenSaverForm form = new ScreenSaverForm(handle);
                Application.Run(form);
            }
            catch
            {
                ShowScreenSaver();
            }
        }

        private static void ShowOptions()
        {
            OptionsForm opts = new OptionsForm();
            Application.Run(opts);
        }

        private static void ShowScreenSaver()
        {
            try
            {
                // Forms for non-primary screens are created first and the primary screen's form
                // last, which takes two passes over AllScreens.
                foreach (Screen screen in Screen.AllScreens)
                {
                    if (screen.Primary == false)
                    {
                        ScreenSaverForm scr = new ScreenSaverForm(screen);
                        scr.Show();
                    }
                }
                foreach (Screen screen in Screen.AllScreens)
                {
                    if (screen.Primary == true)
                    {
                        ScreenSaverForm scr = new ScreenSaverForm(screen);
                        scr.Show();
                    }
                }
                // No main form is passed, so the message loop keeps running until something calls
                // Application.Exit; closing one form alone does not end it.
                Application.Run();
            }
            catch(Exception ex)
            {
                SaveExceptionInRegistry(ex);
            }
        }

        /// <summary>
        /// Stores only the message under LastSSError, replacing any earlier one; any failure while
        /// writing is swallowed so error reporting cannot itself throw.
        /// </summary>
        private static void SaveExceptionInRegistry(Exception err)
        {
            try
            {
                Registry reg = new Registry();
                reg.SetKey("LastSSError", err.Message);
            }
            catch
            { }
        }
    }
}
