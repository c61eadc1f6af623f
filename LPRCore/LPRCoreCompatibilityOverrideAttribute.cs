/*
 * Pairs a plugin name with a version. Because several instances may be applied, one assembly can
 * carry many name and version pairs.
 */
using LPRCore.Exceptions;
using LPRCore.PluginManager;
using System;
using System.Reflection;

namespace LPRCore
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class LPRCoreCompatibilityOverrideAttribute : Attribute
    {
        public string LPRCorePluginName;
        public Version OverrideVersion;
        /// <summary>
        /// Both values are stored unchanged, with no check for null.
        /// </summary>
        public LPRCoreCompatibilityOverrideAttribute(string LPRCorePluginName, Version OverrideVersion)
        {
            this.LPRCorePluginName = LPRCorePluginName;
            this.OverrideVersion = OverrideVersion;
        }
    }
}
