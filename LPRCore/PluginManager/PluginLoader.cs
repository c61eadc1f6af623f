using LPRCore.Exceptions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace LPRCore.PluginManager
{
    /// <summary>
    /// Finds the plug-ins beside LPRCore.exe and checks them against LPRCore's version.
    /// </summary>
    public static class PluginLoader
    {
        /// <summary>
        /// Loads every *.dll in the folder that carries LPRCorePlugin. The version checked is
        /// LPRCore's own, or that of the last override naming the plug-in's assembly.
        /// </summary>
        public static List<Assembly> Load(string directory, IEnumerable<LPRCoreCompatibilityOverrideAttribute> overrides)
        {
            var plugins = new List<Assembly>();
            foreach (var file in Directory.GetFiles(directory, "*.dll"))
            {
                Assembly assembly;
                try
                {
                    assembly = Assembly.LoadFrom(file);
                }
                catch (BadImageFormatException)
                {
                    continue;
                }
                if (!assembly.IsDefined(typeof(LPRCorePluginAttribute), false))
                {
                    continue;
                }
                string name = assembly.GetName().Name;
                Version version = overrides.Where(o => o.LPRCorePluginName == name).Select(o => o.OverrideVersion).LastOrDefault()
                    ?? typeof(PluginLoader).Assembly.GetName().Version;
                var ranges = assembly.GetCustomAttributes<LPRCoreCompatibilityAttribute>().ToList();
                if (ranges.Count > 0 && !ranges.Any(r => Admits(r, version)))
                {
                    throw new IncompatiblePluginException(name, version, ranges);
                }
                plugins.Add(assembly);
            }
            return plugins;
        }

        /// <summary>
        /// A null bound is open; the Inclusive flags decide whether the ends belong.
        /// </summary>
        private static bool Admits(LPRCoreCompatibilityAttribute range, Version version)
        {
            return (range.MinVersion == null || (range.MinInclusive ? version >= range.MinVersion : version > range.MinVersion))
                && (range.MaxVersion == null || (range.MaxInclusive ? version <= range.MaxVersion : version < range.MaxVersion));
        }
    }
}
