/*
 * Runs a console chat as a server or a client, chosen by the argument count and first word. Each
 * side attaches handlers that print events to the console, connects, and then sends every line
 * read from standard input until input ends, or, for the client, until the connection drops. It
 * then disconnects.
 */
using System;
using System.Net;
using System.Net.Sockets;
using ChatService;

namespace ChatExample
{
    /// <summary>
    /// A console chat on the library: ChatExample.exe server PORT NAME, or ChatExample.exe client HOST PORT NAME
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            string xLine;
            if (args.Length == 3 && args[0] == "server")
            {
                // Server arguments are port then name: ushort.Parse throws on a non-number or
                // anything outside 0–65535.
                Server xServer = new Server(args[2], ushort.Parse(args[1]));
                xServer.WhenNewConnection += u => Console.WriteLine(u.UserName + " joined");
                xServer.WhenUserRemoved += u => Console.WriteLine(u.UserName + " left");
                // Message handlers get a two-item array, sender name first and text second.
                xServer.WhenMessageReceived += m => Console.WriteLine(m[0] + ": " + m[1]);
                xServer.Connect();
                // Connect does not throw here when listening fails, so the flag is checked before
                // reading input.
                if (!xServer.Connected)
                {
                    Console.WriteLine("Could not listen on port " + args[1]);
                    return;
                }
                while ((xLine = Console.ReadLine()) != null)
                    xServer.SendMessage(xLine);
                xServer.Disconnect();
            }
            else if (args.Length == 4 && args[0] == "client")
            {
                // Picks the first IPv4 address the host name resolves to.
                IPAddress xHost = Array.Find(Dns.GetHostAddresses(args[1]), a => a.AddressFamily == AddressFamily.InterNetwork);
                Client xClient = new Client(xHost, int.Parse(args[2]), args[3]);
                xClient.WhenMessaged += m => Console.WriteLine(m[0] + ": " + m[1]);
                xClient.WhenDescripted += d => Console.WriteLine(d[0] + " (description): " + d[1]);
                xClient.WhenDisconnected += r => Console.WriteLine("Disconnected: " + r);
                xClient.Connect();
                // Connected is checked before each read, so a drop during a pending ReadLine ends
                // the loop only after that line is entered.
                while (xClient.Connected && (xLine = Console.ReadLine()) != null)
                    xClient.SendMessage(xLine);
                xClient.Disconnect();
            }
            else
                Console.WriteLine("Usage: ChatExample.exe server PORT NAME | ChatExample.exe client HOST PORT NAME");
        }
    }
}
