/*
 * Holds the single open terminal dialog and routes its build, per-frame tick and callbacks through
 * one catch that logs the error, closes the dialog and shows a centered notice.
 */
using System;
using HarmonyLib;
using Jotunn.Managers;
using RunicStorage.Data;
using UnityEngine;

namespace RunicStorage.UI;

// Client-only dialog entry point. Failures close the access session rather
// than propagating into Valheim's update or InputField callbacks.
public static class TerminalUI
{
    private static Dialog current;

    public static bool IsOpen => current != null;
    internal static Dialog Active => current;

    public static void Install(Harmony harmony)
    {
        InventoryStars.Install(harmony);
        InventoryBridge.Install(harmony);
    }

    public static void Open(ITerminal session)
    {
        if (session == null || !session.IsValid || GUIManager.IsHeadless()) return;
        // Any earlier dialog is released before the checks below, so a refused open still leaves
        // nothing open.
        Close();
        if (!Player.m_localPlayer || !InventoryGui.instance ||
            InventoryGui.instance.IsContainerOpen() ||
            InventoryGui.instance.m_splitDialog.IsActive || InventoryBridge.Dragged != null) return;
        current = new Dialog(session);
        Guard(current.Build);
    }

    public static void Tick()
    {
        if (current == null) return;
        try { current.Tick(); }
        catch (Exception ex) { Fail(ex); }
    }

    public static void Close()
    {
        var dialog = current;
        // current is cleared before Release, so Guard calls made while releasing return without
        // running.
        current = null;
        dialog?.Release();
    }

    // Everything in Valheim's update loop runs through here. No exception is
    // rethrown into Harmony or the game: terminal state remains bounded.
    internal static void Guard(Action action)
    {
        // With no dialog open the action is skipped, so callbacks arriving after Close do nothing.
        if (current == null) return;
        try { action.Invoke(); }
        catch (Exception ex) { Fail(ex); }
    }

    private static void Fail(Exception ex)
    {
        Debug.LogError("[RunicStorage] Terminal UI: " + ex);
        // The message is taken from the dialog before Close clears current.
        var message = current?.T("Runenlager geschlossen. Bitte erneut öffnen.",
            "Storage closed. Please reopen it.");
        Close();
        if (Player.m_localPlayer && message != null)
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, message);
    }
}
