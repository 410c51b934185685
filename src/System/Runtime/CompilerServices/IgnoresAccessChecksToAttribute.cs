/*
 * Defines the assembly attribute that names Assembly-CSharp; its constructor stores nothing and
 * discards the name.
 */
using System;

namespace System.Runtime.CompilerServices;

[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
internal sealed class IgnoresAccessChecksToAttribute : Attribute
{
    public IgnoresAccessChecksToAttribute(string assemblyName)
    {
    }
}
