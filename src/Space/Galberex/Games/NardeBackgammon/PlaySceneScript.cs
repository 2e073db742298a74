/*
 * Runs the backgammon play screen for both remote games and local games against an AI, reading the
 * game from DataHolder.Instance. Start fills the player bars for remote games, subscribes to
 * DataHolder and Board events and calls UpdateUIAndAI. Network handlers only enqueue closures into
 * a locked queue that Update drains, so board and UI work happens in Update. Remote updates are
 * compared with DataHolder.PreviousGameState to choose between replaying an opponent's dice roll
 * and rebuilding the opponent's checker moves. Two flags, one for the board animation and one for
 * the server call, gate SetupPlayerMove, which refreshes the board and then the timers or the AI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BackGammon.Backend.Shared.Model;
using DG.Tweening;
using Space.Galberex.Games.NardeBackgammon.Model;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Space.Galberex.Games.NardeBackgammon
{
    public class PlaySceneScript : MonoBehaviour
    {
        /// <summary>
        /// Stays -1 for local games. Start parses it from the credentials only when the game is
        /// remote.
        /// </summary>
        long localPlayerId = -1L;
        /// <summary>
        /// This is the local player's position in Players. The code takes the opponent as
        /// (localPlayerIndex + 1) % 2, so index 0 pairs with 1 and 1 with 0.
        /// </summary>
        private int localPlayerIndex = -1;

        private readonly object MoveInProgressLock = new object();
        /// <summary>
        /// This player id marks the AI's seat in a local game. UpdateUIAndAI compares it with
        /// ActivePlayerId to decide whether to call MakeAIMove.
        /// </summary>
        private readonly long AIPlayerId = -2L;
        /// <summary>
        /// Created lazily on the first MakeAIMove call and reused afterwards.
        /// </summary>
        private AIPlayer AIPlayer = null;

        bool isDisconnected = false;
        bool IsDisconnected
        {
            get => isDisconnected;
            // Only a real change writes the local player bar's status, so assigning the same value
            // again does nothing.
            set
            {
                if (isDisconnected != value)
                {
                    isDisconnected = value;
                    playerBar.Status = isDisconnected ? PlayerConnectionStatus.Disconnected : PlayerConnectionStatus.Connected;
                }                
            }
        }

        bool remoteMoveInProgress = false;
        bool RemoteMoveInProgress
        {
            get
            {
                lock (MoveInProgressLock)
                {
                    return remoteMoveInProgress;
                }
            }
            // SetupPlayerMove runs only on a true-to-false change while no local animation is
            // running, for example when the board finished animating first and the server call
            // completes now. It is called after the lock is released, so that work does not run
            // under MoveInProgressLock.
            set
            {
                var bShouldMove = false;
                lock (MoveInProgressLock)
                {
                    if (value != remoteMoveInProgress)
                    {
                        if (remoteMoveInProgress == true && localMoveInProgress == false)
                        {
                            bShouldMove = true;
                        }
                        remoteMoveInProgress = value;
                        Debug.Log($"[{DateTime.Now:HH:mm:ss.fff}] Remote move has {(value ? "started" : "finished")}");
                    }
                }
                if (bShouldMove)
                {
                    SetupPlayerMove();
                }
            }
        }

        bool localMoveInProgress = false;
        bool LocalMoveInProgress
        {
            get
            {
                lock (MoveInProgressLock)
                {
                    return localMoveInProgress;
                }
            }
            // Mirrors RemoteMoveInProgress: ending the board animation triggers SetupPlayerMove
            // only if no server call is still pending. The refresh therefore follows whichever of
            // the two finishes last.
            set
            {
                var bShouldMove = false;
                lock (MoveInProgressLock)
                {
                    if (value != localMoveInProgress)
                    {
                        if (localMoveInProgress == true && remoteMoveInProgress == false)
                        {
                            bShouldMove = true;
                        }
                        localMoveInProgress = value;
                        Debug.Log($"[{DateTime.Now:HH:mm:ss.fff}] Local move has {(value ? "started" : "finished")}");
                    }
                }
                if (bShouldMove)
                {
                    SetupPlayerMove();
                }
            }
        }

        public Board board;
        public ModalDialog dialog;
        public PlayerBarScript playerBar;
        public PlayerBarScript otherPlayerBar;

        private void Start()
        {
            Debug.Log($"[{DateTime.Now:HH:mm:ss.fff}] Enter 'Start PlayScene'.");
            var currentGame = DataHolder.Instance.Game;
            if (currentGame.IsRemote)
            {
                // The credentials id is parsed as a long to match the player ids in the game
                // model. A non-numeric id makes long.Parse throw here.
                localPlayerId = long.Parse(DataHolder.Instance.Credentials.Id);
                var localPlayerInfo = currentGame.GetPlayerInfo(localPlayerId);
                localPlayerIndex = currentGame.Players.IndexOf(localPlayerInfo);
                Debug.Log($"[{DateTime.Now:HH:mm:ss.fff}] Entering game [{currentGame.GameId}], local player index: [{localPlayerIndex}]");
                playerBar.gameObject.SetActive(true);
                otherPlayerBar.gameObject.SetActive(true);
                playerBar.PlayerName = currentGame.Players[localPlayerIndex].Name;
                otherPlayerBar.PlayerName = currentGame.Players[(localPlayerIndex + 1) % 2].Name;
                                                    
            }
            else
            {
                playerBar.gameObject.SetActive(false);
                otherPlayerBar.gameObject.SetActive(false);
            }
            SubscribeToEvents();

            // These board events connect the board to this class: a move starting, its animation
            // finishing, and a dice roll starting.
            board.OnStartMove += OnBoardStartMove;
            board.OnFinishMove += OnBoardFinishMove;
            board.OnStartDiceRoll += OnBoardStartDiceRoll;

            IsDisconnected = false;
            UpdateUIAndAI();
            Debug.Log($"[{DateTime.Now:HH:mm:ss.fff}] Quit 'Start PlayScene'.");
        }


        /// <summary>
        /// Losing focus stops the socket in a remote game. Regaining focus runs the reconnect path
        /// if DataHolder reports no connection.
        /// </summary>
        public void OnApplicationFocus(bool hasFocus)
        {            
            if (!hasFocus)
            {
                OnDeactivated();
            }
            else
            {
                OnActivated();
            }
        }

        void SubscribeToEvents()
        {     
            DataHolder.Instance.OnConnect        += OnConnectSocket;
            DataHolder.Instance.OnDisconnect     += OnDisconnectSocket;
            DataHolder.Instance.OnConnectionError += OnConnectSocketError;
            DataHolder.Instance.OnGameUpdate     += OnRemoteGameUpdate;
            DataHolder.Instance.OnPlayerStateUpdate += OnPlayerStateUpdate;
            DataHolder.Instance.OnDeactivated    += OnDeactivated;
            DataHolder.Instance.OnActivated      += OnActivated;
        }

        void UnsubscribeFromEvents()
        {
            DataHolder.Instance.OnConnect        -= OnConnectSocket;
            DataHolder.Instance.OnDisconnect     -= OnDisconnectSocket;
            DataHolder.Instance.OnConnectionError -= OnConnectSocketError;
            DataHolder.Instance.OnGameUpdate     -= OnRemoteGameUpdate;
            DataHolder.Instance.OnPlayerStateUpdate -= OnPlayerStateUpdate;
            DataHolder.Instance.OnDeactivated    -= OnDeactivated;
            DataHolder.Instance.OnActivated      -= OnActivated;
        }

        void OnDestroy()
        {
            // Detaches from the DataHolder singleton so it stops calling handlers on this
            // destroyed scene object.
            UnsubscribeFromEvents();
        }

        void OnDeactivated()
        {
            Debug.Log($"[{DateTime.Now:HH:mm:ss.fff}] App deactivated.");
            var dataHolder = DataHolder.Instance;
            if (dataHolder.Game.IsRemote)
            {
                dataHolder.SocketConnection.StopAsync();
            }
        }

        void OnActivated()
        {
            Debug.Log($"[{DateTime.Now:HH:mm:ss.fff}] App activated.");
            var dataHolder = DataHolder.Instance;
            if (dataHolder.Game.IsRemote && !dataHolder.Connected)
            {
                HandleDisconnectedSocket();
            }
        }

        void OnRemoteGameUpdate(GameInfo updatedGame)
        {
            Debug.Log($"[{DateTime.Now:HH:mm:ss.fff}] Game update pushed remotely.");
            ScheduleUIAction(() => { HandleRemoteGameUpdate(updatedGame); });
        }

        /// <summary>
        /// Runs on the main thread through the UI queue and picks one of three paths. After a
        /// disconnect it drops the previous state and redraws from the current game. A finished
        /// game shows the result. Otherwise the previous state decides how to replay the opponent's
        /// turn.
        /// </summary>
        void HandleRemoteGameUpdate(GameInfo updatedGame)
        {            
            if (IsDisconnected)
            {
                Debug.Log($"[{DateTime.Now:HH:mm:ss.fff}] Reloading UI from scratch.");
                dialog.HideDialog();
                DataHolder.Instance.ClearPreviousGameState();
                SetupPlayerMove();
                IsDisconnected = false;
            }
            else if (updatedGame.State == GameState.Finished)
            {
                board.UpdateShownInfo();
                SetupFinishedGame();
            }
            else
            {
                var previousGame = DataHolder.Instance.PreviousGameState;
                // The two state checks are independent ifs. While deciding who starts, only the
                // opponent's roll is replayed here; the local roll is shown through
                // RollDiceRemoteAsync.
                if (previousGame.State == GameState.DefineWhoStarts)
                {
                    OnRemoteDiceRoll_StartingGame((localPlayerIndex + 1) % 2);
                }
                if (previousGame.State == GameState.Active)
                {
                    var otherPlayerInfoOld = previousGame.GetOtherPlayerInfo(localPlayerId);
                    var otherPlayerInfoNew = updatedGame.GetOtherPlayerInfo(localPlayerId);
                    // If the opponent had not rolled before, the update counts as a dice roll when
                    // their dice are now cast or the turn has passed to the local player. Every
                    // other case is treated as checker moves.
                    if (!otherPlayerInfoOld.DiceIsCast)
                    {
                        if (otherPlayerInfoNew.DiceIsCast || updatedGame.ActivePlayerIndex == localPlayerIndex)
                        {
                            OnRemoteDiceRoll_ActiveGame((localPlayerIndex + 1) % 2);
                        }
                        else
                        {
                            OnRemoteMove_ActiveGame(updatedGame, (localPlayerIndex + 1) % 2);
                        }
                    }
                    else
                    {
                        OnRemoteMove_ActiveGame(updatedGame, (localPlayerIndex + 1) % 2);
                    }
                }
            }
        }
        

        void OnPlayerStateUpdate(UserRuntimeStateInfo state)
        {
            Debug.Log($"[{DateTime.Now:HH:mm:ss.fff}] User state pushed remotely: connected={state.IsConnected}");

            ScheduleUIAction(() =>
            {
                HandlePlayerStateUpdate(state);
            });
        }

        void HandlePlayerStateUpdate(UserRuntimeStateInfo state)
        {
            // Only the opponent's bar changes here; the local bar follows IsDisconnected.
            otherPlayerBar.Status = state.IsConnected ? PlayerConnectionStatus.Connected : PlayerConnectionStatus.Disconnected;
        }

        void OnConnectSocketError()
        {
        }

        void OnDisconnectSocket()
        {
            Debug.Log($"[{DateTime.Now:HH:mm:ss.fff}] SOCKET DISCONNECTED");
            ScheduleUIAction(() => { HandleDisconnectedSocket(); });
        }

        void HandleDisconnectedSocket()
        {
            // The flag is set before showing the dialog because ShowDisconnectedMessage does
            // nothing while it is false. The next game update that arrives while the flag is set
            // takes the full-reload branch of HandleRemoteGameUpdate.
            IsDisconnected = true;
            ShowDisconnectedMessage();
            DataHolder.Instance.OpenConnection();
        }

        void OnConnectSocket()
        {
            Debug.Log($"[{DateTime.Now:HH:mm:ss.fff}] SOCKET CONNECTED");
        }

        void ShowDisconnectedMessage()
        {
            if (IsDisconnected == false)
            {
                return;
            }
            // The dialog has no cancel button, and its Quit button leaves the scene whatever
            // result value it passes.
            dialog.ShowDialog("Connection lost, reconnecting...", _ => { QuitScene(); }, false, "Quit");
        }

        private void OnBoardStartMove(List<MoveInfo> moves, bool moveRemotely = true)
        {
            // Marks the board animation as running and stops the board from taking input before
            // the moves are sent. With moveRemotely false only these local changes happen and
            // nothing is sent.
            LocalMoveInProgress = true;
            Debug.Log($"[{DateTime.Now:HH:mm:ss.fff}] Board start move");
            board.IsAwaitingMove = false;
            if (moveRemotely)
            {
                // The task is not awaited and its continuation only logs. The RemoteMoveInProgress
                // flag inside MakeRemoteMoveAsync drives the follow-up refresh.
                MakeRemoteMoveAsync(moves)
                    .ContinueWith(task =>
                    {
                        if (task.Status == TaskStatus.RanToCompletion)
                        {
                            Debug.Log($"[{DateTime.Now:HH:mm:ss.fff}] MakeRemoteMoveAsync completed successfully.");
                        }
                        else
                        {
                            Debug.Log($"[{DateTime.Now:HH:mm:ss.fff}] MakeRemoteMoveAsync failed: {task.Exception}");
                        }
                    });
            }
        }

        /// <summary>
        /// RemoteMoveInProgress is cleared even if MakeMoveAsync throws, so the board is refreshed.
        /// </summary>
        async Task MakeRemoteMoveAsync(List<MoveInfo> moves)
        {
            RemoteMoveInProgress = true;
            try
            {
                await DataHolder.Instance.MakeMoveAsync(DataHolder.Instance.Game.ActivePlayerIndex, moves);
            }
            finally
            {
                RemoteMoveInProgress = false;
            }
        }

        private void OnBoardFinishMove()
        {
            Debug.Log($"[{DateTime.Now:HH:mm:ss.fff}] Board finish move");
            LocalMoveInProgress = false;
        }

        private void OnBoardStartDiceRoll(int playerIndex)
        {
            Debug.Log($"[{DateTime.Now:HH:mm:ss.fff}] Board start dice roll");
            RemoteRollDice(playerIndex);
        }

        void RemoteRollDice(int playerIndex)
        {
            // The continuation is not guaranteed to run on Unity's main thread, so on failure the
            // board's roll is stopped through the UI queue.
            RollDiceRemoteAsync(playerIndex)
                .ContinueWith(task =>
                {
                    if (task.Status == TaskStatus.RanToCompletion)
                    {
                        Debug.Log($"[{DateTime.Now:HH:mm:ss.fff}] RollDiceRemoteAsync completed successfully.");
                    }
                    else
                    {
                        Debug.Log($"[{DateTime.Now:HH:mm:ss.fff}] RollDiceRemoteAsync failed: {task.Exception}");
                        ScheduleUIAction(() => { board.StopRoll(playerIndex); });
                    }
                });
        }

        async Task RollDiceRemoteAsync(int buttonPlayerIndex)
        {
            // In a remote game the roll always belongs to the local player, whichever button was
            // used. A local game uses the button's player index, which covers both seats.
            var playerIndex = DataHolder.Instance.Game.IsRemote ? localPlayerIndex : buttonPlayerIndex;
            await DataHolder.Instance.CastDiceAsync(playerIndex);
            // The result is replayed on the board only after CastDiceAsync completes. If it
            // throws, this line is skipped and RemoteRollDice handles the failed task.
            OnRemoteDiceRoll(playerIndex);
        }

        /// <summary>
        /// Shared refresh point, reached from both move flags, the delayed dice sequences and the
        /// reconnect path.
        /// </summary>
        void SetupPlayerMove()
        {
            board.UpdateShownInfo();
            UpdateUIAndAI();
        }

        void UpdateUIAndAI()
        {
            var previousGame = DataHolder.Instance.PreviousGameState;
            var currentGame = DataHolder.Instance.Game;
            // This is true whenever the active player changed or there is no previous state; for
            // example, a null previous state gives null != id, which is true. A change stops both
            // timers so the right one can restart.
            var gameJustStarted = previousGame?.ActivePlayerId != currentGame.ActivePlayerId;
            Debug.Log($"[{DateTime.Now:HH:mm:ss.fff}] Update UI (+AI), gamestate [{currentGame.State}], active player [{currentGame.ActivePlayerIndex}]");
            if (gameJustStarted && currentGame.IsRemote)
            {
                playerBar.StopTimer();
                otherPlayerBar.StopTimer();
            }
            if (currentGame.State == GameState.Finished)
            {
                SetupFinishedGame();
                return;
            }
            if (currentGame.IsRemote)
            {
                var myPlayerInfo = currentGame.GetPlayerInfo(localPlayerId);
                var otherPlayerInfo = currentGame.GetOtherPlayerInfo(localPlayerId);
                // The per-game budget comes from each player's TimeToMakeMove and the per-move
                // limit from the configuration, both read as seconds.
                playerBar.moveTimePerGame = TimeSpan.FromSeconds(myPlayerInfo.TimeToMakeMove);
                playerBar.moveTimePerMove = TimeSpan.FromSeconds(currentGame.Configuration.MoveTimeoutPerMove);

                otherPlayerBar.moveTimePerGame = TimeSpan.FromSeconds(otherPlayerInfo.TimeToMakeMove);
                otherPlayerBar.moveTimePerMove = TimeSpan.FromSeconds(currentGame.Configuration.MoveTimeoutPerMove);
                // While deciding who starts, both players roll, so each player whose dice are not
                // cast gets a running timer. Later only the active player's timer starts, and only
                // on a turn change.
                if (currentGame.State == GameState.DefineWhoStarts)
                {
                    if (!myPlayerInfo.DiceIsCast)
                        playerBar.StartTimer(myPlayerInfo.MoveStartTime);
                    if (!otherPlayerInfo.DiceIsCast)
                        otherPlayerBar.StartTimer(otherPlayerInfo.MoveStartTime);
                }
                else
                {
                    if (gameJustStarted)
                    {
                        if (currentGame.ActivePlayerId == localPlayerId)
                            playerBar.StartTimer(myPlayerInfo.MoveStartTime);
                        else
                            otherPlayerBar.StartTimer(otherPlayerInfo.MoveStartTime);
                    }
                }
            }
            else if (AIPlayerId == currentGame.ActivePlayerId)
            {
                MakeAIMove();
            }
        }

        void SetupFinishedGame()
        {
            Debug.Log($"[{DateTime.Now:HH:mm:ss.fff}] Game is finished.");
            var currentGame = DataHolder.Instance.Game;
            // Remote games compare the winner with the local id. Local games name a colour: winner
            // id 1 is white and any other id is black.
            var message =
                currentGame.IsRemote ?
                    currentGame.WinnerId == localPlayerId ? "YOU WON !!!" : "You lost..." :
                    currentGame.WinnerId == 1L ? "White player wins" : "Black player wins";
            OpenQuitDialog("GAME FINISHED." + Environment.NewLine + message, false);
        }

        void MakeAIMove()
        {
            // An AI turn takes two calls. With dice not yet cast, this only asks the board to roll
            // and returns; a later call, once DiceIsCast is set, chooses the moves.
            if (AIPlayer == null)
            {
                AIPlayer = new AIPlayer(DataHolder.Instance.GetAIEngine());
            }
            var currentGame = DataHolder.Instance.Game;
            var aiPlayerInfo = currentGame.GetPlayerInfo(AIPlayerId);
            if (!aiPlayerInfo.DiceIsCast)
            {
                board.RollDice(currentGame.ActivePlayerIndex);
                return;
            }
            var moves = AIPlayer.ChooseMoves(currentGame, aiPlayerInfo);
            // Follows the same path as a human move: the moves are sent to DataHolder and the move
            // flags are set before the board animates them.
            OnBoardStartMove(moves);
            board.MoveCheckers(moves);
        }

        void OnRemoteMove_ActiveGame(GameInfo updatedGame, int playerIndex)
        {
            // Rebuilds the opponent's moves from the change in their LastMovePath and animates
            // them. Setting LocalMoveInProgress means the board's finish event clears it and, with
            // no server call pending, triggers SetupPlayerMove.
            Debug.Log($"[{DateTime.Now:HH:mm:ss.fff}] Move for player [{playerIndex}]");
            var oldPlayerInfo = DataHolder.Instance.PreviousGameState.Players[playerIndex];
            var newPlayerInfo = DataHolder.Instance.Game.Players[playerIndex];
            var moveList = GetMoveChanges(oldPlayerInfo, newPlayerInfo);
            Debug.Log($"[{DateTime.Now:HH:mm:ss.fff}] Showing {moveList.Count} moves:");
            foreach (var moveInfo in moveList)
            {
                Debug.Log($"[{DateTime.Now:HH:mm:ss.fff}] [+] move: {moveInfo.FromIndex} -> {moveInfo.ToIndex}");
            }
            LocalMoveInProgress = true;
            board.IsAwaitingMove = false;
            board.MoveCheckers(moveList);
        }
        void Update()
        {    
            lock (uiQueueLock)
            {
                // An action that queues another on this thread adds it to the same queue, and it
                // runs in this loop because the lock is reentrant.
                while (uiActions.Count>0)
                {
                    Debug.Log($"{DateTime.Now:HH:mm:ss.fff} Performing scheduled action");
                    var action = uiActions.Dequeue();
                    action();
                }
            }
        }
        public void TryQuitScene()
        {
            // An unfinished game asks for confirmation first; a finished one quits directly.
            if (DataHolder.Instance.Game.State != GameState.Finished)
            {
                OpenQuitDialog();
                return;
            }
            QuitScene();
        }

        private void OpenQuitDialog()
        {
            var message = DataHolder.Instance.Game.IsRemote ?
                "You are trying to quit from the game. This means that you will lose the game. Do you want to quit?"
                : "Are you sure you want to quit?";
            dialog.ShowDialog(message, (bool isOk) =>
                                  {
                                      if (isOk)
                                      {
                                          QuitScene();
                                      }
                                  }, true, "OK");
        }

        private void OpenQuitDialog(string message, bool showCancel)
        {
            dialog.ShowDialog(message, (bool isOk) =>
                                  {
                                      if (isOk)
                                      {
                                          QuitScene();
                                      }
                                  }, showCancel, "OK");
        }

        private void QuitScene()
        {
            // The server-side quit and socket shutdown happen only while connected. The scene
            // loads in either case, and StopAsync is not awaited.
            if (DataHolder.Instance.Connected)
            {
                DataHolder.Instance.QuitGame();
                DataHolder.Instance.SocketConnection.StopAsync();
            }
            SceneManager.LoadScene("MainScene");
        }

        private void ScheduleUIAction(System.Action action)
        {
            Debug.Log($"{DateTime.Now:HH:mm:ss.fff} ScheduleUiAction begin");
            lock (uiQueueLock)
            {
                Debug.Log($"{DateTime.Now:HH:mm:ss.fff} ScheduleUiAction got into lock");
                uiActions.Enqueue(action);
            }
            Debug.Log($"{DateTime.Now:HH:mm:ss.fff} ScheduleUiAction end");
        }


        /// <summary>
        /// Shared by ScheduleUIAction, which event handlers and task continuations call, and by
        /// Update, which runs the queued actions on the main thread.
        /// </summary>
        object uiQueueLock = new object();
        Queue<System.Action> uiActions = new Queue<System.Action>();

        void OnRemoteDiceRoll(int playerIndex)
        {
            // The state before this roll decides the branch: a who-starts roll or a roll inside an
            // active game.
            if (DataHolder.Instance.PreviousGameState.State == GameState.DefineWhoStarts)
            {
                OnRemoteDiceRoll_StartingGame(playerIndex);
            }
            else
            {
                OnRemoteDiceRoll_ActiveGame(playerIndex);
            }
        }

        void OnRemoteDiceRoll_StartingGame(int playerIndex)
        {
            var oldGameState = DataHolder.Instance.PreviousGameState;
            var newGameState = DataHolder.Instance.Game;
            Debug.Log($"[{DateTime.Now:HH:mm:ss.fff}] Dice rolled (define who starts) for user [{playerIndex}].");
            var diceInfo = newGameState.Players[playerIndex].Dice;
            // This is true when the game has become Active or neither player's dice are cast in
            // the new state. A single roll in the who-starts phase leaves one player's dice cast,
            // so the value is false and no delayed setup is queued.
            var showSetupAfterRoll = 
                newGameState.State == GameState.Active || (!newGameState.Players[0].DiceIsCast && !newGameState.Players[1].DiceIsCast);
            Debug.Log($"[{DateTime.Now:HH:mm:ss.fff}] This is {(showSetupAfterRoll ? "second" : "first")} roll");
            // A roll made by this client is already running on the board and only needs stopping.
            // An opponent's roll is animated from the old state.
            if (!newGameState.IsRemote || playerIndex == localPlayerIndex)
            {
                Debug.Log($"[{DateTime.Now:HH:mm:ss.fff}] Player [{playerIndex}] roll: {diceInfo.FirstDie}");
                board.StopRoll(playerIndex);
            }
            else
            {
                Debug.Log($"[{DateTime.Now:HH:mm:ss.fff}] Player [{playerIndex}] roll: {diceInfo.FirstDie}");
                board.ShowRollDice(playerIndex, oldGameState.State);
            }
            if (newGameState.IsRemote)
            {
                if (playerIndex == localPlayerIndex)
                {
                    playerBar.StopTimer();
                }
                else
                {
                    otherPlayerBar.StopTimer();
                }
            }
            if (showSetupAfterRoll)
            {
                // The DOTween sequence delays SetupPlayerMove by two seconds after the dice are
                // shown.
                var sequence = DOTween.Sequence();
                sequence.AppendInterval(2);
                sequence.AppendCallback(() => { SetupPlayerMove(); });
            }
        }

        void OnRemoteDiceRoll_ActiveGame(int playerIndex)
        {
            var newGameState = DataHolder.Instance.Game;
            var playerInfo = newGameState.Players[playerIndex];
            Debug.Log($"[{DateTime.Now:HH:mm:ss.fff}] Dice rolled (make move) for player [{playerIndex}]: [{playerInfo.Dice.FirstDie}][{playerInfo.Dice.SecondDie}]");
            var showSetupAfterRoll = true;
            var sequenceSchedulingDelay = 2.0f;
            // For a roll by this client: if the roller still holds the turn, the board is set up
            // at once and no delayed refresh is queued. Otherwise the dice are shown and the
            // refresh follows after 2 s.
            if (!newGameState.IsRemote || playerIndex == localPlayerIndex)
            {
                board.StopRoll(playerIndex);
                if (newGameState.ActivePlayerIndex == playerIndex)
                {
                    SetupPlayerMove();
                    showSetupAfterRoll = false;
                }
                else
                {
                    board.SetupDiceAfterRoll(playerInfo);
                }
            }
            else
            {
                // An opponent's roll waits 2.5 s (2.0 + 0.5) before the refresh. It gets a refresh
                // only if the turn has left that player.
                sequenceSchedulingDelay += 0.5f;
                board.ShowRollDice(playerIndex, GameState.Active);
                showSetupAfterRoll = newGameState.ActivePlayerIndex != playerIndex;
            }
            if (showSetupAfterRoll)
            {
                var sequence = DOTween.Sequence();
                sequence.AppendInterval(sequenceSchedulingDelay);
                sequence.AppendCallback(() => { SetupPlayerMove(); });
            }
        }


        List<MoveInfo> GetMoveChanges(PlayerInfo before, PlayerInfo after)
        {
            // Rebuilds moves by comparing two LastMovePath lists that index into after.MoveTree. A
            // longer new path plays forward, and each added step yields its node's move. Otherwise
            // the code walks back from the end of the old path, yielding reversed moves (starting
            // at ToIndex with negative Points) and removing steps. For example, before [2] and
            // after [2,5,1] give nodes [2,5] and [2,5,1]; before [2,5] and after [2] reverse node
            // [2,5]; equal lengths return an empty list.
            var moveList = new List<MoveInfo>(4);
            var beforePath = before.LastMovePath;
            var afterPath = after.LastMovePath;
            var currentPath = new List<int>(beforePath);
            int delta;
            int indexStart;
            int indexStop;
            if (afterPath.Count > beforePath.Count)
            {
                delta = 1;
                indexStart = beforePath.Count;
                indexStop = afterPath.Count;
            }
            else
            {
                delta = -1;
                indexStart = beforePath.Count - 1;
                indexStop = afterPath.Count - 1;
            }
            for (var i = indexStart; i != indexStop; i += delta)
            {
                if (delta > 0)
                {
                    // The prefix is extended before the lookup, so the node found is the one
                    // reached by this step.
                    currentPath.Add(afterPath[i]);
                }
                var node = after.MoveTree.GetNodeForPath(currentPath);
                moveList.Add(delta <= 0 ?
                    new MoveInfo()
                    {
                        FromIndex = node.Move.ToIndex,
                        Points = -node.Move.Points
                    } :
                    new MoveInfo()
                    {
                        FromIndex = node.Move.FromIndex,
                        Points = node.Move.Points
                    });
                if (delta < 0)
                {
                    // Removing the last step after the lookup makes the next iteration look up the
                    // node one step shorter.
                    currentPath.RemoveAt(currentPath.Count - 1);
                }
            }
            return moveList;
        }
    }
}
