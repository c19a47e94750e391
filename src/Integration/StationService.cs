/*
 * Crafting at stations from storage. Install applies the NativeCrafting patches, and CanCraft is
 * true only while they went in, the config switch is on and no other loaded plug-in also crafts
 * from storage. Plug-ins finish loading after Awake, so the first Tick checks them once and logs
 * the outcome.
 */
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace RunicStorage.Integration;

internal sealed class StationService
{
    private readonly StorageService storage;
    private readonly ManualLogSource log;
    private readonly ConfigEntry<bool> enabled;
    private bool installed;
    /// <summary>
    /// checkedPlugins is set by the first Tick; until then CanCraft stays false.
    /// </summary>
    private bool checkedPlugins;
    private bool conflict;

    internal StationService(StorageService storage, ManualLogSource log, ConfigFile config)
    {
        this.storage = storage;
        this.log = log;
        enabled = config.Bind("Crafting", "FromStorage", true, "Let crafting stations near a core use items stored in its shrines.");
    }

    internal bool CanCraft => installed && enabled.Value && checkedPlugins && !conflict;

    internal void Install(Harmony harmony) => NativeCrafting.Install(this, storage, harmony, log, out installed);

    internal void Tick()
    {
        if (checkedPlugins)
            return;
        checkedPlugins = true;
        // A plug-in conflicts when its GUID or its name, normalized, names crafting from storage.
        foreach (var plugin in Chainloader.PluginInfos)
            if (IntegrationPolicy.StorageConflict(IntegrationPolicy.Normalized(plugin.Key)) ||
                IntegrationPolicy.StorageConflict(IntegrationPolicy.Normalized(plugin.Value?.Metadata?.Name ?? "")))
            {
                conflict = true;
                log.LogWarning("Station crafting from storage disabled: " + plugin.Key + " also crafts from storage.");
            }
        if (!conflict)
            log.LogInfo(CanCraft ? "Station crafting from storage enabled." : "Station crafting from storage off.");
    }
}
