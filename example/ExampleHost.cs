/*
 * The example host: does the mod loader's and the game's part on the stand-ins, and no more. It
 * sets up the session, the players and the DisputeManager, starts the server, loads the mod with a
 * context naming its id and folder, and plays rounds frame by frame. In a card phase every player
 * still unfinished picks PickAfter seconds after it opens (Idle never does; Leaves leaves once the
 * first turn is picked), and one player who is not picking grabs a card.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AGD.ModAPI;
using Core;
using DisputeLib;
using FishNet;
using Game;
using Player;
using UI.PerkSelection;
using UnityEngine;

namespace Example
{
    public class ExampleHost
    {
        public const float FrameSeconds = 0.05f;
        public readonly SessionManager Session;
        public readonly DisputeManager Manager;
        public readonly IModPlugin Plugin = new GentlemensDraft.Plugin();
        public string Idle;
        public string Leaves;
        public float PickAfter = 3f;
        private DefaultPerkSelectionController _scene;
        private float _opened;
        private int _phases;

        public ExampleHost(IEnumerable<string> names, int cards = 1, bool chaos = false)
        {
            Engine.Reset();
            Session = new GameObject("SessionManager").AddComponent<SessionManager>();
            Session.CurrentGameCustomization.Value.perksPerRound = cards;
            Session.CurrentGameCustomization.Value.chaosMode = chaos;
            foreach (string name in names) Join(name);
            InstanceFinder.IsServerStarted = true;
            Manager = new GameObject("DisputeManager").AddComponent<DisputeManager>();
        }

        public PlayerController Join(string name)
        {
            PlayerController p = new GameObject(name).AddComponent<PlayerController>();
            p.DisplayNameWithoutTitle = name;
            p.FinishedJoining.Value = true;
            Session.serverPlayers.Add(p);
            return p;
        }

        public PlayerController Player(string name) => Session.serverPlayers.FirstOrDefault(p => p != null && p.name == name);

        public void Load(string folder) => Plugin.OnLoad(new ModContext("GentlemensDraft", folder));

        // The round has been played: its winners are named and the card phase runs until the
        // round is back in WaitingForOpponent, or the limit of game time is reached.
        public void PlayRound(IEnumerable<string> winners, float limit = 600f)
        {
            Frame();
            Manager.EndRound(winners.Select(Player).ToList());
            float end = Time.time + limit;
            while (Manager.RoundState.Value != DisputeRoundState.WaitingForOpponent && Time.time < end) Frame();
        }

        public void Run(float seconds)
        {
            for (float end = Time.time + seconds - 1e-4f; Time.time < end;) Frame();
        }

        // The players act, then one engine frame runs.
        public void Frame()
        {
            if (Manager.RoundState.Value == DisputeRoundState.PerkSelection) Act();
            Engine.Tick(FrameSeconds);
        }

        private void Act()
        {
            DefaultPerkSelectionController scene = UnityEngine.Object.FindAnyObjectByType<DefaultPerkSelectionController>();
            if (scene != _scene)
            {
                _scene = scene;
                _opened = Time.time;
                _phases++;
                PlayerPerkChooser other = UnityEngine.Object.FindObjectsByType<PlayerPerkChooser>(FindObjectsSortMode.None)
                    .FirstOrDefault(c => c.PlayerController.Value != null && c.PlayerController.Value.FinishedPerkSelection.Value);
                if (other != null && scene != null) other.Grab(scene.Choices[0]);
            }
            if (Time.time - _opened < PickAfter) return;
            foreach (PlayerController p in Session.serverPlayers.Where(p => p != null && p.name != Idle).ToList())
                p.FinishedPerkSelection.Value = true;
            PlayerController leaver = Player(Leaves);
            if (leaver != null && _phases == 1)
            {
                Console.WriteLine("(host) " + Leaves + " leaves the game");
                Session.serverPlayers.Remove(leaver);
                UnityEngine.Object.Destroy(leaver.gameObject);
            }
        }
    }
}
