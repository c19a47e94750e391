// Stand-in for the game's Container (Valheim, not served by any registry): a chest whose inventory the
// inventory screen can show beside the player's (InventoryGui.Show). The stand-in world has no chests;
// the type exists for the inventory screen's "container open" state.
using UnityEngine;

public class Container : MonoBehaviour
{
}
