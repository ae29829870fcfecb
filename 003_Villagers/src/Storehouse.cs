using UnityEngine;
using Villagers;

namespace Villagers;

// The storehouse: a village storage whose hover shows how full it is.
public class Storehouse : VillageStorage
{
    internal override string GetHoverLines()
    {
        var inv = Inventory;
        // Without an inventory the hover reads 0/0 instead of throwing.
        var used = inv?.NrOfItems() ?? 0;
        var slots = inv != null ? inv.GetWidth() * inv.GetHeight() : 0;
        return $"<size=80%><color=#C8C8C8>Villagers bring their goods here in the evening\n{used}/{slots} slots used</color></size>";
    }
}
