/*
 * Entry point of the relay process. It records its session, picks a log folder, ends other copies
 * of itself in the same session, then starts ClassWork and runs a message loop. ClassWork can end
 * the process with Environment.Exit once stdin stops delivering frames.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.IO.Pipes;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Diagnostics.Eventing.Reader;
using System.Diagnostics.PerformanceData;

namespace ProcessAgentHost
{
    static class Program
    {
        /// <summary>
        /// Session of this process. CloseOtherInstance uses it to leave copies running in other
        /// sessions alone.
        /// </summary>
        public static int CurrentSID = 0;
        public static bool IsNormalWork = true;
        public static string PathLog = "";
        public static ClassLog cLog = null;
        public static ClassWork cWork = null;


        /// <summary>
        /// Главная точка входа для приложения.
        /// </summary>
        [STAThread]
        static void Main()
        {
            CurrentSID = Process.GetCurrentProcess().SessionId;
            PathLog = GetPathData();

            // Runs before the log and work objects exist, so a newly started copy replaces any
            // earlier one in this session.
            CloseOtherInstance();

            cLog = new ClassLog();
            cWork = new ClassWork();

            cLog.WriteProcessLog($"App.Start. PID: {Process.GetCurrentProcess().Id}. SID: {CurrentSID}");
            cWork.Start();

            // With no form, Application.Run blocks this thread in a message loop until
            // Application.Exit or ExitThread is called, while the relay runs on ClassWork's
            // threads.
            Application.Run();
            cWork.Stop();
        }
        /// <summary>
        /// CreateDirectory does nothing if the folder exists. On any failure the application data
        /// folder itself is returned instead.
        /// </summary>
        private static string GetPathData()
        {
            try
            {
                string sPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Contoso Robotics Files", "FirefoxHost");
                Directory.CreateDirectory(sPath);
                return sPath;
            }
            catch { }
            return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        }



        /// <summary>
        /// Kills each process with this name in the current session except this one. A failure on
        /// one process is ignored and the loop goes on.
        /// </summary>
        private static void CloseOtherInstance()
        {
            try
            {
                int iCurrentPID = Process.GetCurrentProcess().Id;
                Process[] oProcessList = Process.GetProcessesByName("ProcessAgentHost");
                foreach (var oProces in oProcessList)
                {
                    try
                    {
                        if (oProces.Id == iCurrentPID)
                        {
                            continue;
                        }

                        if (oProces.SessionId != CurrentSID)
                        {
                            continue;
                        }
                        oProces.Kill();
                    }
                    catch { }
                }
            }
            catch { }
        }

        public static void ExitProgram()
        {
            System.Environment.Exit(0);
        }




    }
}
