// Stand-in for the game's MessageHud (Valheim, not served by any registry): shows short messages in
// the top-left corner or the centre of the screen, localized. Nothing is drawn here.
// Host-only addition: History keeps every shown message in order, for the host to read.
using System.Collections.Generic;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance { get; private set; }

    /// <summary>Host-only: every message shown so far, localized, oldest first.</summary>
    public readonly List<(MessageType Type, string Text)> History = new List<(MessageType, string)>();

    void Awake() => instance = this;

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        text = Localization.instance.Localize(text ?? "");
        if (amount > 1) text += " x" + amount;
        History.Add((type, text));
    }
}
