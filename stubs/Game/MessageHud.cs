// Stand-in for the game's on-screen messages: each shown message is printed to the log.
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showNotifier = false, bool show = true)
    {
        Debug.Log("[" + type + "] " + text + (amount > 1 ? " x" + amount : ""));
    }
}
