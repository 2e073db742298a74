/*
 * Holds the client's backgammon session in one lazily created shared instance: the saved user
 * credentials, the current and previous game snapshots, and a SignalR hub connection. Local games
 * advance by calling methods on the GameInfo itself. Remote games go through hub invocations whose
 * replies replace Game. Server pushes and invocation replies both go through HandleGameUpdate,
 * which snapshots the old state, carries over or rebuilds move trees, and raises OnGameUpdate.
 * Credentials persist to a binary file in Unity's persistent data path, and a closed connection is
 * reopened after a 2.5-second pause.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using BackGammon.Backend.Shared.Helpers;
using BackGammon.Backend.Shared.Model;
using Microsoft.AspNetCore.SignalR.Client;
using UnityEngine;

namespace Space.Galberex.Games.NardeBackgammon
{
    public class DataHolder
    {
        /// <summary>
        /// Lazy builds the instance once, on the first read of Instance, and Load runs before the
        /// value is handed out, so callers always see credentials already read from disk.
        /// </summary>
        private static Lazy<DataHolder> instanceValue = new Lazy<DataHolder>(() =>
        {
            var value = new DataHolder();
            value.Load();

            return value;
        });

        private const string DataFileName = "backgammon.dat";


        /// <summary>
        /// Set when Credentials is replaced with a value that is not equal to the current one;
        /// cleared by a successful Save and at the end of Load.
        /// </summary>
        bool dirty;
        UserCredentials credentials;
        IEvaluator evaluator;
        private string persistentDataPath;

        /// <summary>
        /// Every event starts with an empty handler, so it can be raised without a null check even
        /// when nobody has subscribed.
        /// </summary>
        public event Action OnActivated = () => { };
        public event Action OnDeactivated = () => { };

        public event Action OnConnect = () => { };
        public event Action OnDisconnect = () => { };
        public event Action OnConnectionError = () => { };
        public event Action<GameInfo> OnGameUpdate = (game) => { };
        public event Action<UserRuntimeStateInfo> OnPlayerStateUpdate = (state) => { };

        public RestService HttpClient { get; private set; }
        public bool Connected { get; private set; }
        public HubConnection SocketConnection { get; private set; }

        public UserCredentials Credentials
        {
            get => credentials;
            set
            {
                // Assigning an equal value is ignored, so it does not trigger a needless write on
                // the next Save.
                if (credentials.Equals(value))
                    return;

                credentials = value;
                dirty = true;
            }
        }

        public GameInfo PreviousGameState { get; private set; }
        public GameInfo Game { get; set; }

        public static DataHolder Instance
        {
            get
            {
                return instanceValue.Value;
            }
        }

        public IRandomDiceProvider RandomDiceProvider { get; private set; }

        private DataHolder()
        {
            dirty = false;
            HttpClient = new RestService();
            credentials = new UserCredentials();
            RandomDiceProvider = new RandomDiceProvider();

            Connected = false;
            SocketConnection = new HubConnectionBuilder()
                .WithUrl(Environment.GetEnvironmentVariable("BACKGAMMON_SERVER_URL") ?? "https://game-server.example/hubs/long-bg", options =>
                {
                    // The token is read from Credentials whenever the hub asks for it, so a token
                    // loaded or assigned after construction is still used.
                    options.AccessTokenProvider = () => Task.FromResult(Credentials.AccessToken);
                })
                .Build();

            // Marks the hub as disconnected and notifies listeners, then waits 2.5 seconds and
            // calls OpenConnection. The outcome of that retry is reported through OnConnection.
            SocketConnection.Closed += async (exception) =>
            {
                Connected = false;
                OnDisconnect();
                UnityEngine.Debug.Log("Socket connection closed: " + (exception?.Message ?? "[no error]"));
                await Task.Delay(2500);
                OpenConnection();
            };

            // Handlers are registered before any StartAsync call, so pushes that arrive right
            // after connecting are not missed.
            SocketConnection.On<GameInfo>("UpdateGame", HandleGameUpdate);
            SocketConnection.On<UserRuntimeStateInfo>("UpdatePlayerState", HandlePlayerStateUpdate);
            // Reading the property here caches the Unity path, and Save and Load reuse it later.
            UnityEngine.Debug.Log("Data path: " + PersistentDataPath);
        }

        private string PersistentDataPath
        {
            get
            {
                // The value is cached after the first read. A null or empty value is fetched again
                // from Unity.
                if (string.IsNullOrEmpty(persistentDataPath))
                {
                    persistentDataPath = Application.persistentDataPath;
                }

                return persistentDataPath;
            }
        }

        internal void SetAIEngine(IEvaluator aiEvaluator)
        {
            evaluator = aiEvaluator;
        }

        internal IEvaluator GetAIEngine()
        {
            return evaluator;
        }

        public void HandleActivated()
        {
            UnityEngine.Debug.Log($"[{DateTime.Now:HH:mm:ss.fff}] App activated");
            OnActivated();
        }

        public void HandleDeactivated()
        {
            UnityEngine.Debug.Log($"[{DateTime.Now:HH:mm:ss.fff}] App deactivated");
            OnDeactivated();
            // Save writes only when the credentials are dirty, so deactivating usually costs no
            // disk access.
            Save();
        }

        public void OpenConnection()
        {
            // Nothing waits on this call. The start result is handled on a continuation by
            // OnConnection.
            SocketConnection.StartAsync().ContinueWith(OnConnection);
        }

        public void MakeMatch()
        {
            if (!Connected)
                return;

            // The reply goes through the same path as a server push, so a new match updates Game
            // and raises OnGameUpdate.
            SocketConnection.InvokeAsync<GameInfo>("MakeMatch").ContinueWith(HandleGameUpdate);
        }

        /// <summary>
        /// Returns the updated game, or null when there is no game, the local roll fails, a remote
        /// game is disconnected, or the server replies with null. PreviousGameState is captured
        /// first, so it holds the position from before the roll.
        /// </summary>
        public async Task<GameInfo> CastDiceAsync(int playerIndex)
        {
            var time = Stopwatch.StartNew();
            if (Game == null)
            {
                time.Stop();
                UnityEngine.Debug.Log($"[{DateTime.Now:HH:mm:ss.fff}] CastDiceAsync elapsed msec {time.ElapsedMilliseconds}");
                return null;
            }

            PreserveGameState();
            // playerIndex must be a valid index into Players.
            var playerId = Game.Players[playerIndex].UserId;

            if (!Game.IsRemote)
            {
                var result = await Game.TryCastDiceAsync(playerId);
                time.Stop();
                UnityEngine.Debug.Log($"[{DateTime.Now:HH:mm:ss.fff}] CastDiceAsync elapsed msec {time.ElapsedMilliseconds}");

                return result ? Game : null;
            }

            if (!Connected)
            {
                time.Stop();
                UnityEngine.Debug.Log($"[{DateTime.Now:HH:mm:ss.fff}] CastDiceAsync elapsed msec {time.ElapsedMilliseconds}");
                return null;
            }
            
            GameInfo newGameInfo = await SocketConnection.InvokeAsync<GameInfo>("CastDice");

            if (newGameInfo == null)
            {
                UnityEngine.Debug.Log("CastDiceAsync failed");
                time.Stop();
                UnityEngine.Debug.Log($"[{DateTime.Now:HH:mm:ss.fff}] CastDiceAsync elapsed msec {time.ElapsedMilliseconds}");

                return null;
            }
            
            var updatedPlayerInfo = newGameInfo.Players[playerIndex];
            // The move tree for the rolling player is built here on the client, from the server's
            // reply.
            MoveValidator.CalcMoveTree(newGameInfo, updatedPlayerInfo);

            Game = newGameInfo;
            time.Stop();
            UnityEngine.Debug.Log($"[{DateTime.Now:HH:mm:ss.fff}] CastDiceAsync elapsed msec {time.ElapsedMilliseconds}");
            return newGameInfo;
        }
        
        /// <summary>
        /// Follows the same flow and the same null results as CastDiceAsync, with moves applied
        /// either locally or through the hub's MoveCheckers call.
        /// </summary>
        public async Task<GameInfo> MakeMoveAsync(int playerIndex, List<MoveInfo> moves)
        {
            var time = Stopwatch.StartNew();
            if (Game == null)
            {
                time.Stop();
                UnityEngine.Debug.Log($"[{DateTime.Now:HH:mm:ss.fff}] MakeMoveAsync elapsed msec {time.ElapsedMilliseconds}");
                return null;
            }

            PreserveGameState();
            var playerId = Game.Players[playerIndex].UserId;

            if (!Game.IsRemote)
            {
                var result = await Game.TryMoveCheckersAsync(playerId, moves);
                time.Stop();
                UnityEngine.Debug.Log($"[{DateTime.Now:HH:mm:ss.fff}] MakeMoveAsync elapsed msec {time.ElapsedMilliseconds}");
                return result ? Game : null;
            }

            if (!Connected)
            {
                time.Stop();
                UnityEngine.Debug.Log($"[{DateTime.Now:HH:mm:ss.fff}] MakeMoveAsync elapsed msec {time.ElapsedMilliseconds}");
                return null;
            }
            
            GameInfo newGameInfo = await SocketConnection.InvokeAsync<GameInfo>("MoveCheckers", moves);

            if (newGameInfo == null)
            {
                UnityEngine.Debug.Log("MakeMoveAsync failed");
                time.Stop();
                UnityEngine.Debug.Log($"[{DateTime.Now:HH:mm:ss.fff}] MakeMoveAsync elapsed msec {time.ElapsedMilliseconds}");

                return null;
            }

            // Keeps the move tree the client already holds for this player, instead of whatever
            // the reply carries.
            newGameInfo.Players[playerIndex].MoveTree = Game.Players[playerIndex].MoveTree;
            Game = newGameInfo;
            time.Stop();
            UnityEngine.Debug.Log($"[{DateTime.Now:HH:mm:ss.fff}] MakeMoveAsync elapsed msec {time.ElapsedMilliseconds}");
            return newGameInfo;
        }

        public void ClearPreviousGameState()
        {
            PreviousGameState = null;
        }

        /// <summary>
        /// A remote Game is swapped for a new reply object, so keeping the reference is enough.
        /// Local play returns the same Game object it updated, so a deep copy is needed to keep the
        /// snapshot unchanged.
        /// </summary>
        public void PreserveGameState()
        {
            if (Game == null)
                return;

            if (Game.IsRemote)
            {
                PreviousGameState = Game;
            }
            else
            {
                PreviousGameState = Game.DeepCopy();
            }
        }

        public void QuitGame()
        {
            if (!Connected)
                return;

            // The reply goes through HandleGameUpdate like any other state change.
            SocketConnection.InvokeAsync<GameInfo>("QuitGame").ContinueWith(HandleGameUpdate);
        }

        private void OnConnection(Task connectionTask)
        {
            // Covers both faulted and cancelled starts. The messages of the exception chain are
            // joined outer to inner, for example "A -> B" for an exception A wrapping B.
            if (connectionTask.Status != TaskStatus.RanToCompletion)
            {
                OnConnectionError();
                string message = string.Empty;
                string separator = string.Empty;
                Exception e = connectionTask.Exception;

                while (e != null)
                {
                    message = message + separator + e.Message;
                    separator = " -> ";
                    e = e.InnerException;
                }

                UnityEngine.Debug.Log("Socket connection failed: " + (connectionTask.Exception != null ? message : "[no exception]"));
                return;
            }

            // Connected is set before OnConnect, so listeners that call MakeMatch or QuitGame in
            // response are not ignored.
            Connected = true;
            OnConnect();
            UnityEngine.Debug.Log("Socket connection established");

            // Asks for the game in progress, so a reconnect resumes it instead of leaving Game
            // stale.
            SocketConnection.InvokeAsync<GameInfo>("GetCurrentGame").ContinueWith(HandleGameUpdate);
        }

        private void HandleGameUpdate(Task<GameInfo> stateTask)
        {
            // Faulted or cancelled invocations are logged and dropped, and Game stays as it was. A
            // null result is still passed on and clears Game.
            if (stateTask.Status != TaskStatus.RanToCompletion)
            {
                UnityEngine.Debug.Log("Task " + stateTask.Status + ": " + (stateTask.Exception == null ? "[no exception]" : stateTask.Exception.Message));
                return;
            }

            var game = stateTask.Result;
            UnityEngine.Debug.Log("Current game: " + (game == null ? "<none>" : game.GameId.ToString()));
            HandleGameUpdate(game);
        }

        /// <summary>
        /// The order matters: the snapshot is taken and the old Game is handed to
        /// CalculateMoveTrees before Game is replaced. Exceptions are logged so they do not escape
        /// into the hub callback or the task continuation.
        /// </summary>
        private void HandleGameUpdate(GameInfo game)
        {
            try
            {
                PreserveGameState();
                CalculateMoveTrees(game, Game);
                Game = game;
                OnGameUpdate(game);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogException(e);
            }
        }

        /// <summary>
        /// For the active player whose dice are cast, a non-empty tree from the previous game is
        /// reused. Otherwise the tree is computed for the player at ActivePlayerIndex. Example:
        /// after a local roll, a push with the same dice keeps the existing tree and does not
        /// recompute it. Every other player keeps a non-empty previous tree.
        /// </summary>
        private static void CalculateMoveTrees(GameInfo game, GameInfo previousGame)
        {
            if (game == null)
                return;

            foreach (var player in game.Players)
            {
                if (game.ActivePlayerId == player.UserId && player.DiceIsCast)
                {
                    bool reused = false;
                    if (previousGame != null)
                    {
                        var previousPlayerInfo = previousGame.GetPlayerInfo(player.UserId);

                        if (previousPlayerInfo.MoveTree.Children.Count > 0)
                        {
                            player.MoveTree = previousPlayerInfo.MoveTree;
                            reused = true;
                        }
                    }

                    if (!reused)
                    {
                        var activePlayer = game.Players[game.ActivePlayerIndex];

                        if (activePlayer.DiceIsCast)
                            MoveValidator.CalcMoveTree(game, activePlayer);
                    }
                }
                else if (previousGame != null)
                {
                    var previousPlayerInfo = previousGame.GetPlayerInfo(player.UserId);

                    if (previousPlayerInfo.MoveTree.Children.Count > 0)
                    {
                        player.MoveTree = previousPlayerInfo.MoveTree;
                    }
                }
            }
        }

        private void HandlePlayerStateUpdate(UserRuntimeStateInfo stateInfo)
        {
            OnPlayerStateUpdate(stateInfo);
        }

        /// <summary>
        /// FileMode.Create replaces any existing file. The four fields are written in a fixed order
        /// that Load must read back in the same order. dirty is cleared only if the write
        /// completes.
        /// </summary>
        public void Save(bool force = false)
        {
            if (!force && !dirty)
                return;

            try
            {
                using (FileStream stream = File.Open(Path.Combine(PersistentDataPath, DataFileName), FileMode.Create))
                using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    WriteString(writer, Credentials.Name);
                    WriteString(writer, Credentials.Password);
                    WriteString(writer, Credentials.Id);
                    WriteString(writer, Credentials.AccessToken);
                    UnityEngine.Debug.Log("Saved successfully");
                }
                dirty = false;
            }
            catch (Exception e)
            {
                UnityEngine.Debug.Log("Failed to save: " + e.Message);
            }
        }

        public void Load()
        {
            // With no file present, the credentials keep their default values.
            if (!File.Exists(Path.Combine(PersistentDataPath, DataFileName)))
                return;

            Load(DataFileName);
        }

        private void Load(string fileName)
        {
            try
            {
                using (FileStream stream = File.Open(Path.Combine(PersistentDataPath, DataFileName), FileMode.Open))
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    // The order here matches the write order in Save.
                    Credentials.Name = ReadString(reader);
                    Credentials.Password = ReadString(reader);
                    Credentials.Id = ReadString(reader);
                    Credentials.AccessToken = ReadString(reader);
                    UnityEngine.Debug.Log("Loaded successfully");
                }
            }
            catch (Exception e)
            {
                UnityEngine.Debug.Log("Failed to load: " + e.Message);
            }
            // dirty is cleared even after a failed read, so a later Save without force will not
            // write.
            dirty = false;
        }

        /// <summary>
        /// A null string is written as a single false flag. Any other value is written as a true
        /// flag followed by BinaryWriter's length-prefixed UTF-8 form, so "ab" becomes the bytes 01
        /// 02 61 62.
        /// </summary>
        private static void WriteString(BinaryWriter writer, string value)
        {
            writer.Write(value != null);
            if (value != null)
                writer.Write(value);
        }

        private static string ReadString(BinaryReader reader)
        {
            // The flag byte decides whether a string follows, mirroring WriteString.
            return reader.ReadBoolean() ? reader.ReadString() : null;
        }
    }
}
