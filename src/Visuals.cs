/*
 * Picks a tier's icon: tier 0 gives the core icon, tier n gives module n.
 */
using RunicStorage.Assets;
using UnityEngine;

namespace RunicStorage
{
    public static class Visuals
    {
        public static Sprite Icon(int tier) => Art.Icon(tier == 0 ? "core" : "module" + tier);
    }
}
