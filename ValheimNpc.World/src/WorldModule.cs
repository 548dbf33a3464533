/*
 * Registers a BepInEx plugin that needs Jotunn, and that Jotunn's network check requires on every
 * peer with a matching major and minor version; on load it only writes one log line naming the
 * world events it covers.
 */
using BepInEx;
using BepInEx.Configuration;
using System;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;

namespace ValheimNpc.Modules
{
    // Модуль: События мира — охотники за головами, поручения, отшельник, поединки, беженцы, кузнец, сияние (мировые события)
    [BepInPlugin(Guid, Name, ModuleVersion.Value)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class WorldModule : BaseUnityPlugin
    {
        public const string Guid = "com.valheimnpc.vikings.world";
        public const string Name = "Vikings for Hire - World Events";
        private const string What = "события мира: охотники за головами, поручения, отшельник, поединки, беженцы, кузнец, сияние";

        /// <summary>
        /// Unity calls Awake once when the plugin loads.
        /// </summary>
        private void Awake()
        {
            Logger.LogInfo($"Модуль включён — {What}");
        }
    }
}
