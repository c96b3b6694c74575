using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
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

            oClient.DisconnectFromServer();
            oServer.StopServer();
        }

        [Fact]
        public void Files_GoBothWays_AsTempFileAndCommand()
        {
            byte[] bytes = Enumerable.Range(0, 2500).Select(i => (byte)(i % 251)).ToArray();
            string sFile = Path.GetTempFileName();
            File.WriteAllBytes(sFile, bytes);
            ClassServer oServer = StartServer("TestPipeFiles");
            ClassClient oClient = Connect("TestPipeFiles");

            oClient.SendFile(sFile, "upload");
            Assert.Equal(bytes, File.ReadAllBytes(ClassHostProcess.Take(FilesAtServer)));
            Assert.Equal("upload", ClassHostProcess.Take(AtServer));
            oServer["TestPipeFiles"].SendFile(sFile, "download");
            Assert.Equal(bytes, File.ReadAllBytes(ClassHostProcess.Take(FilesAtClient)));
            Assert.Equal("download", ClassHostProcess.Take(AtClient));

            oClient.DisconnectFromServer();
            oServer.StopServer();
        }

        [Fact]
        public void Disconnect_IsRaised_AndThePipeListensAgain()
        {
            ClassServer oServer = StartServer("TestPipeReconnect");
            ManualResetEvent Disconnected = new ManualResetEvent(false);
            oServer.OnClientDisconnect += serverpacket => Disconnected.Set();
            ClassClient oFirst = Connect("TestPipeReconnect");
            oFirst.Send("first");
            Assert.Equal("first", ClassHostProcess.Take(AtServer));
            NamedPipeServerStream oOld = oServer["TestPipeReconnect"].Server;
            oFirst.DisconnectFromServer();
            Assert.True(Disconnected.WaitOne(10000), "no OnClientDisconnect");
            // Under Mono the old pipe takes connections until the server has made the new one.
            for (int i = 0; i < 100 && (oServer["TestPipeReconnect"].Server ?? oOld) == oOld; i++)
                Thread.Sleep(100);

            ClassClient oSecond = Connect("TestPipeReconnect");
            oSecond.Send("second");
            Assert.Equal("second", ClassHostProcess.Take(AtServer));

            oSecond.DisconnectFromServer();
            oServer.StopServer();
        }

        [Fact]
        public void ConnectToServer_WithNoServer_FailsAfterTimeOut()
        {
            ClassClient oClient = new ClassClient();
            oClient.TimeOutConnection = 500;
            string sEvent = null;
            oClient.OnEvent += MessageText => sEvent = MessageText;

            Stopwatch oWatch = Stopwatch.StartNew();
            Assert.False(oClient.ConnectToServer(".", "TestPipeNobody"));
            Assert.InRange(oWatch.ElapsedMilliseconds, 450, 5000);
            Assert.NotNull(sEvent);
        }
    }
}
