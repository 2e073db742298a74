// Host example, standing in for the Unity player: builds the scenes that Unity's editor would
// hold, runs their frames, prints what the screen shows and turns typed lines into button presses.
using System;
using System.Collections.Generic;
using Space.Galberex.Games.NardeBackgammon;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace UnityPlayer
{
    public class SceneHost
    {
        private readonly Dictionary<Component, string> shown = new Dictionary<Component, string>();
        private readonly Sprite onlineSprite = new Sprite { name = "online" };
        private readonly Sprite offlineSprite = new Sprite { name = "offline" };

        public string SceneName { get; private set; }
        public MainSceneScript Main { get; private set; }
        public MatchmakingSceneScript Matchmaking { get; private set; }
        public PlaySceneScript Play { get; private set; }
        public Board Board { get; private set; }
        public ModalDialog Dialog { get; private set; }
        public PlayerBarScript PlayerBar { get; private set; }
        public PlayerBarScript OtherPlayerBar { get; private set; }

        /// <summary>
        /// The lines printed, for whoever watches the screen.
        /// </summary>
        public event Action<string> OnPrint = line => Console.WriteLine(line);

        public void Load(string sceneName)
        {
            // Loading drops every object of the old scene, calling OnDestroy on each behaviour,
            // before the new scene is built. This host keeps no object across scenes, which Unity
            // allows.
            FrameLoop.Clear();
            shown.Clear();
            Main = null;
            Matchmaking = null;
            Play = null;
            SceneName = sceneName;
            OnPrint($"== {sceneName}: {Commands()}");
            if (sceneName == "MainScene")
            {
                Main = new GameObject("MainScene").AddComponent<MainSceneScript>();
            }
            else if (sceneName == "MatchmakingScene")
            {
                Matchmaking = new GameObject("MatchmakingScene").AddComponent<MatchmakingSceneScript>();
                Matchmaking.ProgressBar = new GameObject("ProgressBar");
                Matchmaking.MessageLabel = Label("MessageLabel", "Looking for an opponent...");
                Matchmaking.CountdownLabel = Label("CountdownLabel");
            }
            else
            {
                BuildPlayScene();
            }
        }

        public void RunFrame()
        {
            FrameLoop.RunFrame();
            if (SceneManager.RequestedScene != null)
            {
                var next = SceneManager.RequestedScene;
                SceneManager.RequestedScene = null;
                Load(next);
                FrameLoop.RunFrame();
            }
            PrintChanges();
        }

        /// <summary>
        /// Presses the button a typed line names; false when the line asks to exit.
        /// </summary>
        public bool Press(string line)
        {
            var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var command = words.Length > 0 ? words[0] : string.Empty;
            if (command == "exit" || command == "pause" || command == "resume")
            {
                FrameLoop.SendMessage("OnApplicationFocus", command == "resume");
                return command != "exit";
            }
            if (Main != null && (command == "online" || command == "computer" || command == "local"))
            {
                if (command == "online")
                {
                    Main.PlayOnline();
                }
                else
                {
                    Main.PlayLocalGame(command == "computer");
                }
            }
            else if (Matchmaking != null && command == "quit")
            {
                Matchmaking.QuitScene();
            }
            else if (Play != null && Dialog.gameObject.activeSelf && (command == "ok" || command == "cancel"))
            {
                if (command == "ok")
                {
                    Dialog.OnOkButton();
                }
                else
                {
                    Dialog.OnCancelButton();
                }
            }
            else if (Play != null && command == "quit")
            {
                Play.TryQuitScene();
            }
            else if (Play != null && command == "roll" && words.Length == 2 && int.TryParse(words[1], out var playerIndex) && (playerIndex == 0 || playerIndex == 1))
            {
                Board.RollDice(playerIndex);
            }
            else if (Play != null && command == "move" && words.Length == 3 && int.TryParse(words[1], out var from) && int.TryParse(words[2], out var points))
            {
                Board.MakeMove(from, points);
            }
            else if (Play != null && command == "undo")
            {
                Board.UndoMove();
            }
            else
            {
                OnPrint($"?? '{line}': {Commands()}");
            }
            return true;
        }

        private string Commands()
        {
            var commands = SceneName == "MainScene" ? "online | computer | local" :
                SceneName == "MatchmakingScene" ? "quit" :
                "roll PLAYER(0|1) | move FROM POINTS | undo | ok | cancel | quit";
            return commands + " | pause | resume | exit";
        }

        private void BuildPlayScene()
        {
            Board = new GameObject("Board").AddComponent<Board>();
            Board.playerLabels = new[] { Label("Player0"), Label("Player1") };
            Board.diceLabels = new[] { Label("Dice0"), Label("Dice1") };
            Board.turnLabel = Label("Turn");
            Board.movesLabel = Label("Moves");

            Dialog = new GameObject("Dialog").AddComponent<ModalDialog>();
            Dialog.messageText = Label("DialogMessage");
            Dialog.okButtonText = Label("DialogOk");
            Dialog.cancelButton = new GameObject("DialogCancel");
            Dialog.gameObject.SetActive(false);

            PlayerBar = NewPlayerBar("PlayerBar");
            OtherPlayerBar = NewPlayerBar("OtherPlayerBar");

            Play = new GameObject("PlayScene").AddComponent<PlaySceneScript>();
            Play.board = Board;
            Play.dialog = Dialog;
            Play.playerBar = PlayerBar;
            Play.otherPlayerBar = OtherPlayerBar;
        }

        private PlayerBarScript NewPlayerBar(string name)
        {
            var bar = new GameObject(name).AddComponent<PlayerBarScript>();
            bar.playerNameText = Label(name + ".Name");
            bar.visualStatus = new GameObject(name + ".Status").AddComponent<Image>();
            bar.visualTimerPerMove = Label(name + ".MoveTimer");
            bar.visualTimerPerGame = Label(name + ".GameTimer");
            bar.onlineStatusImage = onlineSprite;
            bar.offlineStatusImage = offlineSprite;
            return bar;
        }

        private static Text Label(string name, string text = "")
        {
            var label = new GameObject(name).AddComponent<Text>();
            label.text = text;
            return label;
        }

        private void PrintChanges()
        {
            foreach (var component in FrameLoop.Components)
            {
                var value = component is Text text ? text.text : component is Image image ? image.sprite?.name : null;
                if (component is ModalDialog dialog)
                {
                    value = dialog.gameObject.activeSelf ? $"{dialog.messageText.text} [{dialog.okButtonText.text.ToLower()}{(dialog.cancelButton.activeSelf ? " | cancel" : "")}]" : string.Empty;
                }
                else if (Dialog != null && (component == Dialog.messageText || component == Dialog.okButtonText))
                {
                    continue;
                }
                if (value == null || (shown.TryGetValue(component, out var old) ? old == value : value.Length == 0))
                {
                    continue;
                }
                shown[component] = value;
                OnPrint($"{component.name}: {value}");
            }
        }
    }
}
