namespace Badlands.Unity.Menus;

// How many lanes the deck wraps across, given the size of the panel.
public static class DeckGrid
{
    public const int WideColumns = 10;

    // A 16:10 panel.
    public const float PanelAspect = 1.6f;

    // Tolerance on the aspect comparison, so float rounding of a 16:10 panel
    // doesn't read as wider.
    public const float AspectSlack = 0.005f;

    // Is the panel's aspect above the checkpoint by more than the slack?
    public static bool Above(float width, float height, float checkpoint)
    {
        // An exact 16:10 panel is not wider.
        return width > 0f && height > 0f && width / height - checkpoint > AspectSlack;
    }

    public static bool Wider(float width, float height) => Above(width, height, PanelAspect);

    // Columns for the width the screen has: all ten on a wider panel,
    // otherwise as many as fit in the lane room.
    public static int Columns(float width, float height)
    {
        // A zero or negative size falls back to ten columns.
        if (width <= 0f || height <= 0f) return WideColumns;

        if (Wider(width, height)) return WideColumns;

        return Across(DeckBuilderScreen.LaneRoom(width, height));
    }

    public static int Across(float room)
    {
        // Truncates, so a partial lane is dropped. A room of 200 gives 3.
        var fit = (int)(room / 57f);
        return fit < 1 ? 1 : fit;
    }

    // "Tiles" is cards AND the one + that is always free: the zone you can put
    // a card in.
    public static int Tiles(int filled, int cap, int columns)
    {
        // With no columns there is no free slot. This returns the smaller of filled and cap.
        if (columns <= 0) return cap >= filled ? filled : cap;

        // Rounds cards plus the free slot up to whole rows, then caps. For example, 7 cards in 5
        // columns gives (7+1+4)/5*5 = 10.
        var tiles = (filled + 1 + (columns - 1)) / columns * columns;
        return tiles < cap ? tiles : cap;
    }
}
