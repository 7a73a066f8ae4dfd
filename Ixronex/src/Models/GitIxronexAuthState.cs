namespace Ixronex.Models;

/// <summary>Whether this device is signed in to the server and its key is accepted.</summary>
public enum GitIxronexAuthState
{
    SignedOut,
    Connected,
    Rejected
}
