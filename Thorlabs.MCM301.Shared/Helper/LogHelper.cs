using System;

namespace Thorlabs.MCM301.Shared.Helper
{
    public static class LogHelper
    {
        /// <summary>
        /// Writes one timestamped line for the device to the trace output.
        /// </summary>
        public static void Info(string serialNumber, string text)
        {
            System.Diagnostics.Trace.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{serialNumber}] {text}");
        }
    }
}
