using Cytanor.Com.Concurrent;
using Xunit;

namespace Cytanor.Com.Tests
{
    public class ConcurrentTests
    {
        [Fact]
        public void HandleSetsTheSharedObject()
        {
            using (var ts = new TS_OBJ<int>(1, recursive: false))
            {
                using (var l = new S_LOCK<int>(ts)) l.obj = 5;

                Assert.Equal(5, ts.obj);
                Assert.True(ts.rw_lock.TryEnterWriteLock(0), "the handle still holds the lock");
                ts.rw_lock.ExitWriteLock();
            }
        }
    }
}
