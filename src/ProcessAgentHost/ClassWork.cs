/*
 * Relays JSON messages between the process on standard input/output and three named pipe servers.
 * MainThreadProcessed reads frames from stdin and hands each one to ProcessReceivedMessage, which
 * sends it on to a single pipe. Text arriving on any pipe is queued in ListSendMessages with that
 * pipe's kind, and ServerThreadProcessed writes it to stdout as a frame. ListTypes links the two
 * directions: each message written out records its pipe kind, and the next frame read from stdin
 * goes to the oldest recorded kind. Start must run first, because it opens the streams and creates
 * the servers that both threads use.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;

namespace ProcessAgentHost
{
    public class ClassWork
    {
        /// <summary>
        /// Opens both standard streams and creates all three servers before either thread starts,
        /// because both thread bodies use them from their first step.
        /// </summary>
        internal void Start()
        {
            Stop();

            StdIn = Console.OpenStandardInput();
            StdOut = Console.OpenStandardOutput();

            // Each server is wired the same way: received text is queued under that server's own
            // tag, and connects and disconnects are only logged.
            ThisServerClient = new ClassPipeServer();
            ThisServerClient.OnDataReceived += ThisServer_OnDataReceivedClient;
            ThisServerClient.OnClientConnect += ThisServer_OnClientConnectClient;
            ThisServerClient.OnClientDisconnect += ThisServer_OnClientDisconnectClient;

            ThisServerExplorer = new ClassPipeServer();
            ThisServerExplorer.OnDataReceived += ThisServer_OnDataReceivedExplorer;
            ThisServerExplorer.OnClientConnect += ThisServer_OnClientConnectExplorer;
            ThisServerExplorer.OnClientDisconnect += ThisServer_OnClientDisconnectExplorer;

            ThisServerSelector = new ClassPipeServer();
            ThisServerSelector.OnDataReceived += ThisServer_OnDataReceivedSelector;
            ThisServerSelector.OnClientConnect += ThisServer_OnClientConnectSelector;
            ThisServerSelector.OnClientDisconnect += ThisServer_OnClientDisconnectSelector;

            // WorkStop is cleared after the Stop call above so that the new loops run. Both
            // threads are background threads, so they do not keep the process alive once Main
            // returns.
            WorkStop = false;
            MainThread = new Thread(MainThreadProcessed);
            MainThread.IsBackground = true;
            MainThread.Start();

            ServerThread = new Thread(ServerThreadProcessed);
            ServerThread.IsBackground = true;
            ServerThread.Start();
        }


        /// <summary>
        /// Connect and disconnect only write a log line. Routing reads each server's Connected
        /// property instead of keeping state here.
        /// </summary>
        private void ThisServer_OnClientConnectClient(object sender, EventArgs e)
        {
            Program.cLog.WriteProcessLog("OnClientConnectClient");
        }
        private void ThisServer_OnClientDisconnectClient(object sender, EventArgs e)
        {
            Program.cLog.WriteProcessLog("OnClientDisconnectClient");
        }

        private void ThisServer_OnClientConnectExplorer(object sender, EventArgs e)
        {
            Program.cLog.WriteProcessLog("OnClientConnectExplorer");
        }
        private void ThisServer_OnClientDisconnectExplorer(object sender, EventArgs e)
        {
            Program.cLog.WriteProcessLog("OnClientDisconnectExplorer");
        }

        private void ThisServer_OnClientConnectSelector(object sender, EventArgs e)
        {
            Program.cLog.WriteProcessLog("OnClientConnectSelector");
        }
        private void ThisServer_OnClientDisconnectSelector(object sender, EventArgs e)
        {
            Program.cLog.WriteProcessLog("OnClientDisconnectSelector");
        }




        /// <summary>
        /// Loop flag that both thread loops check on every pass. Stop sets it to true.
        /// </summary>
        public bool WorkStop = false;
        Thread MainThread = null;
        Thread ServerThread = null;
        ClassPipeServer ThisServerClient = null;
        ClassPipeServer ThisServerExplorer = null;
        ClassPipeServer ThisServerSelector = null;
        /// <summary>
        /// Outbound queue from the pipes to stdout. The pipe handlers only append to it, and only
        /// ServerThreadProcessed reads index 0 and removes it, so the item it reads is the one it
        /// removes.
        /// </summary>
        SynchronizedCollection<MessageItem> ListSendMessages = new SynchronizedCollection<MessageItem>();
        /// <summary>
        /// Holds one source type per message forwarded to the browser, oldest first. The browser's
        /// next message is routed to the pipe at the head of this queue. ServerThreadProcessed adds to
        /// it and the browser's thread takes from it, so it is a concurrent queue.
        /// </summary>
        ConcurrentQueue<String> ListTypes = new ConcurrentQueue<string>();

        /// <summary>
        /// Only raises the flag. Each loop notices it on its next 10 ms pass, and this method does
        /// not wait for them.
        /// </summary>
        internal void Stop()
        {
            WorkStop = true;
        }

        void ServerThreadProcessed()
        {
            try
            {
                // All three servers start here, one of them with an empty name. The send loop
                // begins only after all three calls return.
                ThisServerClient.StartServer("");
                ThisServerExplorer.StartServer("ProcessAgentExplorerHost");
                ThisServerSelector.StartServer("ProcessAgentSelectorHost");

                while (WorkStop == false)
                {
                    Thread.Sleep(10);

                    // At most one queued message goes out per 10 ms pass, oldest first.
                    if (ListSendMessages.Count > 0)
                    {
                        try
                        {
                            MessageItem oItem = ListSendMessages[0];
                            ListSendMessages.RemoveAt(0);

                            // Null or empty messages are dropped without recording a type, so
                            // ListTypes keeps exactly one entry per frame actually written.
                            if (string.IsNullOrEmpty(oItem.Message) == false)
                            {
                                // The type is queued before the frame is written. A reply read on
                                // the other thread right after the write therefore already finds
                                // its route in ListTypes.
                                ListTypes.Enqueue(oItem.Type);
                                SendMessage(oItem.Message);
                            }
                        }
                        catch { }
                    }
                }// while

            }
            finally { ServerThread = null; }
        }

        /// <summary>
        /// The inner loop drains every frame available and resets the counter after each one. The
        /// null that ends a batch then makes the count 1, and each pass with no frame adds one
        /// more.
        /// </summary>
        void MainThreadProcessed()
        {
            try
            {
                string message;
                int iCountRepit = 0;
                while (WorkStop == false)
                {
                    Thread.Sleep(10);

                    while ((message = this.Read()) != null)
                    {
                        ProcessReceivedMessage(message);

                        iCountRepit = 0;
                    }

                    // Ends the whole process after eleven passes in a row with no frame. For
                    // example, once stdin has ended, Read returns null every time and the count
                    // climbs 1, 2, … 11, about 110 ms of sleeps.
                    iCountRepit++;
                    if (iCountRepit > 10)
                    {
                        Stop();
                        Program.cLog.WriteProcessLog("Exit");
                        Environment.Exit(0);
                    }
                }// while
            }
            finally { MainThread = null; }
        }

        private Stream StdIn = null;
        private Stream StdOut = null;

        /// <summary>
        /// Returns the decoded body of one frame. It returns null when fewer than 4 header bytes
        /// arrive, or when a read throws, in which case the exception is logged first.
        /// </summary>
        private string Read()
        {
            var sResultText = "";
            try
            {
                byte[] buffer = new byte[4];
                var headerLen = this.StdIn.Read(buffer, 0, 4);

                if (headerLen == 4)
                {
                    // BitConverter reads in the machine's byte order. On little-endian hardware
                    // this matches the least-significant-first header that SendMessage writes, so
                    // the bytes 05 00 00 00 give 5.
                    int strLen = BitConverter.ToInt32(buffer, 0);
                    byte[] bufferMessage = new byte[strLen];
                    int iReadTotal = 0;
                    // Stream.Read may return fewer bytes than requested, so this repeats until the
                    // body is full or a read returns 0.
                    while (iReadTotal < bufferMessage.Length)
                    {
                        int iRead = this.StdIn.Read(bufferMessage, iReadTotal, bufferMessage.Length - iReadTotal);
                        if (iRead <= 0)
                            break;
                        iReadTotal += iRead;
                    }

                    sResultText = System.Text.Encoding.UTF8.GetString(bufferMessage);
                    return sResultText;
                }
            }
            catch (Exception ex)
            {
                Program.cLog.WriteProcessLog("ReadError: " + sResultText + " : " + ex.ToString());
            }

            return null;
        }


        /// <summary>
        /// Writes one frame: a 4-byte byte count, least significant byte first, then the UTF-8
        /// body. For example, "{}" becomes 02 00 00 00 7B 7D. The count is in UTF-8 bytes, not
        /// characters. Both threads call it, so one frame is written at a time.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void SendMessage(string message)
        {
            byte[] bufferText = System.Text.Encoding.UTF8.GetBytes(message);
            this.StdOut.WriteByte((byte)((bufferText.Length >> 0) & 0xFF));
            this.StdOut.WriteByte((byte)((bufferText.Length >> 8) & 0xFF));
            this.StdOut.WriteByte((byte)((bufferText.Length >> 16) & 0xFF));
            this.StdOut.WriteByte((byte)((bufferText.Length >> 24) & 0xFF));
            this.StdOut.Write(bufferText, 0, bufferText.Length);
            // Flushing after each frame sends it out at once instead of leaving it in StdOut's
            // buffer.
            this.StdOut.Flush();
        }


        /// <summary>
        /// Turns one stdin frame into one of three outcomes: an echo, a call handled here, or a
        /// send to one pipe. Any exception, including invalid JSON, is only logged and the frame is
        /// dropped.
        /// </summary>
        void ProcessReceivedMessage(string message)
        {
            try
            {
                {
                    Newtonsoft.Json.Linq.JObject objData = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(message);

                    // string.Format turns a missing field, which JObject's indexer returns as
                    // null, into an empty string. A frame whose init equals the fixed value is
                    // echoed back to stdout unchanged and reaches no pipe.
                    string sInit = (string.Format("{0}", objData["init"]));
                    if (sInit == "Привет")
                    {
                        SendMessage(message);
                        return;
                    }

                    // These two calls are handled here, are never forwarded, and take nothing from
                    // ListTypes.
                    string sFunctionCall = (string)objData["functionCall"];
                    if (sFunctionCall == "RegisterNewlyCreatedWindowId")
                    {
                        RegisterNewlyCreatedWindowId(objData);
                        return;
                    }
                    else if (sFunctionCall == "UnregisterWindowId")
                    {
                        UnregisterWindowId(objData);
                        return;
                    }

                    // Chooses the id to send with the message. returnId wins over requestId when
                    // both are non-empty, so requestId 7 with returnId 9 gives 9. If neither is
                    // set, the id is empty.
                    string sRequestId = (string.Format("{0}", objData["requestId"]));
                    string sReturnId = (string.Format("{0}", objData["returnId"]));

                    string sMessageId = "";
                    if (string.IsNullOrEmpty(sRequestId) == false)
                        sMessageId = sRequestId;
                    if (string.IsNullOrEmpty(sReturnId) == false)
                        sMessageId = sReturnId;

                    string sType = "Client";
                    // With no pending type, the frame goes to the first connected server in the
                    // order Client, Explorer, Selector, and to Client when none is connected.
                    if (ListTypes.Count == 0)
                    {
                        if (ThisServerClient.Connected)
                        {
                            sType = "Client";
                        }
                        else
                        {
                            if (ThisServerExplorer.Connected)
                            {
                                sType = "Explorer";
                            }
                            else
                            {
                                if (ThisServerSelector.Connected)
                                {
                                    sType = "Selector";
                                }
                            }
                        }
                    }
                    else
                    {
                        // Otherwise the oldest recorded type chooses the pipe, pairing this frame
                        // with the earliest outgoing message still waiting for one.
                        ListTypes.TryDequeue(out sType);
                    }

                    // Any value other than Explorer or Selector sends to the Client server. Each
                    // server receives the id and the full JSON text as a two-element array.
                    if (sType == "Explorer")
                    {
                        ThisServerExplorer.Send(new string[] { sMessageId, message });
                    }
                    else if (sType == "Selector")
                    {
                        ThisServerSelector.Send(new string[] { sMessageId, message });
                    }
                    else
                    {
                        ThisServerClient.Send(new string[] { sMessageId, message });
                    }
                }

            }
            catch (Exception ex)
            {
                Program.cLog.WriteProcessLog(ex.Message);
            }
        }


        /// <summary>
        /// These handlers only append to ListSendMessages, so every stdout write from pipe traffic
        /// happens on ServerThreadProcessed.
        /// </summary>
        private void ThisServer_OnDataReceivedClient(string messageid, string message)
        {
            try
            {
                ListSendMessages.Add(new MessageItem { Message = message, Type = "Client" });
            }
            catch { }
        }
        private void ThisServer_OnDataReceivedExplorer(string messageid, string message)
        {
            try
            {
                ListSendMessages.Add(new MessageItem { Message = message, Type = "Explorer" });
            }
            catch { }
        }

        private void ThisServer_OnDataReceivedSelector(string messageid, string message)
        {
            try
            {
                ListSendMessages.Add(new MessageItem { Message = message, Type = "Selector" });
            }
            catch { }
        }


        void RegisterNewlyCreatedWindowId(Newtonsoft.Json.Linq.JObject data)
        {
            try
            {
                string sWindowId = (string)data["windowId"];
                if (sWindowId == null)
                    return;
            }
            catch { }
        }
        void UnregisterWindowId(Newtonsoft.Json.Linq.JObject data)
        {
            try
            {                
                string sWindowId = (string)data["windowId"];
                if (sWindowId == null)
                    return;

            }
            catch { }
        }
    }
}
