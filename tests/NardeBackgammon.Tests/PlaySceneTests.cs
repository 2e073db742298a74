/*
 * Drives the play scene through TestScene with typed commands and reads results from the printed
 * lines and from DataHolder.Instance.Game, which the tests replace. Scripted dice are used in
 * order: one value per cast while deciding who starts, then two per turn. The tests cover deciding
 * who starts, moves and undo, a computer opponent, a win, saving credentials on focus loss and the
 * player bar's timers.
 */
using System;
using System.Linq;
using System.Reflection;
using BackGammon.Backend.Shared.Model;
using Space.Galberex.Games.NardeBackgammon;
using UnityEngine;
using Xunit;

namespace NardeBackgammon.Tests
{
    public class PlaySceneTests
    {
        /// <summary>
        /// This is read anew on each use, because the tests replace the game during a run.
        /// </summary>
        private static GameInfo Game
        {
            get { return DataHolder.Instance.Game; }
        }

        [Fact]
        public void TwoPlayersDecideWhoStartsMoveUndoAndPassTheTurn()
        {
            // Black is Players[0] and White is Players[1]. Black casts 3 and White 5 for who
            // starts, so White opens with 6 and 1.
            DataHolder.Instance.Game = new GameInfo(new ScriptedDice(3, 5, 6, 1), new PlayerInfo { UserId = 2, Name = "Black" }, new PlayerInfo { UserId = 1, Name = "White" });
            using var scene = new TestScene("PlayScene");
            var board = scene.Host.Board;
            scene.RunUntil(() => scene.Printed.Contains("Turn: Black to cast who starts"));

            scene.Press("roll 0");
            scene.Press("roll 1");
            scene.RunUntil(() => scene.Printed.Contains("Turn: White to roll"));
            scene.Press("roll 1");
            // No RunUntil comes before this check: the board already awaits a move once the press
            // has returned.
            Assert.True(board.IsAwaitingMove);
            scene.Press("move 0 6");
            scene.RunUntil(() => board.IsAwaitingMove);
            Assert.Equal(1, Game.Players[1].Checkers[6]);
            scene.Press("undo");
            scene.RunUntil(() => board.IsAwaitingMove && Game.Players[1].Checkers[0] == 15);
            scene.Press("move 0 1");
            scene.RunUntil(() => board.IsAwaitingMove);
            // 0+1 then 1+6 moves one checker with both dice to 7 and passes the turn. The bar line
            // lists only occupied points, then the borne-off count.
            scene.Press("move 1 6");

            scene.RunUntil(() => scene.Printed.Contains("Turn: Black to roll"));
            Assert.Contains("Player1: White  0:14 7:1  off:0", scene.Printed);
        }

        [Fact]
        public void ComputerCastsAndMovesThenTheTurnComesBack()
        {
            using var scene = new TestScene("MainScene");
            // The game made for the computer match is swapped for one with scripted dice and the
            // same players before the first RunUntil loads the play scene.
            scene.Host.Main.PlayLocalGame(true);
            DataHolder.Instance.Game = new GameInfo(new ScriptedDice(6, 2, 5, 3), Game.Players[0], Game.Players[1]);
            scene.RunUntil(() => scene.Host.SceneName == "PlayScene");
            scene.RunUntil(() => scene.Printed.Contains("Dice0: 6"));

            // The computer, Players[0], cast 6 for who starts. This press casts White's 2, so the
            // computer opens with 5 and 3.
            scene.Press("roll 1");

            scene.RunUntil(() => Game.State == GameState.Active && Game.ActivePlayerId == 1 && scene.Printed.Contains("Turn: White to roll"));
            var computer = Game.Players[0];
            Assert.Equal(1, computer.TotalMovesDone);
            Assert.Equal(new[] { 5, 3 }, computer.MoveSequence.Select(move => move.Points).OrderByDescending(points => points));
        }

        [Fact]
        public void BearingOffTheLastCheckerShowsTheWinnerAndOkGoesBackToTheStart()
        {
            var game = new GameInfo(new ScriptedDice(2, 5, 1, 2), new PlayerInfo { UserId = 2, Name = "Black" }, new PlayerInfo { UserId = 1, Name = "White" });
            game.TryCastDiceAsync(2).Wait();
            game.TryCastDiceAsync(1).Wait();
            // Black casts 2 and White 5 for who starts, and White then rolls 1 and 2. White keeps
            // one checker on 23 and 14 on 24, the borne-off slot, so taking that checker off wins.
            game.Players[1].Checkers[0] = 0;
            game.Players[1].Checkers[23] = 1;
            game.Players[1].Checkers[24] = 14;
            DataHolder.Instance.Game = game;
            using var scene = new TestScene("PlayScene");
            scene.RunUntil(() => scene.Printed.Contains("Turn: White to roll"));

            scene.Press("roll 1");
            scene.Press("move 23 2");

            // Only ok is shown because the dialog's cancel object is inactive for this message.
            scene.RunUntil(() => scene.Printed.Contains("Dialog: GAME FINISHED." + Environment.NewLine + "White player wins [ok]"));
            scene.Press("ok");
            Assert.Equal("MainScene", scene.Host.SceneName);
            // This reads DataHolder's private OnActivated field to check that the play scene
            // removed its handler when it was torn down on the way back to the main scene.
            var handlers = (Delegate)typeof(DataHolder).GetField("OnActivated", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(DataHolder.Instance);
            Assert.DoesNotContain(handlers.GetInvocationList(), handler => handler.Target is PlaySceneScript);
        }

        [Fact]
        public void CredentialsAreSavedWhenTheAppLosesFocusAndLoadedBack()
        {
            using var scene = new TestScene("MainScene");
            DataHolder.Instance.Credentials = new UserCredentials { Id = "7", Name = "Player 7", AccessToken = "7" };

            // pause sends OnApplicationFocus(false) to each behaviour of an active object. The
            // save this causes is what Load reads back after the credentials are blanked.
            scene.Press("pause");
            DataHolder.Instance.Credentials = new UserCredentials();
            DataHolder.Instance.Load();

            Assert.Equal("Player 7", DataHolder.Instance.Credentials.Name);
            Assert.Equal("7", DataHolder.Instance.Credentials.AccessToken);
        }

        [Fact]
        public void PlayerTimerSpendsTheMoveTimeThenTheGameBankThenTimesOutOnce()
        {
            using var scene = new TestScene("PlayScene");
            // The play script's object is made inactive so its Update stops running, because
            // FrameLoop calls Start and Update only for behaviours of active objects.
            scene.Host.Play.gameObject.SetActive(false);
            var bar = scene.Host.PlayerBar;
            int timeouts = 0;
            bar.OnTimeout += () => timeouts++;
            bar.moveTimePerMove = TimeSpan.FromSeconds(30);
            bar.moveTimePerGame = TimeSpan.FromSeconds(60);

            bar.StartTimer(DateTime.UtcNow);
            FrameLoop.RunFrame();
            Assert.Equal("01:00", bar.visualTimerPerGame.text);
            Assert.StartsWith("00:3", bar.visualTimerPerMove.text);

            // After 40.5 s the 30 s of move time is spent and its label goes blank. About 10.5 s
            // comes off the 60 s bank, and the roughly 49.5 s left shows as 00:50.
            bar.StartTimer(DateTime.UtcNow.AddSeconds(-40.5));
            FrameLoop.RunFrame();
            Assert.Equal(string.Empty, bar.visualTimerPerMove.text);
            Assert.Equal("00:50", bar.visualTimerPerGame.text);

            // After 90 s the 30 s move time and the whole 60 s bank are spent. Two frames still
            // raise the timeout only once, and the timer stops.
            bar.StartTimer(DateTime.UtcNow.AddSeconds(-90));
            FrameLoop.RunFrame();
            FrameLoop.RunFrame();
            Assert.Equal(1, timeouts);
            Assert.False(bar.timerIsActive);
        }
    }
}
