// Stand-in for the game's Menu (Esc menu), TextInput (text dialog) and StoreGui (trader) (the game is not available here).

// Each is open while its flag is set (by the host or the game).
public class Menu
{
    public static bool m_visible;

    public static bool IsVisible() { return m_visible; }
}

public class TextInput
{
    public static bool m_visible;

    public static bool IsVisible() { return m_visible; }
}

public class StoreGui
{
    public static bool m_visible;

    public static bool IsVisible() { return m_visible; }
}
