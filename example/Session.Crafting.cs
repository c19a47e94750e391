/*
 * Session actions at a crafting station (use the station first to open its crafting panel):
 *   recipe PREFAB [+Q]          click the recipe of that item (or its upgrade to quality Q) in the list
 *   craft                       press Craft and wait until the craft timer has run out
 *   crafting                    print the station, the recipes (craftable or not), the requirement rows
 *   tooltip N                   point at requirement row N and print the tooltip it shows
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;

namespace RunicStorage.Example
{
    public sealed partial class Session
    {
        static InventoryGui CraftingPanel => InventoryGui.IsVisible() ? InventoryGui.instance : throw new InvalidOperationException("The inventory screen is closed.");

        static Transform[] ChildrenOf(Transform root) => Enumerable.Range(0, root.childCount).Select(root.GetChild).ToArray();

        static string PanelText(Transform root, string child) => root.Find(child).GetComponent<TMP_Text>().text;

        void DoRecipe(string[] a)
        {
            var name = "Recipe " + string.Join(" ", a);
            var element = ChildrenOf(CraftingPanel.m_recipeListRoot).FirstOrDefault(t => t.name == name) ?? throw new ArgumentException("No recipe listed as " + name);
            EngineHost.Click(element.gameObject);
            host.Frames(1);
        }

        void DoCraft(string[] a)
        {
            EngineHost.Click(CraftingPanel.m_craftButton.gameObject);
            // The craft timer runs 1.5 s; a few frames more let the craft settle.
            host.Frames((int)Math.Ceiling(1.5f / EngineHost.FrameSeconds) + 5);
        }

        void DoTooltip(string[] a)
        {
            var row = CraftingPanel.m_recipeRequirementList[int.Parse(a[0])];
            EngineHost.PointerMove(EngineHost.ScreenCenter(row));
            host.Frames(1);
            // The shown tooltip is the one live copy with a "Topic" label.
            var shown = Live<TMP_Text>().FirstOrDefault(t => t.name == "Topic")?.transform.parent;
            output.WriteLine(shown ? "tooltip: " + PanelText(shown, "Topic") + " | " + PanelText(shown, "Text").Replace("\n", " | ") : "tooltip: none");
            EngineHost.PointerMove(new Vector2(-1f, -1f));
        }

        void DoCrafting(string[] a)
        {
            var gui = CraftingPanel;
            output.WriteLine("station: " + PanelText(gui.m_crafting, "StationName"));
            foreach (var element in ChildrenOf(gui.m_recipeListRoot))
            {
                var label = element.Find("name").GetComponent<TMP_Text>();
                output.WriteLine("recipe: " + label.text + (label.color == Color.white ? "" : " (missing)"));
            }
            output.WriteLine("selected: " + PanelText(gui.m_crafting, "RecipeName"));
            foreach (var row in gui.m_recipeRequirementList.Where(r => r.activeSelf))
                output.WriteLine("requires: " + PanelText(row.transform, "res_name") + " " + PanelText(row.transform, "res_amount"));
            output.WriteLine("craft: " + (gui.m_craftButton.interactable ? "ready" : "disabled"));
        }
    }
}
