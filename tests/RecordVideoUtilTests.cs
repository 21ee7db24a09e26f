/*
 * Checks RecordVideoUtil's static lifecycle in one test, since each step relies on state left by
 * the one before: StartRecording fails until Init runs, and fails again with an empty server
 * address. With a real address, start and stop succeed and GetConnStatus reads 0, then 1 after
 * DisConnect.
 */
using System;
using Xunit;

namespace Cytanor.Com.Tests
{
    public class RecordVideoUtilTests
    {
        [Fact]
        public void RecordingRunsThroughTheClientLibraryOnceInitialized()
        {
            RecordVideoUtil.enabled = true;
            Assert.Equal("RecordVideoUtil is not yet initialized.",
                Assert.Throws<Exception>(() => RecordVideoUtil.StartRecording("G1")).Message);

            RecordVideoUtil.Init("", "table1");
            Assert.StartsWith("Cannot Connect to Video Server",
                Assert.Throws<Exception>(() => RecordVideoUtil.StartRecording("G1")).Message);

            RecordVideoUtil.Init("rtmp://localhost/live", "table1");
            RecordVideoUtil.StartRecording("G1");
            RecordVideoUtil.StopRecording("G1");
            Assert.Equal(0, RecordVideoUtil.GetConnStatus());
            RecordVideoUtil.DisConnect();
            Assert.Equal(1, RecordVideoUtil.GetConnStatus());
        }
    }
}
