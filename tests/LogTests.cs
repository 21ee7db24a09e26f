/*
 * Checks that Log sends each line both to Console.Out and to handlers of Log.OnLog, with Error and
 * Exception lines tagged by their kind.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using Xunit;

namespace Cytanor.Com.Tests
{
    public class LogTests
    {
        [Fact]
        public void LinesReachTheConsoleAndTheLogEvent()
        {
            var lines = new ConcurrentQueue<string>();
            EventHandler<LogEventArgs> onLog = (s, e) => lines.Enqueue(e.message);
            var console = new StringWriter();
            var stdout = Console.Out;
            Log.OnLog += onLog;
            // Console.Out and the OnLog handler are process-wide, so the finally block restores
            // and unsubscribes them even if a Log call throws.
            Console.SetOut(console);
            try
            {
                Log.Print("dealt {0} cards", 4);
                Log.Error("table {0} closed", 7);
                // With no arguments the text is expected back as is, braces included.
                Log.Error("a ready {string}");
                Log.Exception(new InvalidOperationException("boom"));
                // DebugPrint is compiled only into callers that define DEBUG_PACKET; this file doesn't.
                Log.DebugPrint("log.test.debug");
            }
            finally
            {
                Console.SetOut(stdout);
                Log.OnLog -= onLog;
            }

            Assert.Contains("dealt 4 cards", lines);
            Assert.Contains("[Error] table 7 closed", lines);
            Assert.Contains("[Error] a ready {string}", lines);
            // Only the start is checked; the rest of an exception's text is left free.
            Assert.Contains(lines, l => l.StartsWith("[Exception] System.InvalidOperationException: boom"));
            Assert.DoesNotContain(lines, l => l.Contains("log.test.debug"));
            // The console receives each line followed by Environment.NewLine.
            Assert.Contains("dealt 4 cards" + Environment.NewLine, console.ToString());
            Assert.Contains("[Error] table 7 closed" + Environment.NewLine, console.ToString());
        }
    }
}
