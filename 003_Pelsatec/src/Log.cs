using System;
using System.IO;

namespace Pelsatec
{
    /// <summary>
    /// The program's log: each line is appended, with the time, to Pelsatec.log in DirectoryPath.
    /// Nothing is written while DirectoryPath is empty.
    /// </summary>
    public static class Log
    {
        public static string DirectoryPath = string.Empty;

        public static void WriteLine(string line)
        {
            if (DirectoryPath == null || DirectoryPath == string.Empty)
                return;
            Directory.CreateDirectory(DirectoryPath);
            File.AppendAllText(Path.Combine(DirectoryPath, "Pelsatec.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + Environment.NewLine);
        }
    }
}
