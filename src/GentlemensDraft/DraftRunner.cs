/*
 * Hooks the draft onto the round state machine of whichever DisputeManager is current, server side
 * only. It drops the hooks when the server stops or the manager goes away, and treats a new
 * manager as a new match. Each frame, Update tries Hook once per manager, keeps the non-pickers
 * finished every 0.25 s and aborts a turn that overruns. The decision handler runs the original
 * and then starts or continues the draft. The card handler stretches the timer. The finishing
 * handler jumps back to StartDecisionSession while pickers remain, and reaches the original
 * finishing handler only when the draft is over.
 */
using AGDKit;
using Core;
using DisputeLib;
using FishNet;
using UnityEngine;

namespace GentlemensDraft
{
    // Hooks the card phase via State<T>.OnEnter, a public Action property:
    // each hook stores the previous value and calls it; Unhook puts it back.
    internal class DraftRunner : MonoBehaviour
    {
        private DisputeManager _dm;
        private bool _hooked;
        private float _nextKeep;
        private Util.State<DisputeRoundState> _decState;
        private Util.State<DisputeRoundState> _perkState;
        private Util.State<DisputeRoundState> _finState;
        private System.Action<DisputeRoundState?> _decOrig;
        private System.Action<DisputeRoundState?> _perkOrig;
        private System.Action<DisputeRoundState?> _finOrig;

        private void Update()
        {
            // A client, or a server that has stopped, drops any hooks and draft state here, so
            // hooks only ever exist on a running server.
            if (!InstanceFinder.IsServerStarted) { Lose(); return; }
            DisputeManager dm = DisputeManager.Instance;
            if (dm == null) { Lose(); return; }
            if (dm != _dm)
            {
                // A different manager instance is a new match: old hooks go, win counts and
                // history clear, and hooking may run again.
                Lose();
                _dm = dm;
                _hooked = false;
                DraftFlow.NewMatch();
                Kit.Log("new DisputeManager");
            }
            Util.StateMachine<DisputeRoundState> sm = dm.StateMachine;
            if (sm == null) return;

            if (!_hooked && DraftFlow.Enabled)
            {
                _hooked = true; // try once per DisputeManager
                try { Hook(dm, sm); }
                catch (System.Exception e) { Kit.Error("hook failed, vanilla card phase stays: " + e.Message); }
            }

            if (DraftFlow.Active && Time.time >= _nextKeep)
            {
                // Throttles KeepOthersFinished to four times a second while the draft is active.
                _nextKeep = Time.time + 0.25f;
                DraftFlow.KeepOthersFinished();
            }
            // With a 35 s turn, the draft is abandoned once 35 + 30 = 65 s have passed since
            // TurnStart.
            if (DraftFlow.Active && Time.time - DraftFlow.TurnStart > DraftFlow.TurnSeconds + DraftFlow.TurnGraceSeconds)
            {
                DraftFlow.Abort("turn " + DraftFlow.Turn + " of " + DraftFlow.TurnCount + " ran "
                    + (Time.time - DraftFlow.TurnStart).ToString("0") + " s");
            }
        }

        // Puts our handlers on the decision, card and finishing states.
        private void Hook(DisputeManager dm, Util.StateMachine<DisputeRoundState> sm)
        {
            // Both fields are checked before anything is replaced, so a mismatch leaves all three
            // states untouched.
            if (!Reflect.Has(dm, "_perkSelectionScene") || !Reflect.Has(dm, "RoundWinners"))
            {
                Kit.Error("DisputeManager changed (_perkSelectionScene / RoundWinners missing), vanilla card phase stays");
                return;
            }
            System.Collections.Generic.Dictionary<DisputeRoundState, Util.State<DisputeRoundState>> st = States(sm);
            // All three lookups come before any assignment, so a missing state throws before any
            // OnEnter is replaced, and Update's catch logs it.
            _decState = st[DisputeRoundState.StartDecisionSession];
            _perkState = st[DisputeRoundState.PerkSelection];
            _finState = st[DisputeRoundState.FinishingDecisionSession];
            // The original handlers are kept so ours can call them and Unhook can restore them.
            _decOrig = _decState.OnEnter;
            _decState.OnEnter = OnEnterDecision;
            _perkOrig = _perkState.OnEnter;
            _perkState.OnEnter = OnEnterPerkSelection;
            _finOrig = _finState.OnEnter;
            _finState.OnEnter = OnEnterFinishing;
            _hooked = true;
            Kit.Log("hooked the card-phase states (state now " + sm.CurrentState + ")");
        }

        public void Unhook()
        {
            try
            {
                // Only states that were hooked are restored; the catch keeps Unhook from throwing
                // when called from OnDestroy or Lose.
                if (_decState != null && _decOrig != null) _decState.OnEnter = _decOrig;
                if (_perkState != null && _perkOrig != null) _perkState.OnEnter = _perkOrig;
                if (_finState != null && _finOrig != null) _finState.OnEnter = _finOrig;
            }
            catch (System.Exception) { }
            _hooked = false;
            _decState = null; _perkState = null; _finState = null;
        }

        // a destroyed runner leaves the states as it found them
        private void OnDestroy() { Unhook(); }

        // match over, next match is a new DisputeManager
        private void Lose()
        {
            // Does nothing until a manager has been seen, so repeated calls on a client are cheap.
            if (_dm == null) return;
            if (DraftFlow.Active) Kit.Log("match ended during a draft");
            DraftFlow.Reset();
            Unhook();
            _dm = null;
        }

        // The states sit behind an instance property, read by reflection.
        private static System.Collections.Generic.Dictionary<DisputeRoundState, Util.State<DisputeRoundState>> States(Util.StateMachine<DisputeRoundState> sm)
        {
            // The property is looked up as public or non-public; if it is missing, GetValue on
            // null throws and Update's catch reports the hook failure.
            return (System.Collections.Generic.Dictionary<DisputeRoundState, Util.State<DisputeRoundState>>)
                typeof(Util.StateMachine<DisputeRoundState>)
                    .GetProperty("States", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
                    .GetValue(sm, null);
        }

        private void OnEnterDecision(DisputeRoundState? prev)
        {
            Kit.Log("t=" + Time.time.ToString("0.0") + " StartDecisionSession from " + prev + " (draft active " + DraftFlow.Active + ")");
            // The original runs first in every case, so a failure below still leaves the vanilla
            // decision session in place.
            _decOrig(prev);
            try
            {
                // A fresh draft starts only when coming from WaitingForOpponent. Re-entries made
                // by the finishing handler keep the running draft and only apply its next turn.
                if (prev == DisputeRoundState.WaitingForOpponent) DraftFlow.Begin(_dm);
                if (DraftFlow.Active) DraftFlow.ApplyTurn();
            }
            catch (System.Exception e) { Kit.Error("draft start failed: " + e); DraftFlow.Abort("exception"); }
        }

        private void OnEnterPerkSelection(DisputeRoundState? prev)
        {
            Kit.Log("t=" + Time.time.ToString("0.0") + " PerkSelection from " + prev + " (turn " + DraftFlow.Turn + ")");
            _perkOrig(prev);
            // The timer is changed after the original handler has run, so SetTimer reads the scene
            // that handler left.
            if (DraftFlow.Active) DraftFlow.SetTimer(_dm);
        }

        private void OnEnterFinishing(DisputeRoundState? prev)
        {
            Kit.Log("t=" + Time.time.ToString("0.0") + " FinishingDecisionSession (draft active " + DraftFlow.Active + ", " + DraftFlow.Queue.Count + " waiting)");
            try
            {
                // With another picker ready, the old scene goes and the machine re-enters
                // StartDecisionSession. This entry's original finishing handler is then skipped.
                if (DraftFlow.Active && DraftFlow.NextTurn())
                {
                    DraftFlow.DespawnOldScene(_dm);
                    // straight back to the cards: no round-reset flicker between turns
                    _dm.StateMachine.SetState(DisputeRoundState.StartDecisionSession);
                    return; // still mid-draft, don't end
                }
            }
            catch (System.Exception e) { Kit.Error("draft hop failed: " + e); DraftFlow.Abort("exception"); }
            // Every path that does not hop back reaches End and the original finishing handler, in
            // that order.
            DraftFlow.End();
            _finOrig(prev);
        }
    }
}
