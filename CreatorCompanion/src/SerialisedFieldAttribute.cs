using System;

/// <summary>
/// Marker attribute with no members; with no AttributeUsage given, it can be placed on any target.
/// </summary>
internal class SerialisedFieldAttribute : Attribute
{
}
