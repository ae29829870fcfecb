/*
 * Runs a single roster window shared by all boards, created on the first Show and kept across
 * scene loads. While a board is set, Update polls RosterBoard.Request about once a second. It
 * closes the window on Escape, when the player is gone, or beyond 8 units from the board. The body
 * and reset buttons are redrawn only when the static strings change. Close and OnDestroy release
 * the input block taken by Show, and _blocked ensures it is taken and released just once.
 */
using System;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Villagers;

// Shows the roster window for a roster board. The text is filled in by asking the
// server for the villagers of the board's village.
public class RosterUI : MonoBehaviour
{
    public static string Text = "loading...";
    public static string Names = "";     // ';'-separated villager names for the reset buttons
    public static string Status = "";   // shown under the villager list (reset results)
    private static RosterUI _i;
    private RosterBoard _b;
    private float _reqT;
    private bool _blocked;
    private GameObject _panel;
    private Text _body, _status;
    private RectTransform _bodyRt, _btnArea;
    private string _shownText, _shownNames;
    private const float W = 700f, H = 680f;

    /// <summary>
    /// Open means the instance exists and still has a board assigned.
    /// </summary>
    public static bool IsOpen => _i && _i._b;

    public static void Show(RosterBoard b)
    {
        if (!ValheimUi.Ready) return;
        if (!_i) { var go = new GameObject("vv_roster_ui"); DontDestroyOnLoad(go); _i = go.AddComponent<RosterUI>(); }
        _i._b = b;
        // Clearing the static strings hides data from a previous board. Nulling the shown caches
        // and zeroing _reqT forces a request and a redraw on the next Update.
        Text = "loading...";
        Names = "";
        Status = "";
        _i._reqT = 0f;
        _i._shownText = _i._shownNames = null;
        if (!_i._panel) _i.Build();
        _i._panel.SetActive(true);
        _i._panel.transform.SetAsLastSibling();
        if (!_i._blocked) { GUIManager.BlockInput(true); _i._blocked = true; }
    }

    private void Build()
    {
        _panel = ValheimUi.Panel("vv_roster", W, H);
        var root = _panel.transform;
        ValheimUi.Label(root, "Village Roster", 0f, 14f, W, 34f, 26, true, GUIManager.Instance.ValheimOrange, TextAnchor.MiddleCenter);

        // the text lives in a scroll area
        var area = ValheimUi.Scroll(root, 30f, 56f, 640f, 380f);
        var textGo = new GameObject("text", typeof(RectTransform), typeof(LayoutElement));
        textGo.transform.SetParent(area, false);
        _body = ValheimUi.Label(textGo.transform, "", 0f, 0f, 610f, 380f, 15, false, null, TextAnchor.MiddleLeft);
        _body.verticalOverflow = VerticalWrapMode.Overflow;
        _bodyRt = (RectTransform)textGo.transform;

        ValheimUi.Label(root, "Reset a stuck villager (moves them to the Village Stone, keeps gear and bed):",
                        30f, 444f, 640f, 24f, 15, false, null, TextAnchor.MiddleLeft);
        // reset buttons are rebuilt when the villager list changes
        var btnGo = new GameObject("buttons", typeof(RectTransform));
        btnGo.transform.SetParent(root, false);
        _btnArea = (RectTransform)btnGo.transform;
        _btnArea.anchorMin = _btnArea.anchorMax = _btnArea.pivot = new Vector2(0f, 1f);
        _btnArea.anchoredPosition = new Vector2(30f, -472f);
        _btnArea.sizeDelta = new Vector2(640f, 130f);
        _status = ValheimUi.Label(root, "", 30f, 572f, 640f, 24f, 15, false, GUIManager.Instance.ValheimYellow, TextAnchor.MiddleLeft);
        ValheimUi.Btn(root, "Close", 260f, 614f, 180f, 40f, Close);
    }

    private void Update()
    {
        // If the board is destroyed while open, the window closes.
        if (!_b) { if (_panel && _panel.activeSelf) Close(); return; }
        if (Input.GetKeyDown(KeyCode.Escape) || !Player.m_localPlayer ||
            Vector3.Distance(Player.m_localPlayer.transform.position, _b.transform.position) > 8f)
        {
            Close();
            return;
        }
        // _reqT is the earliest time the next request may go out, giving one request per second.
        if (Time.time > _reqT)
        {
            _reqT = Time.time + 1f;
            try { RosterBoard.Request(_b.transform.position); }
            catch (Exception e) { Text = "request failed: " + e.Message; }
        }
        if (Text != _shownText)
        {
            _shownText = Text;
            _body.text = Text;
            // make the scrolled text as tall as its content
            float h = Mathf.Max(380f, _body.preferredHeight + 10f);
            _body.rectTransform.sizeDelta = new Vector2(_body.rectTransform.sizeDelta.x, h);
            var le = _bodyRt.GetComponent<LayoutElement>();
            le.minHeight = le.preferredHeight = h;
        }
        // Buttons are rebuilt only when the name string changes, not every frame.
        if (Names != _shownNames) { _shownNames = Names; BuildButtons(); }
        _status.text = Status ?? "";
    }

    private void BuildButtons()
    {
        ValheimUi.Clear(_btnArea);
        int col = 0, row = 0;
        const float bw = 160f, bh = 34f;
        foreach (var part in (Names ?? "").Split(';'))
        {
            string n;
            var kv = part.Split('|');
            // Skips malformed entries, including the single empty entry from splitting an empty
            // Names.
            if (kv.Length != 2 || kv[0].Length == 0) continue;
            bool away = kv[1] == "1";
            // n is declared inside the loop, so each button's closure captures its own name.
            n = kv[0];
            string label = away ? n + " (Away)" : "Reset " + n;
            // The grid has four columns 160 apart with 6 gap and rows 40 apart; the fifth name
            // starts a second row at x 0, y 40.
            var btn = ValheimUi.Btn(_btnArea, label, col * bw, row * (bh + 6f), bw - 6f, bh, () =>
            {
                Status = "resetting " + n + "...";
                try { RosterBoard.RequestReset(n, _b.transform.position); }
                catch (Exception e) { Status = "reset failed: " + e.Message; }
            });
            // Villagers away on an expedition get a disabled button.
            btn.interactable = !away;
            if (++col == 4) { col = 0; row++; }
        }
    }

    private void Close()
    {
        // Clearing _b stops Update from polling and marks the window as closed.
        _b = null;
        if (_panel) _panel.SetActive(false);
        if (_blocked) { GUIManager.BlockInput(false); _blocked = false; }
    }

    private void OnDestroy()
    {
        if (_blocked) { GUIManager.BlockInput(false); _blocked = false; }
    }
}
