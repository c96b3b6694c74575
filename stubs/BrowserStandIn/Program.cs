// Stand-in for Firefox's part of native messaging, to try ProcessAgentHost by hand.
// BrowserStandIn.exe <path of ProcessAgentHost.exe>: each line of standard input goes to the host
// as one frame (4-byte little-endian length, then UTF-8); each frame of the host is printed as a line.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace BrowserStandIn
{
    static class Program
    {
        static int Main(string[] args)
        {
            ProcessStartInfo oInfo = new ProcessStartInfo(args[0]);
            if (Type.GetType("Mono.Runtime") != null)
                oInfo = new ProcessStartInfo("mono", "\"" + args[0] + "\"");
            oInfo.UseShellExecute = false;
            oInfo.RedirectStandardInput = true;
            oInfo.RedirectStandardOutput = true;
            Process oHost = Process.Start(oInfo);

            Stream StdOut = Console.OpenStandardOutput();
            Thread ReadThread = new Thread(() => ReadFrames(oHost.StandardOutput.BaseStream, StdOut));
            ReadThread.Start();

            Stream HostIn = oHost.StandardInput.BaseStream;
            string sLine;
            while ((sLine = Console.ReadLine()) != null)
            {
                byte[] bufferText = Encoding.UTF8.GetBytes(sLine);
                HostIn.Write(BitConverter.GetBytes(bufferText.Length), 0, 4);
                HostIn.Write(bufferText, 0, bufferText.Length);
                HostIn.Flush();
            }
            HostIn.Close();
            oHost.WaitForExit();
            ReadThread.Join();
            Console.WriteLine("host exited: " + oHost.ExitCode);
            return 0;
        }

        static void ReadFrames(Stream HostOut, Stream StdOut)
        {
            BinaryReader oReader = new BinaryReader(HostOut);
            byte[] buffer;
            while ((buffer = oReader.ReadBytes(4)).Length == 4)
            {
                byte[] bufferMessage = oReader.ReadBytes(BitConverter.ToInt32(buffer, 0));
                StdOut.Write(bufferMessage, 0, bufferMessage.Length);
                StdOut.WriteByte((byte)'\n');
                StdOut.Flush();
            }
        }
    }
}
