namespace TorreNex.Host.Account;

/// <summary>Thrown when there is no account or the session has been revoked.</summary>
public sealed class SignedOutException : Exception {
    /// <inheritdoc cref="System.Exception.Exception(string)"/>
    public SignedOutException() : base("This jukebox isn't signed in to torreNex.") { }
}
