using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace Villagers
{
    /// <summary>
    /// Keeps the shared settings (every entry ModConfig.IsLocalOnly does not name) the same on
    /// every peer: the server sends its values to each client that asks and to everybody when its
    /// file changes; a client applies them over its own, puts them back after a local reload and
    /// returns to its own values when the session ends.
    /// </summary>
    internal class ConfigSync : MonoBehaviour
    {
        private const string RpcConfig = "velsavik_villagers_config";
        private const string RpcConfigRequest = "velsavik_villagers_config_request";

        private static ConfigSync s_instance;
        /// <summary>The server's serialized values, by entry, as last received. Empty on the server.</summary>
        private static readonly Dictionary<ConfigDefinition, string> s_serverValues = new Dictionary<ConfigDefinition, string>();

        private bool _registered;
        private bool _requested;

        private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        private void Awake()
        {
            s_instance = this;
            s_serverValues.Clear();
        }

        private void Update()
        {
            // The routed RPCs exist once the network is up, which may be after this component.
            if (!_registered)
            {
                if (ZRoutedRpc.instance == null || ZNet.instance == null)
                    return;
                ZRoutedRpc.instance.Register<ZPackage>(RpcConfig, RPC_Config);
                ZRoutedRpc.instance.Register(RpcConfigRequest, RPC_ConfigRequest);
                _registered = true;
            }
            // A client asks the server once for its values.
            if (!_requested && !IsServer)
            {
                _requested = true;
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), RpcConfigRequest);
            }
        }

        private void OnDestroy()
        {
            if (s_instance != this)
                return;
            s_instance = null;
            // Leaving the session gives the client its own file's values back.
            if (s_serverValues.Count > 0 && ModConfig.File != null)
            {
                s_serverValues.Clear();
                WithoutSaving(ModConfig.File.Reload);
                VillagePieces.TryFinalize();
            }
        }

        /// <summary>After the local file was reloaded: the server's values win again on a client.</summary>
        internal static void Reapply()
        {
            if (s_serverValues.Count == 0 || IsServer)
                return;
            Apply();
        }

        /// <summary>On the server, after its file changed: every client gets the new values.</summary>
        internal static void ServerConfigChanged()
        {
            if (s_instance == null || !s_instance._registered || !IsServer)
                return;
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcConfig, Pack());
        }

        /// <summary>The shared entries, as section, key and serialized value, counted up front.</summary>
        private static ZPackage Pack()
        {
            var shared = SharedEntries().ToList();
            var package = new ZPackage();
            package.Write(shared.Count);
            foreach (ConfigEntryBase entry in shared)
            {
                package.Write(entry.Definition.Section);
                package.Write(entry.Definition.Key);
                package.Write(entry.GetSerializedValue());
            }
            return package;
        }

        private static IEnumerable<ConfigEntryBase> SharedEntries()
        {
            if (ModConfig.File == null)
                return Enumerable.Empty<ConfigEntryBase>();
            return ModConfig.File.Where(pair => !ModConfig.IsLocalOnly(pair.Key)).Select(pair => pair.Value);
        }

        private void RPC_ConfigRequest(long sender)
        {
            if (!IsServer)
                return;
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcConfig, Pack());
        }

        private void RPC_Config(long sender, ZPackage package)
        {
            // The server's own broadcast comes back to it; its file is the source, not a copy.
            if (IsServer)
                return;
            int count = package.ReadInt();
            s_serverValues.Clear();
            for (int i = 0; i < count; i++)
            {
                var definition = new ConfigDefinition(package.ReadString(), package.ReadString());
                string value = package.ReadString();
                // A local-only key is never taken over, even from a server that sends it.
                if (!ModConfig.IsLocalOnly(definition))
                    s_serverValues[definition] = value;
            }
            int changed = Apply();
            VillagersPlugin.Log.LogInfo("Server settings received: " + s_serverValues.Count + " shared entries, " + changed + " differ from this file.");
            VillagePieces.TryFinalize();
        }

        /// <summary>
        /// Sets every shared entry this client knows to the server's value, without writing them
        /// into the local file. Returns how many changed.
        /// </summary>
        private static int Apply()
        {
            int changed = 0;
            WithoutSaving(() =>
            {
                foreach (ConfigEntryBase entry in SharedEntries())
                {
                    if (!s_serverValues.TryGetValue(entry.Definition, out string value) || entry.GetSerializedValue() == value)
                        continue;
                    entry.SetSerializedValue(value);
                    changed++;
                }
            });
            return changed;
        }

        private static void WithoutSaving(System.Action action)
        {
            ConfigFile file = ModConfig.File;
            bool save = file.SaveOnConfigSet;
            file.SaveOnConfigSet = false;
            try { action(); }
            finally { file.SaveOnConfigSet = save; }
        }
    }
}
