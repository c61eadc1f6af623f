using System;

namespace LPRCore
{
    /// <summary>
    /// Names the group a module type belongs to.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class ModuleCategoryAttribute : Attribute
    {
        public string Category;
        public ModuleCategoryAttribute(string Category)
        {
            this.Category = Category;
        }
    }
}
