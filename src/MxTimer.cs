/*
 * Wraps a System.Threading.Timer that calls onTimer on each tick, optionally for a limited
 * lifespan in milliseconds. Start copies lifeSpan into countDown and arms the timer with delay and
 * period. With lifeSpan other than -1, each tick lowers countDown by period, and the tick that
 * finds it at or below zero stops the timer and calls onCountDownEnd.
 */
using System;
using System.Threading;

namespace Cytanor.Com
{
    public class MxTimer : IDisposable
    {
        private Timer m_timer = null;
        
        public OnTimerCallback onTimer { get; set; }
        public OnTimerCallback onCountDownEnd { get;  set;}
        public object stateObject { get; set; }
        public int delay { get; set; }
        public int period { get; set; }
        public int lifeSpan { get; set; }
        public int countDown { get; set; }

        /// <summary>
        /// Converts the milliseconds left to seconds, e.g. a countDown of 2500 gives 2.5.
        /// </summary>
        public float secondLeft
        {
            get { return this.countDown / 1000.0f; }
        }

        public bool isStart { get; private set; }
        public bool isStop
        {
            get { return !this.isStart; }
        }

        private void TimerEvent(object obj)
        {
            // Ticks already queued on the thread pool when Stop runs are ignored here.
            if (!this.isStart) return;

            if (this.lifeSpan == -1) //cdt == 'forever' or 'once'
            {
                if (this.onTimer != null) 
                    this.onTimer(this);
            }
            else
            {
                // Example with lifeSpan 3000 and period 1000: onTimer runs with countDown at 3000,
                // 2000, 1000 and 0, and the tick at 0 then stops and ends the countdown.
                if (this.countDown >= 0)
                {
                    if (this.onTimer != null) 
                        this.onTimer(this);
                }
                
                if (this.countDown <= 0)
                {
                    this.Stop();
                    if (this.onCountDownEnd != null) 
                        this.onCountDownEnd(this);
                    return;
                }
                
                this.countDown -= this.period;
            }
        }

        public MxTimer()
        {
            // A delay of -1 is Timeout.Infinite, so Start leaves this timer unarmed until delay is
            // set.
            this.delay = -1;
            this.period = -1;
            this.lifeSpan = -1;
            this.m_timer = new Timer(TimerEvent);
        }

        public MxTimer(OnTimerCallback in_onTimer, int in_delay)
        {
            this.onTimer = in_onTimer;
            this.delay = in_delay;
            this.period = -1;
            this.lifeSpan = -1;
            this.m_timer = new Timer(TimerEvent);
        }

        public MxTimer(OnTimerCallback in_onTimer, int in_delay, int in_period)
        {
            this.onTimer = in_onTimer;
            this.delay = in_delay;
            this.period = in_period;
            this.lifeSpan = -1;
            this.m_timer = new Timer(TimerEvent);
        }

        public MxTimer(OnTimerCallback in_onTimer, int in_delay, int in_period, int in_lifeSpan)
        {
            this.onTimer = in_onTimer;
            this.delay = in_delay;
            this.period = in_period;
            this.lifeSpan = in_lifeSpan;
            this.m_timer = new Timer(TimerEvent);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (this.isStart == true) this.Stop();

            if (disposing && m_timer != null)
                this.m_timer.Dispose();
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        public delegate void OnTimerCallback(MxTimer timer);

        public void Start()
        {
            // Stopping first resets a running timer, so calling Start again restarts the countdown
            // from lifeSpan.
            this.Stop();

            this.countDown = this.lifeSpan;
            this.isStart = true;
            // A period of -1 fires only once after delay.
            this.m_timer.Change(delay, period);
        }

        public void Start(object in_stateObject)
        {
            this.stateObject = in_stateObject;
            this.Start();
        }

        public void Stop()
        {
            this.isStart = false;
            this.m_timer.Change(-1, -1);
            // After Stop, secondLeft reads 0.
            this.countDown = 0;
        }
    }
}
