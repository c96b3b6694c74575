/*
 * Hosts named pipe endpoints, one ClassServerPacket per pipe name, and relays their events to the
 * user of ClassServer. Each packet owns a single-instance pipe server. StartServer waits for a
 * client, and _OnClientConnect then begins the same read loop and <EOM>, <SOF> and <EOF> framing
 * that ClassClient uses. A read error or a zero-byte read raises OnClientDisconnect, which
 * ClassServer answers by calling StartServer on the packet again while its name is still listed,
 * so each name accepts one client after another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO.Pipes;
using System.IO;
using System.Threading;
using System.Security.AccessControl;
using System.Security.Principal;

namespace ClassNamedPipe
{
    /// <summary>
    /// Keeps the packets and re-raises each packet's events as its own; handlers therefore run
    /// inside the packet's asynchronous callbacks.
    /// </summary>
    public class ClassServer
    {
        public delegate void OnClientConnect_Handle(ClassServerPacket serverpacket);
        public delegate void OnClientDisconnect_Handle(ClassServerPacket serverpacket);
        public delegate void OnDataReceivedBytes_Handle(ClassServerPacket serverpacket, byte[] BufRead, int BufLenght);
        public delegate void OnEvent_Handle(string MessageText);
        public delegate void OnFileReceived_Handle(ClassServerPacket serverpacket, string filename);

        public event OnEvent_Handle OnEvent;                         // событие для задач пользователя при получении события рядом с событиями
        public event OnClientConnect_Handle OnClientConnect;         // событие для задач пользователя при подключении клиента к серверу
        public event OnFileReceived_Handle OnFileReceived;           // событие для задач пользователя при получении файла от клиента
        public event OnDataReceivedBytes_Handle OnDataReceivedBytes; // событие для задач пользователя при получении пакета от клиента
        public event OnClientDisconnect_Handle OnClientDisconnect;   // событие для задач пользователя при разрыве связи с клиентом

        /// <summary>
        /// Order gives the int indexer; membership decides whether a disconnected packet is
        /// restarted.
        /// </summary>
        private List<ClassServerPacket> ListServerPacket = new List<ClassServerPacket>();

        public ClassServer()
        {
        }
        /// <summary>
        /// Does nothing when the name is already listed. Handlers are attached before StartServer,
        /// so a client connecting at once is still reported.
        /// </summary>
        public void AddServer(string name)
        {
            ClassServerPacket serverpacket = this[name];
            if (serverpacket != null)
                return;
            serverpacket = new ClassServerPacket(name);
            ListServerPacket.Add(serverpacket);
            serverpacket.OnClientConnect += new ClassServerPacket.OnClientConnect_Handle(client_OnClientConnect);
            serverpacket.OnClientDisconnect += new ClassServerPacket.OnClientDisconnect_Handle(client_OnClientDisconnect);
            serverpacket.OnDataReceivedBytes += new ClassServerPacket.OnDataReceivedBytes_Handle(client_OnDataReceivedBytes);
            serverpacket.OnEvent += new ClassServerPacket.OnEvent_Handle(client_OnEvent);
            serverpacket.OnFileReceived += new ClassServerPacket.OnFileReceived_Handle(client_OnFileReceived);
            serverpacket.StartServer();
        }

        private void client_OnFileReceived(ClassServerPacket serverpacket, string filename)
        {
            if (OnFileReceived != null)
                OnFileReceived(serverpacket, filename);
        }

        private void client_OnEvent(string MessageText)
        {
            if (OnEvent != null)
                OnEvent(MessageText);
        }
        private void client_OnDataReceivedBytes(ClassServerPacket serverpacket, byte[] BufRead, int BufLenght)
        {
            if (OnDataReceivedBytes != null)
                OnDataReceivedBytes(serverpacket, BufRead, BufLenght);
        }
        /// <summary>
        /// Matches by Name, so only a still-listed packet is restarted; a packet removed by
        /// StopServer falls through with no event and no restart. Exceptions from handlers or from
        /// the restart are swallowed.
        /// </summary>
        private void client_OnClientDisconnect(ClassServerPacket serverpacket)
        {
            try
            {
                for (int i = 0; i < ListServerPacket.Count; i++)
                {
                    ClassServerPacket sp = ListServerPacket[i];
                    if (sp.Name == serverpacket.Name)
                    {
                        if (OnClientDisconnect != null)
                            OnClientDisconnect(serverpacket);
                        // StartServer disposes the old pipe and buffer and waits for the next
                        // client under the same name.
                        serverpacket.StartServer();
                        break;
                    }
                }
            }
            catch
            {
            }
        }
        private void client_OnClientConnect(ClassServerPacket serverpacket)
        {
            if (OnClientConnect != null)
                OnClientConnect(serverpacket);
        }
        /// <summary>
        /// Removes the named packet from the list, then closes its pipe; an unknown name does
        /// nothing.
        /// </summary>
        public void StopServer(string name)
        {
            try
            {
                for (int i = 0; i < ListServerPacket.Count; i++)
                {
                    ClassServerPacket sp = ListServerPacket[i];
                    if (sp.Name == name)
                    {
                        ListServerPacket.RemoveAt(i);
                        sp.Close();
                        break;
                    }
                }
            }
            catch
            {
            }
        }
        public void StopServer()
        {
            try
            {
                // Убираются из списка до закрытия, чтобы разрыв связи не перезапустил их
                ClassServerPacket[] list = ListServerPacket.ToArray();
                ListServerPacket.Clear();
                for (int i = 0; i < list.Length; i++)
                {
                    list[i].Close();
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Returns null for an index at or past Count; a negative index throws from List and is not
        /// caught.
        /// </summary>
        public ClassServerPacket this[int Index]
        {
            get
            {
                if (Index >= ListServerPacket.Count)
                    return null;
                return ListServerPacket[Index];
            }
        }
        /// <summary>
        /// Linear search by exact, case-sensitive name; null when absent.
        /// </summary>
        public ClassServerPacket this[string name]
        {
            get
            {
                for (int i = 0; i < ListServerPacket.Count; i++)
                {
                    if (i >= ListServerPacket.Count)
                        return null;
                    if (ListServerPacket[i].Name == name)
                        return ListServerPacket[i];
                }
                return null;
            }
        }
        public int Count
        {
            get
            {
                return ListServerPacket.Count;
            }
        }
        /// <summary>
        /// Decodes the first BufLenght bytes as UTF-8, matching the OnDataReceivedBytes arguments
        /// where the array can run past the message.
        /// </summary>
        public string MessageToString(byte[] BufRead, int BufLenght)
        {
            return Encoding.UTF8.GetString(BufRead, 0, BufLenght);
        }
    }

    /// <summary>
    /// Owns one pipe server for one name and one client at a time, with the same framing as
    /// ClassClient: messages end in &lt;EOM&gt;, files are
    /// &lt;SOF&gt;command&lt;EOF&gt;body&lt;EOM&gt;.
    /// </summary>
    public class ClassServerPacket
    {
        public delegate void OnClientConnect_Handle(ClassServerPacket serverpacket);
        public delegate void OnClientDisconnect_Handle(ClassServerPacket serverpacket);
        public delegate void OnDataReceivedBytes_Handle(ClassServerPacket serverpacket, byte[] BufRead, int BufLenght);
        public delegate void OnEvent_Handle(string MessageText);
        public delegate void OnFileReceived_Handle(ClassServerPacket serverpacket, string filename);

        public event OnEvent_Handle OnEvent;                         // событие для задач пользователя при получении события рядом с событиями
        public event OnClientConnect_Handle OnClientConnect;         // событие для задач пользователя при подключении клиента к серверу
        public event OnFileReceived_Handle OnFileReceived;           // событие для задач пользователя при получении файла
        public event OnDataReceivedBytes_Handle OnDataReceivedBytes; // событие для задач пользователя при получении пакета от клиента
        public event OnClientDisconnect_Handle OnClientDisconnect;   // событие для задач пользователя при разрыве связи с клиентом

        public string Name = "";
        public NamedPipeServerStream Server = null;

        public MemoryStream MS;
        public byte[] dataBuffer = new byte[MAXBUF];
        /// <summary>
        /// Used for the read buffer and for the pipe's in and out buffer sizes, so up to 1,000,000
        /// bytes can arrive in one read.
        /// </summary>
        public const int MAXBUF = 1000000;

        /// <summary>
        /// Milliseconds each write waits for its callback, 60000 by default.
        /// </summary>
        public int _TimeStampSend;

        public int TimeStampSend
        {
            get { return _TimeStampSend; }
            set { _TimeStampSend = value; }
        }

        private int LenghtEOM = 5;

        /// <summary>
        /// Reset before and set after every write, pairing each BeginWrite with its own wait.
        /// </summary>
        private ManualResetEvent TimeoutSend = new ManualResetEvent(false);

        public ClassServerPacket(string name)
        {
            Name = name;
            _TimeStampSend = 60000;
        }
        /// <summary>
        /// Discards any old buffer and pipe, creates new ones and starts waiting for a client.
        /// ClassServer calls it on add and after every disconnect; a failure is reported through
        /// OnEvent and not retried.
        /// </summary>
        internal void StartServer()
        {
            try
            {
                if (MS != null)
                {
                    MS.Close();
                    MS.Dispose();
                    MS = null;
                }
                if (Server != null)
                {
                    Server.Close();
                    Server.Dispose();
                    Server = null;
                }
                MS = new MemoryStream();
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    // Установка доступа только для текущего пользователя
                    PipeSecurity ps = new PipeSecurity();
                    SecurityIdentifier sid = WindowsIdentity.GetCurrent().User;
                    PipeAccessRule par = new PipeAccessRule(sid, PipeAccessRights.ReadWrite, AccessControlType.Allow);
                    ps.AddAccessRule(par);
                    // maxNumberOfServerInstances is 1, so this name has one pipe instance, and
                    // another client can connect only after StartServer runs again.
                    Server = new NamedPipeServerStream(Name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, MAXBUF, MAXBUF,ps);
                }
                else // Mono takes no PipeSecurity outside Windows
                    Server = new NamedPipeServerStream(Name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, MAXBUF, MAXBUF);
                // Returns at once; _OnClientConnect runs when a client arrives.
                Server.BeginWaitForConnection(new AsyncCallback(_OnClientConnect), null);
            }
            catch (Exception e)
            {
                if (OnEvent != null)
                    OnEvent(e.ToString());
            }

        }
        /// <summary>
        /// Completes the connection, raises OnClientConnect and only then starts reading.
        /// </summary>
        private void _OnClientConnect(IAsyncResult ar)
        {
            try
            {
                Server.EndWaitForConnection(ar);
                if (OnClientConnect != null)
                    OnClientConnect(this);
                WaitForData();
            }
            catch (Exception e)
            {
                // If StopServer has already closed the packet, Server is null and
                // EndWaitForConnection throws; the packet is no longer listed, so the disconnect
                // below leads to no restart.
                if (Server != null)
                    Server.Close();
                // Сервер перезапускается, как после разрыва связи
                DisconnectThisClient();
                if (OnEvent != null)
                    OnEvent(e.ToString());
            }
        }
        /// <summary>
        /// One read into dataBuffer at a time, with _OnDataReceived re-arming it as its last step.
        /// A BeginRead failure is only reported, leaving the packet with no read and no restart.
        /// </summary>
        private void WaitForData()
        {
            try
            {
                Server.BeginRead(dataBuffer, 0, dataBuffer.Length, new AsyncCallback(_OnDataReceived), null);
            }
            catch (Exception e)
            {
                if (OnEvent != null)
                    OnEvent(e.ToString());
            }
        }
        /// <summary>
        /// Handles one completed read as ClassClient does, but reports closed pipes and errors
        /// through DisconnectThisClient, which leads ClassServer to restart the pipe.
        /// </summary>
        private void _OnDataReceived(IAsyncResult ar)
        {
            try
            {
                bool isEndOfMessage;
                int bytesRead = Server.EndRead(ar);
                // Zero bytes means the client closed its end.
                if (bytesRead == 0)
                {
                    // нулевой пакет=признак разрыва
                    DisconnectThisClient();
                    return;
                }
                if (bytesRead > 0)
                {
                    // Appends, because every earlier marker search that missed left Position at
                    // the end.
                    MS.Write(dataBuffer, 0, bytesRead);
                    isEndOfMessage = IsEOM(MS);
                    if (isEndOfMessage == true)
                    {
                        byte[] BufRead = MS.ToArray();
                        long PosStart = BufRead.Length;
                        // Two empty strings mean no complete <SOF>…<EOF> header, so the batch is
                        // treated as messages.
                        string[] filename = IsSendedFile(MS);
                        if (filename[0].Length > 0)
                        {
                            // The file event comes first with the temp path, then the command text
                            // as an ordinary data event.
                            if (OnFileReceived != null)
                                OnFileReceived(this, filename[0]);
                            byte[] filenamebytes = Encoding.UTF8.GetBytes(filename[1]);
                            if (OnDataReceivedBytes != null)
                                OnDataReceivedBytes(this, filenamebytes, filenamebytes.Length);
                        }
                        else
                        {
                            // Several messages may come in one read; a part after the last <EOM> waits for the rest.
                            PosStart = 0;
                            long PosEOM;
                            while ((PosEOM = GetIndexStart(MS, PosStart, "<EOM>")) >= 0)
                            {
                                // Example: "a<EOM>bc<EOM>d" is 14 bytes; deliveries are (from 0,
                                // length 1) for a and (from 6, length 2) for bc, and PosStart ends
                                // at 13, so d stays for the next read.
                                if (OnDataReceivedBytes != null)
                                    OnDataReceivedBytes(this, BufRead.Skip((int)PosStart).ToArray(), (int)(PosEOM - PosStart));
                                PosStart = PosEOM + LenghtEOM;
                            }
                        }
                        MS.Close();
                        MS.Dispose();
                        MS = new MemoryStream();
                        MS.Write(BufRead, (int)PosStart, BufRead.Length - (int)PosStart);
                        GC.Collect();
                    }
                }
                WaitForData();
            }
            catch (Exception e)
            {
                // Any exception, including one from a handler, stops reading and takes the
                // disconnect path; ClassServer then runs StartServer, which closes the current
                // connection and waits for a new one.
                DisconnectThisClient();

                if (OnEvent != null)
                    OnEvent(e.ToString());
            }
        }
        /// <summary>
        /// Example: a 30-byte batch with &lt;SOF&gt; at 0, a 6-byte command and &lt;EOF&gt; at 11
        /// gives PosEOF 16 and a body of 30 - 16 - 5 = 9 bytes, offsets 16 to 24.
        /// </summary>
        private string[] IsSendedFile(MemoryStream MS)
        {
            string[] res = new string[2];
            res[0] = "";
            res[1] = "";
            long PosSOF = GetIndexStart(MS, 0, "<SOF>");
            if (PosSOF < 0)
                return res;
            PosSOF += "<SOF>".Length;
            long PosEOF = GetIndexStart(MS, PosSOF, "<EOF>");
            if (PosEOF < 0)
                return res;
            MS.Seek(PosSOF, SeekOrigin.Begin);
            res[1] = Encoding.UTF8.GetString(MS.ToArray(), (int)PosSOF, (int)(PosEOF - PosSOF));
            // The temp file stays on disk; its path goes to OnFileReceived.
            res[0] = Path.GetTempFileName();
            PosEOF += "<EOF>".Length;
            FileStream fileStream = new FileStream(res[0], FileMode.Create);
            fileStream.Write(MS.ToArray(), (int)PosEOF, (int)(MS.Length - PosEOF - LenghtEOM));
            fileStream.Close();

            return res;
        }
        /// <summary>
        /// With fewer than 10 bytes the start clamps to 0; otherwise a marker is noticed only when
        /// it starts within the last 10 bytes of the buffered data.
        /// </summary>
        private bool IsEOM(MemoryStream memoryStream)
        {
            long PosSOM = GetIndexStart(memoryStream, memoryStream.Length - 10, "<EOM>");
            if (PosSOM == -1)
                return false;
            return true;
        }

        /// <summary>
        /// Возвращает позицию начала найденной строки или -1 если ничего не найдено
        /// </summary>
        /// <param name="memoryStream"></param>
        /// <param name="startindex"></param>
        /// <param name="text"></param>
        /// <returns>Возвращает позицию начала найденной строки или -1 если ничего не найдено</returns>
        private long GetIndexStart(MemoryStream memoryStream, long startindex, string text)
        {
            // Byte-wise search that leaves Position just past a match, or at the end after a miss.
            // Example: searching "x<EOM>" from 0 completes the match at Position 6 and returns 6 -
            // 5 = 1.
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            int count = 0;
            if (startindex < 0)
                startindex = 0;
            if (startindex >= memoryStream.Length)
                return -1;
            int ev;
            memoryStream.Seek(startindex, SeekOrigin.Begin);
            while (true)
            {
                ev = memoryStream.ReadByte();
                if (ev == -1)
                {
                    // строка не найдена
                    break;
                }
                else
                {
                    // On a mismatch, count restarts at 1 when this byte equals the marker's first
                    // byte, else at 0.
                    if (bytes[count] == (byte)ev)
                    {
                        // если искомый символ
                        count++;
                        if (count == bytes.Length)
                            return memoryStream.Position - bytes.Length;
                    }
                    else
                        count = (bytes[0] == (byte)ev) ? 1 : 0;
                }
            }
            return -1;
        }
        /// <summary>
        /// Only raises OnClientDisconnect; the pipe restart lives in ClassServer, so a packet used
        /// on its own stays down.
        /// </summary>
        private void DisconnectThisClient()
        {
            if (OnClientDisconnect != null)
                OnClientDisconnect(this);
        }

        public void Send(byte[] BufferSend)
        {
            Send(BufferSend, 0, BufferSend.Length);
        }
        public void Send(byte[] BufferSend, int IndStart)
        {
            Send(BufferSend, IndStart, BufferSend.Length - IndStart);
        }
        /// <summary>
        /// Frames the slice with &lt;EOM&gt; and blocks on one write. It does nothing when not
        /// connected, when the slice is empty, or on any exception. Example: an 8-byte buffer with
        /// IndStart 8 gives Lenght 0 and returns without writing.
        /// </summary>
        public void Send(byte[] BufferSend, int IndStart, int Lenght)
        {
            try
            {
                if (Server.IsConnected == false)
                    return;
                if (IndStart + Lenght > BufferSend.Length)
                    Lenght = BufferSend.Length - IndStart;
                if (Lenght <= 0)
                    return;

                BufferSend = AddEOM(BufferSend.Skip(IndStart).Take(Lenght).ToArray());
                Lenght = BufferSend.Length;

                TimeoutSend.Reset();
                Server.BeginWrite(BufferSend, 0, Lenght, new AsyncCallback(SendCallback), null);
                TimeoutSend.WaitOne(TimeStampSend, false);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Add to buffer "<EOM>" signature
        /// </summary>
        /// <param name="buffer"></param>
        /// <returns></returns>
        private byte[] AddEOM(byte[] buffer)
        {
            MemoryStream MS = new MemoryStream();
            MS.Write(buffer, 0, buffer.Length);
            byte[] EOM = Encoding.UTF8.GetBytes("<EOM>");
            MS.Write(EOM, 0, EOM.Length);
            byte[] res = MS.ToArray();
            MS.Close();
            return res;
        }
        /// <summary>
        /// finally releases the waiting sender even when EndWrite fails.
        /// </summary>
        private void SendCallback(IAsyncResult ar)
        {
            try
            {
                Server.EndWrite(ar);
            }
            catch
            {
            }
            finally
            {
                TimeoutSend.Set();
            }
        }
        public void Send(string MessageText)
        {
            byte[] BufferSend = Encoding.UTF8.GetBytes(MessageText);
            Send(BufferSend);
        }
        public string MessageToString(byte[] BufRead, int BufLenght)
        {
            return Encoding.UTF8.GetString(BufRead, 0, BufLenght);
        }
        public void SendFile(string filename, string command)
        {
            byte[] PreBuf = Encoding.UTF8.GetBytes(command);
            SendFile(filename, PreBuf);
        }
        /// <summary>
        /// Same stream layout and waits as ClassClient.SendFile, so ClassClient's receive side can
        /// cut out the command and the body.
        /// </summary>
        public void SendFile(string filename, byte[] prebuf)
        {
            FileStream fileStream = null;
            try
            {
                if (File.Exists(filename) == false)
                    return;
                if (Server.IsConnected == false)
                    return;
                byte[] SOF = Encoding.UTF8.GetBytes("<SOF>");
                byte[] EOF = Encoding.UTF8.GetBytes("<EOF>");
                byte[] EOM = Encoding.UTF8.GetBytes("<EOM>");
                TimeoutSend.Reset();
                Server.BeginWrite(SOF, 0, SOF.Length, new AsyncCallback(SendCallback), null);
                TimeoutSend.WaitOne(TimeStampSend, false);
                TimeoutSend.Reset();
                Server.BeginWrite(prebuf, 0, prebuf.Length, new AsyncCallback(SendCallback), null);
                TimeoutSend.WaitOne(TimeStampSend, false);
                TimeoutSend.Reset();
                Server.BeginWrite(EOF, 0, EOF.Length, new AsyncCallback(SendCallback), null);
                TimeoutSend.WaitOne(TimeStampSend, false);
                fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read);
                int nRead;
                byte[] BufRead = new byte[1000];
                while (true)
                {
                    nRead = fileStream.Read(BufRead, 0, 1000);
                    if (nRead == 0)
                        break;
                    TimeoutSend.Reset();
                    Server.BeginWrite(BufRead, 0, nRead, new AsyncCallback(SendCallback), null);
                    // On a piece timeout the loop stops early, but <EOM> is still written.
                    if (TimeoutSend.WaitOne(TimeStampSend, false) == false)
                        break;
                }
                TimeoutSend.Reset();
                Server.BeginWrite(EOM, 0, EOM.Length, new AsyncCallback(SendCallback), null);
                TimeoutSend.WaitOne(TimeStampSend, false);
                fileStream.Close();
            }
            catch
            {
                if (fileStream != null)
                    fileStream.Close();
            }
        }

        /// <summary>
        /// Disposes buffer and pipe and clears both fields without raising events; StopServer calls
        /// it after the packet has left the list.
        /// </summary>
        internal void Close()
        {
            if (MS != null)
            {
                MS.Close();
                MS.Dispose();
                MS = null;
            }
            if (Server != null)
            {
                Server.Close();
                Server.Dispose();
                Server = null;
            }
        }

    }
}
