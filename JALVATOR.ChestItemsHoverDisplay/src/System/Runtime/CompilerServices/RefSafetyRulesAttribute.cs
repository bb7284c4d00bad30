/*
 * Declares a module-level attribute that stores one integer version, given once through its
 * constructor.
 */
using System;
namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// With AllowMultiple false, a module can carry at most one instance.
    /// </summary>
    [AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed class RefSafetyRulesAttribute : Attribute
    {
        public readonly int Version;

        public RefSafetyRulesAttribute(int version)
        {
            Version = version;
        }
    }
}
