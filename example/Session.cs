/*
 * Plays a session file: one action a line, words split by blanks, '#' starts a comment. Each verb is
 * a method Do<Verb> (any case) of this class, so each part of the host keeps its actions beside it.
 * Pieces placed with a label are referred to by that label afterwards.
 *   wait N                      run N frames
 *   give PREFAB AMOUNT          put items into the local player's bag
 *   place LABEL PREFAB X Y Z    place a piece with the hammer (Player.TryPlacePiece)
 *   use LABEL / altuse LABEL    use (or alt + use) a placed piece or station
 *   hover LABEL                 print the piece's hover text
 *   move X Y Z                  move the local player
 *   key KEY[+KEY...]            press keys (KeyCode names) for one frame
 *   click NAME                  click the active UI control of that name
 *   slot X Y [ctrl|shift]       click a bag slot, with Ctrl or Shift held
 *   type TEXT                   type into the focused input field
 *   print bag|dialog|messages|log
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;

namespace RunicStorage.Example
{
    public sealed partial class Session
    {
        readonly Host host;
        readonly TextWriter output;
        public readonly Dictionary<string, GameObject> Labels = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
        int messagesShown, logShown;

        public Session(Host host, TextWriter output) { this.host = host; this.output = output; }

        Player Me => Player.m_localPlayer ? Player.m_localPlayer : throw new InvalidOperationException("No local player.");

        public void Play(IEnumerable<string> lines) { foreach (var line in lines) Run(line); }

        public void Run(string line)
        {
            var hash = line.IndexOf('#');
            var words = (hash < 0 ? line : line.Substring(0, hash)).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            var method = GetType().GetMethod("Do" + words[0], BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.IgnoreCase)
                ?? throw new ArgumentException("Unknown action: " + line);
            try { method.Invoke(this, new object[] { words.Skip(1).ToArray() }); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        /// <summary>The loaded objects of a type that stand in the world (not prefabs under an inactive root).</summary>
        static IEnumerable<T> Live<T>() where T : Component => Resources.FindObjectsOfTypeAll<T>().Where(c => c && c.gameObject.activeInHierarchy);

        static float F(string value) => float.Parse(value, System.Globalization.CultureInfo.InvariantCulture);

        GameObject Label(string label) => Labels.TryGetValue(label, out var go) && go ? go : throw new ArgumentException("No piece labelled " + label);

        void DoWait(string[] a) => host.Frames(int.Parse(a[0]));

        void DoGive(string[] a)
        {
            Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(a[0]).GetComponent<ItemDrop>().m_itemData.m_shared.m_name, int.Parse(a[1]), 1, 0, 0L, "", new Vector2i(-1, -1), false, false, false);
            host.Frames(1);
        }

        void DoPlace(string[] a)
        {
            var prefab = ZNetScene.instance.GetPrefab(a[1]) ?? throw new ArgumentException("No piece prefab " + a[1]);
            var position = new Vector3(F(a[2]), F(a[3]), F(a[4]));
            var before = new HashSet<Piece>(Live<Piece>());
            if (Me.TryPlacePiece(prefab.GetComponent<Piece>(), position, Quaternion.identity))
                Labels[a[0]] = Live<Piece>().First(p => !before.Contains(p)).gameObject;
            host.Frames(1);
        }

        void Interact(string label, bool alt)
        {
            var target = Label(label).GetComponent<Interactable>();
            target.Interact(Me, false, alt);
            host.Frames(1);
        }

        void DoUse(string[] a) => Interact(a[0], false);
        void DoAltUse(string[] a) => Interact(a[0], true);

        void DoHover(string[] a) => output.WriteLine(Label(a[0]).GetComponent<Hoverable>().GetHoverText());

        void DoMove(string[] a) { Me.transform.position = new Vector3(F(a[0]), F(a[1]), F(a[2])); host.Frames(1); }

        void DoKey(string[] a)
        {
            var keys = a[0].Split('+').Select(k => Enum.Parse<KeyCode>(k, true)).ToArray();
            foreach (var key in keys) ZInput.PressKey(key);
            host.Frames(1);
            foreach (var key in keys) ZInput.ReleaseKey(key);
            host.Frames(1);
        }

        /// <summary>The active UI object of that name, searched from every root.</summary>
        public static GameObject Control(string name)
            => Live<RectTransform>().Select(r => r.gameObject)
                .FirstOrDefault(g => g.name == name && g.activeInHierarchy) ?? throw new ArgumentException("No active control " + name);

        void DoClick(string[] a) { EngineHost.Click(Control(a[0])); host.Frames(1); }

        void DoSlot(string[] a)
        {
            var modifier = a.Length > 2 ? (a[2] == "ctrl" ? KeyCode.LeftControl : KeyCode.LeftShift) : KeyCode.None;
            var grid = InventoryGui.instance.m_playerGrid;
            var cell = grid.m_gridRoot.GetChild(int.Parse(a[1]) * Me.GetInventory().GetWidth() + int.Parse(a[0])).gameObject;
            if (modifier != KeyCode.None) { ZInput.PressKey(modifier); host.Frames(1); }
            EngineHost.Click(cell);
            host.Frames(1);
            if (modifier != KeyCode.None) { ZInput.ReleaseKey(modifier); host.Frames(1); }
        }

        void DoType(string[] a) { EngineHost.TypeText(string.Join(" ", a)); host.Frames(1); }

        void DoPrint(string[] a)
        {
            switch (a[0])
            {
                case "bag":
                    foreach (var item in Me.GetInventory().GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x))
                        output.WriteLine($"bag {item.m_gridPos.x},{item.m_gridPos.y}: {item.m_shared.m_name} x{item.m_stack}");
                    break;
                case "dialog":
                    var dialog = Live<RectTransform>().Where(r => r.name == "RunicStorage").ToList();
                    foreach (var text in dialog.SelectMany(c => c.GetComponentsInChildren<TMP_Text>(false)))
                        if (text.enabled && !string.IsNullOrWhiteSpace(text.text)) output.WriteLine("dialog " + text.gameObject.name + ": " + text.text.Replace("\n", " | "));
                    break;
                case "messages":
                    var history = MessageHud.instance.History;
                    for (; messagesShown < history.Count; messagesShown++) output.WriteLine("message: " + history[messagesShown].Text);
                    break;
                case "log":
                    lock (host.Log) for (; logShown < host.Log.Count; logShown++) output.WriteLine("log: " + host.Log[logShown]);
                    break;
                default: throw new ArgumentException("Nothing to print called " + a[0]);
            }
        }
    }
}
