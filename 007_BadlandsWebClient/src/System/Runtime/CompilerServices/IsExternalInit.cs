namespace System.Runtime.CompilerServices;

/// <summary>
/// Lets <c>init</c> accessors compile on netstandard2.1, which lacks this marker.
/// </summary>
internal static class IsExternalInit
{
}
