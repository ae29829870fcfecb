// Stand-in for the game's visible equipment: keeps the model, hair, beard, colours and worn items (nothing is drawn).
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
    public int m_modelIndex;
    public int m_hairItem;
    public int m_beardItem;
    public int m_chestItem;
    public int m_legItem;
    public int m_helmetItem;
    public Vector3 m_skinColor = Vector3.one;
    public Vector3 m_hairColor = Vector3.one;

    public void SetModel(int index) => m_modelIndex = index;
    public void SetHairItem(int hash) => m_hairItem = hash;
    public void SetBeardItem(int hash) => m_beardItem = hash;
    public void SetSkinColor(Vector3 color) => m_skinColor = color;
    public void SetHairColor(Vector3 color) => m_hairColor = color;
    public void SetChestItem(int hash) => m_chestItem = hash;
    public void SetLegItem(int hash) => m_legItem = hash;
    public void SetHelmetItem(int hash) => m_helmetItem = hash;
}
