using System;
using System.Collections.Generic;
using System.Linq;

namespace LPRCore.Exceptions
{
    /// <summary>
    /// A plug-in none of whose compatibility ranges admits the version it was checked against.
    /// </summary>
    public class IncompatiblePluginException : Exception
    {
        public IncompatiblePluginException(string Plugin, Version Version, IEnumerable<LPRCoreCompatibilityAttribute> Ranges)
            : base(String.Format("Plug-in {0} is not compatible with LPRCore version {1}; it admits {2}.", Plugin, Version,
                String.Join(" or ", Ranges.Select(r => (r.MinInclusive ? "[" : "(") + r.MinVersion + ", " + r.MaxVersion + (r.MaxInclusive ? "]" : ")")))))
        {
        }
    }
}
