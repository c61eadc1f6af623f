/*
 * Provides rate limits for the vehicle simulator, given in items per second and optionally shaped
 * by a per-minute daily profile. ModifierRate checks the profile at Initialize and turns it into a
 * running sum. From that sum it builds predicates that compare the simulator's item count with the
 * expected count since the start. ModifierCaptureRate registers those predicates with the
 * simulator, which uses them to decide when its simulated clock may advance. ModifierWriteRate
 * instead holds each item in Process until the real-time count falls below its target. Initialize
 * must run before any predicate is evaluated, because the predicates read the parent and the
 * running sum.
 */
using LPRCore.Properties;
using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace LPRCore.Simulator.Devices
{

    public abstract class ModifierRate : Modifier
    {
        /// <summary>
        /// Running sum of the per-minute multipliers; entry i is the sum of the minutes before i, so
        /// the last entry is the daily sum.
        /// </summary>
        protected double[] iProfileMultipliersCumlative;

        /// <summary>
        /// Empty means a flat rate. Otherwise there is one multiplier per minute of the day,
        /// indexed by minutes since midnight (0 to 1439).
        /// </summary>
        private List<float> iProfileMultipliers = new List<float>();

        [Category("Simulation")]
        [Description("A multiple of the rates, once per minute for the time of day. Should have 1440 entires.")]
        [XmlArray(IsNullable = false)]
        [XmlArrayItem("m",IsNullable =false)]
        public List<float> ProfileMultipliers
        {
            get { return this.iProfileMultipliers; }
            set { iProfileMultipliers = value; }
        }

        protected VehicleSimulator parent;

        public override void Initialize(VehicleSimulator parent)
        {
            // Only an empty profile or exactly 1440 entries is accepted, so every minute-of-day
            // index the predicates use has an entry.
            if ((iProfileMultipliers.Count != 0) && (iProfileMultipliers.Count != 1440)) { throw new InvalidOperationException("Profile must contain 1440 entries."); }
            this.parent = parent;
            double aggregate = 0;
            // The seed 0 plus one running total per minute gives 1441 entries, so Last() is the
            // daily sum. For minutes of 1, 2, 1 the result would be 0, 1, 3, 4. The lambda updates
            // aggregate as ToArray walks the list in order.
            iProfileMultipliersCumlative = new double[] { 0 }.Concat(iProfileMultipliers.Select(p => aggregate += p)).ToArray();
        }

        /// <summary>
        /// Returns a predicate rather than a value, so the simulator can re-evaluate it against the
        /// current simulated clock each time. It is true once TotalCount has reached the target for
        /// the elapsed time.
        /// </summary>
        protected Func<bool> rateFunc(int rateVariable)
        {
            return (() =>
            {
                DateTime ds = parent.SimNow;
                DateTime dr = parent.SimStartDate ;

                // Flat rate: with rate 2 and 90 simulated seconds since SimStartDate, the
                // predicate is true once TotalCount is 180 or more.
                if (iProfileMultipliers.Count == 0)
                {
                    return (parent.TotalCount >= rateVariable * (long)((ds - dr).TotalSeconds));
                } else
                {
                    // Profile-weighted seconds are whole days times the daily sum, plus the minute
                    // sums between the two minute-of-day positions in seconds, then the partial
                    // seconds of each end minute. With all multipliers 1, start 10:00:00 and now
                    // 10:01:30 on the same day: (0 + 601 - 600)*60 + 1*30 - 1*0 = 90, the same as
                    // the flat case.
                    double multiplier = ((((ds.Date - dr.Date).TotalDays)*iProfileMultipliersCumlative.Last()) 
                        + iProfileMultipliersCumlative[(int)ds.TimeOfDay.TotalMinutes]
                        - iProfileMultipliersCumlative[(int)dr.TimeOfDay.TotalMinutes])*60
                        + iProfileMultipliers[(int)ds.TimeOfDay.TotalMinutes]*ds.Second
                        - iProfileMultipliers[(int)dr.TimeOfDay.TotalMinutes]*dr.Second;

                    return (parent.TotalCount >= rateVariable * multiplier);
                }
            });
        }
    }

    public class ModifierWriteRate : ModifierRate
    {
        private int iMaxWriteRate;

        [Category("Simulation")]
        [Description("Max rate to output items. Must always exceed any minimum capture rate.")]
        public int MaxWriteRate
        {
            get { return this.iMaxWriteRate; }
            set { iMaxWriteRate = value; }
        }

        public override void Process(IDableObject item)
        {
            // Spins this worker thread until the count drops below the real-time target, which
            // holds the item back. TotalCount already includes this item, since Run counts it
            // before the modifiers.
            System.Threading.SpinWait.SpinUntil(() => { return !writeRateFunc(iMaxWriteRate); });
        }

        private bool writeRateFunc(int rateVariable)
        {
            // Same formula as rateFunc, but measured on the wall clock from RealStartDate instead
            // of on the simulated clock.
            DateTime ds = DateTime.Now;
            DateTime dr = parent.RealStartDate;

            if (this.ProfileMultipliers.Count == 0)
            {
                return (parent.TotalCount >= rateVariable * (long)((ds - dr).TotalSeconds));
            } else
            {
                double multiplier = ((((ds.Date - dr.Date).TotalDays) * iProfileMultipliersCumlative.Last())
                        + iProfileMultipliersCumlative[(int)ds.TimeOfDay.TotalMinutes] 
                        - iProfileMultipliersCumlative[(int)dr.TimeOfDay.TotalMinutes])*60
                        + this.ProfileMultipliers[(int)ds.TimeOfDay.TotalMinutes] * ds.Second
                        - this.ProfileMultipliers[(int)dr.TimeOfDay.TotalMinutes] * dr.Second;

                return (parent.TotalCount >= rateVariable * multiplier);
            }

        }
    }

    public class ModifierCaptureRate : ModifierRate
    {

        private int iMaxCaptureRate;
        private int iMinCaptureRate;
        
        [Category("Simulation")]
        [Description("Max rate to timestamp catpures with. Defauls to unlimited.")]
        public int MaxCaptureRate
        {
            get { return this.iMaxCaptureRate; }
            set { iMaxCaptureRate = value; }
        }
        /// <summary>
        /// XmlSerializer consults a matching Specified property before writing a member, so a rate
        /// of 0 is left out of the XML.
        /// </summary>
        public Boolean MaxCaptureRateSpecified
        {
            get { return this.iMaxCaptureRate != 0; }
        }

        [Category("Simulation")]
        [Description("Min rate to timestamp catpures with. Defauls to 0.")]
        public int MinCaptureRate
        {
            get { return this.iMinCaptureRate; }
            set { iMinCaptureRate = value; }
        }
        public Boolean MinCaptureRateSpecified
        {
            get { return this.iMinCaptureRate != 0; }
        }

        public override void Process(IDableObject item)
        {
            
        }

        public override void Initialize(VehicleSimulator parent)
        {
            base.Initialize(parent);
            this.parent = parent;
            // A rate of 0 registers nothing. These calls rely on InitializeScript having created
            // the parent's condition lists before it calls each modifier's Initialize.
            if (iMaxCaptureRate != 0) { parent.AddMaxCaptureCondition(this.rateFunc(iMaxCaptureRate)); }
            if (iMinCaptureRate != 0) { parent.AddMinCaptureCondition(this.rateFunc(iMinCaptureRate)); }
           
        }

        private Func<bool> captureRateFunc(int rateVariable)
        {
            return (() =>
            {
                DateTime ds = parent.SimNow;
                DateTime dr = parent.SimStartDate;

                if (ProfileMultipliers.Count == 0)
                {
                    return (parent.TotalCount >= rateVariable * (long)((ds - dr).TotalSeconds));
                } else
                {

                    double multiplier = ((((ds.Date - dr.Date).TotalDays) * iProfileMultipliersCumlative.Last()) 
                        + iProfileMultipliersCumlative[(int)ds.TimeOfDay.TotalMinutes]
                        - iProfileMultipliersCumlative[(int)dr.TimeOfDay.TotalMinutes])*60
                        + ProfileMultipliers[(int)ds.TimeOfDay.TotalMinutes] * ds.Second
                        - ProfileMultipliers[(int)dr.TimeOfDay.TotalMinutes] * dr.Second;

                    return (parent.TotalCount >= rateVariable * multiplier);
                }
            });
        }
    }
    

}
