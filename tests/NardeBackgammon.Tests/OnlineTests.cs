using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BackGammon.Backend.Shared.Model;
using GameServer;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Space.Galberex.Games.NardeBackgammon;
using Xunit;

namespace NardeBackgammon.Tests
{
    public class OnlineTests
    {
        /// <summary>
        /// The server stand-in runs here; user 201 plays through the screens, user 202 is a plain
        /// SignalR client. Awaits on the opponent's side run off the frame loop's thread.
        /// </summary>
        [Fact]
        public void TwoClientsMatchDecideWhoStartsAndReceiveEachOthersTurns()
        {
            // Another test's start screen may still be connecting, with its own user; and the
            // screen's first GetCurrentGame answer, once in, sets this game to null.
            DataHolder.Instance.Credentials = new UserCredentials { Id = "201", Name = "Player 201", AccessToken = "201" };
            DataHolder.Instance.Game = new GameInfo();
            while (DataHolder.Instance.SocketConnection.State != HubConnectionState.Disconnected)
            {
                Thread.Sleep(10);
            }
            var url = Environment.GetEnvironmentVariable("BACKGAMMON_SERVER_URL");
            var server = GameServer.Program.Build(new[] { "--urls", $"http://127.0.0.1:{TestScene.ServerPort}" });
            var games = server.Services.GetRequiredService<Games>();
            var dice = new ScriptedDice(5, 2, 6, 1);
            games.Dice = dice;
            server.StartAsync().Wait();
            var opponent = new HubConnectionBuilder()
                .WithUrl(url, options => options.AccessTokenProvider = () => Task.FromResult("202"))
                .Build();
            var updates = new ConcurrentQueue<GameInfo>();
            opponent.On<GameInfo>("UpdateGame", game => updates.Enqueue(game));
            opponent.StartAsync().Wait();
            var opponentMatch = opponent.InvokeAsync<GameInfo>("MakeMatch");
            try
            {
                using var scene = new TestScene("MainScene");
                scene.RunUntil(() => DataHolder.Instance.Connected && DataHolder.Instance.Game == null);
                scene.Press("online");
                scene.RunUntil(() => scene.Printed.Contains("OtherPlayerBar.Name: Player 202") && opponentMatch.IsCompleted);
                Assert.Equal(202, opponentMatch.Result.Players[0].UserId);

                scene.Press("roll 1");
                scene.RunUntil(() => scene.Printed.Contains("Dice1: 5"));
                Assert.NotNull(Task.Run(() => opponent.InvokeAsync<GameInfo>("CastDice")).Result);
                scene.RunUntil(() => scene.Printed.Contains("Dice0: 2") && scene.Printed.Contains("Turn: Player 201 to roll"));

                // The connection drops while the server is busy: the failed cast stops the dice,
                // and the reconnect shows the cast that the server made.
                games.Gate.Wait();
                scene.Press("roll 1");
                scene.Press("pause");
                scene.RunUntil(() => scene.Printed.Last(line => line.StartsWith("Dice1:")) != "Dice1: rolling...");
                games.Gate.Release();
                scene.RunUntil(() => scene.Host.Board.IsAwaitingMove);
                scene.Press("move 0 6");
                scene.RunUntil(() => updates.Any(game => game.GetPlayerInfo(201).MoveSequence.Count == 1) && scene.Host.Board.IsAwaitingMove);
                Assert.Equal(1, updates.Last().GetPlayerInfo(201).Checkers[6]);

                // A failed move call gives the turn back to the board.
                games.Gate.Wait();
                scene.Press("move 6 1");
                scene.Press("pause");
                scene.RunUntil(() => scene.Host.Board.IsAwaitingMove);
                games.Gate.Release();

                // The opponent plays a turn; the screen's next turn then ends on the opponent's
                // path of that turn, which the board shows without the opponent's move tree.
                scene.RunUntil(() => DataHolder.Instance.Connected && scene.Host.Board.IsAwaitingMove);
                scene.Press("move 6 1");
                scene.RunUntil(() => scene.Printed.Last(line => line.StartsWith("Turn:")) == "Turn: Player 202 to roll");
                dice.Add(3, 4, 1, 2);
                Assert.NotNull(Task.Run(() => opponent.InvokeAsync<GameInfo>("CastDice")).Result);
                var opponentMoves = new List<MoveInfo> { new MoveInfo { FromIndex = 0, Points = 3 }, new MoveInfo { FromIndex = 3, Points = 4 } };
                Assert.NotNull(Task.Run(() => opponent.InvokeAsync<GameInfo>("MoveCheckers", opponentMoves)).Result);
                scene.RunUntil(() => scene.Printed.Last(line => line.StartsWith("Turn:")) == "Turn: Player 201 to roll");
                scene.Press("roll 1");
                scene.RunUntil(() => scene.Host.Board.IsAwaitingMove);
                scene.Press("move 7 1");
                scene.RunUntil(() => scene.Host.Board.IsAwaitingMove);
                scene.Press("move 8 2");
                scene.RunUntil(() => scene.Printed.Last(line => line.StartsWith("Turn:")) == "Turn: Player 202 to roll");
            }
            finally
            {
                Task.Run(() => opponent.DisposeAsync().AsTask()).Wait();
                Task.Run(() => server.StopAsync()).Wait();
            }
        }
    }
}
