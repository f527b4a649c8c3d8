/*
 * Stand-in for the game's own types that the mod reads (session, players, round manager, its
 * state machine, the card scene and its choosers, items), with the game's round flow in its plainest
 * form: WaitingForOpponent -> StartDecisionSession (everyone unfinished) -> PerkSelection (a
 * spawned card scene with a 15 s countdown and one chooser per player) -> FinishingDecisionSession
 * once every player has finished (the scene goes, the round number rises) -> WaitingForOpponent.
 * The countdown is what the players' screens show; the players themselves pick, so a player who
 * never picks holds the phase open. Who won a round is the host's to say (EndRound).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

namespace Core
{
    public class GameCustomization
    {
        public int perksPerRound = 1;
        public bool chaosMode;
    }

    public class SessionManager : MonoBehaviour
    {
        public static SessionManager Instance { get; private set; }
        public readonly List<Player.PlayerController> serverPlayers = new List<Player.PlayerController>();
        public readonly SyncVar<GameCustomization> CurrentGameCustomization = new SyncVar<GameCustomization>(new GameCustomization());
        private void Awake() { Instance = this; }
    }
}

namespace Player
{
    public class PlayerController : NetworkBehaviour
    {
        public readonly SyncVar<bool> FinishedJoining = new SyncVar<bool>();
        public readonly SyncVar<bool> FinishedPerkSelection = new SyncVar<bool>();
        public string DisplayNameWithoutTitle { get; set; }
    }
}

namespace Util
{
    public class State<T> where T : struct
    {
        public Action<T?> OnEnter { get; set; }
    }

    public class StateMachine<T> where T : struct
    {
        private Dictionary<T, State<T>> States { get; } = new Dictionary<T, State<T>>();
        private bool _started;
        public T CurrentState { get; private set; }

        internal void Add(T key, Action<T?> onEnter) { States[key] = new State<T> { OnEnter = onEnter }; }

        public void SetState(T next)
        {
            T? prev = _started ? CurrentState : (T?)null;
            _started = true;
            CurrentState = next;
            States[next].OnEnter?.Invoke(prev);
        }
    }
}

namespace DisputeLib
{
    public enum DisputeRoundState { WaitingForOpponent, StartDecisionSession, PerkSelection, FinishingDecisionSession }

    public class DisputeManager : NetworkBehaviour
    {
        public static DisputeManager Instance { get; private set; }
        public Util.StateMachine<DisputeRoundState> StateMachine { get; } = new Util.StateMachine<DisputeRoundState>();
        public readonly SyncVar<DisputeRoundState> RoundState = new SyncVar<DisputeRoundState>();
        public readonly SyncVar<int> RoundNumber = new SyncVar<int>(1);
        private readonly List<Player.PlayerController> RoundWinners = new List<Player.PlayerController>();
        private GameObject _perkSelectionScene;

        private void Awake()
        {
            Instance = this;
            StateMachine.Add(DisputeRoundState.WaitingForOpponent, prev => RoundState.Value = DisputeRoundState.WaitingForOpponent);
            StateMachine.Add(DisputeRoundState.StartDecisionSession, prev =>
            {
                foreach (Player.PlayerController p in Players()) p.FinishedPerkSelection.Value = false;
                RoundState.Value = DisputeRoundState.StartDecisionSession;
            });
            StateMachine.Add(DisputeRoundState.PerkSelection, prev =>
            {
                _perkSelectionScene = BuildScene();
                RoundState.Value = DisputeRoundState.PerkSelection;
            });
            StateMachine.Add(DisputeRoundState.FinishingDecisionSession, prev =>
            {
                RoundState.Value = DisputeRoundState.FinishingDecisionSession;
                if (_perkSelectionScene != null) InstanceFinder.ServerManager.Despawn(_perkSelectionScene);
                _perkSelectionScene = null;
                RoundNumber.Value++;
                StateMachine.SetState(DisputeRoundState.WaitingForOpponent);
            });
            StateMachine.SetState(DisputeRoundState.WaitingForOpponent);
        }

        // The round has been played: the host names its winners and the card phase opens.
        public void EndRound(IEnumerable<Player.PlayerController> winners)
        {
            RoundWinners.Clear();
            RoundWinners.AddRange(winners);
            StateMachine.SetState(DisputeRoundState.StartDecisionSession);
        }

        private void Update()
        {
            if (!InstanceFinder.IsServerStarted) return;
            if (StateMachine.CurrentState == DisputeRoundState.StartDecisionSession)
                StateMachine.SetState(DisputeRoundState.PerkSelection);
            else if (StateMachine.CurrentState == DisputeRoundState.PerkSelection && Players().All(p => p.FinishedPerkSelection.Value))
                StateMachine.SetState(DisputeRoundState.FinishingDecisionSession);
        }

        private static IEnumerable<Player.PlayerController> Players() =>
            Core.SessionManager.Instance == null ? Enumerable.Empty<Player.PlayerController>() : Core.SessionManager.Instance.serverPlayers.Where(p => p != null);

        private GameObject BuildScene()
        {
            GameObject scene = new GameObject("PerkSelectionScene");
            scene.AddComponent<NetworkObject>();
            GameObject cards = new GameObject("Cards");
            cards.transform.parent = scene.transform;
            Game.DefaultPerkSelectionController ctrl = cards.AddComponent<Game.DefaultPerkSelectionController>();
            for (int i = 0; i < 3; i++)
            {
                GameObject card = new GameObject("Card " + (i + 1));
                card.transform.parent = cards.transform;
                ctrl.Choices.Add(card.AddComponent<UI.PerkSelection.ChoiceUI>());
            }
            ctrl.CountDownTimer.StartTimer(15f);
            foreach (Player.PlayerController p in Players())
            {
                GameObject chooser = new GameObject(p.name + " chooser");
                chooser.transform.parent = scene.transform;
                chooser.AddComponent<NetworkObject>();
                chooser.AddComponent<CanvasGroup>();
                chooser.AddComponent<UI.PerkSelection.PlayerPerkChooser>().PlayerController.Value = p;
            }
            InstanceFinder.ServerManager.Spawn(scene);
            return scene;
        }
    }
}

namespace Game
{
    public class DefaultPerkSelectionController : NetworkBehaviour
    {
        public readonly List<UI.PerkSelection.ChoiceUI> Choices = new List<UI.PerkSelection.ChoiceUI>();
        internal readonly SyncTimer CountDownTimer = new SyncTimer();
    }
}

namespace UI.PerkSelection
{
    public class ChoiceUI : MonoBehaviour
    {
        internal PlayerPerkChooser activelyGrabbedChooser;
        public readonly List<PlayerPerkChooser> Hoverers = new List<PlayerPerkChooser>();
        public void RemoveHoverer(PlayerPerkChooser chooser) { Hoverers.Remove(chooser); }
    }

    public class PlayerPerkChooser : NetworkBehaviour
    {
        public readonly SyncVar<Player.PlayerController> PlayerController = new SyncVar<Player.PlayerController>();
        internal ChoiceUI activelyHeldChoice;

        // What a player's cursor does: hover a card and grab it.
        public void Grab(ChoiceUI card)
        {
            if (!card.Hoverers.Contains(this)) card.Hoverers.Add(this);
            card.activelyGrabbedChooser = this;
            activelyHeldChoice = card;
        }
    }
}

namespace Items
{
    public class Item : MonoBehaviour
    {
        public AnimatorOverrideController OverrideController;
    }
}
