// Stand-in for the programs that use ProcessAgentHost's pipes, and the example of ClassNamedPipe.
// PipeClient.exe <pipe name>: connects to that pipe on this machine, sends each line of standard
// input as one message and prints each message it receives as one line.
using System;
using ClassNamedPipe;

namespace PipeClient
{
    static class Program
    {
        static void Main(string[] args)
        {
            ClassClient oClient = new ClassClient();
            oClient.OnDataReceivedBytes += (BufRead, BufLenght) => Console.WriteLine(oClient.MessageToString(BufRead, BufLenght));
            if (oClient.ConnectToServer(".", args[0]) == false)
            {
                Console.WriteLine("not connected");
                return;
            }
            Console.WriteLine("connected");
            string sLine;
            while ((sLine = Console.ReadLine()) != null)
                oClient.Send(sLine);
            oClient.DisconnectFromServer();
        }
    }
}
