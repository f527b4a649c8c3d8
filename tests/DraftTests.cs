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
        private static readonly string[] Abc = { "A", "B", "C" };

        [Fact]
        public void LoadHooksOnceAndUnloadRestores()
        {
            Start(Abc);
            bool shutdownRan = false;
            Kit.OnShutdown(() => shutdownRan = true);
            GameObject kitHost = Kit.Host;
            Assert.Contains("[GentlemensDraft] loaded", Log.ToString());
            Assert.NotNull(kitHost.GetComponent<DraftRunner>());
            Assert.NotNull(kitHost.GetComponent<DraftVisuals>());
            Host.Run(0.2f);
            Assert.Equal(3, Handlers().Count(h => h.Target is DraftRunner));
            Assert.Single(Log.ToString().Split('\n'), l => l.Contains("hooked the card-phase states"));

            Unload();
            Assert.Equal(Vanilla, Handlers());
            Assert.True(shutdownRan);
            Assert.True(kitHost == null && Kit.Host == null);
        }

        [Fact]
        public void AMissingStateLeavesTheVanillaPhase()
        {
            Start(Abc);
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
            InstanceFinder.IsServerStarted = false;
            Host.Frame();
            Assert.Equal(Vanilla, Handlers());
            Assert.False(DraftFlow.Active);

            InstanceFinder.IsServerStarted = true;
            foreach (PlayerController p in Host.Session.serverPlayers) p.FinishedPerkSelection.Value = true;
            OpenCards("A");
            Assert.Single(DraftFlow.History);
            Assert.Equal(1, DraftFlow.Wins[Host.Player("A")]);
            DisputeManager next = new GameObject("DisputeManager 2").AddComponent<DisputeManager>();
            Host.Frame();
            Assert.Empty(DraftFlow.History);
            Assert.Empty(DraftFlow.Wins);
            Assert.Contains(States(next).Values, s => s.OnEnter.Target is DraftRunner);
        }
    }
}
