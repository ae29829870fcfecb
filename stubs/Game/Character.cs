// Stand-in for the game's characters: Character, Humanoid and Player (the local player is Player.m_localPlayer).
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    public static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";

    protected virtual void Awake() { s_characters.Add(this); }
    protected virtual void OnDestroy() { s_characters.Remove(this); }

    public static List<Character> GetAllCharacters() => s_characters;
    public virtual bool IsPlayer() => false;
}

public class Humanoid : Character
{
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();

    protected override void Awake() { base.Awake(); s_players.Add(this); }
    protected override void OnDestroy() { base.OnDestroy(); s_players.Remove(this); if (m_localPlayer == this) m_localPlayer = null; }

    public override bool IsPlayer() => true;
    public static List<Player> GetAllPlayers() => s_players;
}
