/*
 * Switches a shrine's visible module model to a requested tier on rendering clients, and reports
 * whether that tier's model ends up shown.
 */
using UnityEngine;

namespace RunicStorage.Friends {
  // The shrine's modules are a client-side face of the remembered network tier. GameObject.SetActive acts on Unity objects
  // only and never writes ZNetView, so a pull is never replayed by the host.
  static class Presentation {
    internal static bool Display(RunicNode shrine, int tier) {
      // Solid modules are air on dedicated binaries.
      if (!ZNet.instance || StorageService.Offline || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return false;
      if (!shrine || !shrine.isActiveAndEnabled || shrine.Kind != NodeKind.Module || shrine.Locked) return false;
      if (tier < 1 || tier > Core.Rules.Tiers.Count || shrine.Models == null || shrine.Models.Length != Core.Rules.Tiers.Count || !shrine.Models[tier - 1]) return false;

      // Redraws only when the stored tier differs or that tier's model is off, so repeated calls
      // with the same tier change nothing.
      if (shrine.Tier != tier || !shrine.Models[tier - 1].activeSelf) {
        shrine.Tier = tier;
        shrine.ShowTier();
      }
      if (!shrine.Models[tier - 1].activeInHierarchy) return false;
      return true;
    }
  }
}
