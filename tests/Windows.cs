using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Cytanor.Com.Tests
{
    /// <summary>
    /// Tests that show windows run one at a time.
    /// </summary>
    [CollectionDefinition("windows", DisableParallelization = true)]
    public class WindowsCollection
    {
    }

    public static class Windows
    {
        /// <summary>
        /// Runs the message loop of this thread until the condition holds or the time is up.
        /// </summary>
        public static bool PumpUntil(Func<bool> condition, int milliseconds = 5000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds) return false;
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return true;
        }
    }
}
