/*
 * Assembly attribute, allowed several times, in which each instance carries one config transform
 * string, stored unchanged.
 */
using System;
using System.Reflection;

namespace LPRCore
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class LPRCoreConfigTransformAttribute : Attribute
    {
        public string ConfigTransform;
        public LPRCoreConfigTransformAttribute(string ConfigTransform)
        {
            this.ConfigTransform = ConfigTransform;
        }
    }
}
