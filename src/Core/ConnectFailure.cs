using System;

namespace TriMesh.Core;

/// <summary>Why a connection could not be made, with the HTTP status when the bridge answered one.</summary>
public sealed class ConnectFailure : Exception
{
    /// <summary>
    /// Leaves HttpStatus at 0, meaning no HTTP status was received.
    /// </summary>
    public ConnectFailure(ConnectFailureKind kind, string detail) : this(kind, detail, 0) { }

    public ConnectFailure(ConnectFailureKind kind, string detail, int httpStatus) : base(detail)
    {
        Kind = kind;
        HttpStatus = httpStatus;
    }

    public ConnectFailureKind Kind { get; private set; }
    public int HttpStatus { get; private set; }
}
