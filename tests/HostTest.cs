// Each test starts a fresh example host with the mod loaded, captures the log and unloads at the end.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AGDKit;
using DisputeLib;
using Example;
using Game;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public abstract class HostTest : IDisposable
    {
        private readonly TextWriter _console = Console.Out;
        protected readonly StringWriter Log = new StringWriter();
        protected readonly string Folder = Directory.CreateTempSubdirectory("gd-").FullName;
        protected ExampleHost Host;
        protected Action<DisputeRoundState?>[] Vanilla;
        private bool _loaded;

        protected HostTest() { Console.SetOut(Log); }

        // A fresh host with the mod loaded from Folder, no frame run yet; the players never pick unless told.
        protected ExampleHost Start(string[] names, int cards = 1, bool chaos = false)
        {
            Unload();
            Host = new ExampleHost(names, cards, chaos) { PickAfter = 1e6f };
            Vanilla = Handlers();
            Host.Load(Folder);
            _loaded = true;
            return Host;
        }

        protected void Options(string text) => File.WriteAllText(Path.Combine(Folder, "GentlemensDraft.cfg"), text);

        // Ends the round with these winners (the mod hooked first) and opens the card phase.
        protected void OpenCards(params string[] winners)
        {
            Host.Frame();
            Host.Manager.EndRound(winners.Select(Host.Player).ToList());
            Host.Frame();
        }

        protected float Countdown() => Reflect.Get<FishNet.Object.Synchronizing.SyncTimer>(
            UnityEngine.Object.FindAnyObjectByType<DefaultPerkSelectionController>(), "CountDownTimer").Remaining;

        protected static Dictionary<DisputeRoundState, Util.State<DisputeRoundState>> States(DisputeManager dm) =>
            Reflect.Get<Dictionary<DisputeRoundState, Util.State<DisputeRoundState>>>(dm.StateMachine, "States");

        protected Action<DisputeRoundState?>[] Handlers() => States(Host.Manager).Values.Select(s => s.OnEnter).ToArray();

        protected string[] Unfinished() => Host.Session.serverPlayers
            .Where(p => p != null && !p.FinishedPerkSelection.Value).Select(p => p.name).ToArray();

        protected void Unload()
        {
            if (_loaded) Host.Plugin.OnUnload();
            _loaded = false;
        }

        public void Dispose()
        {
            Unload();
            Console.SetOut(_console);
            Directory.Delete(Folder, true);
        }
    }
}
