// Stand-in for the game's HUD and menus: the minimap, menu, HUD, inventory, text input and store windows.
using UnityEngine;

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }
    public static Minimap instance;
    public MapMode m_mode = MapMode.Small;
    public GameObject m_smallRoot;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    private bool m_visible;
    private void Awake() { instance = this; }
    public static bool IsVisible() => instance && instance.m_visible;
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public bool m_userHidden;
    private void Awake() { instance = this; }
    public static bool IsUserHidden() => instance && instance.m_userHidden;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public bool m_visible;
    private void Awake() { instance = this; }
    public static bool IsVisible() => instance && instance.m_visible;
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public bool m_visible;
    private void Awake() { instance = this; }
    public static bool IsVisible() => instance && instance.m_visible;
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public bool m_visible;
    private void Awake() { instance = this; }
    public static bool IsVisible() => instance && instance.m_visible;
}
