// Stand-in for the game's chair: where a sitter attaches.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Chair : MonoBehaviour
{
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public string m_attachAnimation = "attach_chair";
    public bool m_inShip;

    /// <summary>A player within a hand's width of the seat has it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsInUse() => m_attachPoint != null && Player.GetClosestPlayer(m_attachPoint.position, 0.1f) != null;
}
