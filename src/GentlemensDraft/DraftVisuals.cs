/*
 * Controls the card choosers while the card phase is on, on every instance. Every 0.1 s it rescans
 * the scene for choosers and caches their canvas groups. Each frame, a finished player's chooser
 * is made transparent. On the server during a draft, a chooser owned by anyone other than Current
 * drops its held card every frame. Once it has been out of turn for DespawnDelay, its hovers are
 * removed and it is despawned. The first time each chooser is seen out of turn is stored by
 * instance ID, dropped while it is the current picker's, and everything cached is cleared when
 * the card phase ends.
 */
using System.Collections.Generic;
using AGD;
using AGDKit;
using Core;
using DisputeLib;
using FishNet;
using Game;
using Player;
using UI.PerkSelection;
using UnityEngine;

namespace GentlemensDraft
{
    // The card choosers during the draft. A finished player's chooser is hidden.
    // On the server, a chooser whose player is not picking loses any card it
    // holds, and after DespawnDelay it is despawned.
    internal class DraftVisuals : MonoBehaviour
    {
        private const float ScanInterval = 0.1f;
        // grace before an out-of-turn chooser is despawned
        private const float DespawnDelay = 1.0f;
        private PlayerPerkChooser[] _choosers = new PlayerPerkChooser[0];
        private CanvasGroup[] _groups = new CanvasGroup[0];
        private float _nextScan;
        /// <summary>
        /// Instance ID of an out-of-turn chooser mapped to the unscaled time it was first seen that
        /// way.
        /// </summary>
        private readonly Dictionary<int, float> _seen = new Dictionary<int, float>();

        private void LateUpdate()
        {
            DisputeManager dm = DisputeManager.Instance;
            if (!DraftFlow.Enabled || dm == null || dm.RoundState == null || dm.RoundState.Value != DisputeRoundState.PerkSelection)
            {
                // Outside the card phase, the caches and first-seen times are dropped so the next
                // phase starts fresh.
                if (_choosers.Length != 0) { _choosers = new PlayerPerkChooser[0]; _groups = new CanvasGroup[0]; }
                if (_seen.Count > 0) _seen.Clear();
                return;
            }
            if (Time.unscaledTime >= _nextScan)
            {
                // Unscaled time keeps the scan rate independent of the game's time scale.
                _nextScan = Time.unscaledTime + ScanInterval;
                _choosers = Object.FindObjectsByType<PlayerPerkChooser>(FindObjectsSortMode.None);
                _groups = new CanvasGroup[_choosers.Length];
                // A chooser without a CanvasGroup gets a null entry and is skipped below.
                for (int i = 0; i < _choosers.Length; i++) _groups[i] = _choosers[i].GetComponent<CanvasGroup>();
            }
            // only the server enforces the turn
            bool enforce = InstanceFinder.IsServerStarted && DraftFlow.Active && DraftFlow.Current != null;
            for (int i = 0; i < _choosers.Length; i++)
            {
                PlayerPerkChooser c = _choosers[i];
                if (c == null || _groups[i] == null || c.PlayerController == null) continue;
                PlayerController owner = c.PlayerController.Value;
                if (owner != null && owner.FinishedPerkSelection != null && owner.FinishedPerkSelection.Value)
                    _groups[i].alpha = 0f; // hide the chooser of a player who has finished
                if (owner != null && owner == DraftFlow.Current) _seen.Remove(c.GetInstanceID());
                // Only choosers still spawned and owned by someone other than the current picker
                // go on; the rest keep their normal behaviour.
                if (!enforce || owner == null || owner == DraftFlow.Current || !c.IsSpawned) continue;
                int id = c.GetInstanceID();
                // A chooser first seen at 10.0 s drops its card every frame and is locked out from
                // 11.0 s on.
                if (!_seen.TryGetValue(id, out float first)) { first = Time.unscaledTime; _seen[id] = first; }
                Release(c);
                if (Time.unscaledTime - first < DespawnDelay) continue;
                LockOut(c);
            }
        }

        private static void Release(PlayerPerkChooser c)
        {
            // Both sides of the grab are cleared. The card's grabbed-chooser link is cleared only
            // if it points at this chooser, so another player's grab is left intact.
            ChoiceUI held = Reflect.Get<ChoiceUI>(c, "activelyHeldChoice");
            if ((object)held == null) return;
            if (Reflect.Get<PlayerPerkChooser>(held, "activelyGrabbedChooser") == c)
                Reflect.Set(held, "activelyGrabbedChooser", null);
            Reflect.Set(c, "activelyHeldChoice", null);
            Kit.Log("dropped the card " + DraftFlow.Name(c.PlayerController.Value) + " grabbed out of turn");
        }

        // Takes the chooser's hovers off every card, then despawns it.
        private static void LockOut(PlayerPerkChooser c)
        {
            try
            {
                // Hovers are removed from every card before the despawn, so no card keeps this
                // chooser as a hoverer; any failure is only logged.
                Game.DefaultPerkSelectionController ctrl = Object.FindAnyObjectByType<Game.DefaultPerkSelectionController>();
                if (ctrl != null && ctrl.Choices != null)
                {
                    foreach (ChoiceUI ui in ctrl.Choices)
                    {
                        if (ui != null) ui.RemoveHoverer(c);
                    }
                }
                InstanceFinder.ServerManager.Despawn(c.gameObject);
                Kit.Log("locked out " + DraftFlow.Name(c.PlayerController.Value) + "'s cursor (turn " + DraftFlow.Turn + ": " + DraftFlow.Name(DraftFlow.Current) + ")");
            }
            catch (System.Exception e) { Kit.Warn("cursor lock-out failed: " + e.Message); }
        }
    }
}
