// Stand-in for the game's ByUsagePieceList.
using System.Collections.Generic;
using UnityEngine;

public class ByUsagePieceList
{
}
