// Stand-in for the game's network manager: a server session with the local player as its only peer.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public string m_name;
        public string m_host;
        public ZDOID m_characterID;
        public bool m_publicPosition;
        public Vector3 m_position;
    }

    public static ZNet instance;
    // The world's clock starts at a fixed point of the world's own calendar and runs with the frames.
    private static readonly DateTime s_epoch = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private double m_netTime = 2040.0;

    private void Awake()
    {
        instance = this;
        if (ZDOMan.instance == null) new ZDOMan(ZDOMan.GetSessionID());
        if (ZRoutedRpc.instance == null) new ZRoutedRpc();
    }
    private void OnDestroy() { if (instance == this) instance = null; }
    private void Update() { m_netTime += Time.deltaTime; }

    public bool IsServer() => true;
    public bool IsDedicated() => false;
    public long GetServerPeerID() => ZDOMan.GetSessionID();
    public double GetTimeSeconds() => m_netTime;
    public DateTime GetTime() => s_epoch.AddSeconds(m_netTime);
    public void SetNetTime(double time) => m_netTime = time;

    public List<PlayerInfo> GetPlayerList()
    {
        var list = new List<PlayerInfo>();
        foreach (var p in Player.GetAllPlayers())
        {
            var view = p.GetComponent<ZNetView>();
            list.Add(new PlayerInfo { m_name = p.GetPlayerName(), m_characterID = view != null && view.IsValid() ? view.GetZDO().m_uid : ZDOID.None, m_position = p.transform.position, m_publicPosition = true });
        }
        return list;
    }
}
