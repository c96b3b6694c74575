/*
 * Drives the real host end to end. Frames go in on its standard input and pipe clients connect to
 * its named pipes; the assertions then read back frames, pipe messages, the exit code and the log
 * folder. Each test starts its own host with a fresh config folder and disposes it at the end.
 * Together the tests check that the host sends browser messages back, keeps concurrent output as
 * whole frames, and routes replies to the pipe that sent the request. They also check its fallback
 * pipe order, the pruning of old log folders, and that the host ends when its input closes or when
 * a second host starts.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using ClassNamedPipe;
using Newtonsoft.Json;
using Xunit;

namespace ProcessAgentHost.Tests
{
    /// <summary>
    /// The host's jobs, through the built ProcessAgentHost.exe. One class, so that no two hosts
    /// overlap on the pipes.
    /// </summary>
    public class HostTests
    {
        /// <summary>
        /// Non-ASCII text makes the frame length, counted in UTF-8 bytes, differ from the character
        /// count.
        /// </summary>
        const string Greeting = "{\"init\":\"Привет\"}";

        [Fact]
        public void Greeting_ComesBack_BadInputIsDropped_EndExitsZero()
        {
            using (ClassHostProcess oHost = new ClassHostProcess(ClassHostProcess.NewConfigHome()))
            {
                // Greetings and pipe messages that the host writes at the same time stay whole frames.
                ClassClient oClient = ClassHostProcess.Connect("ProcessAgentHost", new BlockingCollection<string>());
                // The pipe client sends 50 requests on another thread while the test writes 3000
                // greetings, so host output from the two sources interleaves. The test then reads
                // 3000 + 50 = 3050 frames, and each must be one of the two whole texts.
                new Thread(() => { for (int i = 0; i < 50; i++) oClient.Send(JsonConvert.SerializeObject(new[] { "1", "{\"requestId\":\"1\"}" })); }).Start();
                for (int i = 0; i < 3000; i++)
                    oHost.Send(Greeting);
                for (int i = 0; i < 3050; i++)
                    Assert.Contains(oHost.Receive(), new[] { Greeting, "{\"requestId\":\"1\"}" });

                // A frame that is not JSON gets no reply: the next frame received must be the
                // greeting sent after it, which also shows the host is still reading.
                oHost.Send("not json");
                oHost.Send(Greeting);
                Assert.Equal(Greeting, oHost.Receive());
                Assert.Equal(0, oHost.End());
            }
        }

        [Fact]
        public void Log_OneFilePerStart_OldFoldersDeleted()
        {
            string sConfigHome = ClassHostProcess.NewConfigHome();
            string sPathLog = Path.Combine(sConfigHome, "Contoso Robotics Files", "FirefoxHost");
            string sOld = Directory.CreateDirectory(Path.Combine(sPathLog, "old")).FullName;
            string sRecent = Directory.CreateDirectory(Path.Combine(sPathLog, "recent")).FullName;
            // The folders, last written 7 and 6 days ago, lie either side of the age limit: after
            // the run the 7-day folder is gone and the 6-day one remains.
            Directory.SetLastWriteTime(sOld, DateTime.Now.AddDays(-7));
            Directory.SetLastWriteTime(sRecent, DateTime.Now.AddDays(-6));

            using (ClassHostProcess oHost = new ClassHostProcess(sConfigHome))
            {
                // Under Mono, a host whose input ends while it is still starting may abort.
                oHost.Send(Greeting);
                Assert.Equal(Greeting, oHost.Receive());
                Assert.Equal(0, oHost.End());
                // Today's folder is named in yyyy_MM_dd form and must hold exactly one file, named
                // by hour, minute and second.
                string[] files = Directory.GetFiles(Path.Combine(sPathLog, DateTime.Now.ToString("yyyy_MM_dd")));
                Assert.Single(files);
                Assert.Matches(@"^\d\d_\d\d_\d\d\.log$", Path.GetFileName(files[0]));
                // The log may begin with a UTF-8 byte order mark. It is trimmed before the match,
                // which expects the ClassSystem.ToString timestamp followed by App.Start.
                Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} App\.Start", oHost.ReadLog().TrimStart('\uFEFF'));
                Assert.Contains(" Exit", oHost.ReadLog());
            }
            Assert.False(Directory.Exists(sOld));
            Assert.True(Directory.Exists(sRecent));
        }

        [Fact]
        public void Routing_RepliesGoBackToTheSendingPipes_WindowCallsStayInHost()
        {
            using (ClassHostProcess oHost = new ClassHostProcess(ClassHostProcess.NewConfigHome()))
            {
                BlockingCollection<string> toClient = new BlockingCollection<string>();
                BlockingCollection<string> toExplorer = new BlockingCollection<string>();
                ClassClient oClient = ClassHostProcess.Connect("ProcessAgentHost", toClient);
                ClassClient oExplorer = ClassHostProcess.Connect("ProcessAgentExplorerHost", toExplorer);

                // The empty message with id 0 produces no frame, so the first frame received must
                // be request 1.
                oClient.Send(JsonConvert.SerializeObject(new[] { "0", "" }));
                oClient.Send(JsonConvert.SerializeObject(new[] { "1", "{\"requestId\":\"1\"}" }));
                Assert.Equal("{\"requestId\":\"1\"}", oHost.Receive());
                oExplorer.Send(JsonConvert.SerializeObject(new[] { "2", "{\"requestId\":\"2\"}" }));
                Assert.Equal("{\"requestId\":\"2\"}", oHost.Receive());

                string sReply1 = "{\"requestId\":\"1\",\"answer\":\"a\"}";
                // This requestId matches nothing pending, so the host routes the reply by returnId
                // 2 to the explorer pipe that sent request 2.
                string sReply2 = "{\"requestId\":\"x\",\"returnId\":\"2\",\"answer\":\"b\"}";
                oHost.Send(sReply1);
                // The host handles the window register and unregister calls itself: the queues are
                // still empty after End, so no pipe received them.
                oHost.Send("{\"functionCall\":\"RegisterNewlyCreatedWindowId\",\"windowId\":\"9\"}");
                oHost.Send("{\"functionCall\":\"UnregisterWindowId\",\"windowId\":\"9\"}");
                oHost.Send(sReply2);
                Assert.Equal(JsonConvert.SerializeObject(new[] { "1", sReply1 }), ClassHostProcess.Take(toClient));
                Assert.Equal(JsonConvert.SerializeObject(new[] { "2", sReply2 }), ClassHostProcess.Take(toExplorer));
                Assert.Equal(0, oHost.End());
                Assert.Empty(toClient);
                Assert.Empty(toExplorer);
            }
        }

        [Fact]
        public void Routing_WithNothingPending_FirstConnectedOfClientExplorerSelector()
        {
            using (ClassHostProcess oHost = new ClassHostProcess(ClassHostProcess.NewConfigHome()))
            {
                // Pipes connect in the order Selector, Explorer, Client. With no request pending,
                // a frame goes to the first connected pipe in the order Client, Explorer,
                // Selector, so each newly connected pipe receives the next frame.
                string[] names = { "ProcessAgentSelectorHost", "ProcessAgentExplorerHost", "ProcessAgentHost" };
                string[] types = { "Selector", "Explorer", "Client" };
                for (int i = 0; i < names.Length; i++)
                {
                    BlockingCollection<string> messages = new BlockingCollection<string>();
                    ClassHostProcess.Connect(names[i], messages);
                    // Waits until the host has logged this connection, so that the frame is not
                    // routed before the new pipe counts as connected.
                    oHost.WaitForLog("OnClientConnect" + types[i]);
                    string sMessage = "{\"requestId\":\"" + i + "\"}";
                    oHost.Send(sMessage);
                    Assert.Equal(JsonConvert.SerializeObject(new[] { i.ToString(), sMessage }), ClassHostProcess.Take(messages));
                }
                Assert.Equal(0, oHost.End());
            }
        }

        [Fact]
        public void Start_ClosesTheOtherHostOfTheSession()
        {
            // Under Mono a host is named ProcessAgentHost only through a runtime binary of that name.
            string sRuntime = Path.Combine(ClassHostProcess.NewConfigHome(), "ProcessAgentHost");
            // Both hosts run under this renamed copy of the runtime that runs the tests.
            File.Copy(Process.GetCurrentProcess().MainModule.FileName, sRuntime);
            using (ClassHostProcess oFirst = new ClassHostProcess(ClassHostProcess.NewConfigHome(), sRuntime))
            {
                oFirst.WaitForLog("App.Start");
                using (ClassHostProcess oSecond = new ClassHostProcess(ClassHostProcess.NewConfigHome(), sRuntime))
                {
                    // Starting the second host must make the first exit within 10 seconds, and the
                    // second still answers and exits with 0.
                    Assert.True(oFirst.Host.WaitForExit(10000), "the first host goes on");
                    oSecond.Send(Greeting);
                    Assert.Equal(Greeting, oSecond.Receive());
                    Assert.Equal(0, oSecond.End());
                }
            }
        }
    }
}
