/*
 * Appends a timestamped entry to a per-day text file under Globals.LogFilePath, then prunes old
 * log files. Failures while appending are swallowed, but directory creation, listing and deletion
 * run outside that try and can still throw.
 */
using System;
using System.IO;

namespace CloudConnectorBase.Logger
{
    public class DirectoryLogger
    {
        public static void Log(string header, string text="")
        {
            var dataFolder = Globals.LogFilePath;
            if (!Directory.Exists(dataFolder)) Directory.CreateDirectory(dataFolder);
            // The name uses the local date in yyyyMMdd form, so entries roll to a new file at
            // local midnight, while the timestamp inside each entry is UTC.
            var fileName = "log_" + DateTime.Now.ToString("yyyyMMdd") + ".txt";
            var path = dataFolder + "\\" + fileName;
            string message = "";
            message += "\n" + System.DateTime.UtcNow + ": " + header;
            message += "\n\n " + text;

            try
            {
                using (System.IO.StreamWriter sw = System.IO.File.AppendText(path))
                {
                    sw.WriteLine(message);
                }
            }
            catch (Exception ex)
            {

            }

            //delete older than 7 days
            var files = Directory.GetFiles(dataFolder);
            // Each call deletes at most one file last accessed more than seven days ago, because
            // the loop stops after the first deletion.
            foreach (var file in files)
            {
                var f = new FileInfo(file);
                if (f.LastAccessTime < DateTime.Now.AddDays(-7))
                {
                    f.Delete();
                    break;
                }
            }
        }
    }
}
