// Stand-in for Jotunn's plug-in (Jotunn.Main): raises OnVanillaPrefabsAvailable once the game's prefabs exist.
using BepInEx;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "2.20.0";
        public static Main Instance;
        private ZNetScene _seen;

        private void Awake() { Instance = this; }

        // The game's prefabs exist once ZNetScene and ObjectDB are awake; each new scene raises the event once.
        private void Update()
        {
            NetworkManager.Instance.RegisterAll();
            if (!ZNetScene.instance || !ObjectDB.instance || ZNetScene.instance == _seen) return;
            _seen = ZNetScene.instance;
            PrefabManager.RaiseVanillaPrefabsAvailable();
        }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : System.Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
        /// <summary>
        /// These levels are only stored, unlike Jotunn, which checks them against the other side's
        /// mod version when a peer connects.
        /// </summary>
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceMod, VersionStrictness enforceVersion)
        {
            EnforceModOnClients = enforceMod; EnforceSameVersion = enforceVersion;
        }
    }
}
