/*
 * Appends a timestamped line to a per-day log file, but only while a file named ENABLED sits in
 * the fixed log folder. The folder and a ReadMe describing that switch are created on any call.
 */
using System;
using System.IO;

namespace renneTo
{
    public class DebugLog
    {
        public static void CreateEntry(string description)
        {
            // Fixed folder at the root of the current drive (C:\solraRaLog on Windows, /solraRaLog
            // under Mono), created on first use.
            string logDir = @"\solraRaLog";

            if (!Directory.Exists(logDir))
            {
                Directory.CreateDirectory(logDir);
            }


            TextWriter tw;

            string readMePath = logDir + @"\ReadMe.txt";
            // The ReadMe is written only when missing, so its text is never repeated.
            if (!File.Exists(readMePath))
            {
                tw = new StreamWriter(readMePath, true);
                tw.WriteLine("Logging occurs only when a file exists in this directory named " + "ENABLED");
                tw.Close();
            }

            string enabledPath = logDir + @"\ENABLED";
            if (!File.Exists(enabledPath))
                return;


            // Year is padded to four digits and month and day to two, giving one file per calendar
            // day.
            string filePath = logDir + string.Format(@"\Log.{0:0000}.{1:00}.{2:00}.txt", DateTime.Today.Year, DateTime.Today.Month, DateTime.Today.Day);

            tw = new StreamWriter(filePath, true);

            // Text starting with "---" is written flush; all other text gets two extra spaces of
            // indent.
            string prefix  = description.StartsWith("---") ? "" : "  ";

            tw.WriteLine(DateTime.Now.ToString() + "  +" + prefix + description);
            tw.Close();
        }
    }
}
