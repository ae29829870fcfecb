// Stand-in for the game's monster brain (MonsterAI): what it eats and whom it targets.
using System.Collections.Generic;
using UnityEngine;

public class MonsterAI : BaseAI
{
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    private Character m_targetCreature;
    private bool m_sleeping;
    public bool IsSleeping() => m_sleeping;
    public void SetSleeping(bool sleeping) => m_sleeping = sleeping;
    public Character GetTargetCreature() => m_targetCreature;
    public void SetTarget(Character target) => m_targetCreature = target;
}
