/*
 * Marker attribute with no data, which may be applied at most once per assembly.
 */
using LPRCore.Exceptions;
using System;
using System.Reflection;

namespace LPRCore
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
    public sealed class LPRCorePluginAttribute : Attribute
    {
        public LPRCorePluginAttribute()
        {
        }
    }
}
