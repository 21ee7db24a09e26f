using System;
using System.Collections;
using System.Threading;

namespace Cytanor.Com.Concurrent
{
	public class TS_OBJ<T> : IDisposable
    {
        public ReaderWriterLockSlim rw_lock;
        public T obj;

        public TS_OBJ( T in_obj, bool recursive = true )
        {
            // With recursion on, one thread can nest several handles on the same object, each
            // re-entering the lock.
            LockRecursionPolicy lrp = recursive ? LockRecursionPolicy.SupportsRecursion : LockRecursionPolicy.NoRecursion;
            rw_lock = new ReaderWriterLockSlim( lrp );
            this.obj = in_obj;
        }

        ~TS_OBJ()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only an explicit Dispose releases the lock; the finalizer path leaves it alone.
            if (disposing) {
                rw_lock.Dispose();
            }
        }
    }

	public class S_LOCK<T> : IDisposable
	{
		private TS_OBJ<T> m_tsObj { get; set; }

		public T obj
		{
			get
			{
				return m_tsObj.obj;
			}
			set
			{
				m_tsObj.rw_lock.EnterWriteLock();
				try
				{
					m_tsObj.obj = value;
				}
				finally
				{
					m_tsObj.rw_lock.ExitWriteLock();
				}
			}
		}

		public S_LOCK( TS_OBJ<T> in_lock )
		{
			m_tsObj = in_lock;
			// The upgradeable read lock lasts from here until Dispose, and must be released on the
			// thread that took it. Unlike a plain read lock, it lets the obj setter take the write
			// lock.
			m_tsObj.rw_lock.EnterUpgradeableReadLock();
		}

		~S_LOCK()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			// IsUpgradeableReadLockHeld is per thread, so this guard makes a second Dispose a no-op
			// instead of throwing on an unheld lock.
			if (m_tsObj != null && m_tsObj.rw_lock.IsUpgradeableReadLockHeld)
			{
				m_tsObj.rw_lock.ExitUpgradeableReadLock();
			}
		}
	}

    /// <summary>
    /// This clas is an enumerator which hold a read lock for the duration 
    /// of the enumeration. It can be used within a C# foreach block to provide
    /// thread safety.
    /// </summary>
    public class TSEnumerator : IEnumerator, IDisposable
    {
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public bool MoveNext()
        {
            return m_enumerator.MoveNext();
        }

        public void Reset()
        {
            m_enumerator.Reset();
        }

        object IEnumerator.Current
        {
            get
            {
                return m_enumerator.Current;
            }
        }

        protected IEnumerator m_enumerator { get; set; }
        protected ReaderWriterLockSlim m_lock { get; set; }

        public TSEnumerator(IEnumerable enumerable, ref ReaderWriterLockSlim readWriterLockSlim)
        {
            m_enumerator = enumerable.GetEnumerator();
            m_lock = readWriterLockSlim;
            // Held until Dispose; MoveNext and Reset do not release it.
            m_lock.EnterReadLock();
        }

        ~TSEnumerator()
        {
            Dispose(false);
        }

        protected void Dispose(bool disposing)
        {
            if (m_lock.IsReadLockHeld)
            {
                m_lock.ExitReadLock();
            }
        }
    }
}
