/*
 * Exercises ClassServer and ClassClient directly on pipe names used only by these tests. The
 * server's and clients' received messages and file names go into four blocking queues that the
 * helpers share. StartServer wires the server's callbacks before AddServer opens the pipe, and
 * Connect reuses ClassHostProcess.Connect and adds a file callback. The tests cover message
 * framing in both directions, file transfer, listening again after a disconnect or a throwing
 * connect handler, StopServer with a client attached, and the client's connect timeout.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using ClassNamedPipe;
using Xunit;

namespace ProcessAgentHost.Tests
{
    /// <summary>
    /// ClassNamedPipe as other programs use it: a ClassServer and ClassClients on pipes of its own.
    /// </summary>
    public class NamedPipeTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so these queues never carry messages from
        /// one test into another.
        /// </summary>
        BlockingCollection<string> AtServer = new BlockingCollection<string>();
        BlockingCollection<string> AtClient = new BlockingCollection<string>();
        BlockingCollection<string> FilesAtServer = new BlockingCollection<string>();
        BlockingCollection<string> FilesAtClient = new BlockingCollection<string>();

        ClassServer StartServer(string name)
        {
            ClassServer oServer = new ClassServer();
            oServer.OnDataReceivedBytes += (serverpacket, BufRead, BufLenght) => AtServer.Add(oServer.MessageToString(BufRead, BufLenght));
            oServer.OnFileReceived += (serverpacket, filename) => FilesAtServer.Add(filename);
            oServer.AddServer(name);
            return oServer;
        }

        ClassClient Connect(string name)
        {
            ClassClient oClient = ClassHostProcess.Connect(name, AtClient);
            oClient.OnFileReceived += filename => FilesAtClient.Add(filename);
            return oClient;
        }

        [Fact]
        public void Messages_GoBothWays_OneByOne()
        {
            ClassServer oServer = StartServer("TestPipeMessages");
            ClassClient oClient = Connect("TestPipeMessages");

            // Messages sent back to back may come in one read and still arrive one by one.
            for (int i = 0; i < 20; i++)
                oClient.Send("to server " + i);
            for (int i = 0; i < 20; i++)
                Assert.Equal("to server " + i, ClassHostProcess.Take(AtServer));
            for (int i = 0; i < 20; i++)
                oServer["TestPipeMessages"].Send("to client " + i);
            for (int i = 0; i < 20; i++)
                Assert.Equal("to client " + i, ClassHostProcess.Take(AtClient));

            // Part of a buffer, ending in the first character of <EOM>.
            oClient.Send(Encoding.UTF8.GetBytes("[to server<]"), 1, 10);
            Assert.Equal("to server<", ClassHostProcess.Take(AtServer));
            oServer["TestPipeMessages"].Send(Encoding.UTF8.GetBytes("[to client<]"), 1, 10);
            Assert.Equal("to client<", ClassHostProcess.Take(AtClient));

            oClient.DisconnectFromServer();
            oServer.StopServer();
        }

        [Fact]
        public void Files_GoBothWays_AsTempFileAndCommand()
        {
            // The bytes are i % 251, running from 0 to 250 and then repeating, so a shifted or
            // duplicated chunk changes the content and fails the byte comparison.
            byte[] bytes = Enumerable.Range(0, 2500).Select(i => (byte)(i % 251)).ToArray();
            string sFile = Path.GetTempFileName();
            File.WriteAllBytes(sFile, bytes);
            ClassServer oServer = StartServer("TestPipeFiles");
            ClassClient oClient = Connect("TestPipeFiles");
            // A file that another reader holds open is sent all the same.
            FileStream oReader = new FileStream(sFile, FileMode.Open, FileAccess.Read, FileShare.Read);

            oClient.SendFile(sFile, "upload");
            // The received path names a separate file whose bytes must equal the sent ones. The
            // text passed to SendFile then arrives as an ordinary message.
            Assert.Equal(bytes, File.ReadAllBytes(ClassHostProcess.Take(FilesAtServer)));
            Assert.Equal("upload", ClassHostProcess.Take(AtServer));
            oServer["TestPipeFiles"].SendFile(sFile, "download");
            Assert.Equal(bytes, File.ReadAllBytes(ClassHostProcess.Take(FilesAtClient)));
            Assert.Equal("download", ClassHostProcess.Take(AtClient));

            oReader.Close();
            oClient.DisconnectFromServer();
            oServer.StopServer();
        }

        [Fact]
        public void Disconnect_IsRaised_AndThePipeListensAgain()
        {
            ClassServer oServer = StartServer("TestPipeReconnect");
            AutoResetEvent Disconnected = new AutoResetEvent(false);
            oServer.OnClientDisconnect += serverpacket => Disconnected.Set();
            // The second client is dropped by a connect handler that throws.
            int iConnects = 0;
            // The counter makes only the second connection throw; the first and third go through.
            oServer.OnClientConnect += serverpacket => { if (++iConnects == 2) throw new InvalidOperationException("connect handler"); };
            ClassClient oFirst = Connect("TestPipeReconnect");
            oFirst.Send("first");
            Assert.Equal("first", ClassHostProcess.Take(AtServer));
            // The current stream is captured before the disconnect so that WaitForNewServer can
            // tell when it has been replaced.
            NamedPipeServerStream oOld = oServer["TestPipeReconnect"].Server;
            oFirst.DisconnectFromServer();
            WaitForNewServer(oServer["TestPipeReconnect"], oOld, Disconnected);

            oOld = oServer["TestPipeReconnect"].Server;
            // This client is never used: the throwing handler drops it, which must raise
            // OnClientDisconnect and replace the pipe's stream again.
            Connect("TestPipeReconnect");
            WaitForNewServer(oServer["TestPipeReconnect"], oOld, Disconnected);

            ClassClient oSecond = Connect("TestPipeReconnect");
            oSecond.Send("second");
            Assert.Equal("second", ClassHostProcess.Take(AtServer));

            // Stopped with a client on it, the pipe leaves the server.
            oServer.StopServer();
            // Count falls to 0 even though oSecond is still connected.
            Assert.Equal(0, oServer.Count);
            oSecond.DisconnectFromServer();
        }

        static void WaitForNewServer(ClassServerPacket serverpacket, NamedPipeServerStream oOld, WaitHandle Disconnected)
        {
            Assert.True(Disconnected.WaitOne(10000), "no OnClientDisconnect");
            // Under Mono the old pipe takes connections until the server has made the new one.
            for (int i = 0; i < 100 && (serverpacket.Server ?? oOld) == oOld; i++)
                Thread.Sleep(100);
        }

        [Fact]
        public void ConnectToServer_WithNoServer_FailsAfterTimeOut()
        {
            ClassClient oClient = new ClassClient();
            // With a 500 ms timeout, the elapsed time must be at least 450 ms, which leaves room
            // for timer granularity, and under 5 seconds.
            oClient.TimeOutConnection = 500;
            string sEvent = null;
            oClient.OnEvent += MessageText => sEvent = MessageText;

            Stopwatch oWatch = Stopwatch.StartNew();
            Assert.False(oClient.ConnectToServer(".", "TestPipeNobody"));
            Assert.InRange(oWatch.ElapsedMilliseconds, 450, 5000);
            // A failed connect also reports a text through OnEvent.
            Assert.NotNull(sEvent);
        }
    }
}
