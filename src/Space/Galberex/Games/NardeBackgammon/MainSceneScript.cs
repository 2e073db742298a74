using BackGammon.Backend.Shared.Model;
using Microsoft.AspNetCore.SignalR.Client;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Space.Galberex.Games.NardeBackgammon
{
    /// <summary>
    /// Start screen: opens the connection and starts an online or a local game.
    /// </summary>
    public class MainSceneScript : MonoBehaviour
    {
        /// <summary>
        /// The id PlaySceneScript.AIPlayerId gives the computer.
        /// </summary>
        private const long ComputerPlayerId = -2L;

        void Start()
        {
            if (DataHolder.Instance.SocketConnection.State == HubConnectionState.Disconnected)
            {
                DataHolder.Instance.OpenConnection();
            }
        }

        public void PlayOnline()
        {
            SceneManager.LoadScene("MatchmakingScene");
        }

        /// <summary>
        /// Black is listed first, so it casts first while deciding who starts.
        /// </summary>
        public void PlayLocalGame(bool withComputer)
        {
            var dataHolder = DataHolder.Instance;
            dataHolder.SetAIEngine(new PipCountEvaluator());
            var black = new PlayerInfo { UserId = withComputer ? ComputerPlayerId : 2L, Name = withComputer ? "Black (computer)" : "Black" };
            var white = new PlayerInfo { UserId = 1L, Name = "White" };
            dataHolder.Game = new GameInfo(dataHolder.RandomDiceProvider, black, white);
            SceneManager.LoadScene("PlayScene");
        }

        void OnApplicationFocus(bool hasFocus)
        {
            if (hasFocus)
            {
                DataHolder.Instance.HandleActivated();
            }
            else
            {
                DataHolder.Instance.HandleDeactivated();
            }
        }
    }
}
