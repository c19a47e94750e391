/*
 * Session actions for storage at a lectern (the host's own player):
 *   clickwith ctrl|shift NAME   click the active UI control of that name with Ctrl or Shift held
 *   clickin PARENT NAME         click the active control NAME that lies under the control PARENT
 *   amount N                    type N into the open split dialog and press OK (Return)
 *   drag X Y NAME               pick up the bag item at X Y and let it go over the control NAME
 *   star X Y / star NAME        click the keep star of bag slot X Y, or of the stored slot NAME
 *   remove LABEL                remove a placed piece with the hammer
 *   damage LABEL AMOUNT         deal wear damage to a placed piece
 *   save N                      the game saves the player profile in each of the next N frames
 *   shutdown                    leave the world (Game.Shutdown)
 */
using System;
using System.Linq;
using UnityEngine;

namespace RunicStorage.Example
{
    public sealed partial class Session
    {
        void Held(KeyCode key, Action action)
        {
            ZInput.PressKey(key);
            host.Frames(1);
            action();
            host.Frames(1);
            ZInput.ReleaseKey(key);
            host.Frames(1);
        }

        void DoClickWith(string[] a) => Held(a[0] == "ctrl" ? KeyCode.LeftControl : KeyCode.LeftShift, () => EngineHost.Click(Control(a[1])));

        void DoClickIn(string[] a)
        {
            var inside = Control(a[0]).GetComponentsInChildren<RectTransform>(false).FirstOrDefault(r => r.name == a[1] && r.gameObject != Control(a[0]))
                ?? throw new ArgumentException("No active control " + a[1] + " in " + a[0]);
            EngineHost.Click(inside.gameObject);
            host.Frames(1);
        }

        void DoAmount(string[] a)
        {
            foreach (var digit in a[0]) DoKey(new[] { "Alpha" + digit });
            DoKey(new[] { "Return" });
        }

        GameObject BagCell(string x, string y)
            => InventoryGui.instance.m_playerGrid.m_gridRoot.GetChild(int.Parse(y) * Me.GetInventory().GetWidth() + int.Parse(x)).gameObject;

        void DoDrag(string[] a)
        {
            EngineHost.Click(BagCell(a[0], a[1]));
            host.Frames(1);
            var target = EngineHost.ScreenCenter(Control(a[2]));
            ZInput.pointerPosition = target;
            EngineHost.PointerMove(target);
            host.Frames(1);
            EngineHost.Click(target);
            host.Frames(1);
        }

        void DoStar(string[] a)
        {
            var owner = a.Length > 1 ? BagCell(a[0], a[1]) : Control(a[0]);
            var star = owner.GetComponentsInChildren<RectTransform>(true).First(r => r.name == "RunicStorage.Keep" || r.name == "Star");
            EngineHost.Click(star.gameObject);
            host.Frames(1);
        }

        void DoRemove(string[] a) { Me.RemovePiece(Label(a[0]).GetComponent<Piece>()); host.Frames(1); }

        void DoDamage(string[] a) { Label(a[0]).GetComponent<WearNTear>().ApplyDamage(F(a[1])); host.Frames(1); }

        void DoSave(string[] a) => new GameObject("ProfileSaves").AddComponent<ProfileSaves>().Left = int.Parse(a[0]);

        /// <summary>Saves the player profile in its Update, as the game's autosave does, for a number of frames.</summary>
        sealed class ProfileSaves : MonoBehaviour
        {
            internal int Left;
            void Update()
            {
                if (Game.instance) Game.instance.SavePlayerProfile(false, true);
                if (--Left <= 0) Destroy(gameObject);
            }
        }

        void DoShutdown(string[] a) { Game.instance.Shutdown(); host.Frames(1); }
    }
}
