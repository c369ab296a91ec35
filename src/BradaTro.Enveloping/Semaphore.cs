using System;
using System.Resources;
using System.Threading;
using System.Diagnostics;

namespace BradaTro.Enveloping
{
    #region "Semaphore class"
    /// <summary>
    /// Counting gate over one manual-reset event: _iInitialCount is the number of callers inside,
    /// and the event is reset only when that count passes _iMaxCount.
    /// </summary>
    class Semaphore
    {
			private const string	_cat="Semaphore";
        private bool _bDisposed = false;
        private int _iInitialCount = 0;
        private int _iMaxCount = 0;
        private ManualResetEvent _event = new ManualResetEvent(true);

        /// <summary>
        /// Semaphore: creates a semaphore object
        /// </summary>
        /// <param name="iMaxCount"> max count for the semaphore before go into blocking situation </param>
        /// <param name="iInitialCount"> initial count for the semaphore</param>
        public Semaphore(int iMaxCount, int iInitialCount)
        {
            // iInitialCount counts as callers already inside, so a value above iMaxCount makes the
            // first entrant block.
            _iInitialCount = iInitialCount;
            _iMaxCount = iMaxCount;
        }

        /// <summary>
        /// Semaphore: creates a semaphore object
        /// </summary>
        /// <param name="iMaxCount"> max count for the semaphore before go into blocking situation </param>
        public Semaphore(int iMaxCount)
        {
            _iInitialCount = 0;
            _iMaxCount = iMaxCount;
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~Semaphore()
        {
					Close();
        }

        /// <summary>
        /// release the object
        /// </summary>
        public void Close()
        {
            if (!_bDisposed)
            {
                _bDisposed = true;
                if (_event != null)
                {
                    // Set before closing lets any thread blocked in WaitOne wake instead of
                    // waiting on a closed handle.
                    _event.Set();
                    _event.Close();
                }
                GC.SuppressFinalize(this);
                _event = null;
            }
        }

        /// <summary>
        /// EnterSemaphore: entering a semaphore
        /// </summary>
        public void EnterSemaphore()
        {
            try
            {
                _event.WaitOne();
                // With iMaxCount 2, the third caller reads 3, resets the event and waits until a
                // leave drops the count to 2 or below.
                if (Interlocked.Increment(ref _iInitialCount) > _iMaxCount)
                {
                    _event.Reset();
                    if (Interlocked.CompareExchange(ref _iInitialCount, 0, 0) <= _iMaxCount)
                        _event.Set();
                    _event.WaitOne();
                }
            }
            catch (Exception e)
            {
								// Errors, including use after Close, are only traced; the caller
								// proceeds as if it had entered.
								Trace.WriteLine(string.Format("Semaphore: caught exception on enter[{0}]",e.Message),_cat);
        }
        }

        /// <summary>
        /// LeaveSemaphore: leaving a semaphore
        /// </summary>
        public void LeaveSemaphore()
        {
            try
            {
                // Any decrement at or under the cap sets the event, which wakes every waiter, not
                // just one.
                if (Interlocked.Decrement(ref _iInitialCount) <= _iMaxCount)
								{
                    _event.Set();
                }
            }
            catch (Exception e)
            {
								Trace.WriteLine(string.Format("Semaphore: caught exception on leave[{0}]",e.Message),_cat);
        }
    }
    }
    #endregion
}
