// Stand-in for the game's HUD and menus: the minimap, menu, HUD, inventory, text input and store windows.
using UnityEngine;

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }
    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public Splatform.PlatformUserID m_author;
    }
    public static Minimap instance;
    private readonly System.Collections.Generic.List<PinData> m_pins = new System.Collections.Generic.List<PinData>();

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, Splatform.PlatformUserID author = default)
    {
        var pin = new PinData { m_name = name, m_type = type, m_pos = pos, m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author };
        // Pins are only kept in this list and are never drawn, while the game shows them on the
        // map.
        m_pins.Add(pin);
        return pin;
    }
    public void RemovePin(PinData pin) => m_pins.Remove(pin);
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

    // Esc opens and closes the pause menu.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape)) m_visible = !m_visible;
    }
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
