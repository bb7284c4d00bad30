using System;

// Valheim's code is not public. Without this the compiler refuses to use the
// members Valheim does not expose through its own API.
[assembly: System.Runtime.CompilerServices.IgnoresAccessChecksTo("assembly_valheim")]

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// The runtime reads this attribute by name only; the constructor need not store anything.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : Attribute
    {
        public IgnoresAccessChecksToAttribute(string assemblyName)
        {
        }
    }
}
