/*
 * Declares an empty, sealed, internal attribute type that carries no data.
 */
using System;
namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : System.Attribute
    {
    }
}
