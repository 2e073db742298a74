/*
 * Shows one player's name, connection icon and a two-stage move clock, and raises OnTimeout when
 * that clock runs out. StartTimer turns a UTC start time into local deadlines. While timerIsActive
 * is set, Update checks DateTime.Now against those deadlines every frame, and StopTimer clears the
 * flag. The per-move allowance is spent first, and only after it lapses does the per-game bank
 * count down.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Space.Galberex.Games.NardeBackgammon {
    public class PlayerBarScript : MonoBehaviour {
        public Text playerNameText;

        private PlayerConnectionStatus status;
        public Image visualStatus;

        public TimeSpan moveTimePerMove;
        public TimeSpan moveTimePerGame;
        private DateTime moveStartTime;
        private DateTime timeoutTimePerMove;
        private DateTime timeoutTimePerGame;
        public Text visualTimerPerGame;
        public Text visualTimerPerMove;

        public bool timerIsActive = false;

        public Sprite onlineStatusImage;
        public Sprite offlineStatusImage;

        public event Action OnTimeout = () => { };

        public PlayerConnectionStatus Status {
            get => status;
            set {
                // Setting the same status again does nothing, and any status other than Connected
                // shows the offline sprite.
                if (status == value)
                    return;

                status = value;
                visualStatus.sprite = status switch {
                    PlayerConnectionStatus.Connected => onlineStatusImage,
                    _ => offlineStatusImage
                };
            }
        }

        public string PlayerName {
            get => playerNameText.text;
            set {
                if (playerNameText.text.Equals(value))
                    return;

                playerNameText.text = value;
            }
        }

        public void ShowTimer() {
            visualTimerPerMove.gameObject.SetActive(true);
            visualTimerPerGame.gameObject.SetActive(true);
        }

        public void HideTimer() {
            visualTimerPerMove.gameObject.SetActive(false);
            visualTimerPerGame.gameObject.SetActive(false);
        }

        public void StartTimer(DateTime utcStartTime) {
            // With both allowances at zero there is no clock, so the timer stays inactive and no
            // timeout can fire.
            if ((moveTimePerGame + moveTimePerMove) == TimeSpan.Zero)
                return;

            timerIsActive = true;
            moveStartTime = utcStartTime.ToLocalTime();
            // Example: a 12:00:00 local start with 30 s per move and a 2 min bank gives a move
            // deadline of 12:00:31, including one second of grace, and a game deadline of
            // 12:02:31.
            timeoutTimePerMove = moveStartTime + moveTimePerMove + TimeSpan.FromSeconds(1);
            timeoutTimePerGame = timeoutTimePerMove + moveTimePerGame;
            Debug.Log($"[{DateTime.Now:HH:mm:ss.fff}] Start timer for {PlayerName}, timeouts {timeoutTimePerMove}, {timeoutTimePerGame}");
        }

        public void StopTimer() {
            Debug.Log($"[{DateTime.Now:HH:mm:ss.fff}] Stop timer for {PlayerName}");
            timerIsActive = false;
            visualTimerPerMove.text = string.Empty;
            // The game label goes back to the bank that is left, which Update last saved into
            // moveTimePerGame.
            visualTimerPerGame.text = moveTimePerGame.ToString(@"mm\:ss");
        }

        private void Start() {
            
        }

        private void Update() {
            if (!timerIsActive)
                return;

            var    now = DateTime.Now;
            if (now >= timeoutTimePerGame)
            {
                // Stopping first clears timerIsActive, so the timeout is raised only once per
                // StartTimer call.
                StopTimer();
                OnTimeout();
            }
            else if (now < timeoutTimePerMove)
            {
                var timePerMove = timeoutTimePerMove - now;
                visualTimerPerMove.text = timePerMove.ToString(@"mm\:ss");
                visualTimerPerGame.text = moveTimePerGame.ToString(@"mm\:ss");
            }
            else
            {
                var timePerGame = timeoutTimePerGame - now;
                // Saving the shrinking bank here lets StopTimer show it and the next StartTimer
                // start from it.
                moveTimePerGame = timePerGame;
                visualTimerPerMove.text = string.Empty;
                visualTimerPerGame.text = timePerGame.ToString(@"mm\:ss");
            }
        }
    }
}
