// Stand-in for the game's ZInput (Valheim, not served by any registry): the game's view of keyboard,
// mouse, gamepad and touch input. A key or mouse button reads as down (GetKeyDown/GetMouseButtonDown)
// during the first frame after it was pressed, as up during the first frame after its release, and as
// held in between; named buttons are held or not.
// Host-only additions (the engine's input devices feed the real one): PressKey, ReleaseKey,
// PressMouse, ReleaseMouse, SetButton, SetTouchActive, SetExclusiveGamepad, the pointerPosition
// setter and Reset (the devices' state starts over with the engine's clock). The host moves the UI
// pointer (EngineHost.Pointer*) alongside.
using System.Collections.Generic;
using UnityEngine;

public static class ZInput
{
    static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
    static readonly Dictionary<KeyCode, int> downFrame = new Dictionary<KeyCode, int>();
    static readonly Dictionary<KeyCode, int> upFrame = new Dictionary<KeyCode, int>();
    static readonly HashSet<string> buttons = new HashSet<string>();
    static bool touch, exclusiveGamepad;

    /// <summary>The mouse pointer in screen pixels (setter host-only).</summary>
    public static Vector2 pointerPosition { get; set; }

    public static bool GetKey(KeyCode key, bool logWarning = true) => held.Contains(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => downFrame.TryGetValue(key, out int frame) && frame == Time.frameCount;
    public static bool GetKeyUp(KeyCode key, bool logWarning = true) => upFrame.TryGetValue(key, out int frame) && frame == Time.frameCount;
    public static bool GetButton(string name) => buttons.Contains(name);
    public static bool GetMouseButton(int button) => GetKey(Mouse(button));
    public static bool GetMouseButtonDown(int button) => GetKeyDown(Mouse(button));
    public static bool GetMouseButtonUp(int button) => GetKeyUp(Mouse(button));
    public static bool IsTouchActive() => touch;
    public static bool IsExclusiveGamepadActive() => exclusiveGamepad;

    static KeyCode Mouse(int button) => KeyCode.Mouse0 + button;

    /// <summary>Host-only: presses a key; it reads as down during the next frame and held until released.</summary>
    public static void PressKey(KeyCode key)
    {
        held.Add(key);
        downFrame[key] = Time.frameCount + 1;
    }

    /// <summary>Host-only: releases a key; it reads as up during the next frame.</summary>
    public static void ReleaseKey(KeyCode key)
    {
        held.Remove(key);
        upFrame[key] = Time.frameCount + 1;
    }

    /// <summary>Host-only: mouse button 0 (left), 1 (right) or 2 (middle).</summary>
    public static void PressMouse(int button) => PressKey(Mouse(button));
    public static void ReleaseMouse(int button) => ReleaseKey(Mouse(button));

    /// <summary>Host-only: holds or lets go of a named button ("JoyLTrigger", ...).</summary>
    public static void SetButton(string name, bool down)
    {
        if (down) buttons.Add(name);
        else buttons.Remove(name);
    }

    /// <summary>Host-only: lets go of everything, for a new start of the engine (its frame count restarts).</summary>
    public static void Reset()
    {
        held.Clear(); downFrame.Clear(); upFrame.Clear(); buttons.Clear();
        touch = exclusiveGamepad = false;
        pointerPosition = Vector2.zero;
    }

    public static void SetTouchActive(bool active) => touch = active;
    public static void SetExclusiveGamepad(bool active) => exclusiveGamepad = active;
}
