using System;
using System.Diagnostics;
using System.Windows.Forms;
using WMComms;

namespace SoftStarter
{
    /// <summary>
    /// Simulated motor of one starter: ramps the current on a start or stop, stepped by a
    /// WinForms timer so every change is raised on the host's message loop.
    /// </summary>
    public class StarterEngine
    {
        //********************************************************************
        //Constants
        //********************************************************************
        /// <summary>
        /// Trip code of a start still ramping when the locked-rotor time runs out.
        /// </summary>
        public const int StallTripCode = 1;
        /// <summary>
        /// Trip code of a trip ordered by the Trip command.
        /// </summary>
        public const int CommandTripCode = 2;
        /// <summary>
        /// Step of the ramps; short beside the 100 ms status poll, so each poll sees a new current.
        /// </summary>
        private const int StepIntervalMs = 50;

        //********************************************************************
        //Member Variables
        //********************************************************************
        private int address;
        private StarterStatus state = StarterStatus.Stopped;
        private int current;
        private int tripCode;
        private Timer stepTimer;
        /// <summary>
        /// Time since the running ramp began; ramps follow real time, since timer ticks can come
        /// late while the message loop is busy.
        /// </summary>
        private Stopwatch rampWatch = new Stopwatch();
        private int rampTimeMs;
        /// <summary>
        /// Current at the start of the ramp (stop ramp) or at its end (start ramp: the limit).
        /// </summary>
        private int rampCurrent;
        private int fla;
        private int lockedRotorTime;

        public event Action<StarterStatus> StarterStateChangeEvent;
        public event Action<int> StarterCurrentChangeEvent;

        public StarterEngine(int address)
        {
            this.address = address;
            stepTimer = new Timer();
            stepTimer.Interval = StepIntervalMs;
            stepTimer.Tick += new EventHandler(OnStepTmrTick);
        }

        public int TripCode
        {
            get
            {
                return tripCode;
            }
        }

        public void Start(int rampTimeMs, int fla, int currentLimit, int lockedRotorTime)
        {
            // A tripped starter must be reset first, and one already starting or running ignores
            // a second start.
            if (state == StarterStatus.Tripped || state == StarterStatus.Starting ||
                state == StarterStatus.Running)
            {
                return;
            }

            this.rampTimeMs = rampTimeMs;
            this.fla = fla;
            // currentLimit is a percentage of FLA: 350 ramps towards 3.5 x FLA.
            rampCurrent = fla * currentLimit / 100;
            this.lockedRotorTime = lockedRotorTime;

            SetState(StarterStatus.Starting);
            rampWatch.Restart();
            stepTimer.Start();
            Step();
        }

        public void Stop(int rampTimeMs)
        {
            if (state == StarterStatus.Stopped || state == StarterStatus.Tripped)
            {
                return;
            }

            // The stop ramp runs down from whatever current flows now, also part way up a start.
            this.rampTimeMs = rampTimeMs;
            rampCurrent = current;

            SetState(StarterStatus.Stopping);
            rampWatch.Restart();
            stepTimer.Start();
            Step();
        }

        public void ForceTrip(int tripCode)
        {
            if (tripCode == 0)
            {
                // 0 clears a trip; a starter that is not tripped keeps its state.
                if (state == StarterStatus.Tripped)
                {
                    this.tripCode = 0;
                    SetState(StarterStatus.Stopped);
                }
                return;
            }

            stepTimer.Stop();
            this.tripCode = tripCode;
            SetCurrent(0);
            SetState(StarterStatus.Tripped);
        }

        private void OnStepTmrTick(object sender, EventArgs e)
        {
            Step();
        }

        /// <summary>
        /// Moves the running ramp to the elapsed time and ends it when its time is up.
        /// </summary>
        private void Step()
        {
            long elapsed = rampWatch.ElapsedMilliseconds;

            if (state == StarterStatus.Starting)
            {
                if (elapsed >= rampTimeMs)
                {
                    stepTimer.Stop();
                    SetCurrent(fla);
                    SetState(StarterStatus.Running);
                }
                else if (elapsed >= lockedRotorTime)
                {
                    // The motor has not reached speed within the locked-rotor time: a stall.
                    ForceTrip(StallTripCode);
                }
                else
                {
                    SetCurrent((int)(rampCurrent * elapsed / rampTimeMs));
                }
            }
            else if (state == StarterStatus.Stopping)
            {
                if (elapsed >= rampTimeMs)
                {
                    stepTimer.Stop();
                    SetCurrent(0);
                    SetState(StarterStatus.Stopped);
                }
                else
                {
                    SetCurrent((int)(rampCurrent - rampCurrent * elapsed / rampTimeMs));
                }
            }
        }

        private void SetState(StarterStatus newState)
        {
            if (newState != state)
            {
                state = newState;
                Action<StarterStatus> handler = StarterStateChangeEvent;
                if (handler != null)
                {
                    handler(newState);
                }
            }
        }

        private void SetCurrent(int newCurrent)
        {
            if (newCurrent != current)
            {
                current = newCurrent;
                Action<int> handler = StarterCurrentChangeEvent;
                if (handler != null)
                {
                    handler(newCurrent);
                }
            }
        }
    }
}
