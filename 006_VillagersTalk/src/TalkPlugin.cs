/*
 * Loads the talk add-on: copies a config file stored under another plugin ID when only that file
 * exists, binds the endpoint and rate-limit settings, registers the chat RPC and command, and
 * pumps reply callbacks each frame.
 */
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using UnityEngine;
using Villagers;

namespace Villagers.Talk
{
    [BepInPlugin("milano.villagers.talk", "Villagers.Talk", "0.1.0")]
    [BepInDependency("milano.villagers.core")]
    public class TalkPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// A static constructor makes the copy happen before the plugin's config file is opened;
        /// any IO error is ignored.
        /// </summary>
        static TalkPlugin()
        {
            try
            {
                string dir = BepInEx.Paths.ConfigPath;
                string oldCfg = System.IO.Path.Combine(dir, "bramevan.villagers.talk.cfg");
                string newCfg = System.IO.Path.Combine(dir, "milano.villagers.talk.cfg");
                if (System.IO.File.Exists(oldCfg) && !System.IO.File.Exists(newCfg))
                    System.IO.File.Copy(oldCfg, newCfg);
            }
            catch (System.Exception) { }
        }

        private void Awake()
        {
            LlmBridge.KoboldUrl = Config.Bind("LLM", "KoboldUrl", LlmBridge.KoboldUrl, "Server-side KoboldCpp endpoint").Value;
            LlmBridge.MaxPerMinute = Config.Bind("LLM", "MaxPerMinute", 6).Value;
            TalkChat.Init();
            Logger.LogInfo("Villagers.Talk loaded");
        }
        /// <summary>
        /// Runs queued reply callbacks on the main thread once per frame.
        /// </summary>
        private void Update() => LlmBridge.Pump();
    }
}
