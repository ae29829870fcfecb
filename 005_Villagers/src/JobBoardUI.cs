/*
 * Draws the village job board window, where stock targets (a max and a min per item) are edited
 * for one JobBoard and sent back through its RequestSet. Show creates a single persistent instance
 * on first use and then opens it for a given board. Load turns the board's targets and the
 * Materials catalog into editable rows held in `_rows`. SelectTab builds widgets only for the rows
 * of the chosen tab, and Update refreshes the "Current" column about once a second. Save parses
 * the rows and sends them, Close releases the input block, and walking away or pressing Escape
 * closes the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Villagers
{
    public class JobBoardUI : MonoBehaviour
    {
        /// <summary>
        /// The one live window, shared by all boards; Show reuses it.
        /// </summary>
        private static JobBoardUI _i;
        /// <summary>
        /// Close clears `_b`, so this is true only while a board is bound to the window.
        /// </summary>
        public static bool IsOpen => _i != null && _i._b != null;

        private JobBoard _b;
        private List<UiRow> _rows;
        /// <summary>
        /// Item id to catalog row, giving the label and tab; Load fills it for every row it
        /// creates.
        /// </summary>
        private Dictionary<string, Materials.Row> _meta;
        /// <summary>
        /// Kept across closes, so reopening the window returns to the last tab used.
        /// </summary>
        private int _tab;
        /// <summary>
        /// Tracks whether this window currently holds GUIManager's input block, so it is taken once
        /// and released once.
        /// </summary>
        private bool _blocked;

        private GameObject _panel;
        private RectTransform _list;
        private readonly List<Button> _tabBtns = new List<Button>();
        /// <summary>
        /// Pairs each visible row with its "Current" text, for RefreshCurrent to update.
        /// </summary>
        private readonly List<KeyValuePair<UiRow, Text>> _cur = new List<KeyValuePair<UiRow, Text>>();
        /// <summary>
        /// Time.time after which Update next refreshes the "Current" column.
        /// </summary>
        private float _curT;
        private Text _empty;
        private Button _fireBtn;

        /// <summary>
        /// Panel width and height, also used to centre the title and space the bottom buttons.
        /// </summary>
        private const float W = 760f, H = 660f;

        private static string FireLbl(bool on) { return "Refuel fires: " + (on ? "ON" : "OFF"); }

        public static void Show(JobBoard b)
        {
            // Nothing opens until ValheimUi reports itself ready.
            if (!ValheimUi.Ready) return;
            if (_i == null) { var o = new GameObject("vv_jobboard_ui"); Object.DontDestroyOnLoad(o); _i = o.AddComponent<JobBoardUI>(); }
            _i.Open(b);
        }

        private void Open(JobBoard b)
        {
            _b = b;
            // The rows are reloaded from the board on every open, so unsaved edits from a previous
            // open are dropped.
            Load(b.Targets());
            // The panel is built only once; later opens just retitle the fire button from the new
            // board's setting.
            if (_panel == null) Build();
            if (_fireBtn != null) _fireBtn.GetComponentInChildren<Text>(true).text = FireLbl(b.RefuelFires);
            _panel.SetActive(true);
            _panel.transform.SetAsLastSibling();
            // Calling Show while already open must not stack a second input block.
            if (!_blocked) { GUIManager.BlockInput(true); _blocked = true; }
            SelectTab(_tab);
        }

        private void Load(Dictionary<string, Target> t)
        {
            _meta = new Dictionary<string, Materials.Row>();
            _rows = new List<UiRow>();
            foreach (var m in Materials.All())
            {
                _meta[m.prefab] = m;
                Target cur;
                var has = t.TryGetValue(m.prefab, out cur);
                // A blank Max means the item has no target; Save skips such rows.
                _rows.Add(new UiRow { item = m.prefab, max = has ? cur.max.ToString() : "", min = has ? cur.min.ToString() : "" });
            }
            // A target for an item the catalog didn't list still shows,
            // under its item id in the Misc tab.
            foreach (var kv in t)
            {
                if (!_meta.ContainsKey(kv.Key))
                {
                    _meta[kv.Key] = new Materials.Row { prefab = kv.Key, label = kv.Key, tab = Materials.MiscTab };
                    _rows.Add(new UiRow { item = kv.Key, max = kv.Value.max.ToString(), min = kv.Value.min.ToString() });
                }
            }
        }

        private void Build()
        {
            _panel = ValheimUi.Panel("vv_jobboard", W, H);
            var p = _panel.transform;
            ValheimUi.Label(p, "Village Job Board", 0, 14, W, 34, 26, true, GUIManager.Instance.ValheimOrange);
            ValheimUi.Label(p, "Stock targets for this village", 0, 46, W, 22, 15);
            // The delegate reads `_b` when clicked, so it toggles whichever board is open then,
            // and the label shows the requested value rather than one read back.
            _fireBtn = ValheimUi.Btn(p, FireLbl(_b.RefuelFires), 560, 12, 180, 32, delegate
            {
                var on = !_b.RefuelFires;
                _b.RequestRefuel(on);
                _fireBtn.GetComponentInChildren<Text>().text = FireLbl(on);
            });

            _tabBtns.Clear();
            float tw = 175f;
            for (var i = 0; i < Materials.Tabs.Length; i++)
            {
                var k = i;
                // Four tab buttons per row: tab 5 sits at x = 30 + 1·175 = 205, y = 76 + 36 = 112.
                _tabBtns.Add(ValheimUi.Btn(p, Materials.Tabs[i], 30 + i % 4 * tw, 76 + (i / 4) * 36, tw - 6, 32, delegate { SelectTab(k); }));
            }

            float y = 156;
            ValheimUi.Label(p, "Item", 40, y, 330, 24, 16, true, null, TextAnchor.MiddleLeft);
            ValheimUi.Label(p, "Current", 380, y, 90, 24, 16, true);
            ValheimUi.Label(p, "Max", 480, y, 100, 24, 16, true);
            ValheimUi.Label(p, "Min", 590, y, 100, 24, 16, true);

            _list = ValheimUi.Scroll(p, 30, 184, 700, 370);
            _empty = ValheimUi.Label(p, "", 30, 340f, 700, 30, 16);
            ValheimUi.Label(p, "Blank Max = no target. Default rows left blank fall back to their default.", 30, 560, 700, 22, 14);

            const float bw = 180f, by = 594f;
            // Equal gaps around three 180-wide buttons: (760 − 540) / 4 = 55, giving x positions
            // 55, 290 and 525.
            var bg = (W - 3 * bw) / 4;
            ValheimUi.Btn(p, "Save", bg, by, bw, 40, Save);
            ValheimUi.Btn(p, "Reset defaults", bg * 2 + bw, by, bw, 40, delegate
            {
                // Only the edit rows are replaced; nothing reaches the board until Save, and items
                // missing from Defaults become blank rows.
                Load(JobBoard.Defaults.ToDictionary(d => d.item, d => new Target(d.max, d.min)));
                SelectTab(_tab);
            });
            ValheimUi.Btn(p, "Close", bg * 3 + bw * 2, by, bw, 40, Close);
        }

        private void SelectTab(int k)
        {
            // Clamping keeps an out-of-range index on a valid tab.
            _tab = Mathf.Clamp(k, 0, Materials.Tabs.Length - 1);
            for (var i = 0; i < _tabBtns.Count; i++)
            {
                var t = _tabBtns[i].GetComponentInChildren<Text>();
                if (t != null) t.color = i == _tab ? GUIManager.Instance.ValheimOrange : GUIManager.Instance.ValheimBeige;
            }
            ValheimUi.Clear(_list);
            _cur.Clear();

            // The row widgets are rebuilt on every tab switch. The typed values
            // live in `_rows`, which Save() reads, so nothing is lost.
            var shown = 0;
            foreach (var r in _rows)
            {
                Materials.Row meta;
                _meta.TryGetValue(r.item, out meta);
                int tab = meta != null ? meta.tab : Materials.MiscTab;
                // The Targets tab lists any row with a non-blank Max whatever its category; every
                // other tab lists rows by category, with rows lacking metadata going to Misc.
                var here = _tab == Materials.TargetsTab ? r.max.Trim().Length > 0 : tab == _tab;
                if (!here) continue;
                shown++;
                var row = ValheimUi.Row(_list, 34f);
                var rr = r;
                // When the label differs from the item id, the id follows it in small muted text.
                var name = meta != null && meta.label != r.item ? meta.label + "  <color=#9a8a70><size=12>" + r.item + "</size></color>" : r.item;
                ValheimUi.Label(row, name, 4, 2, 336, 30, 16, false, null, TextAnchor.MiddleLeft);
                var cur = ValheimUi.Label(row, "", 344, 2, 90, 30, 16);
                _cur.Add(new KeyValuePair<UiRow, Text>(r, cur));
                // A null value from the input field is stored as blank, so Save's Trim never sees
                // null.
                ValheimUi.Num(row, r.max, 450, 2, 100, 30, delegate(string v) { rr.max = v ?? ""; });
                ValheimUi.Num(row, r.min, 560, 2, 100, 30, delegate(string v) { rr.min = v ?? ""; });
            }
            _empty.text = shown == 0
                ? (_tab == Materials.TargetsTab ? "No targets set." : "Nothing in this tab for this game version.")
                : "";
            // Zeroing the timer lets Update refresh again on the next frame, then once a second.
            _curT = 0;
            RefreshCurrent();
        }

        private void RefreshCurrent()
        {
            // Called from SelectTab and Update; it does nothing once Close has cleared the board.
            if (_b == null) return;
            foreach (var kv in _cur)
            {
                if (kv.Value == null) continue;
                var n = _b.Current(kv.Key.item);
                // A negative count from the board shows as "?".
                kv.Value.text = n < 0 ? "?" : n.ToString();
            }
        }

        private void Save()
        {
            var d = new Dictionary<string, Target>();
            foreach (var r in _rows)
            {
                int max;
                // A row whose Max is blank or not a whole number is left out, so that item ends up
                // with no target.
                if (!int.TryParse(r.max.Trim(), out max)) continue;
                int min;
                // Max is raised to at least 0 and Min is kept between 0 and Max: "20"/"30" gives
                // (20, 20), "-3"/"5" gives (0, 0), and "20"/"x" gives (20, 0).
                d[r.item] = new Target(Mathf.Max(0, max), int.TryParse(r.min.Trim(), out min) ? Mathf.Clamp(min, 0, Mathf.Max(0, max)) : 0);
            }
            _b.RequestSet(d);
            Close();
        }

        private void Update()
        {
            // A destroyed board compares equal to null under Unity's object equality, so the panel
            // closes in that case too.
            if (_b == null)
            {
                if (_panel != null && _panel.activeSelf) Close();
                return;
            }
            // Escape, a missing local player, or being more than 8 metres from the board closes
            // the window without saving.
            if (Input.GetKeyDown(KeyCode.Escape) || Player.m_localPlayer == null
                || Vector3.Distance(Player.m_localPlayer.transform.position, _b.transform.position) > 8f)
            {
                Close();
                return;
            }
            // Polls the board's counts at most once per second.
            if (Time.time > _curT) { _curT = Time.time + 1f; RefreshCurrent(); }
        }

        private void Close()
        {
            // Clearing `_b` is what makes IsOpen false and stops Update and RefreshCurrent from
            // working.
            _b = null;
            if (_panel != null) _panel.SetActive(false);
            if (_blocked) { GUIManager.BlockInput(false); _blocked = false; }
        }

        /// <summary>
        /// Releases the input block if the window is destroyed while open.
        /// </summary>
        private void OnDestroy() { if (_blocked) { GUIManager.BlockInput(false); _blocked = false; } }
    }
}
