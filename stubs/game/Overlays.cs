// Stand-in for the game's Menu, Console and Minimap (Valheim, not served by any registry): screens that
// cover the game. The stand-in has no main menu, console or large map, so none of them is ever open.
public static class Menu
{
    public static bool IsVisible() => false;
}

public static class Console
{
    public static bool IsVisible() => false;
}

public static class Minimap
{
    public static bool IsOpen() => false;
}
