// Stand-in for the game's chat window and talker: chat lines print through the console's output, NPC head texts are kept.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Talker : MonoBehaviour
{
    public enum Type { Whisper, Normal, Shout, Ping }
}

public class Chat : Terminal
{
    public class NpcText
    {
        public GameObject m_talker;
        public Vector3 m_offset;
        public float m_cullDistance, m_ttl;
        public string m_topic, m_text;
        public bool m_large;
    }
    public static Chat instance;
    public readonly List<NpcText> m_npcTexts = new List<NpcText>();
    private bool m_hasFocus;

    private void Awake() { instance = this; InitTerminal(); }
    private void OnDestroy() { if (instance == this) instance = null; }
    // Head texts fade after their time to live.
    private void Update()
    {
        foreach (var t in m_npcTexts) t.m_ttl -= Time.deltaTime;
        m_npcTexts.RemoveAll(t => t.m_ttl <= 0f || !t.m_talker);
    }

    public bool HasFocus() => m_hasFocus;

    // The local player says the text; in the one process everybody hears it at once.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendText(Talker.Type type, string text)
    {
        var p = Player.m_localPlayer;
        AddString((p ? p.GetPlayerName() : "") + ": " + (type == Talker.Type.Shout ? text.ToUpperInvariant() : text));
    }

    // One head text per talker: a new line replaces the old one.
    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        m_npcTexts.RemoveAll(t => t.m_talker == talker);
        m_npcTexts.Add(new NpcText { m_talker = talker, m_offset = offset, m_cullDistance = cullDistance, m_ttl = ttl, m_topic = topic, m_text = text, m_large = large });
    }
}
