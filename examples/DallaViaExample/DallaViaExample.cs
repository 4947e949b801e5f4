using System.Diagnostics;
using CydaNia;

namespace DallaViaExample
{
    /// <summary>Writes one message at each DallaVia level. Run it with DALLAVIA=ON.</summary>
    public static class DallaViaExample
    {
        /// <summary>Write the three messages.</summary>
        public static void Main()
        {
            DallaVia.WriteLine(DallaVia.LogLevel.Customer, "Example started.");
            DallaVia.WriteLine(DallaVia.LogLevel.Support, "Settings read from the environment.");
            DallaVia.WriteLine(DallaVia.LogLevel.Engineering, "Example stopping.", TraceEventType.Warning, 101);
        }
    }
}
