/*
 * Declares an assembly attribute, allowed several times per assembly, that records a range of
 * compatible core versions with a flag for whether each bound is inclusive. All the other
 * constructors chain into the four-argument Version constructor, which is the only one that stores
 * the fields.
 */
using LPRCore.Exceptions;
using System;
using System.Reflection;

namespace LPRCore
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class LPRCoreCompatibilityAttribute : Attribute
    {
        /// <summary>
        /// Leaves both bounds null and exclusive, so no range is stated.
        /// </summary>
        public LPRCoreCompatibilityAttribute() : this(MinVersion: (Version)null, MinInclusive: false, MaxVersion: (Version)null, MaxInclusive: false)
        {
        }
        public LPRCoreCompatibilityAttribute(string CompatibleVersion) : this(CompatibleVersion: Version.Parse(CompatibleVersion))
        {

        }
        /// <summary>
        /// A single version becomes the range from that version to itself, inclusive at both ends.
        /// For example, 1.2 gives the range [1.2, 1.2].
        /// </summary>
        public LPRCoreCompatibilityAttribute(Version CompatibleVersion) : this(MinVersion: CompatibleVersion, MinInclusive: true, MaxVersion: CompatibleVersion, MaxInclusive: true)
        {
            
        }
        /// <summary>
        /// Version.Parse throws if either string is null or malformed, so both bounds must be given
        /// as valid version text.
        /// </summary>
        public LPRCoreCompatibilityAttribute(string MinVersion, bool MinInclusive, string MaxVersion, bool MaxInclusive) : this(MinVersion: Version.Parse(MinVersion), MinInclusive: MinInclusive, MaxVersion: Version.Parse(MaxVersion), MaxInclusive: MaxInclusive)
        {

        }
        public LPRCoreCompatibilityAttribute(Version MinVersion, bool MinInclusive, Version MaxVersion, bool MaxInclusive)
        {
            this.MinVersion = MinVersion;
            this.MinInclusive = MinInclusive;
            this.MaxVersion = MaxVersion;
            this.MaxInclusive = MaxInclusive;
        }

        public Version MinVersion;
        public Version MaxVersion;
        public bool MinInclusive;
        public bool MaxInclusive;
    }
}
