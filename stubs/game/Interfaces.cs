// Stand-in for the game's Hoverable and Interactable (Valheim, not served by any registry): what a
// world object offers the player looking at it (hover text) and using it (use, alt + use, use with an
// item).
public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}
