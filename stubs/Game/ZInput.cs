// Stand-in for the game's input layer: named buttons mapped onto keys.
using System.Collections.Generic;
using UnityEngine;

public class ZInput
{
    private static readonly Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode>
    {
        { "Use", KeyCode.E }, { "AltPlace", KeyCode.LeftShift },
    };

    public static bool GetButtonDown(string name) => s_buttons.TryGetValue(name, out var key) && Input.GetKeyDown(key);
    public static bool GetButton(string name) => s_buttons.TryGetValue(name, out var key) && Input.GetKey(key);
}
