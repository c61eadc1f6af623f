using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using log4net;

namespace LPRCore
{
    /// <summary>
    /// A unit the configuration creates by its xsi:type; runs each of its workers on its own
    /// thread until the module stops, and talks to other modules through named pins.
    /// </summary>
    public abstract class Module
    {
        public enum States
        {
            Stopped, Ready, Running, Stopping, Error
        }

        private readonly object iLock = new object();
        private List<Thread> iThreads = new List<Thread>();
        private Thread iStopper;
        private Dictionary<string, InputPin> iInputPins;
        private Dictionary<string, OutputPin> iOutputPins;

        private string iName;
        [XmlAttribute]
        public string Name
        {
            get { return iName; }
            set { iName = value; }
        }

        private volatile States iState = States.Stopped;
        public States State
        {
            get { return iState; }
        }

        /// <summary>
        /// True whenever the module is neither Ready nor Running, so worker loops end.
        /// </summary>
        public bool IsStopping
        {
            get { States s = iState; return s != States.Ready && s != States.Running; }
        }

        [XmlIgnore]
        public IDictionary<string, InputPin> InputPins
        {
            get { return iInputPins ?? (iInputPins = GetInputPins().ToDictionary(p => p.Key, p => p.Value)); }
        }

        [XmlIgnore]
        public IDictionary<string, OutputPin> OutputPins
        {
            get { return iOutputPins ?? (iOutputPins = GetOutputPins().ToDictionary(p => p.Key, p => p.Value)); }
        }

        protected virtual void Initialize()
        {
        }

        protected virtual void StopThreads()
        {
        }

        protected virtual void Shutdown()
        {
        }

        protected virtual IEnumerable<ThreadStart> GetWorkers()
        {
            yield break;
        }

        protected virtual IEnumerable<KeyValuePair<string, InputPin>> GetInputPins()
        {
            yield break;
        }

        protected virtual IEnumerable<KeyValuePair<string, OutputPin>> GetOutputPins()
        {
            yield break;
        }

        /// <summary>
        /// Ready, Initialize, one thread per worker, then Running. An exception from Initialize
        /// leaves the module in Error and is thrown on.
        /// </summary>
        public void Start()
        {
            lock (iLock)
            {
                iState = States.Ready;
                try
                {
                    Initialize();
                }
                catch
                {
                    iState = States.Error;
                    throw;
                }
                iThreads = GetWorkers().Select((w, i) => new Thread(() => RunWorker(w)) { Name = Name + "." + i, IsBackground = true }).ToList();
                foreach (var t in iThreads)
                {
                    t.Start();
                }
                iState = States.Running;
            }
        }

        /// <summary>
        /// Stopping, StopThreads, join the workers, Shutdown, Stopped; waits for a stop already
        /// under way.
        /// </summary>
        public void Stop()
        {
            Thread stopper = BeginStop(States.Stopped);
            if (stopper != null && stopper != Thread.CurrentThread)
            {
                stopper.Join();
            }
        }

        /// <summary>
        /// Stops the module from another thread, without logging; it ends in state Error.
        /// </summary>
        public void SilentHandleExceptionAsync()
        {
            BeginStop(States.Error);
        }

        /// <summary>
        /// False stops the module from another thread; true starts a stopped one.
        /// </summary>
        public void SetEnabled(bool enabled)
        {
            if (!enabled)
            {
                BeginStop(States.Stopped);
            }
            else if (iState == States.Stopped)
            {
                Start();
            }
        }

        /// <summary>
        /// Marks a ready or running module Stopping at once and leaves the joining and Shutdown
        /// to a new thread, which it returns (or the one of a stop already begun).
        /// </summary>
        internal Thread BeginStop(States final)
        {
            lock (iLock)
            {
                if (iState == States.Ready || iState == States.Running)
                {
                    iState = States.Stopping;
                    List<Thread> threads = iThreads;
                    iStopper = new Thread(() => Halt(threads, final)) { Name = Name + ".Stop", IsBackground = true };
                    iStopper.Start();
                }
                return iStopper;
            }
        }

        private void Halt(List<Thread> threads, States final)
        {
            try
            {
                StopThreads();
                foreach (var t in threads)
                {
                    t.Join();
                }
                Shutdown();
            }
            catch (Exception ex)
            {
                Log(ex.ToString(), EventTypeEnum.Error);
            }
            iState = final;
        }

        private void RunWorker(ThreadStart worker)
        {
            while (!IsStopping)
            {
                try
                {
                    worker();
                }
                catch (Exception ex)
                {
                    if (!IsStopping)
                    {
                        Log(ex.ToString(), EventTypeEnum.Error);
                        SilentHandleExceptionAsync();
                    }
                }
            }
        }

        protected void Sleep(int milliseconds)
        {
            Thread.Sleep(milliseconds);
        }

        /// <summary>
        /// Logs through log4net under the module's name; Event and Status go out as Info.
        /// </summary>
        public void Log(string message, EventTypeEnum level = EventTypeEnum.Information)
        {
            ILog log = LogManager.GetLogger(typeof(Module).Assembly, Name ?? GetType().Name);
            switch (level)
            {
                case EventTypeEnum.Debug: log.Debug(message); break;
                case EventTypeEnum.Warning: log.Warn(message); break;
                case EventTypeEnum.Error: log.Error(message); break;
                case EventTypeEnum.Fatal: log.Fatal(message); break;
                default: log.Info(message); break;
            }
        }
    }
}
