/*
 * Runs the built host as a child process under a runtime, with a fresh XDG_CONFIG_HOME so that its
 * log lands in a known folder. A background thread decodes length-prefixed frames from the host's
 * output into a queue that Receive drains, while Send writes frames to its input in the same form.
 * End closes the input and waits for exit, and Dispose kills a host that a test left running. Take
 * and Connect are static so that the pipe tests can share them.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using ClassNamedPipe;
using Xunit;

namespace ProcessAgentHost.Tests
{
    /// <summary>
    /// The built ProcessAgentHost.exe started as Firefox starts it: its own process, frames on its
    /// standard input and output, its log under a temporary XDG_CONFIG_HOME.
    /// </summary>
    class ClassHostProcess : IDisposable
    {
        public Process Host;
        public string PathLog;
        BlockingCollection<string> Frames = new BlockingCollection<string>();

        public ClassHostProcess(string configHome, string runtime = "mono")
        {
            PathLog = Path.Combine(configHome, "Contoso Robotics Files", "FirefoxHost");
            // The host's path is quoted so that a base directory with spaces stays one argument to
            // the runtime.
            ProcessStartInfo oInfo = new ProcessStartInfo(runtime, "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ProcessAgentHost.exe") + "\"");
            oInfo.UseShellExecute = false;
            oInfo.RedirectStandardInput = true;
            oInfo.RedirectStandardOutput = true;
            oInfo.EnvironmentVariables["XDG_CONFIG_HOME"] = configHome;
            Host = Process.Start(oInfo);
            new Thread(ReadFrames) { IsBackground = true }.Start();
        }

        public static string NewConfigHome()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        }

        public void Send(string message)
        {
            byte[] bufferText = Encoding.UTF8.GetBytes(message);
            Stream StdIn = Host.StandardInput.BaseStream;
            // The prefix is in the machine's byte order and counts UTF-8 bytes, not characters:
            // "Привет" is 6 characters but 12 bytes.
            StdIn.Write(BitConverter.GetBytes(bufferText.Length), 0, 4);
            StdIn.Write(bufferText, 0, bufferText.Length);
            StdIn.Flush();
        }

        public string Receive()
        {
            return Take(Frames);
        }

        public static string Take(BlockingCollection<string> messages)
        {
            string message;
            // Waits at most 10 seconds, then fails the test instead of blocking forever.
            Assert.True(messages.TryTake(out message, 10000), "nothing arrived");
            return message;
        }

        /// <summary>
        /// Closes the host's input, as the browser does, and returns its exit code.
        /// </summary>
        public int End()
        {
            Host.StandardInput.Close();
            Assert.True(Host.WaitForExit(10000), "the host goes on after its input ended");
            return Host.ExitCode;
        }

        public string ReadLog()
        {
            if (Directory.Exists(PathLog) == false)
                return "";
            return string.Concat(Directory.GetFiles(PathLog, "*.log", SearchOption.AllDirectories).Select(File.ReadAllText));
        }

        public void WaitForLog(string text)
        {
            // Polls up to 100 times at 100 ms, about 10 seconds in all, because the host writes
            // its log on its own schedule. If the text never appears, the final Assert reports the
            // log.
            for (int i = 0; i < 100 && ReadLog().Contains(text) == false; i++)
                Thread.Sleep(100);
            Assert.Contains(text, ReadLog());
        }

        /// <summary>
        /// A ClassClient on one of the host's pipes; what it receives goes to messages.
        /// </summary>
        public static ClassClient Connect(string name, BlockingCollection<string> messages)
        {
            ClassClient oClient = new ClassClient();
            oClient.OnDataReceivedBytes += (BufRead, BufLenght) => messages.Add(oClient.MessageToString(BufRead, BufLenght));
            Assert.True(oClient.ConnectToServer(".", name));
            return oClient;
        }

        void ReadFrames()
        {
            BinaryReader oReader = new BinaryReader(Host.StandardOutput.BaseStream);
            byte[] buffer;
            // Stops once the host closes its output and fewer than four bytes remain. A short
            // payload read at the end of the stream is still queued as a frame.
            while ((buffer = oReader.ReadBytes(4)).Length == 4)
                Frames.Add(Encoding.UTF8.GetString(oReader.ReadBytes(BitConverter.ToInt32(buffer, 0))));
        }

        public void Dispose()
        {
            // Checked first so that a host that End already stopped is not killed again.
            if (Host.HasExited == false)
            {
                Host.Kill();
                Host.WaitForExit();
            }
        }
    }
}
