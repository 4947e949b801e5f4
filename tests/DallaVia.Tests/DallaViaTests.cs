/*
 * Checks what DallaVia sends over UDP by pointing it, through environment variables, at a
 * collector bound to a free loopback port, then reading each datagram back. Each test writes
 * through DallaVia or a DallaViaListener and compares the text after the timestamp, which carries
 * the level, event type, event id and upper-cased source name. The constructor must set the
 * variables before any write so that the datagram reaches this collector. Tests that expect
 * silence rely on a receive timeout raising SocketException.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace CydaNia.Tests
{
    /// <summary>
    /// Receives what DallaVia sends on a collector bound to loopback. DallaVia's listener and its
    /// set-up are static, one a process, so these tests stay in one class and run one at a time.
    /// </summary>
    public class DallaViaTests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which the constructor reads back into
        /// DALLAVIAAPPPORT.
        /// </summary>
        private readonly UdpClient collector = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));

        public DallaViaTests()
        {
            // A missing datagram then fails the test after five seconds instead of blocking
            // forever.
            collector.Client.ReceiveTimeout = 5000;
            Environment.SetEnvironmentVariable("DALLAVIA", "ON");
            Environment.SetEnvironmentVariable("DALLAVIAAPPHOSTNAME", "127.0.0.1");
            Environment.SetEnvironmentVariable("DALLAVIAAPPPORT", ((IPEndPoint)collector.Client.LocalEndPoint).Port.ToString());
        }

        public void Dispose()
        {
            collector.Close();
        }

        private static string Receive(UdpClient receiver)
        {
            IPEndPoint from = null;
            return Encoding.ASCII.GetString(receiver.Receive(ref from));
        }

        /// <summary>Receives one datagram, checks its timestamp and returns the rest.</summary>
        private string ReceiveMessage()
        {
            string datagram = Receive(collector);
            Assert.Matches(@"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d\.\d{3} ; ", datagram);
            // The timestamp prefix "yyyy-MM-ddTHH:mm:ss.fff ; " is 23 characters plus 3, so the
            // rest starts at 26.
            return datagram.Substring(26);
        }

        private void AssertNothingArrives()
        {
            // Half a second is enough to show that nothing was sent, and the timed-out receive
            // throws.
            collector.Client.ReceiveTimeout = 500;
            Assert.Throws<SocketException>(() => Receive(collector));
        }

        [Fact]
        public void WriteLine_SendsEachMessageAsOneDatagram()
        {
            DallaVia.WriteLine(DallaVia.LogLevel.Customer, "text");
            // With no source given, the name shows as DALLAVIA.TESTS, the event type defaults to
            // Information and the id to 0.
            Assert.Equal("DALLAVIA CUSTOMER Information: 0 : ; DALLAVIA.TESTS; text", ReceiveMessage());

            DallaVia.WriteLine(DallaVia.LogLevel.Support, "text", TraceEventType.Warning);
            Assert.Equal("DALLAVIA SUPPORT Warning: 0 : ; DALLAVIA.TESTS; text", ReceiveMessage());

            DallaVia.WriteLine(DallaVia.LogLevel.Engineering, "text", TraceEventType.Error, 42);
            Assert.Equal("DALLAVIA ENGINEERING Error: 42 : ; DALLAVIA.TESTS; text", ReceiveMessage());

            DallaVia.WriteLine("Other", DallaVia.LogLevel.Customer, "text", TraceEventType.Verbose, 7);
            Assert.Equal("DALLAVIA CUSTOMER Verbose: 7 : ; OTHER; text", ReceiveMessage());
        }

        [Fact]
        public void Listener_SendsNothingUntilDallaViaIsOn()
        {
            DallaViaListener listener = new DallaViaListener();
            Environment.SetEnvironmentVariable("DALLAVIA", null);

            listener.WriteLine("first");
            listener.WriteLine("second");

            AssertNothingArrives();
            // Mixed case "On" is still accepted as switched on.
            Environment.SetEnvironmentVariable("DALLAVIA", "On");
            Assert.True(listener.AttachToDallaViaQueue());
        }

        [Fact]
        public void WriteLine_WithoutTarget_SendsToLocalhostPort59165()
        {
            // This binds the default port itself, so the test fails if another process already
            // holds 59165.
            using (UdpClient defaultCollector = new UdpClient(new IPEndPoint(IPAddress.Loopback, 59165)))
            {
                defaultCollector.Client.ReceiveTimeout = 5000;
                Environment.SetEnvironmentVariable("DALLAVIAAPPHOSTNAME", null);
                Environment.SetEnvironmentVariable("DALLAVIAAPPPORT", null);

                DallaVia.WriteLine(DallaVia.LogLevel.Customer, "default");

                Assert.EndsWith("; DALLAVIA.TESTS; default", Receive(defaultCollector));
            }
        }

        [Fact]
        public void WriteLine_TooLongForOneDatagram_SendsItTruncated()
        {
            DallaVia.WriteLine(DallaVia.LogLevel.Customer, new string('x', 70000));

            string head = "DALLAVIA CUSTOMER Information: 0 : ; DALLAVIA.TESTS; ";
            // The head is 53 characters, so 513 - 26 - 53 = 434 x's survive, and with the
            // timestamp the datagram reaches 513 characters before the suffix.
            Assert.Equal(head + new string('x', 513 - 26 - head.Length) + " {Truncated...}", ReceiveMessage());
        }

        [Fact]
        public void WriteLine_EmptyMessage_ThrowsAndSendsNothing()
        {
            // Assert.Throws matches the exact type, so only a plain Exception passes.
            Exception e = Assert.Throws<Exception>(() => DallaVia.WriteLine(DallaVia.LogLevel.Customer, ""));

            Assert.Equal("Invalid parm traceMessage.", e.Message);
            AssertNothingArrives();
        }
    }
}
