/*
 * Counts visible inventory rows. Without the known equipment add-on this is the full height; with
 * it, two int getters from its API type are bound by reflection and cached per add-on assembly.
 * Any failure or implausible answer yields 0.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;

namespace RunicStorage
{
    internal static class PlayerSlots
    {
        internal const string PluginId = "randyknapp.mods.equipmentandquickslots";
        private static Assembly observed;
        private static Func<int> visible;
        private static Func<int> full;

        public static int VisibleRows(Inventory inventory)
        {
            if (inventory == null) return 0;
            int rows = inventory.GetHeight();
            if (rows <= 0) return 0;
            if (!Chainloader.PluginInfos.TryGetValue(PluginId, out PluginInfo plugin)) return rows;
            try
            {
                if (!plugin.Instance) return 0;
                Assembly assembly = plugin.Instance.GetType().Assembly;
                // The delegates are cleared before the lookup, so a failed resolve leaves them
                // null for this assembly. Later calls then return 0 at the check below without
                // retrying.
                if (observed != assembly)
                {
                    observed = assembly;
                    full = null;
                    visible = null;
                    Type api = assembly.GetType("EquipmentAndQuickSlots.API");
                    if (api == null) return 0;
                    Func<int> visibleRows = Getter(api, "GetVisibleRows");
                    Func<int> fullHeight = Getter(api, "GetFullHeight");
                    if (visibleRows == null || fullHeight == null) return 0;
                    visible = visibleRows;
                    full = fullHeight;
                }
                if (visible == null || full == null) return 0;
                int reported = visible();
                // Accepted only in 1..rows, and below rows only when the add-on's full height
                // matches this inventory; e.g. height 6, visible 4, full 6 gives 4, while full 7
                // gives 0.
                return reported > 0 && reported <= rows && (reported == rows || full() == rows) ? reported : 0;
            }
            catch (Exception) { return 0; }
        }

        private static Func<int> Getter(Type api, string name)
        {
            // Binds only a public static parameterless method whose return type is exactly int;
            // anything else gives null.
            MethodInfo method = api.GetMethod(name, BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
            if (method == null || method.ReturnType != typeof(int)) return null;
            return (Func<int>)Delegate.CreateDelegate(typeof(Func<int>), method);
        }
    }
}
