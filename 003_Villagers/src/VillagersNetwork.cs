using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Villagers
{
    /// <summary>
    /// Mod detection between co-op players.
    ///
    /// Every peer announces its mod version. A warning goes to chat when another
    /// player has a different version, or has not announced one within the grace
    /// period. Villager deaths are announced to every peer as well.
    /// </summary>
    internal class VillagersNetwork : MonoBehaviour
    {
        private const string RpcHello = "velsavik_villagers_hello";
        // Announces a villager's death and where it happened to every peer.
        private const string RpcDied = "velsavik_villagers_died";
        /// <summary>
        /// Announced versions by peer id; static so other classes can query them, and cleared when
        /// this component starts.
        /// </summary>
        private static readonly Dictionary<long, string> s_versions = new Dictionary<long, string>();
        internal static readonly List<(Vector3 position, float time)> RecentDeaths = new List<(Vector3, float)>();

        private readonly HashSet<long> _knownPlayers = new HashSet<long>();
        private readonly Dictionary<long, float> _firstSeen = new Dictionary<long, float>();
        private readonly HashSet<long> _warned = new HashSet<long>();
        private float _timer;
        private bool _helloSent;

        private const float CheckInterval = 2f;
        /// <summary>
        /// Peers without the mod never answer the hello, so silence past this period means the mod
        /// is missing.
        /// </summary>
        private const float HelloGracePeriod = 20f; // peers without mod never answer
        // Time at which this machine was first seen in a game.
        // float.MaxValue until then.
        private static float s_readySince = float.MaxValue;

        /// <summary>True once the grace period (HelloGracePeriod) has passed since joining a game.</summary>
        internal static bool Ready
        {
            // s_readySince stays at float.MaxValue before a game, which makes the difference
            // negative and Ready false.
            get { return Time.time - s_readySince > HelloGracePeriod; }
        }

        internal static bool HasMod(long peer)
        {
            return peer == ZDOMan.GetSessionID() || s_versions.ContainsKey(peer);
        }

        /// <summary>A peer that announced a version older than this one does not run the current villager behaviour.</summary>
        internal static bool RunsCurrentAI(long peer)
        {
            if (peer == ZDOMan.GetSessionID()) return true;
            // A version that does not parse on either side is given the benefit of the doubt and
            // counts as current.
            return s_versions.TryGetValue(peer, out string version)
                && (!System.Version.TryParse(version, out Version held)
                    || !System.Version.TryParse(VillagersPlugin.PluginVersion, out Version current)
                    || held >= current);
        }

        /// <summary>The version a peer announced, or null.</summary>
        internal static string VersionOf(long peer)
        {
            return s_versions.TryGetValue(peer, out string version) ? version : null;
        }

        private void Start()
        {
            s_versions.Clear();
            s_readySince = float.MaxValue;
            if (ZRoutedRpc.instance == null)
            {
                VillagersPlugin.Log.LogError("ZRoutedRpc not available: mod detection between players will not work.");
                return;
            }
            ZRoutedRpc.instance.Register<string>(RpcHello, RPC_Hello);
            ZRoutedRpc.instance.Register<string, Vector3>(RpcDied, RPC_Died);
        }

        /// <summary>Tell everyone a villager has died, and where.</summary>
        internal static void ReportDeath(string name, Vector3 position)
        {
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcDied, name, position);
        }

        private static void RPC_Died(long sender, string name, Vector3 position)
        {
            VillagersPlugin.Log.LogInfo("Villager '" + name + "' died at " + position + ".");
            RecentDeaths.Add((position, Time.time));
            // Deaths older than an hour are dropped, so the list only keeps recent ones.
            RecentDeaths.RemoveAll(d => Time.time - d.time > 3600f);
            // A dedicated server logs and records the death but has no HUD or map to show it on.
            if (Player.m_localPlayer == null) return;

            MessageHud hud = MessageHud.instance;
            if (hud != null) hud.ShowMessage(MessageHud.MessageType.TopLeft, "Villager " + name + " has died");
            if (ModConfig.DeathPins.Value && Minimap.instance != null)
                Minimap.instance.AddPin(position, Minimap.PinType.Death, name + " (villager)", true, false, 0L);
        }

        private void Update()
        {
            _timer -= Time.deltaTime;
            if (_timer > 0f)
                return;
            _timer = CheckInterval;

            if (ZNet.instance == null || ZRoutedRpc.instance == null || Player.m_localPlayer == null)
                return; // not in a game

            if (s_readySince == float.MaxValue)
                s_readySince = Time.time;

            long me = ZDOMan.GetSessionID();
            List<long> players = ZNet.instance.GetPlayerList().Select(p => p.m_characterID.UserID).Where(id => id != 0 && id != me).ToList();

            // A new player in the list triggers a fresh hello, since an earlier one was sent
            // before they joined.
            if (!_helloSent || players.Any(id => !_knownPlayers.Contains(id)))
            {
                _helloSent = true;
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcHello, VillagersPlugin.PluginVersion);
            }
            _knownPlayers.Clear();
            _knownPlayers.UnionWith(players);

            foreach (long id in players)
            {
                if (_warned.Contains(id))
                    continue;
                if (s_versions.TryGetValue(id, out string version))
                {
                    // has the mod, version differs: warn only if it matters
                    if (version != VillagersPlugin.PluginVersion)
                        Warn(id, "has Villagers-Velsavik " + version + " instead of " + VillagersPlugin.PluginVersion + ": villagers may behave differently near them.");
                }
                else if (!_firstSeen.TryGetValue(id, out float since))
                    _firstSeen[id] = Time.time;
                else if (Time.time - since > HelloGracePeriod)
                    Warn(id, "does not have Villagers-Velsavik: they cannot see villagers, and villagers near them stay still.");
            }
        }

        private void RPC_Hello(long sender, string version)
        {
            // Routed calls to Everybody also reach the sender, so its own hello is ignored.
            if (sender == ZDOMan.GetSessionID())
                return;
            if (!s_versions.ContainsKey(sender))
                VillagersPlugin.Log.LogInfo("Peer " + sender + " has Villagers-Velsavik " + version + ".");
            s_versions[sender] = version;
        }

        private void Warn(long id, string problem)
        {
            // Each peer is warned at most once per session of this component.
            _warned.Add(id);
            ZNet.PlayerInfo info = ZNet.instance.GetPlayerList().FirstOrDefault(p => p.m_characterID.UserID == id);
            // PlayerInfo is a struct, so FirstOrDefault yields a default value with a null name
            // when the player has left.
            string name = info.m_name ?? ("Player " + id);
            string message = "[Villagers] " + name + " " + problem;
            VillagersPlugin.Log.LogWarning(message);
            if (Chat.instance != null)
                Chat.instance.AddString(message); // visible to the local player only
        }
    }
}
