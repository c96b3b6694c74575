/*
 * Finds a top-level window by its exact title through user32 FindWindow and sends it the window
 * message numbered by MessageType, with both parameters zero.
 */
using System;
using System.Runtime.InteropServices;

namespace ProcessAgentHost
{
    public class ClassMessages
    {
        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        public static extern int SendMessage(IntPtr hWnd, int wMsg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll", EntryPoint = "FindWindow")]
        static internal extern IntPtr FindWindow(string className, string windowText);

        public enum MessageType
        {
            Show = 1124
        }

        static internal void SendMessage(ClassMessages.MessageType messageType, string m_appName)
        {
            IntPtr hwnd = FindWindow(null, m_appName);
            if (hwnd == System.IntPtr.Zero)
                return;
            // SendMessage blocks until that window's procedure returns; nothing happens when no
            // window has the title.
            SendMessage(hwnd, ((int)messageType), IntPtr.Zero, IntPtr.Zero);
        }

    }
}
