/*
 * Turns blueprint text into pieces, each with a prefab name, a position and a Y rotation, ordered
 * from lowest to highest. BuildStep carries a prefab with a world position and a full rotation.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Villagers
{
    // A blueprint: pieces read from "prefab;x;y;z;rotY" lines, lines starting with '#' ignored.
    public class Blueprint
    {
        public string Name;
        public List<BpPiece> Pieces = new List<BpPiece>();

        public static Blueprint Parse(string name, string text)
        {
            var bp = new Blueprint { Name = name };
            foreach (var raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                // A line with fewer than five fields, or a field that is not a number, throws and
                // stops the whole parse.
                var f = line.Split(';');
                var ci = System.Globalization.CultureInfo.InvariantCulture;
                bp.Pieces.Add(new BpPiece {
                    prefab = f[0],
                    pos = new Vector3(float.Parse(f[1], ci), float.Parse(f[2], ci), float.Parse(f[3], ci)),
                    rotY = float.Parse(f[4], ci) });
            }
            // List.Sort is not stable, so pieces at equal height may come out in any order.
            bp.Pieces.Sort((a, b) => a.pos.y.CompareTo(b.pos.y));      // foundations first
            return bp;
        }
    }
    public class BpPiece { public string prefab; public Vector3 pos; public float rotY; }

    // Next piece to place.
    public class BuildStep
    {
        public string prefab;
        public Vector3 worldPos;
        public Quaternion rot;
    }
}
