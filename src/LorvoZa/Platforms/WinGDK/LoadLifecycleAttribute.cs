/*
 * Class attribute holding a LoadLifecycleEnum set at construction and an optional
 * OnlyWhenGDKActive flag; it only stores them.
 */
using System;

namespace LorvoZa.Platforms.WinGDK
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class LoadLifecycleAttribute : Attribute
    {
        public bool OnlyWhenGDKActive { get; set; }

        public LoadLifecycleEnum LoadLifecycle { get; }

        public LoadLifecycleAttribute(LoadLifecycleEnum loadLifecycle)
        {
            this.LoadLifecycle = loadLifecycle;
        }
    }
}
