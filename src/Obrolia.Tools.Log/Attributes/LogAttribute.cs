/*
 * Marker attribute with no members, allowed only on classes.
 */
using System;

namespace Obrolia.Tools.Log.Attributes;

[AttributeUsage(AttributeTargets.Class)]
public class LogAttribute : Attribute
{
}
