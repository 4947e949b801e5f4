//---------------------------------------------------------------------------------------------------
//
// DallaVia
//
// The MA-Trace system captures log statements from CydaNia applications and sends them to a
// central collation process.
//
// Using the global environment var, DALLAVIA=ON, the DallaVia library will send log info to the
// central MA-Trace collation process. The target is read from the following environment vars,
// DALLAVIAAPPPORT      (Optional) the UDP port of the collation process, default 59165.
// DALLAVIAAPPHOSTNAME  (Optional) the host of the collation process, default localhost.
//
// NOTES;
// The DallaVia library records the names of the applications that are logging in the machine
// environment var DALLAVIAAPPS.
//---------------------------------------------------------------------------------------------------
using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Reflection;
using System.Security;
using System.Text;

namespace CydaNia
{
    public static class DallaVia
    {
        public static string DallaViaAppName;

        public enum LogLevel
        {
            Customer = 1024,
            Support = 2048,
            Engineering = 4096
        }

        private static bool LogRunning;

        // Define a custom trace source for each of our debug levels.
        private static readonly TraceSource customerLog = new TraceSource("DALLAVIA CUSTOMER", SourceLevels.All);
        private static readonly TraceSource supportLog = new TraceSource("DALLAVIA SUPPORT", SourceLevels.All);
        private static readonly TraceSource engineeringLog = new TraceSource("DALLAVIA ENGINEERING", SourceLevels.All);

        private static readonly DallaViaListener mtl = new DallaViaListener();


        /// <summary>Format, prepare and then write an outbound trace message.</summary>
        /// <param name="logLevel">The target DallaVia log level for this message.</param>
        /// <param name="traceMessage">The trace msg to send.</param>
        public static void WriteLine(LogLevel logLevel, string traceMessage)
        {
            // GetCallingAssembly must be read here, in the public overload, so that it names the
            // caller's assembly rather than this library's.
            string applicationName = Assembly.GetCallingAssembly().GetName().Name;

            WriteLine(applicationName, logLevel, traceMessage, TraceEventType.Information, 0);
        }

        /// <summary>Format, prepare and then write an outbound trace message.</summary>
        /// <param name="logLevel">The target DallaVia log level for this message.</param>
        /// <param name="traceMessage">The trace message.</param>
        /// <param name="logType">The DallaVia message type; verbose, information, warning, error.</param>
        public static void WriteLine(LogLevel logLevel, string traceMessage, TraceEventType logType)
        {
            string applicationName = Assembly.GetCallingAssembly().GetName().Name;

            WriteLine(applicationName, logLevel, traceMessage, logType, 0);
        }

        /// <summary>Format, prepare and then write an outbound trace message.</summary>
        /// <param name="logLevel">The target DallaVia log level for this message.</param>
        /// <param name="traceMessage">The trace message.</param>
        /// <param name="logType">The DallaVia message type; verbose, information, warning, error.</param>
        /// <param name="logMessageNumber">An optional unique id number for this trace message.</param>
        public static void WriteLine(LogLevel logLevel, string traceMessage,
                                     TraceEventType logType, int logMessageNumber)
        {
            string applicationName = Assembly.GetCallingAssembly().GetName().Name;
            WriteLine(applicationName, logLevel, traceMessage, logType, logMessageNumber);
        }

        /// <summary>Format, prepare and then write an outbound trace message.</summary>
        /// <param name="applicationName">The name of the application sending the trace message.</param>
        /// <param name="logLevel">The target DallaVia log level for this message.</param>
        /// <param name="traceMessage">The trace message.</param>
        /// <param name="logType">The DallaVia message type; verbose, information, warning, error.</param>
        /// <param name="logMessageNumber">An optional unique id number for this trace message.</param>
        public static void WriteLine(string applicationName, LogLevel logLevel,
                                     string traceMessage, TraceEventType logType,
                                     int logMessageNumber)
        {
            // Set-up runs on the first write of the process only. The three sources share one
            // listener, so all levels reach the same UDP sender. The check-then-set is locked on
            // that listener, so two first writes at once run it only once.
            lock (mtl)
            {
                if (!LogRunning)
                {
                    // Clear existing Trace Listeners
                    customerLog.Listeners.Clear();
                    supportLog.Listeners.Clear();
                    engineeringLog.Listeners.Clear();

                    // Add new Trace Listener(s)
                    customerLog.Listeners.Add(mtl);
                    supportLog.Listeners.Add(mtl);
                    engineeringLog.Listeners.Add(mtl);

                    // Running....
                    LogRunning = true;
                    // The first caller's name is kept for the whole process; later calls with another
                    // name do not change it.
                    DallaViaAppName = applicationName;
                    string strAppsRunning = Environment.GetEnvironmentVariable("DALLAVIAAPPS");

                    // Writing a Machine variable needs rights to change it; without them the app
                    // goes unlisted and the message is still sent.
                    try
                    {
                        if (strAppsRunning != null)
                        {
                            // The name is matched exactly against the ';'-separated names already listed.
                            if (Array.IndexOf(strAppsRunning.Split(';'), applicationName) < 0)
                            {
                                Environment.SetEnvironmentVariable("DALLAVIAAPPS", strAppsRunning + ";" + applicationName, EnvironmentVariableTarget.Machine);
                            }
                        }
                        else
                        {
                            // Only reached when the variable is absent, so the value is just the name.
                            Environment.SetEnvironmentVariable("DALLAVIAAPPS", strAppsRunning + applicationName, EnvironmentVariableTarget.Machine);
                        }
                    }
                    catch (SecurityException)
                    {
                    }
                }
            }
            // The check comes after set-up, so a first call with an empty message still registers
            // the app before throwing.
            if (string.IsNullOrEmpty(traceMessage))
            {
                throw new Exception("Invalid parm traceMessage.");
            }

            StringBuilder msg = new StringBuilder();
            if (!string.IsNullOrEmpty(applicationName))
            {
                msg.Append(" " + applicationName.ToUpper() + "; ");
            }
            msg.Append(traceMessage);

            // A level outside the three enum values is dropped without error.
            switch (logLevel)
            {
                case LogLevel.Customer:
                    customerLog.TraceEvent(logType, logMessageNumber, msg.ToString());
                    customerLog.Flush();
                    break;
                case LogLevel.Support:
                    supportLog.TraceEvent(logType, logMessageNumber, msg.ToString());
                    supportLog.Flush();
                    break;
                case LogLevel.Engineering:
                    engineeringLog.TraceEvent(logType, logMessageNumber, msg.ToString());
                    engineeringLog.Flush();
                    break;
            }
        }
    }

    public class DallaViaListener : TraceListener
    {
        private UdpClient client = null;

        private StringBuilder strMsgBuffer = new StringBuilder();

        /// <summary>
        /// Inits the UDPClient. Reads the DALLAVIA environment var to determine if tracing is switched on.
        /// </summary>
        /// <returns>True if tracing is switched on.</returns>
        public bool AttachToDallaViaQueue()
        {
            try
            {
                // DALLAVIA is read on every call until it is found on; the client is then created,
                // and from then on this returns true without rereading it.
                if (client == null)
                {
                    string strDallaViaState = Environment.GetEnvironmentVariable("DALLAVIA");
                    if (string.IsNullOrEmpty(strDallaViaState))
                    {
                        return false;
                    }

                    if (strDallaViaState.ToLower() != "on")
                    {
                        return false;
                    }

                    client = new UdpClient();
                    // Broadcast is enabled so the host can be a broadcast address. DontFragment
                    // makes large datagrams fail with a size error instead of being split.
                    client.EnableBroadcast = true;
                    client.DontFragment = true;
                }
                return true;
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Send the message to the host and port given by the DALLAVIAAPPHOSTNAME and DALLAVIAAPPPORT environment vars.
        /// </summary>
        /// <param name="traceMessage">The message to send.</param>
        private void Send(string traceMessage)
        {
            try
            {
                if (!AttachToDallaViaQueue())
                {
                    return;
                }

                string port;
                string hostname;

                try
                {
                    port = Environment.GetEnvironmentVariable("DALLAVIAAPPPORT");
                    if (string.IsNullOrEmpty(port))
                    {
                        // Used when the variable is unset. A non-numeric value makes
                        // Convert.ToInt32 throw a FormatException, which is not a SocketException
                        // and so leaves Send.
                        port = "59165";
                    }

                    hostname = Environment.GetEnvironmentVariable("DALLAVIAAPPHOSTNAME");
                    if (string.IsNullOrEmpty(hostname))
                    {
                        hostname = "localhost";
                    }
                }
                catch
                {
                    port = "59165";
                    hostname = "localhost";
                }

                // ASCII encoding turns any non-ASCII character into "?".
                byte[] bTraceMsg = Encoding.ASCII.GetBytes(traceMessage);
                client.Send(bTraceMsg, bTraceMsg.Length, hostname, Convert.ToInt32(port));
            }
            catch (SocketException e)
            {
                // WSAEMSGSIZE: the datagram exceeded the socket's limit, so the text is cut to its
                // first 513 characters plus a marker and sent once more; a message of 513
                // characters or fewer would make Remove throw here instead.
                if (e.SocketErrorCode == SocketError.MessageSize)
                {
                    traceMessage = traceMessage.Remove(513) + " {Truncated...}";
                    Send(traceMessage);
                }
            }
        }

        public override void Write(string sMessage)
        {
            lock (this)
            {
                // TraceSource calls Write for the header (source name, event type, id) before
                // WriteLine for the text; each piece ends with ";" so the collector can split the
                // fields.
                strMsgBuffer.Append(sMessage + ";");
            }
        }


        public override void WriteLine(string sMessage)
        {
            lock (this)
            {
                // The timestamp goes in front of whatever Write calls have already buffered, so
                // the sent line reads "time ; header; message". The buffer is emptied after each
                // send, even one that throws, so every line starts fresh.
                strMsgBuffer.Insert(0, DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff") + " ; ");
                strMsgBuffer.Append(sMessage);
                try
                {
                    Send(strMsgBuffer.ToString());
                }
                finally
                {
                    strMsgBuffer.Remove(0, strMsgBuffer.Length);
                }
            }
        }
    }
}
