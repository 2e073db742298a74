// Stand-in for the game's server: matchmaking and the games, run by the shared GameInfo rules.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BackGammon.Backend.Shared.Helpers;
using BackGammon.Backend.Shared.Model;
using Microsoft.AspNetCore.SignalR;

namespace GameServer
{
    /// <summary>
    /// The games in memory, the user waiting for a match, and one gate for changing them.
    /// </summary>
    public class Games
    {
        public readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);
        public readonly List<GameInfo> All = new List<GameInfo>();
        public IRandomDiceProvider Dice = new RandomDiceProvider();
        public long WaitingUserId;
        public TaskCompletionSource<GameInfo> Match;

        public GameInfo CurrentGame(long userId)
        {
            return All.Find(game => game.State != GameState.Finished && game.GetPlayerInfo(userId) != null);
        }
    }

    public class LongBackgammonHub : Hub
    {
        private static readonly TimeSpan MatchTimeout = TimeSpan.FromSeconds(30);

        private readonly Games games;

        public LongBackgammonHub(Games games)
        {
            this.games = games;
        }

        private long UserId
        {
            get { return long.Parse(Context.UserIdentifier); }
        }

        public async Task<GameInfo> MakeMatch()
        {
            TaskCompletionSource<GameInfo> match;
            await games.Gate.WaitAsync();
            try
            {
                if (games.Match != null && games.WaitingUserId != UserId)
                {
                    var game = new GameInfo(games.Dice, NewPlayer(games.WaitingUserId), NewPlayer(UserId))
                    {
                        GameId = games.All.Count + 1,
                        IsRemote = true,
                        Configuration = new GameConfiguration { MoveTimeoutPerMove = 30 }
                    };
                    games.All.Add(game);
                    games.Match.SetResult(game.DeepCopy());
                    games.Match = null;
                    return game.DeepCopy();
                }
                match = games.Match = new TaskCompletionSource<GameInfo>(TaskCreationOptions.RunContinuationsAsynchronously);
                games.WaitingUserId = UserId;
            }
            finally
            {
                games.Gate.Release();
            }
            if (await Task.WhenAny(match.Task, Task.Delay(MatchTimeout)) != match.Task)
            {
                await games.Gate.WaitAsync();
                if (games.Match == match)
                {
                    games.Match = null;
                }
                match.TrySetResult(null);
                games.Gate.Release();
            }
            return await match.Task;
        }

        public Task<GameInfo> GetCurrentGame()
        {
            return Change(game => Task.FromResult(true));
        }

        public Task<GameInfo> CastDice()
        {
            return Change(game => game.TryCastDiceAsync(UserId), true);
        }

        public Task<GameInfo> MoveCheckers(List<MoveInfo> moves)
        {
            return Change(game => game.TryMoveCheckersAsync(UserId, moves), true);
        }

        public Task<GameInfo> QuitGame()
        {
            return Change(game =>
            {
                game.State = GameState.Finished;
                game.WinnerId = game.GetOtherPlayerInfo(UserId).UserId;
                return Task.FromResult(true);
            }, true);
        }

        public override async Task OnConnectedAsync()
        {
            await SendPlayerState(true);
        }

        public override async Task OnDisconnectedAsync(Exception exception)
        {
            await games.Gate.WaitAsync();
            if (games.Match != null && games.WaitingUserId == UserId)
            {
                games.Match.TrySetResult(null);
                games.Match = null;
            }
            games.Gate.Release();
            await SendPlayerState(false);
        }

        /// <summary>
        /// Runs a change on the caller's unfinished game; when it succeeds, the game comes back
        /// and, if asked, goes to the opponent too. A copy leaves the gate, not the game itself.
        /// </summary>
        private async Task<GameInfo> Change(Func<GameInfo, Task<bool>> change, bool tellOpponent = false)
        {
            await games.Gate.WaitAsync();
            try
            {
                var game = games.CurrentGame(UserId);
                if (game == null || !await change(game))
                {
                    return null;
                }
                if (tellOpponent)
                {
                    await Clients.User(game.GetOtherPlayerInfo(UserId).UserId.ToString()).SendAsync("UpdateGame", game.DeepCopy());
                }
                return game.DeepCopy();
            }
            finally
            {
                games.Gate.Release();
            }
        }

        private async Task SendPlayerState(bool isConnected)
        {
            await games.Gate.WaitAsync();
            var game = games.CurrentGame(UserId);
            games.Gate.Release();
            if (game != null)
            {
                await Clients.User(game.GetOtherPlayerInfo(UserId).UserId.ToString()).SendAsync("UpdatePlayerState", new UserRuntimeStateInfo { IsConnected = isConnected });
            }
        }

        private static PlayerInfo NewPlayer(long userId)
        {
            return new PlayerInfo { UserId = userId, Name = "Player " + userId, TimeToMakeMove = 300 };
        }
    }
}
