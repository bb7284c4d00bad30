using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace JALVATOR.PerfectUI.Look
{
    /// <summary>
    /// Values kept on the AppDomain, so that a reloaded generation of the assembly finds what an
    /// earlier one already built instead of building it again.
    /// </summary>
    internal static class Carry
    {
        private const string Prefix = "JALVATOR.PerfectUI.";

        /// <summary>
        /// Returns null when the key is missing or the stored value is of another type.
        /// </summary>
        internal static T Get<T>(string key) where T : class
        {
            return AppDomain.CurrentDomain.GetData(Prefix + key) as T;
        }

        /// <summary>
        /// Keys are prefixed so they don't collide with other data on the domain.
        /// </summary>
        internal static void Set(string key, object value)
        {
            AppDomain.CurrentDomain.SetData(Prefix + key, value);
        }

        /// <summary>
        /// The value stored under the key, created and stored on first use.
        /// </summary>
        internal static T Shared<T>(string key) where T : class, new()
        {
            // A stored value of another type reads as null and is replaced.
            T value = Get<T>(key);
            if (value == null) { Set(key, value = new T()); }
            return value;
        }
    }
}
