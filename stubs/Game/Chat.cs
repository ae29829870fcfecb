// Stand-in for the game's chat window: prints through the console's output.
using UnityEngine;

public class Chat : Terminal
{
    public static Chat instance;
    private bool m_hasFocus;

    private void Awake() { instance = this; InitTerminal(); }
    private void OnDestroy() { if (instance == this) instance = null; }
    public bool HasFocus() => m_hasFocus;
}
