/*
 * Generates a stream of simulated vehicle reads and alarms from one or more scripts, with a
 * simulated clock steered by each script's modifiers. One RunMain thread clones script items into
 * a bounded queue, prints a CSV status row each real second and advances the clock. JobCount Run
 * threads take items, count them, run that script's modifiers and invoke the Trigger and Plates
 * pins. Both sides share filecount, pending and the clock, which modifiers read back through
 * SimNow, TotalCount and the date properties. InitializeScript resets the clock, counts and
 * condition lists and then initializes the modifiers, so it must run before a script's items are
 * queued. When scripts run out, OnCompletion chooses between restarting, disabling the module and
 * shutting down.
 */
using LPRCore.Properties;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Serialization;

namespace LPRCore.Simulator.Devices
{

    [ModuleCategory("Simulation")]
    public class VehicleSimulator : Module
    {
        #region properties
        private List<Script> iScripts = new List<Script>();
        [Category("Simulation")]
        [Description("A list of simulation scripts to run.")]
        [XmlElement("Script", typeof(Script))]
        public List<Script> Scripts
        {
            get { return this.iScripts; }
            set { iScripts = value; }
        }

        /// <summary>
        /// Restart is the default: after the last non-repeating script, the first script starts
        /// again.
        /// </summary>
        private OnComplete iOnCompletion = OnComplete.Restart;
        [Category("Simulation")]
        [Description("What to do when the simulation script is compeleted.")]
        public OnComplete OnCompletion
        {
            get { return this.iOnCompletion; }
            set { iOnCompletion = value; }
        }

        /// <summary>
        /// ProcessorCount minus one, but at least 1; for example, 8 processors give 7 workers.
        /// </summary>
        private Int32 iJobCount = Math.Max(Environment.ProcessorCount - 1, 1);
        [Category("Simulation")]
        [Description("Number of parrellel threads to use. Defaults to ProcessorCount-1.")]
        public Int32 JobCount
        {
            get { return this.iJobCount; }
            set { iJobCount = value; }
        }

        private OutputPin Trigger = new OutputPin();
        private OutputPin Plates = new OutputPin();
        /// <summary>
        /// Trigger receives the class and speed of each read or alarm; Plates receives every item.
        /// </summary>
        protected override IEnumerable<KeyValuePair<String, OutputPin>> GetOutputPins()
        {
            yield return new KeyValuePair<String, OutputPin>("Trigger", this.Trigger);
            yield return new KeyValuePair<String, OutputPin>("Plates", this.Plates);
        }

        #endregion

        #region thread management
        protected override IEnumerable<ThreadStart> GetWorkers()
        {
            // JobCount copies of Run consume the queue, plus one RunMain that fills it and drives
            // the clock.
            return Enumerable.Range(1, iJobCount).Select(i => new ThreadStart(this.Run)).Concat(new ThreadStart[] { new ThreadStart(RunMain) });
        }

        private BlockingCollection<Tuple<Script, IDableObject>> outputQueue = null;
        // Items added to the queue and not yet through their modifiers and pins.
        private int pending;

        protected override void Initialize()
        {
            // Bounded to twice the worker count (7 workers give 14 slots), so RunMain blocks in
            // Add when the workers fall that far behind.
            outputQueue = new BlockingCollection<Tuple<Script, IDableObject>>(JobCount * 2);
            pending = 0;
            if (iScripts.Count == 0) { throw new InvalidOperationException("Must have a least one script."); }
        }

        private Int64 filecount = 0;
        private DateTime realStartDate;
        private DateTime simStartDate;
        private DateTime simEndDate;
        private DateTime simNowSecond;
        /// <summary>
        /// Predicates registered by rate modifiers for the current script. The per-second clock
        /// step needs every minimum to hold, while any single maximum that holds takes an extra
        /// step.
        /// </summary>
        List<Func<bool>> minimumsReached;
        List<Func<bool>> maximumsReached;

        /// <summary>
        /// Runs for the first script and each time RunMain moves to another script. Dates and
        /// condition lists are reset before the modifiers' Initialize, so each modifier sees
        /// defaults it can override or add to. simNowSecond is set after them so that a changed
        /// SimStartDate takes effect.
        /// </summary>
        private void InitializeScript(Script s)
        {
            realStartDate = DateTime.Now;
            simStartDate = realStartDate;
            simEndDate = DateTime.MaxValue; 
            minimumsReached = new List<Func<bool>>();
            maximumsReached = new List<Func<bool>>();
            foreach (var m in s.Modifiers) { m.Initialize(this); }
            simNowSecond = simStartDate.AddSeconds(1);
            // The count restarts per script, so rate conditions measure from this script's start.
            Interlocked.Exchange(ref filecount, 0);
        }

        protected override void StopThreads()
        {
            // Workers keep taking what is queued; once the queue is empty, Take throws
            // InvalidOperationException, which ends each Run loop.
            outputQueue.CompleteAdding();
        }
        #endregion

        #region main 
        private void WriteSimLog(String Message)
        {
            Log(String.Format("Simulation log: {0:MM/dd/yyyy HH:mm}: {1}", this.SimNow, Message), EventTypeEnum.Information);
        }

        /// <summary>
        /// Each thread lazily gets its own Random, seeded from a shared generator under a lock,
        /// because a Random instance does not support concurrent use.
        /// </summary>
        [ThreadStatic]
        private static Random rand = null;
        private static Random randseeder = new Random();
        public static Random GetRandom()
        {
            if (rand == null)
            {
                lock (randseeder)
                {
                    rand = new Random(randseeder.Next());
                }
            }
            return rand;
        }

        /// <summary>
        /// Moves only in whole-second steps, and only on the RunMain thread.
        /// </summary>
        public DateTime SimNow
        {
            get
            {
                return simNowSecond;
            }
        }
        [XmlIgnore]
        public DateTime SimStartDate
        {
            get { return this.simStartDate; }
            set { this.simStartDate = value; }
        }
        [XmlIgnore]
        public DateTime SimEndDate
        {
            get { return this.simEndDate; }
            set { this.simEndDate = value; }
        }
        public DateTime RealStartDate
        {
            get
            {
                return realStartDate;
            }
        }
        public Int64 TotalCount
        {
            get
            {
                return Interlocked.Read(ref filecount);
            }
        }
        public double SimCount
        {
            get
            {
                // simNowSecond starts one second after simStartDate and only moves forward, so the
                // divisor is at least 1.
                return filecount / (simNowSecond - simStartDate).TotalSeconds;
            }
        }
        public double RealCount
        {
            get
            {
                return filecount / (DateTime.Now - realStartDate).TotalSeconds;
            }
        }

        /// <summary>
        /// Both lists are created by InitializeScript, so these calls work only from a modifier's
        /// Initialize onward.
        /// </summary>
        public void AddMinCaptureCondition(Func<bool> func)
        {
            minimumsReached.Add(func);
        }

        public void AddMaxCaptureCondition(Func<bool> func)
        {
            maximumsReached.Add(func);
        }

        public void RunMain()
        {
            try
            {
                WriteSimLog("Simulation started.");

                int scriptindex = 0;
                InitializeScript(iScripts[scriptindex]);

                int index = 0;

                // The count at the previous report, used for the per-second capture-rate column.
                long previousCount = 0;
                Console.WriteLine("Real Date,Capture Date,Avg Capture Rate (items / sim second),Avg Write Rate (items / real second),Capture Rate");
                // Each outer pass covers one real second: a status row, then queue filling until
                // that second is over, then at most one minimum-gated clock step.
                while (!IsStopping)
                {
                    DateTime r1 = DateTime.Now;

                    long capcount = Interlocked.Read(ref filecount);
                    Console.WriteLine($"{r1:o},{simNowSecond:o},{SimCount:0.000},{RealCount:0.000},{capcount-previousCount:0}");
                    previousCount = capcount;
                    var r2 = r1 + TimeSpan.FromSeconds(1);
                    while (!IsStopping && r2 > DateTime.Now)
                    {
                        // Tops the queue up to full once per pass, so workers that keep up do
                        // not hold the clock still; Add may still block if workers fall behind.
                        for (int room = outputQueue.BoundedCapacity - outputQueue.Count; room > 0; room--)
                        {
                            // The current script's items are used up. A repeating script just
                            // wraps to index 0 without re-initializing. Otherwise the next script
                            // starts with a fresh clock, counts and modifiers. Past the last
                            // script, Restart returns to the first, and any other setting ends the
                            // run through EndOfStreamException.
                            if (index >= iScripts[scriptindex].Items.Count)
                            {
                                if (!iScripts[scriptindex].RepeatItems)
                                {
                                    scriptindex++;
                                    if (scriptindex >= iScripts.Count)
                                    {
                                        if (this.OnCompletion == OnComplete.Restart) {
                                            scriptindex = 0;
                                        } else
                                        {
                                            throw new EndOfStreamException();
                                        }
                                        
                                    }
                                    InitializeScript(iScripts[scriptindex]);
                                }
                                index = 0;
                            }
                            // Clones the template so modifiers change a copy. Pairing it with its
                            // script lets the worker run that script's modifiers even after
                            // RunMain has moved on.
                            var item = iScripts[scriptindex].Items[index++].Clone() as IDableObject;
                            // Incremented before Add, so pending is never below the number of
                            // items in the queue.
                            Interlocked.Increment(ref pending);
                            outputQueue.Add(new Tuple<Script, IDableObject>(iScripts[scriptindex], item));
                        }

                        // Once the count has reached a maximum's target, the clock moves on a
                        // second, so later items get later times instead of exceeding the rate.
                        // This can happen on every inner pass, about once per millisecond.
                        if (maximumsReached.Any(f => f()))
                        {
                            this.simNowSecond += TimeSpan.FromSeconds(1);
                        }
                        Thread.Sleep(1);
                    }

                    // All is true for an empty list, so with no minimums the clock advances one
                    // simulated second per real second. A registered minimum holds the clock back
                    // until enough items have been counted.
                    if (minimumsReached.All(f => f()))
                    {
                        this.simNowSecond += TimeSpan.FromSeconds(1);
                    }
                    
                }

                if (!IsStopping) { System.Threading.SpinWait.SpinUntil(() => outputQueue.IsCompleted); }
                WriteSimLog("Simulation finished.");
            }
            catch (EndOfStreamException)
            {
                // The workers take what is still queued, and take it through its modifiers and
                // pins, before the simulation counts as finished.
                outputQueue.CompleteAdding();
                // Stopping the module also ends this wait.
                System.Threading.SpinWait.SpinUntil(() => pending == 0 || IsStopping);
                WriteSimLog("Simulation finished.");
            }
            catch (TargetInvocationException tie)
            {
                // Logs the inner exception, which carries the underlying cause.
                WriteSimLog("Simulation interrupted by exception: " + tie.InnerException.GetType().Name + " " + tie.InnerException.Message);
                
                SilentHandleExceptionAsync();
                return;
            }
            catch (Exception ex)
            {
                WriteSimLog("Simulation interrupted by exception: " + ex.GetType().Name + " " +  ex.Message);
                SilentHandleExceptionAsync();
                return;
            }

            // Reached only after a normal finish, because the other catch blocks return before
            // this point.
            if (OnCompletion == OnComplete.Shutdown) { Service.MainInstance.StopSystemAsync(); }

            if (OnCompletion == OnComplete.Wait) { this.SetEnabled(false); }

        }

        public void Run()
        {
        
            while (!IsStopping)
            {
                try
                {
                    Tuple<Script, IDableObject> input = null;
                    try
                    {
                        // Blocks until an item arrives. After CompleteAdding, once the queue is
                        // empty, it throws and this worker ends.
                        input = outputQueue.Take();
                    }
                    catch (InvalidOperationException) { break; }

                    // Counted before the modifiers run, so a write-rate modifier's test already
                    // includes this item.
                    Interlocked.Increment(ref filecount);

                    // Each output item, and each of its overview images below, gets a fresh ID.
                    input.Item2.ID = Guid.NewGuid();

                    foreach (var m in input.Item1.Modifiers)
                    {
                        m.Process(input.Item2);
                    }

                    //do plate and trigger
                    if ((input.Item2 is Read) || (input.Item2 is Alarm))
                    {
                        Read item = (input.Item2 as Read) ?? (input.Item2 as Alarm).Read;
                        if (item.OverviewImages != null) foreach (var i in item.OverviewImages) { i.ID = Guid.NewGuid(); }
                        // Speed is passed as an int, or -1 when the read has none.
                        Trigger.Invoke(true, item.Class, (item.Speed != null) ? (int)item.Speed.Value : -1);
                    }
                    Plates.Invoke(input.Item2);
                    // Decremented only after both pins have run, so RunMain's drain waits for
                    // complete processing.
                    Interlocked.Decrement(ref pending);
                }
                catch (EndOfStreamException)
                {
                    // Raised by a modifier, e.g. ModifierTimestamp once the clock passes
                    // SimEndDate; this worker stops.
                    SilentHandleExceptionAsync();
                    break;
                }
                catch (TargetInvocationException tie)
                {
                    WriteSimLog("Simulation interrupted by exception: " + tie.InnerException.GetType().Name + " " + tie.InnerException.Message);
                    SilentHandleExceptionAsync();
                    break;
                }
                catch (Exception ex)
                {
                    WriteSimLog("Simulation interrupted by exception: " + ex.GetType().Name + " " + ex.Message);
                    SilentHandleExceptionAsync();
                    break;
                }
            }

        }
        #endregion

        /// <summary>
        /// Restart goes back to the first script, Wait disables this module after finishing, and
        /// Shutdown stops the whole service.
        /// </summary>
        public enum OnComplete
        {
            Restart, Wait, Shutdown
        }

        public class Script
        {
            private List<IDableObject> iItems = new List<IDableObject>();

            /// <summary>
            /// Each entry is serialized as a read or alarm element, mapped to Read or Alarm.
            /// </summary>
            [Category("Simulation")]
            [Description("Items to simulate.")]
            [XmlArray("Items")]
            [XmlArrayItem("read", typeof(Read), Namespace = "valnovel:lprcore")]
            [XmlArrayItem("alarm", typeof(Alarm), Namespace = "valnovel:lprcore")]
            public List<IDableObject> Items
            {
                get { return this.iItems; }
                set { iItems = value; }
            }

            /// <summary>
            /// Repeats by default, so a single script loops until the module is stopped.
            /// </summary>
            private bool iRepeatItems = true;

            [Category("Simulation")]
            [Description("Set to true to repeat the list of items.")]
            public bool RepeatItems
            {
                get { return this.iRepeatItems; }
                set { iRepeatItems = value; }
            }

            /// <summary>
            /// Modifiers are initialized in list order at each script start, and the workers apply
            /// them in list order to every item.
            /// </summary>
            private List<Modifier> iModifiers = new List<Modifier>();
            [Category("Simulation")]
            [Description("Modifiers to adjust certain parameters of items during simulation.")]
            [XmlArray("Modifiers")]
            [XmlArrayItem("Modifier")]
            public List<Modifier> Modifiers
            {
                get { return this.iModifiers; }
                set { this.iModifiers = value; }
            }
        }
    }


}
