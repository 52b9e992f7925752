namespace TorreNex.Host.Player
{
    /// <summary>
    /// Represents a seek operation in the player, containing the ID, key, and position to seek to.
    /// </summary>
    /// <param name="Id">The identifier of the seek target.</param>
    /// <param name="Key">The key associated with the item being played.</param>
    /// <param name="Position">The position to seek to.</param>
    public sealed record PlayerSeek(
        long Id,
        long Key,
        double Position
    );
}
