// The draft's jobs (1-7 of shared/jobs.md) on the example host, then the branches they rest on.
using System.Linq;
using AGDKit;
using Core;
using DisputeLib;
using FishNet;
using Game;
using GentlemensDraft;
using Player;
using UI.PerkSelection;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class DraftTests : HostTest
    {
        /// <summary>
        /// Three player names that most draft tests start the host with.
        /// </summary>
        private static readonly string[] Abc = { "A", "B", "C" };

        [Fact]
        public void LoadHooksOnceAndUnloadRestores()
        {
            // Start loads the mod before any frame, so the load message and both kit components
            // are expected at once, while the hooks are only checked after frames have run.
            Start(Abc);
            bool shutdownRan = false;
            Kit.OnShutdown(() => shutdownRan = true);
            GameObject kitHost = Kit.Host;
            Assert.Contains("[GentlemensDraft] loaded", Log.ToString());
            Assert.NotNull(kitHost.GetComponent<DraftRunner>());
            Assert.NotNull(kitHost.GetComponent<DraftVisuals>());
            // Running 0.2 seconds spans many frames, yet exactly three state handlers point at
            // DraftRunner and the hook message appears once, so later frames do not hook a second
            // time.
            Host.Run(0.2f);
            Assert.Equal(3, Handlers().Count(h => h.Target is DraftRunner));
            Assert.Single(Log.ToString().Split('\n'), l => l.Contains("hooked the card-phase states"));

            // Vanilla was captured in Start before loading, so this equality shows that unloading
            // puts every original OnEnter handler back.
            Unload();
            Assert.Equal(Vanilla, Handlers());
            Assert.True(shutdownRan);
            // Unity's overloaded == makes a destroyed GameObject compare equal to null, so this
            // checks that the kit host was destroyed and not just forgotten.
            Assert.True(kitHost == null && Kit.Host == null);
        }

        [Fact]
        public void AMissingStateLeavesTheVanillaPhase()
        {
            Start(Abc);
            // The state is removed before the first frame runs, and Vanilla is captured again
            // afterwards so that the comparison covers only the states that are left.
            States(Host.Manager).Remove(DisputeRoundState.FinishingDecisionSession);
            Vanilla = Handlers();
            Host.Frame();
            Assert.Equal(Vanilla, Handlers());
            Assert.Contains("Error: [GentlemensDraft] hook failed, vanilla card phase stays", Log.ToString());
        }

        [Fact]
        public void AStoppedServerUnhooksAndANewManagerIsANewMatch()
        {
            Start(Abc);
            OpenCards("A");
            // Stopping the server must both restore the handlers and end the running draft.
            InstanceFinder.IsServerStarted = false;
            Host.Frame();
            Assert.Equal(Vanilla, Handlers());
            Assert.False(DraftFlow.Active);

            InstanceFinder.IsServerStarted = true;
            // Every player is marked as having picked before the next card phase, once the server
            // is back.
            foreach (PlayerController p in Host.Session.serverPlayers) p.FinishedPerkSelection.Value = true;
            OpenCards("A");
            Assert.Single(DraftFlow.History);
            Assert.Equal(1, DraftFlow.Wins[Host.Player("A")]);
            // Adding a second DisputeManager counts as a new match, so History and Wins are
            // cleared and the new manager's states get the runner's handlers.
            DisputeManager next = new GameObject("DisputeManager 2").AddComponent<DisputeManager>();
            Host.Frame();
            Assert.Empty(DraftFlow.History);
            Assert.Empty(DraftFlow.Wins);
            Assert.Contains(States(next).Values, s => s.OnEnter.Target is DraftRunner);
        }

        [Fact]
        public void WinnersSitOutAndFewestWinsPickFirst()
        {
            Start(new[] { "A", "B", "C", "D" });
            // Start sets PickAfter to 1e6 so players never pick, and 0.5 lets each simulated
            // player pick half a second into its turn.
            Host.PickAfter = 0.5f;
            // B is passed twice but is counted as one win, and the history line lists it once.
            Host.PlayRound(new[] { "B", "B" });
            Assert.Equal(1, DraftFlow.Wins[Host.Player("B")]);
            Host.PlayRound(new string[0]);
            Assert.Equal(2, DraftFlow.History.Count);
            Assert.StartsWith("round 1: winners [B] sit out, pick order [", DraftFlow.History[0]);
            // The text after the last '[' is the round 1 pick order, which must leave out the
            // sitting-out winner B.
            Assert.DoesNotContain("B", DraftFlow.History[0].Split('[').Last());
            // In round 2 nobody won, and B, with the most wins, picks last.
            Assert.EndsWith(", B]", DraftFlow.History[1]);
        }

        [Fact]
        public void ChaosNobodyLeftOrADisabledDraftKeepTheVanillaPhase()
        {
            // In chaos mode all three players stay unfinished, which is the vanilla everyone-picks
            // phase.
            Start(Abc, chaos: true);
            OpenCards();
            Assert.Equal(Abc, Unfinished());
            Start(Abc);
            // When all three players win, no picker is left and the draft steps aside.
            OpenCards("A", "B", "C");
            Assert.Contains("nobody left to pick (3 winner(s))", Log.ToString());
            // DraftFlow.Enabled is static and outlives this test, so the finally block turns it
            // back on even if an assertion throws.
            DraftFlow.Enabled = false;
            try
            {
                Start(Abc);
                OpenCards();
                Assert.Equal(Vanilla, Handlers());
                Assert.Equal(Abc, Unfinished());
            }
            finally { DraftFlow.Enabled = true; }
            Assert.Empty(DraftFlow.History);
        }

        [Fact]
        public void OnlyTheCurrentPickerIsUnfinishedAndEachTurnHasItsOwnScene()
        {
            Start(Abc);
            OpenCards();
            // other is whichever of A or B is not the current picker.
            PlayerController first = DraftFlow.Current, other = Host.Player(first.name == "A" ? "B" : "A");
            Assert.Equal(new[] { first.name }, Unfinished());
            // A waiting player's flag is cleared by hand, and 0.3 seconds later only the current
            // picker is unfinished again.
            other.FinishedPerkSelection.Value = false;
            Host.Run(0.3f);
            Assert.Equal(new[] { first.name }, Unfinished());

            // The scene is kept so the next lines can show that finishing a pick destroys it and a
            // new one is made for turn 2.
            DefaultPerkSelectionController scene = Object.FindAnyObjectByType<DefaultPerkSelectionController>();
            first.FinishedPerkSelection.Value = true;
            Host.Run(0.1f);
            Assert.True(scene == null);
            Assert.NotNull(Object.FindAnyObjectByType<DefaultPerkSelectionController>());
            Assert.Equal(2, DraftFlow.Turn);
            Assert.Equal(new[] { DraftFlow.Current.name }, Unfinished());
            Assert.NotEqual(first, DraftFlow.Current);
            // The round number stays at 1 while turns advance, because the draft turns all belong
            // to one card phase.
            Assert.Equal(1, Host.Manager.RoundNumber.Value);

            // With PickAfter at 0 the remaining pickers finish at once, so the three turns
            // complete within a second and the round moves on to number 2.
            Host.PickAfter = 0f;
            Host.Run(1f);
            Assert.Contains("draft done after 3 turn(s)", Log.ToString());
            Assert.Equal(DisputeRoundState.WaitingForOpponent, Host.Manager.RoundState.Value);
            Assert.Equal(2, Host.Manager.RoundNumber.Value);
        }

        [Fact]
        public void APickerWhoLeftIsSkipped()
        {
            Start(Abc);
            OpenCards();
            // The first player still queued leaves, so only two of the three turns are run.
            Host.Leaves = DraftFlow.Queue[0].name;
            Host.PickAfter = 0f;
            Host.Run(1f);
            Assert.Contains("skipping a picker that left", Log.ToString());
            Assert.Contains("draft done after 2 turn(s)", Log.ToString());
        }

        [Fact]
        public void TheCountdownIsStretchedToTheTurn()
        {
            Start(Abc, cards: 3);
            OpenCards();
            // The range allows about a tenth of a second of ticking below the stretched value of
            // 35 seconds for three cards.
            Assert.InRange(Countdown(), 34.9f, 35f);
        }

        [Fact]
        public void OptionsArePinnedAndReReadAndARightCountdownIsLeftAlone()
        {
            Start(Abc);
            OpenCards();
            // With default options the countdown already fits, and no pick timer message is
            // logged.
            Assert.DoesNotContain("pick timer", Log.ToString());
            Options("pick_seconds = 120\nextra_seconds = -5\n");
            // Start reloads the mod, which reads the options file written just before.
            Start(Abc, cards: 2);
            OpenCards();
            Assert.InRange(Countdown(), 89.9f, 90f);
            // The options are rewritten in the middle of the draft, and the next turn's countdown
            // of 30 shows that they are read again at each turn.
            Options("pick_seconds = 20\n");
            DraftFlow.Current.FinishedPerkSelection.Value = true;
            Host.Run(0.1f);
            Assert.InRange(Countdown(), 29.9f, 30f);
        }

        [Fact]
        public void ATurnPastItsLengthAndGraceAbandonsTheDraft()
        {
            Start(Abc);
            OpenCards();
            // The test counts a turn's length and grace as 15 + 30 seconds, so at half a second
            // before the limit the draft is still active.
            Host.Run(15f + 30f - 0.5f);
            Assert.True(DraftFlow.Active);
            Host.Run(1f);
            Assert.False(DraftFlow.Active);
            Assert.Contains("draft abandoned: turn 1 of 3", Log.ToString());
            Assert.Equal(DisputeRoundState.WaitingForOpponent, Host.Manager.RoundState.Value);
        }

        // Opens a turn and has a player who is not picking grab the first card.
        private (PlayerPerkChooser, ChoiceUI) GrabOutOfTurn()
        {
            Start(Abc);
            OpenCards();
            // This picks any chooser whose player is not the current picker.
            PlayerPerkChooser chooser = Object.FindObjectsByType<PlayerPerkChooser>(FindObjectsSortMode.None)
                .First(c => c.PlayerController.Value != DraftFlow.Current);
            ChoiceUI card = Object.FindAnyObjectByType<DefaultPerkSelectionController>().Choices[0];
            chooser.Grab(card);
            return (chooser, card);
        }

        [Fact]
        public void AChooserOutOfTurnIsHiddenDropsItsCardAndIsDespawned()
        {
            (PlayerPerkChooser chooser, ChoiceUI card) = GrabOutOfTurn();
            // One frame is enough to hide the chooser and clear both ends of the hold, in the
            // chooser's and the card's private fields.
            Host.Frame();
            Assert.Equal(0f, chooser.GetComponent<CanvasGroup>().alpha);
            Assert.Null(Reflect.Get<ChoiceUI>(chooser, "activelyHeldChoice"));
            Assert.Null(Reflect.Get<PlayerPerkChooser>(card, "activelyGrabbedChooser"));
            // The chooser still exists at 0.8 seconds and is gone by 1.1 seconds, so the despawn
            // lands between the two.
            Host.Run(0.8f);
            Assert.False(chooser == null);
            Host.Run(0.3f);
            Assert.True(chooser == null);
            Assert.DoesNotContain(chooser, card.Hoverers);
            // Only the current picker's chooser is left.
            Assert.Single(Object.FindObjectsByType<PlayerPerkChooser>(FindObjectsSortMode.None));
        }

        [Fact]
        public void AClientEnforcesNothing()
        {
            (PlayerPerkChooser chooser, ChoiceUI card) = GrabOutOfTurn();
            // With the server stopped the host acts as a client, and after 1.5 seconds the chooser
            // still exists and still holds the card.
            InstanceFinder.IsServerStarted = false;
            Host.Run(1.5f);
            Assert.False(chooser == null);
            Assert.Same(card, Reflect.Get<ChoiceUI>(chooser, "activelyHeldChoice"));
        }
    }
}
