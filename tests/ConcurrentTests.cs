/*
 * Checks how TS_OBJ locking works. TSEnumerator holds the object's read lock while enumerating and
 * frees it on dispose. An S_LOCK handle writes its value back to the shared object and releases
 * the lock when disposed.
 */
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Cytanor.Com.Concurrent;
using Xunit;

namespace Cytanor.Com.Tests
{
    public class ConcurrentTests
    {
        /// <summary>
        /// Tries the write lock with no wait from a new thread, since ReaderWriterLockSlim tracks
        /// locks per thread and the test thread may itself hold the read lock.
        /// </summary>
        static bool WriterGetsIn(ReaderWriterLockSlim rwLock)
        {
            bool got = false;
            var writer = new Thread(() =>
            {
                got = rwLock.TryEnterWriteLock(0);
                if (got) rwLock.ExitWriteLock();
            });
            writer.Start();
            writer.Join();
            return got;
        }

        [Fact]
        public void EnumeratesUnderTheReadLock()
        {
            using (var ts = new TS_OBJ<List<int>>(new List<int> { 1, 2, 3 }))
            {
                var seen = new List<int>();
                using (var enumerator = new TSEnumerator(ts.obj, ref ts.rw_lock))
                    while (enumerator.MoveNext())
                    {
                        seen.Add((int)((IEnumerator)enumerator).Current);
                        Assert.False(WriterGetsIn(ts.rw_lock), "a writer got in during enumeration");
                    }
                Assert.Equal(ts.obj, seen);

                // Once the enumerator is disposed, a writer gets in at once.
                Assert.True(WriterGetsIn(ts.rw_lock));
                using (var l = new S_LOCK<List<int>>(ts)) Assert.Equal(3, l.obj.Count);
            }
        }

        [Fact]
        public void HandleSetsTheSharedObject()
        {
            using (var ts = new TS_OBJ<int>(1, recursive: false))
            {
                // The value is assigned through the handle, not to ts.obj, and the next assertion
                // checks that it reached the shared object.
                using (var l = new S_LOCK<int>(ts)) l.obj = 5;

                Assert.Equal(5, ts.obj);
                Assert.True(ts.rw_lock.TryEnterWriteLock(0), "the handle still holds the lock");
                ts.rw_lock.ExitWriteLock();
            }
        }
    }
}
