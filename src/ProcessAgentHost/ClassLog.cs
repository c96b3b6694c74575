/*
 * Appends timestamped lines to a log file under Program.PathLog, with one folder per day, and
 * prunes old day folders. WriteProcessLog serialises writers with a lock and calls Initialize
 * whenever the short date string changes, including on the first call. Initialize picks a fresh
 * file name and then runs AutoDeleteLogs. Every I/O error is swallowed.
 */
using System;
using System.Text;
using System.IO;

namespace ProcessAgentHost
{
    public class ClassLog
    {
        bool IsProcessLog = true;
        string CurrentDate = "";
        string FileProcessLog="";
        object WriteProcessLogLock = new object();

        /// <summary>
        /// Запись в лог-файл
        /// </summary>
        /// <param name="text"></param>
        internal void WriteProcessLog(string text)
        {
            try
            {
                if (IsProcessLog == false)
                    return;
                int size = text.Length;
                // Texts over 2000 characters are cut to their first 1900: a 2500-character text
                // logs 1900, while a 2000-character one is logged whole.
                if (size > 2000)
                    size = 1900;
                lock (WriteProcessLogLock)
                {
                    // CurrentDate starts empty, so the first write also initialises; a date change
                    // mid-run starts a new folder and file.
                    if (CurrentDate != DateTime.Now.ToShortDateString())
                    {
                        Initialize();
                    }
                    try
                    {
                        File.AppendAllText(FileProcessLog, ClassSystem.ToString(DateTime.Now) + " " + text.Substring(0,size) + Environment.NewLine, Encoding.UTF8);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// инициализация лога
        /// </summary>
        internal void Initialize()
        {
            try
            {
                int i = 1;
                string path = Program.PathLog;
                path = Path.Combine(path, DateTime.Now.ToString("yyyy_MM_dd"));
                try
                {
                    Directory.CreateDirectory(path);
                }
                catch
                {
                }
                FileProcessLog = Path.Combine(path, DateTime.Now.ToString("HH_mm_ss") + ".log");
                // If HH_mm_ss.log exists, a _1 suffix is tried, then _2 and so on, with the clock
                // read again for each name.
                while (File.Exists(FileProcessLog))
                {
                    FileProcessLog = Path.Combine(path, DateTime.Now.ToString("HH_mm_ss") + "_" + i.ToString() + ".log");
                    i++;
                }
                CurrentDate = DateTime.Now.ToShortDateString();
            }
            finally
            {
                // Runs even when Initialize throws, so pruning is attempted on every day change.
                AutoDeleteLogs();
            }
        }
        /// <summary>
        /// Удаляет старые файлы в каталоге с логами 
        /// </summary>
        private void AutoDeleteLogs()
        {
            try
            {
                int DeleteDays = 7;
                if (DeleteDays == 0)
                    return;
                DateTime DateCurrent = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);
                string[] directorys = Directory.GetDirectories(Program.PathLog);
                foreach (string s in directorys)
                {
                    DirectoryInfo _di = new DirectoryInfo(s);
                    DateTime DateCreate = new DateTime(_di.CreationTime.Year, _di.CreationTime.Month, _di.CreationTime.Day);
                    // Compares calendar days of creation: a folder created seven days before today
                    // is deleted, one created six days before is kept, and deletion is recursive.
                    if ((DateCurrent - DateCreate).TotalDays >= DeleteDays)
                    {
                        _di.Delete(true);
                    }
                }
            }
            catch
            {
            }
        }
    }

}
