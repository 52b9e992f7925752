namespace TorreNex.Host.Settings;

/// <summary>A physical display screen — resolution, arrangement and which one is kiosk mode's.</summary>
public sealed record DisplayScreen(
    string Id,
    string Name,
    int Number,
    bool Primary,
    bool HasKiosk,
    Displays.Rect Bounds,
    Displays.Rect WorkArea)
{
    /// <summary>
    /// Right and Bottom are treated as exclusive edges, e.g. Left 0 and Right 1920 give a width of
    /// 1920.
    /// </summary>
    public int Width => Bounds.Right - Bounds.Left;
    public int Height => Bounds.Bottom - Bounds.Top;
}
