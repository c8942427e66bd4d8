using System;

namespace Badlands.Client.Wire;
 
/// <summary>
/// The engine answered, but the answer was not the answer the protocol promises. That is a
/// version disagreement or a bug on one side of the wire, and not something a caller can act on.
/// </summary>
public sealed class BadlandsProtocolException : Exception
{
    /// <summary>
    /// Use this for a malformed answer with no underlying parse error, such as a bare null.
    /// </summary>
    public BadlandsProtocolException( string message )
        : base( message )
    {
    }

    /// <summary>
    /// Carries the JsonException that exposed the mismatch, so its path and position survive for
    /// diagnosis.
    /// </summary>
    public BadlandsProtocolException( string message, Exception inner )
        : base( message, inner )
    {
    }
}
 
/// <summary>
/// The engine failed instead of answering. This is distinct from a protocol mismatch.
/// </summary>
public sealed class BadlandsBoundaryException : Exception
{
    /// <summary>
    /// Keep this apart from the protocol exception so callers can tell a failed engine from a
    /// mismatched one.
    /// </summary>
    public BadlandsBoundaryException( string message )
        : base( message )
    {
    }
}
