// Stand-in for the game's title screen (FejdStartup): its main menu panel and the list of menu buttons.
using System.Runtime.CompilerServices;
using UnityEngine;

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public GameObject m_mainMenu;
    public GameObject m_menuList;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { if (m_mainMenu) m_mainMenu.SetActive(true); }
}
