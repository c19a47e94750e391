/*
 * Computes the scale and top offset of the storage card on the inventory screen from the screen
 * size and the edges of the player grid, info panel and crafting panel.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace RunicStorage.UI {
  // The storage card is laid out at 708 x 756 px and scaled to fit the screen.
  readonly struct InventoryLayout {
    internal const int Width = 708, Height = 756, Margin = 40;
    internal readonly float Scale;
    internal readonly float Top;

    // Scales the card to fit beside the player grid, capped by the crafting
    // width. If that leaves it below 0.74 and the span under the player grid
    // gives clearly more, the card moves beneath the player grid.
    internal InventoryLayout(float width, float height, float playerRight,
        float playerBottom, float infoBottom, float craftingWidth) {
      float span = Math.Max(1f, width - Margin * 2f);
      float below = Math.Max(Margin, infoBottom + 30f);
      float vertical = Math.Max(1f, height - Margin - below);
      float craft = Math.Min(1f,
        (craftingWidth > 0f ? craftingWidth : 570f) / Width);
      float beside = Math.Min(span, width - Margin - playerRight - 26f);
      float under = Math.Min(vertical, height - Margin - playerBottom - 26f);
      float besideScale = Math.Min(craft, Math.Min(beside / Width, vertical / Height));
      float underScale = Math.Min(craft, Math.Min(span / Width, under / Height));
      // For example, with besideScale 0.6 and underScale 0.7, 0.7 exceeds 0.66, so the card goes
      // beneath at scale 0.7, with Top set to the larger of below and playerBottom + 26.
      bool beneath = besideScale < 0.74f && underScale > besideScale + 0.06f;
      Top = beneath ? Math.Max(below, playerBottom + 26f) : below;
      Scale = Math.Max(0.1f, beneath ? underScale : besideScale);
    }
  }
}
