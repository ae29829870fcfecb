/*
 * Holds shared helpers for villager behaviour and its UI. TimedBan and TreeSafety keep short-lived
 * state in static or instance dictionaries and lists, compared against Time.time, so entries
 * expire without any timer: they are checked lazily and pruned when read. ValheimUi wraps Jotunn's
 * widget factories and re-pins each widget to its parent's top-left corner, so callers place it by
 * pixel offsets with y growing downward. A Harmony prefix stops Valheim's menu from reacting while
 * either villager window is open.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Villagers
{
    public class TimedBan
    {
        public void Add(int id, float secs = 300f)    { _until[id] = Time.time + secs; }
        public void Remove(int id)                    { _until.Remove(id); }
        public void Clear()                           { _until.Clear(); }
        /// <summary>
        /// An expired entry is removed here on lookup, so the dictionary only shrinks when queried
        /// or cleared.
        /// </summary>
        public bool Contains(int id)
        {
            if (!_until.TryGetValue(id, out var u)) return false;
            if (Time.time < u) return true;
            _until.Remove(id); return false;
        }
        /// <summary>
        /// Maps an id to the Time.time at which its ban ends.
        /// </summary>
        private readonly Dictionary<int, float> _until = new Dictionary<int, float>();
    }

    public static class TreeSafety
    {
        public static void Claim(GameObject tree, VillagerBrain b)
        {
            // Re-claiming the same tree overwrites the holder and restarts the 8-second window.
            _claims[tree.GetInstanceID()] = new TreeClaim { who = b, until = Time.time + 8f };
        }

        public static bool Claimed(GameObject tree, VillagerBrain b)
        {
            // True only when a different brain holds an unexpired claim; `c.who` fails once that
            // brain's Unity object is destroyed, so its claims stop counting.
            return _claims.TryGetValue(tree.GetInstanceID(), out var c) && c.who != b && c.who && Time.time < c.until;
        }

        public static void Felling(Vector3 pos, Vector3 dir)
        {
            // Flattening before normalising keeps the zone horizontal, so slopes do not shorten
            // its reach.
            dir.y = 0f;
            _zones.Add(new Zone { pos = pos, dir = dir.normalized, until = Time.time + 7f });
        }

        public static bool Danger(Vector3 p, out Vector3 safe)
        {
            // Zones expire 7 seconds after Felling, and are dropped here rather than on a timer.
            _zones.RemoveAll(z => Time.time > z.until);
            safe = p;
            foreach (var z in _zones)
            {
                Vector3 rel = p - z.pos;
                rel.y = 0f;
                float along = Vector3.Dot(rel, z.dir);
                float side = Vector3.Cross(z.dir, rel).y;
                // The zone is a strip from 2 m behind the stump to 14 m along the fall direction,
                // 2.5 m to each side.
                if (along > -2f && along < 14f && Mathf.Abs(side) < 2.5f)
                {
                    // Steps sideways on the side the point already lies. With the zone at the
                    // origin, dir (1,0,0) and p (5,0,1): along 5, side -1, step (0,0,1), so safe
                    // is (3.5,0,6). Only the first matching zone is used.
                    Vector3 step = Vector3.Cross(Vector3.up, z.dir).normalized * (side >= 0f ? 1f : -1f);
                    safe = p + step * 5f - z.dir * 1.5f;
                    return true;
                }
            }
            return false;
        }

        private static readonly Dictionary<int, TreeClaim> _claims = new Dictionary<int, TreeClaim>();
        private static readonly List<Zone> _zones = new List<Zone>();
        private class TreeClaim { public VillagerBrain who; public float until; }
        private struct Zone { public Vector3 pos, dir; public float until; }
    }

    public static class ValheimUi
    {
        /// <summary>
        /// Centre anchor, used for panels.
        /// </summary>
        private static readonly Vector2 C  = new Vector2(.5f, .5f);
        /// <summary>
        /// Top-left anchor, since Unity's y of 1 is the top edge.
        /// </summary>
        private static readonly Vector2 TL = new Vector2(0f, 1f);

        public static bool Ready
        {
            // False on a headless server or before Jotunn's GUI canvas and fonts exist; widgets
            // must not be built then.
            get { return !GUIManager.IsHeadless() && GUIManager.CustomGUIFront != null && GUIManager.Instance.AveriaSerifBold != null; }
        }

        public static GameObject Panel(string name, float w, float h)
        {
            var go = GUIManager.Instance.CreateWoodpanel(GUIManager.CustomGUIFront.transform, C, C, Vector2.zero, w, h, true);
            go.name = name;
            return go;
        }

        public static Text Label(Transform parent, string text, float x, float y, float w, float h,
                                 int size = 16, bool bold = false, Color? color = null,
                                 TextAnchor align = TextAnchor.MiddleLeft)
        {
            var go = GUIManager.Instance.CreateText(text, parent, TL, TL, Vector2.zero,
                bold ? GUIManager.Instance.AveriaSerifBold : GUIManager.Instance.AveriaSerif,
                size, color ?? GUIManager.Instance.ValheimBeige, true, Color.black, w, h, false);
            Place(go, x, y, w, h);
            var t = go.GetComponent<Text>();
            t.alignment = align;
            t.supportRichText = true;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Truncate;
            return t;
        }

        public static Button Btn(Transform parent, string text, float x, float y, float w, float h, Action onClick)
        {
            var go = GUIManager.Instance.CreateButton(text, parent, TL, TL, Vector2.zero, w, h);
            Place(go, x, y, w, h);
            var b = go.GetComponent<Button>();
            // An exception thrown by the callback is logged as a warning instead of escaping the
            // click handler.
            b.onClick.AddListener(() => { try { onClick(); } catch (Exception e) { Debug.LogWarning("[Villagers] ui: " + e.Message); } });
            return b;
        }

        public static InputField Num(Transform parent, string value, float x, float y, float w, float h, Action<string> onChange)
        {
            var go = GUIManager.Instance.CreateInputField(parent, TL, TL, Vector2.zero,
                InputField.ContentType.IntegerNumber, "-", 16, w, h);
            Place(go, x, y, w, h);
            var f = go.GetComponent<InputField>();
            f.characterLimit = 6;
            // The text is set before the listener is attached, so the initial value does not
            // trigger onChange.
            f.text = value ?? "";
            f.onValueChanged.AddListener(s => onChange(s));
            return f;
        }

        // A vertical-layout scroll area.
        public static RectTransform Scroll(Transform parent, float x, float y, float w, float h)
        {
            var go = GUIManager.Instance.CreateScrollView(parent, false, true, 8f, 6f,
                GUIManager.Instance.ValheimScrollbarHandleColorBlock,
                new Color(0f, 0f, 0f, 0.4f), w, h);
            Place(go, x, y, w, h);
            // Callers add rows to the returned content transform, not to the scroll view itself.
            var content = go.GetComponentInChildren<ScrollRect>().content;
            var v = content.GetComponent<VerticalLayoutGroup>();
            v.spacing = 2f;
            v.padding = new RectOffset(6, 14, 4, 4);
            v.childControlWidth = true;
            v.childForceExpandWidth = true;
            return content;
        }

        public static RectTransform Row(Transform content, float h)
        {
            var go = new GameObject("row", typeof(RectTransform), typeof(LayoutElement));
            go.transform.SetParent(content, false);
            var le = go.GetComponent<LayoutElement>();
            // Fixing both heights makes the vertical layout group give every row exactly h, while
            // its width follows the group.
            le.minHeight = le.preferredHeight = h;
            return (RectTransform)go.transform;
        }

        // Jotunn's Create* return maximised anchors (0,0 - 1,1), so setting
        // sizeDelta alone leaves the width at parent-width + sizeDelta. Pin to
        // top-left and position it ourselves.
        private static void Place(GameObject go, float x, float y, float w, float h)
        {
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = TL;
            rt.pivot = TL;
            // The y offset is negated so that positive y moves the widget down from its parent's
            // top edge.
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
        }

        public static void Clear(Transform t)
        {
            // Object.Destroy is deferred to the end of the frame, so the children still count in
            // childCount immediately after this call.
            for (int i = t.childCount - 1; i >= 0; i--) Object.Destroy(t.GetChild(i).gameObject);
        }
    }

    // JobBoardUI and RosterUI close on Escape; while either is open, Valheim's
    // own Menu.Update must not also toggle its pause menu on the same press.
    [HarmonyPatch(typeof(Menu), "Update")]
    static class MenuEscPatch
    {
        /// <summary>
        /// Returning false skips the original Menu.Update. During game shutdown it always runs.
        /// </summary>
        static bool Prefix() { return (Game.instance && Game.instance.IsShuttingDown()) || (!JobBoardUI.IsOpen && !RosterUI.IsOpen); }
    }
}
