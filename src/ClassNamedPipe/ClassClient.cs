/*
 * Connects to a named pipe server and exchanges framed messages and files over one duplex pipe.
 * ConnectToServer opens the pipe and starts an asynchronous read loop. WaitForData issues a read;
 * _OnDataReceived appends the bytes to MS and, once an <EOM> marker shows near the end, splits MS
 * into messages or writes a file to a temp path, keeps any unfinished tail and issues the next
 * read. Send appends <EOM>, while SendFile frames a file as <SOF>, a command, <EOF>, the bytes and
 * <EOM>. Each write blocks on TimeoutSend until its callback fires or TimeStampSend elapses.
 */
using System;
using System.Linq;
using System.Text;
using System.IO.Pipes;
using System.IO;
using System.Threading;

namespace ClassNamedPipe
{
    public class ClassClient
    {
        /// <summary>
        /// Set true only after the read loop is armed and the OnClientConnect handlers have
        /// returned. It is set false by a zero-byte read, a read error or DisconnectFromServer.
        /// </summary>
        public bool Connected;
        /// <summary>
        /// Milliseconds ConnectToServer waits for the server; 10000 unless changed.
        /// </summary>
        private int _TimeOutConnection;
        /// <summary>
        /// Milliseconds each write waits for its completion callback, 60000 by default; on timeout
        /// the send call returns while the write may still be pending.
        /// </summary>
        public int _TimeStampSend;

        public int TimeOutConnection
        {
            get { return _TimeOutConnection; }
            set { _TimeOutConnection = value; }
        }
        public int TimeStampSend
        {
            get { return _TimeStampSend; }
            set { _TimeStampSend = value; }
        }

        /// <summary>
        /// Collects received bytes across reads until an &lt;EOM&gt; marker arrives; after each
        /// complete batch it is replaced by a new stream holding only the unfinished tail.
        /// </summary>
        public MemoryStream MS;

        public delegate void OnClientConnect_Handle();
        public delegate void OnClientDisconnect_Handle();
        /// <summary>
        /// BufRead can be longer than the message: only its first BufLenght bytes belong to it,
        /// which is why MessageToString takes the length.
        /// </summary>
        public delegate void OnDataReceivedBytes_Handle(byte[] BufRead, int BufLenght);
        public delegate void OnEvent_Handle(string MessageText);
        public delegate void OnFileReceived_Handle(string filename);

        public event OnEvent_Handle OnEvent;                         // событие для задач пользователя при получении события рядом с событиями
        public event OnClientConnect_Handle OnClientConnect;         // событие для задач пользователя при подключении клиента к серверу
        public event OnDataReceivedBytes_Handle OnDataReceivedBytes; // событие для задач пользователя при получении пакета от клиента
        public event OnFileReceived_Handle OnFileReceived;           // событие для задач пользователя при получении файла от клиента
        public event OnClientDisconnect_Handle OnClientDisconnect;   // событие для задач пользователя при абортирующем клиенте

        public const int MAXBUF = 1024;

        public string ServerName = "";
        public string Name = "";
        public NamedPipeClientStream Client = null;
        /// <summary>
        /// Reset before each write and set by SendCallback, so every write waits for its own
        /// completion before the next one starts.
        /// </summary>
        private ManualResetEvent TimeoutSend = new ManualResetEvent(false);
        public byte[] dataBuffer = new byte[MAXBUF];

        /// <summary>
        /// Byte length of &lt;EOM&gt; in UTF-8, used to step past the marker and to cut it off the
        /// end of a received file.
        /// </summary>
        private int LenghtEOM = 5;

        public ClassClient()
        {
            _TimeOutConnection = 10000;
            _TimeStampSend = 60000;
            MS = new MemoryStream();
            Connected = false;
        }
        /// <summary>
        /// Returns true once the pipe is connected and reading has begun. It returns false on a
        /// connect timeout or any other exception, whose text goes to OnEvent. servername and name
        /// go straight to NamedPipeClientStream, where "." means the local machine.
        /// </summary>
        public bool ConnectToServer(string servername, string name)
        {
            try
            {
                if (Client != null)
                {
                    Client.Close();
                    Client.Dispose();
                    Client = null;
                }
                Connected = false;
                // A fresh buffer keeps bytes left from an earlier connection out of the new one.
                MS = new MemoryStream();
                Client = new NamedPipeClientStream(servername, name, PipeDirection.InOut, PipeOptions.Asynchronous);
                // Throws TimeoutException after _TimeOutConnection milliseconds, which the catch
                // turns into false.
                Client.Connect(_TimeOutConnection);
                if (Client.IsConnected == false)
                    return false;
                // Reading starts before OnClientConnect runs and before Connected is set, so
                // handlers still see Connected as false.
                WaitForData();
                if (OnClientConnect != null)
                    OnClientConnect();
                Connected = true;
                return true;
            }
            catch (Exception e)
            {
                if (Client != null)
                    Client.Close();
                if (OnEvent != null)
                    OnEvent(e.ToString());
                return false;
            }
        }
        public void DisconnectFromServer()
        {
            // MS is closed but not replaced; ConnectToServer creates a new one before reading
            // again.
            if (MS != null)
            {
                MS.Close();
                MS.Dispose();
            }
            if (Client != null)
            {
                Client.Close();
                Client.Dispose();
                Client = null;
            }
            Connected = false;
        }
        /// <summary>
        /// Arms one asynchronous read into dataBuffer, and _OnDataReceived calls back here as its
        /// last step, so reads on one pipe follow one another. If BeginRead throws, the loop stops
        /// with only an OnEvent report and no disconnect event.
        /// </summary>
        private void WaitForData()
        {
            try
            {
                Client.BeginRead(dataBuffer, 0, dataBuffer.Length, new AsyncCallback(_OnDataReceived), null);
            }
            catch (Exception e)
            {
                if (OnEvent != null)
                    OnEvent(e.ToString());
            }
        }
        /// <summary>
        /// Handles one completed read: appends the bytes to MS and, when a marker sits near the
        /// end, dispatches either one received file or every complete message in MS.
        /// </summary>
        private void _OnDataReceived(IAsyncResult asyn)
        {
            try
            {
                bool isEndOfMessage;
                int bytesRead = Client.EndRead(asyn);
                // A zero-byte read means the server closed its end; the read loop is not re-armed.
                if (bytesRead == 0)
                {
                    // нулевой пакет=признак разрыва
                    Connected = false;
                    if (OnClientDisconnect != null)
                        OnClientDisconnect();
                    return;
                }
                if (bytesRead > 0)
                {
                    MS.Write(dataBuffer, 0, bytesRead);
                    // Only the last bytes are checked; without a marker there the data waits in MS
                    // for the next read.
                    isEndOfMessage = IsEOM(MS);
                    if (isEndOfMessage == true)
                    {
                        byte[] BufRead = MS.ToArray();
                        // Starting at the full length means the file branch carries nothing over
                        // to the new buffer.
                        long PosStart = BufRead.Length;
                        // Returns two empty strings unless both <SOF> and <EOF> are present; when
                        // both are found, the batch is handled as a file.
                        string[] filename = IsSendedFile(MS);
                        if (filename[0].Length > 0)
                        {
                            if (OnFileReceived != null)
                                OnFileReceived(filename[0]);
                            // After the file event, the command text sent between <SOF> and <EOF>
                            // is passed on as data.
                            byte[] filenamebytes = Encoding.UTF8.GetBytes(filename[1]);
                            if (OnDataReceivedBytes != null)
                                OnDataReceivedBytes(filenamebytes, filenamebytes.Length);
                        }
                        else
                        {
                            // Several messages may come in one read; a part after the last <EOM> waits for the rest.
                            PosStart = 0;
                            long PosEOM;
                            while ((PosEOM = GetIndexStart(MS, PosStart, "<EOM>")) >= 0)
                            {
                                // The handler gets a copy of the batch from PosStart to its end,
                                // plus the message length. Example: "hi<EOM>yo<EOM>" gives (bytes
                                // from 0, 2) for hi, then (bytes from 7, 2) for yo, and PosStart
                                // ends at 14.
                                if (OnDataReceivedBytes != null)
                                    OnDataReceivedBytes(BufRead.Skip((int)PosStart).ToArray(), (int)(PosEOM - PosStart));
                                PosStart = PosEOM + LenghtEOM;
                            }
                        }
                        MS.Close();
                        MS = new MemoryStream();
                        // Keeps the bytes after the last marker. Example: "hi<EOM>yo" delivers hi,
                        // PosStart is 7, and the new MS starts with yo.
                        MS.Write(BufRead, (int)PosStart, BufRead.Length - (int)PosStart);
                        GC.Collect();
                    }
                }
                // Not reached after an exception, so an error ends the read loop.
                WaitForData();
            }
            catch (Exception e)
            {
                // Any exception here, including one thrown by an event handler, ends the read loop
                // and is reported as a disconnect.
                Connected = false;
                if (OnClientDisconnect != null)
                    OnClientDisconnect();
                if (OnEvent != null)
                    OnEvent(e.ToString());
            }
        }
        /// <summary>
        /// Looks for &lt;EOM&gt; starting 10 bytes before the end, clamped to 0 for shorter
        /// streams. Example: with 100 bytes buffered the search runs from offset 90, so a marker at
        /// 95 is found while one only at 40 is not.
        /// </summary>
        private bool IsEOM(MemoryStream memoryStream)
        {
            long PosSOM = GetIndexStart(memoryStream, memoryStream.Length - 10, "<EOM>");
            if (PosSOM == -1)
                return false;
            return true;
        }
        /// <summary>
        /// Parses a batch framed as &lt;SOF&gt;command&lt;EOF&gt;body&lt;EOM&gt;: [0] is a temp
        /// file path holding body, [1] is the command text. Example:
        /// "&lt;SOF&gt;cmd&lt;EOF&gt;DATA&lt;EOM&gt;" is 22 bytes; PosSOF becomes 5 and &lt;EOF&gt;
        /// is at 8, so [1] is cmd; PosEOF becomes 13, and 22 - 13 - 5 = 4 bytes, DATA, go to the
        /// file.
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
            // Path.GetTempFileName creates an empty file and returns its path; this class never
            // deletes it, and the OnFileReceived handler gets the path.
            res[0] = Path.GetTempFileName();
            PosEOF += "<EOF>".Length;
            FileStream fileStream = new FileStream(res[0], FileMode.Create);
            fileStream.Write(MS.ToArray(), (int)PosEOF, (int)(MS.Length - PosEOF - LenghtEOM));
            fileStream.Close();

            return res;
        }
        /// <summary>
        /// Returns the offset where the UTF-8 bytes of text first start at or after startindex, or
        /// -1. A negative start counts as 0, and a start at or past the end returns -1 without
        /// moving the stream. Example: in "ab&lt;EOM&gt;" the match completes when Position reaches
        /// 7, so it returns 7 - 5 = 2.
        /// </summary>
        private long GetIndexStart(MemoryStream memoryStream, long startindex, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            int count = 0;
            if (startindex < 0)
                startindex = 0;
            if (startindex >= memoryStream.Length)
                return -1;
            int ev;
            // Moves MS.Position; after a miss the loop reads to the end, which leaves Position at
            // Length so the next MS.Write in _OnDataReceived appends.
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
                    // count is how many marker bytes have matched so far; on a mismatch it
                    // restarts at 1 if this byte can begin the marker, else at 0.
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

        public void Send(byte[] BufferSend)
        {
            Send(BufferSend, 0, BufferSend.Length);
        }
        public void Send(byte[] BufferSend, int IndStart)
        {
            Send(BufferSend, IndStart, BufferSend.Length - IndStart);
        }
        /// <summary>
        /// Sends a slice of BufferSend followed by &lt;EOM&gt; in one write and blocks until it
        /// completes or TimeStampSend elapses. All exceptions are swallowed, including the one
        /// raised when no pipe has been opened yet.
        /// </summary>
        public void Send(byte[] BufferSend, int IndStart, int Lenght)
        {
            try
            {
                if (Client.IsConnected == false)
                    return;
                // Clamps an overlong slice to the buffer end. Example: 10 bytes, IndStart 4 and
                // Lenght 100 give Lenght 6, so 6 + 5 = 11 bytes go out. A zero length still sends
                // a bare <EOM>, which the receiver reports as an empty message.
                if (IndStart + Lenght > BufferSend.Length)
                    Lenght = BufferSend.Length - IndStart;
                if (Lenght < 0)
                    return;

                BufferSend = AddEOM(BufferSend.Skip(IndStart).Take(Lenght).ToArray());
                Lenght = BufferSend.Length;

                TimeoutSend.Reset();
                Client.BeginWrite(BufferSend, 0, Lenght, new AsyncCallback(SendCallback), null);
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
        /// Sets the event in finally, so a failed EndWrite releases the waiting sender at once
        /// instead of after the full timeout.
        /// </summary>
        private void SendCallback(IAsyncResult ar)
        {
            try
            {
                Client.EndWrite(ar);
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
        /// Writes &lt;SOF&gt;, prebuf, &lt;EOF&gt;, the file in 1000-byte pieces, then &lt;EOM&gt;,
        /// each as its own write with its own wait. Returns quietly when the file does not exist or
        /// the pipe is not connected.
        /// </summary>
        public void SendFile(string filename, byte[] prebuf)
        {
            FileStream fileStream = null;
            try
            {
                if (File.Exists(filename) == false)
                    return;
                if (Client.IsConnected == false)
                    return;
                byte[] SOF = Encoding.UTF8.GetBytes("<SOF>");
                byte[] EOF = Encoding.UTF8.GetBytes("<EOF>");
                byte[] EOM = Encoding.UTF8.GetBytes("<EOM>");
                TimeoutSend.Reset();
                Client.BeginWrite(SOF, 0, SOF.Length, new AsyncCallback(SendCallback), null);
                TimeoutSend.WaitOne(TimeStampSend, false);
                TimeoutSend.Reset();
                Client.BeginWrite(prebuf, 0, prebuf.Length, new AsyncCallback(SendCallback), null);
                TimeoutSend.WaitOne(TimeStampSend, false);
                TimeoutSend.Reset();
                Client.BeginWrite(EOF, 0, EOF.Length, new AsyncCallback(SendCallback), null);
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
                    Client.BeginWrite(BufRead, 0, nRead, new AsyncCallback(SendCallback), null);
                    // A piece that does not complete within TimeStampSend stops the file loop, but
                    // the closing <EOM> is still written.
                    if (TimeoutSend.WaitOne(TimeStampSend, false) == false)
                        break;
                }
                TimeoutSend.Reset();
                Client.BeginWrite(EOM, 0, EOM.Length, new AsyncCallback(SendCallback), null);
                TimeoutSend.WaitOne(TimeStampSend, false);
                fileStream.Close();
            }
            catch
            {
                if (fileStream != null)
                    fileStream.Close();
            }
        }

    }
}
