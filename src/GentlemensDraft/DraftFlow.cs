/*
 * Runs the draft's order and turn state on the server, all in static fields that DraftRunner
 * drives from the card-phase state hooks. When a decision session opens after WaitingForOpponent,
 * Begin builds the order, and ApplyTurn then marks every player except Current as finished. When
 * the card state is entered, SetTimer stretches the card scene's countdown to the turn's length.
 * At each finishing state, NextTurn moves to the next queued picker, or End closes the draft.
 * Reset clears only the turn state, while Wins and History last until NewMatch. ApplyTurn depends
 * on Current, so Begin or NextTurn must run before it.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using AGDKit;
using Core;
using DisputeLib;
using FishNet;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using Game;
using UnityEngine;

namespace GentlemensDraft
{
    // The draft: who picks in what order. Round winners sit out, the rest pick
    // one at a time. Each turn is the whole card phase again, with its own timer.
    internal static class DraftFlow
    {
        /// <summary>
        /// Fallback pick window for a picker's first card, passed as the default when the option is
        /// read; each further card adds the extra seconds below.
        /// </summary>
        public const float DefaultPickSeconds = 15f;
        public const float DefaultExtraSeconds = 10f;
        /// <summary>
        /// With the defaults and one card per picker, the runner aborts a turn once 15 + 30 = 45 s
        /// have passed since TurnStart.
        /// </summary>
        public const float TurnGraceSeconds = 30f; // abort if one turn takes this much longer than expected

        private static DraftRunner _runner;
        private static DraftVisuals _visuals;
        /// <summary>
        /// Begin, the runner's hook attempt and DraftVisuals all check this flag, so clearing it
        /// stops new drafts and the chooser hiding.
        /// </summary>
        public static bool Enabled = true;
        /// <summary>
        /// Set only by a successful Begin and cleared by End, Abort and Reset; the runner and
        /// visuals enforce turns only while it is true.
        /// </summary>
        public static bool Active;
        public static Player.PlayerController Current;        // the one picking this turn
        /// <summary>
        /// Pickers still waiting after Current, in pick order; NextTurn takes from the front.
        /// </summary>
        public static readonly List<Player.PlayerController> Queue = new List<Player.PlayerController>();
        /// <summary>
        /// Turn is 1-based; TurnCount is the picker count at Begin, so Turn ends below TurnCount
        /// when NextTurn skips players who left.
        /// </summary>
        public static int Turn;
        public static int TurnCount;
        /// <summary>
        /// Set at Begin and at each ApplyTurn; the runner measures a turn's overrun from here.
        /// </summary>
        public static float TurnStart;
        public static float TurnSeconds = DefaultPickSeconds; // the window the client timers show
        /// <summary>
        /// A version number that can never match a real one would force the first read; -1 plays
        /// that role here.
        /// </summary>
        private static int _optVer = -1;
        private static float _pickSeconds = DefaultPickSeconds;
        private static float _extraSeconds = DefaultExtraSeconds;
        // Round wins and the pick log, kept for the match; NewMatch clears both.
        public static readonly Dictionary<Player.PlayerController, int> Wins = new Dictionary<Player.PlayerController, int>();
        public static readonly List<string> History = new List<string>();

        // Re-reads the options only when their version changed.
        private static void ReadOptions()
        {
            int ver = ModOptions.Version;
            if (ver == _optVer) return;
            _optVer = ver;
            // Out-of-range settings are pinned: a pick setting of 120 becomes 90 and an extra
            // setting of -5 becomes 0.
            _pickSeconds = Mathf.Clamp(ModOptions.Float(Kit.ModId, "pick_seconds", DefaultPickSeconds), 5f, 90f);
            _extraSeconds = Mathf.Clamp(ModOptions.Float(Kit.ModId, "extra_seconds", DefaultExtraSeconds), 0f, 60f);
        }

        // Cards each picker picks, read off the match's own setting.
        public static int CardsPerPicker()
        {
            // Stays 1 if the session or its customization is missing or the read throws; Max also
            // lifts a setting of 0 or less to 1.
            int cards = 1;
            try
            {
                SessionManager sm = SessionManager.Instance;
                if (sm != null && sm.CurrentGameCustomization != null && (object)sm.CurrentGameCustomization.Value != null)
                    cards = sm.CurrentGameCustomization.Value.perksPerRound;
            }
            catch (System.Exception) { }
            return Mathf.Max(1, cards);
        }
        /// <summary>
        /// One pick window plus the extra time for each card after the first: with the defaults and
        /// 3 cards per picker, 15 + 10 × 2 = 35 s.
        /// </summary>
        public static float ComputeTurnSeconds() { ReadOptions(); return _pickSeconds + _extraSeconds * (CardsPerPicker() - 1); }

        public static void Install()
        {
            _runner = Kit.Host.AddComponent<DraftRunner>();
            _visuals = Kit.Host.AddComponent<DraftVisuals>();
            // Registering Shutdown lets the kit tear the draft down as well as Uninstall.
            Kit.OnShutdown(Shutdown);
        }

        public static void Uninstall() { Shutdown(); }

        private static void Shutdown()
        {
            if (_runner != null)
            {
                // The states get their original OnEnter back right away, since Destroy only takes
                // effect later in the frame.
                _runner.Unhook();
                Object.Destroy(_runner);
                _runner = null;
            }
            if (_visuals != null) { Object.Destroy(_visuals); _visuals = null; }
            Reset();
        }

        /// <summary>
        /// Wins and History are left alone, so win counts carry from round to round.
        /// </summary>
        public static void Reset()
        {
            Active = false;
            Current = null;
            Turn = 0;
            TurnCount = 0;
            Queue.Clear();
        }

        public static void NewMatch()
        {
            Reset();
            Wins.Clear();
            History.Clear();
        }

        private static bool Valid(Player.PlayerController p)
        {
            // A player counts only once fully joined. The same test builds the order and later
            // skips queued players who left.
            return p != null && p.FinishedJoining != null && p.FinishedJoining.Value;
        }

        // Round winners sit out and each count one more win. The rest pick one
        // at a time, fewest wins first, ties in random order.
        public static bool Begin(DisputeManager dm)
        {
            // Resetting first means every false return leaves Active false, and the vanilla card
            // phase runs.
            Reset();
            SessionManager sm = SessionManager.Instance;
            if (!Enabled || sm == null) return false;

            // chaos mode keeps the vanilla card phase
            if (ChaosMode())
            {
                Kit.Log("chaos mode: vanilla card phase");
                return false;
            }

            // The set drops duplicates, so a player listed twice among the winners gains one win.
            HashSet<Player.PlayerController> winners = new HashSet<Player.PlayerController>();
            IEnumerable rw = Reflect.Get<IEnumerable>(dm, "RoundWinners");
            if (rw != null) foreach (object o in rw) { Player.PlayerController p = o as Player.PlayerController; if (p != null) winners.Add(p); }
            foreach (Player.PlayerController w in winners)
            {
                int n;
                // A first win finds no entry, so n stays 0 and the stored count becomes 1.
                Wins.TryGetValue(w, out n);
                Wins[w] = n + 1;
            }

            List<Player.PlayerController> pickers = sm.serverPlayers
                .Where(p => Valid(p) && !winners.Contains(p))
                .ToList();
            // with nobody left to pick, the vanilla card phase runs
            if (pickers.Count == 0)
            {
                Kit.Log("nobody left to pick (" + winners.Count + " winner(s)): vanilla card phase");
                return false;
            }
            // Fewest wins first, with a random key for ties: if A and C have 0 wins and B has 2, A
            // and C pick first in either order and B picks last.
            pickers = pickers
                .OrderBy(p => { int w; Wins.TryGetValue(p, out w); return w; })
                .ThenBy(p => UnityEngine.Random.value)
                .ToList();

            Active = true;
            TurnCount = pickers.Count;
            Turn = 1;
            Current = pickers[0];
            // Current takes the first picker and the rest wait in Queue, so Queue holds TurnCount
            // - 1 players.
            for (int i = 1; i < pickers.Count; i++) Queue.Add(pickers[i]);
            TurnStart = Time.time;
            string entry = "round " + dm.RoundNumber.Value + ": winners [" + string.Join(", ", winners.Select(Name).ToArray())
                           + "] sit out, pick order [" + string.Join(", ", pickers.Select(Name).ToArray()) + "]";
            History.Add(entry);
            Kit.Log(entry);
            return true;
        }

        // only the current picker is left unfinished
        public static void ApplyTurn()
        {
            // Called once per decision session. Current's flag is set false and everyone else's
            // true, and a value that is already right is not written.
            SessionManager sm = SessionManager.Instance;
            if (sm == null) return;
            foreach (Player.PlayerController p in sm.serverPlayers)
            {
                if (p == null || p.FinishedPerkSelection == null) continue;
                bool done = p != Current;
                if (p.FinishedPerkSelection.Value != done) p.FinishedPerkSelection.Value = done;
            }
            TurnStart = Time.time;
            TurnSeconds = ComputeTurnSeconds();
            // Counts players still unfinished; after the loop this is 1 when Current is among the
            // server players.
            int unfinished = sm.serverPlayers.Count(p => p != null && p.FinishedPerkSelection != null && !p.FinishedPerkSelection.Value);
            Kit.Log("t=" + Time.time.ToString("0.0") + " turn " + Turn + "/" + TurnCount + ": " + Name(Current) + " picks (" + unfinished + " unfinished)");
        }

        // others can become unfinished again within a turn, so the runner rewrites this every 0.25 s
        public static void KeepOthersFinished()
        {
            SessionManager sm = SessionManager.Instance;
            // Only raises other players' flags, and never touches Current's.
            if (!Active || Current == null || sm == null) return;
            foreach (Player.PlayerController p in sm.serverPlayers)
                if (p != null && p != Current && p.FinishedPerkSelection != null && !p.FinishedPerkSelection.Value)
                    p.FinishedPerkSelection.Value = true;
        }

        public static bool NextTurn()
        {
            // Skips queued players who are no longer valid. With Queue [B, C] and B gone, C
            // becomes Current and Turn goes from 1 to 2. An empty queue returns false, and the
            // runner then ends the draft.
            while (Queue.Count > 0)
            {
                Player.PlayerController next = Queue[0];
                Queue.RemoveAt(0);
                if (!Valid(next)) { Kit.Log("skipping a picker that left"); continue; }
                Current = next;
                Turn++;
                return true;
            }
            return false;
        }

        public static void Abort(string why)
        {
            // Clearing Queue makes the next NextTurn return false, so the finishing hook runs End
            // and the original finishing handler.
            if (!Active) return;
            Kit.Warn("draft abandoned: " + why);
            Active = false;
            Current = null;
            Queue.Clear();
            // mark everyone finished so the card phase can end
            SessionManager sm = SessionManager.Instance;
            if (sm == null) return;
            foreach (Player.PlayerController p in sm.serverPlayers)
                if (p != null && p.FinishedPerkSelection != null && !p.FinishedPerkSelection.Value)
                    p.FinishedPerkSelection.Value = true;
        }

        public static void End()
        {
            // The finishing hook calls this on every finishing state, draft or not, so the log
            // only appears for a real draft.
            if (Active) Kit.Log("draft done after " + Turn + " turn(s)");
            Active = false;
            Current = null;
            Queue.Clear();
        }

        public static string Name(Player.PlayerController p)
        {
            // Falls back to the Unity object name when the display name is empty or its getter
            // throws.
            if (p == null) return "(gone)";
            try { string n = p.DisplayNameWithoutTitle; if (!string.IsNullOrEmpty(n)) return n; }
            catch (System.Exception) { }
            return p.name;
        }

        private static bool ChaosMode()
        {
            try
            {
                // Any failure, such as a missing session, a missing field or a non-bool value,
                // counts as not chaos mode, so the draft goes ahead.
                return (bool)Reflect.Get<object>(SessionManager.Instance.CurrentGameCustomization.Value, "chaosMode");
            }
            catch (System.Exception) { return false; }
        }

        // the previous turn's card scene goes before the next turn opens
        public static void DespawnOldScene(DisputeManager dm)
        {
            GameObject scene = Reflect.Get<GameObject>(dm, "_perkSelectionScene");
            if (scene == null) return;
            NetworkObject no = scene.GetComponent<NetworkObject>();
            // A spawned network object is despawned through the server manager so clients lose it
            // too; otherwise it is only destroyed locally.
            if (no != null && no.IsSpawned) InstanceFinder.ServerManager.Despawn(scene);
            else Object.Destroy(scene);
            // Clearing the field leaves the manager with no reference to the removed scene.
            Reflect.Set(dm, "_perkSelectionScene", null);
        }

        public static void SetTimer(DisputeManager dm)
        {
            try
            {
                GameObject scene = Reflect.Get<GameObject>(dm, "_perkSelectionScene");
                if (scene == null) return;
                // The true argument also searches inactive children of the scene.
                DefaultPerkSelectionController ctrl = scene.GetComponentInChildren<DefaultPerkSelectionController>(true);
                if (ctrl == null) { Kit.Warn("no card controller found to set the timer"); return; }
                SyncTimer timer = Reflect.Get<SyncTimer>(ctrl, "CountDownTimer");
                if (timer == null) return;
                // the card scene's countdown gets the turn's length
                TurnSeconds = ComputeTurnSeconds();
                float was = timer.Remaining;
                // A countdown already within 0.25 s of the turn length is left running. With 15 s
                // remaining and a 35 s turn, it restarts at 35 s.
                if (Mathf.Abs(was - TurnSeconds) > 0.25f)
                {
                    timer.StartTimer(TurnSeconds);
                    Kit.Log("pick timer " + was.ToString("0") + " s -> " + TurnSeconds.ToString("0") + " s (" + CardsPerPicker() + " card(s) per picker)");
                }
            }
            catch (System.Exception e) { Kit.Warn("timer set failed: " + e.Message); }
        }
    }
}
