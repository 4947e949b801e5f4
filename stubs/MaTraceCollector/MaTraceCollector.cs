//---------------------------------------------------------------------------------------------------
//
// MaTraceCollector
//
// A stand-in for the central MA-Trace collation process, which can't be had here. It binds UDP on
// the port that DALLAVIAAPPPORT names (59165 when unset) and prints each datagram it receives as
// one line of ASCII text, until it is stopped.
//---------------------------------------------------------------------------------------------------
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace CydaNia
{
    public static class MaTraceCollector
    {
        /// <summary>Receive and print datagrams until the process is stopped.</summary>
        public static void Main()
        {
            string port = Environment.GetEnvironmentVariable("DALLAVIAAPPPORT");
            if (string.IsNullOrEmpty(port))
            {
                port = "59165";
            }

            UdpClient server = new UdpClient(Convert.ToInt32(port));
            IPEndPoint sender = null;
            while (true)
            {
                Console.WriteLine(Encoding.ASCII.GetString(server.Receive(ref sender)));
            }
        }
    }
}
