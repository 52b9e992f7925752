namespace TorreNex.Host.Player
{
    /// <summary>
    /// A seek for the output window to apply.
    /// </summary>
    /// <param name="Id">Rises with every seek, so the output window can tell a new seek from one it already applied.</param>
    /// <param name="Key">The queue entry key of the track the seek is for.</param>
    /// <param name="Position">The position to seek to, in seconds.</param>
    public sealed record PlayerSeek(
        long Id,
        long Key,
        double Position
    );
}
