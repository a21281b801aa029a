using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Ionic.Zip;
using System.Reflection;

namespace Quameno
{
    /// <summary>
    /// File helpers for plain text output and the application log.
    /// </summary>
    class MyFile
    {
        public static void WriteFile(String path, String szoveg)
        {
            WriteFile(path, szoveg, false);
        }
        
        public static void WriteFile(String path, String szoveg, Boolean tordeles)
        {
            // CreateText overwrites any existing file. The writer is disposed even if writing
            // throws.
            using TextWriter writer = File.CreateText(path);
            if (tordeles)
            {
                // Windows line breaks are split as one, so no '\r' is left at the end of a part.
                String[] splitter = szoveg.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
                foreach (String str in splitter)
                    writer.WriteLine(str);
            }
            else
                writer.WriteLine(szoveg);
            writer.Close();
        }

        public static void Log(String logMessage, LogTipus logtipus)
        {
            // Logging never throws; any failure is ignored.
            try
            {
                String filePath = Assembly.GetEntryAssembly().GetName().Name;
                // Data-layer timing lines go to a separate _data log next to the executable.
                if (logtipus == LogTipus.Adat)
                    filePath += "_data";
                using (StreamWriter w = File.AppendText(Application.StartupPath + @"\" + filePath + ".log"))
                {
                    w.WriteLine(DateTime.Now.ToString("yyyy.MM.dd HH:mm:ss"));
                    w.WriteLine(logMessage);
                    // The separator is one character shorter than the longest message line; a
                    // message whose lines are all empty makes the length -1, which throws and is
                    // swallowed.
                    w.WriteLine(new String('-', logMessage.Split('\n').Max(x => x.Length) - 1));
                }
            }
            catch { }
        }
    }
}
