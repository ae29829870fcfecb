// Stand-in for the game's message HUD: messages are printed to the console output.
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center }
    public static MessageHud instance;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showNotifier = false, bool show = true)
    {
        if (Console.instance) Console.instance.Print(text); else Debug.Log(text);
    }
    public void MessageAll(MessageType type, string text) => ShowMessage(type, text);
}
