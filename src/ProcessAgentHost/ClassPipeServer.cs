/*
 * Wraps one ClassServer pipe so that callers exchange [messageId, message] pairs instead of raw
 * bytes. The constructor subscribes to the server's events, and StartServer must then be called to
 * fix PipeName and open the pipe; Send looks the pipe up by that name. Received bytes become text,
 * are parsed as a JSON string array and are raised through OnDataReceived.
 */
using System;
using ClassNamedPipe;
using Newtonsoft.Json;

namespace ProcessAgentHost
{
    /// <summary>
    /// One named pipe of ClassNamedPipe.ClassServer. Each message on it, both ways, is a JSON array
    /// of two strings: [messageId, message].
    /// </summary>
    public class ClassPipeServer
    {
        public delegate void OnDataReceived_Handle(string messageid, string message);

        public event OnDataReceived_Handle OnDataReceived;
        public event EventHandler OnClientConnect;
        public event EventHandler OnClientDisconnect;

        public bool Connected = false;
        string PipeName = "";
        ClassServer Server = new ClassServer();

        public ClassPipeServer()
        {
            Server.OnClientConnect += Server_OnClientConnect;
            Server.OnClientDisconnect += Server_OnClientDisconnect;
            Server.OnDataReceivedBytes += Server_OnDataReceivedBytes;
        }

        /// <summary>
        /// Listens on the pipe of that name; "" means the Client pipe, ProcessAgentHost.
        /// </summary>
        public void StartServer(string name)
        {
            // Null and empty both fall back to the default, so StartServer(null) and
            // StartServer("") open the same pipe.
            PipeName = string.IsNullOrEmpty(name) ? "ProcessAgentHost" : name;
            Server.AddServer(PipeName);
        }

        public void Send(string[] data)
        {
            // A call such as Send(new[] { "1", "{}" }) writes the text ["1","{}"].
            Server[PipeName].Send(JsonConvert.SerializeObject(data));
        }

        private void Server_OnClientConnect(ClassServerPacket serverpacket)
        {
            Connected = true;
            if (OnClientConnect != null)
                OnClientConnect(this, EventArgs.Empty);
        }
        private void Server_OnClientDisconnect(ClassServerPacket serverpacket)
        {
            Connected = false;
            if (OnClientDisconnect != null)
                OnClientDisconnect(this, EventArgs.Empty);
        }
        private void Server_OnDataReceivedBytes(ClassServerPacket serverpacket, byte[] BufRead, int BufLenght)
        {
            try
            {
                // Text that is not a JSON string array, or an array shorter than two, throws and
                // is dropped by the empty catch, so it raises no event; elements past the second
                // are ignored.
                string[] data = JsonConvert.DeserializeObject<string[]>(Server.MessageToString(BufRead, BufLenght));
                if (OnDataReceived != null)
                    OnDataReceived(data[0], data[1]);
            }
            catch { }
        }
    }
}
