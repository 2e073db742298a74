/*
 * Runs the matchmaking wait screen. Start attaches handlers to DataHolder.Instance, starts a
 * 30-second countdown coroutine and asks DataHolder to make a match. Handlers never touch the UI
 * directly; they enqueue closures under a lock, and Update runs them, where labels change and
 * scenes load. A null game result hides the progress bar and countdown and shows a failure
 * message, while a non-null game detaches the handlers and loads PlayScene.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Space.Galberex.Games.NardeBackgammon
{
    public class MatchmakingSceneScript:MonoBehaviour
    {
        public GameObject ProgressBar;
        public Text MessageLabel;
        public Text CountdownLabel;
        public DateTime timerStopTime;
        /// <summary>
        /// Guards uiActions: ScheduleUIAction fills the queue and Update drains it, and both take
        /// this lock.
        /// </summary>
        object uiQueueLock = new object();
        Queue<Action> uiActions = new Queue<Action>();
        void Start()
        {
            SubscribeToEvents();
            // The deadline is set before the coroutine starts because Countdown reads it on its
            // first step. Matchmaking is requested only after the handlers are attached.
            timerStopTime = DateTime.Now + TimeSpan.FromSeconds(30);
            StartCoroutine("Countdown");
            DataHolder.Instance.MakeMatch();
        }
        IEnumerator Countdown()
        {
            while (DateTime.Now <= timerStopTime)
            { 
                // Remaining time is rounded to whole seconds and shown in the general short
                // format. For example, 12.6 s left rounds to 13 and displays as 0:00:13.
                TimeSpan t = TimeSpan.FromSeconds(Math.Round((timerStopTime - DateTime.Now).TotalSeconds));               
                CountdownLabel.text = t.ToString("g");
                yield return new WaitForSeconds(1);
            }
            // The loop ends only once the current time passes the deadline, so the label is
            // cleared at most about a second late.
            CountdownLabel.text = string.Empty;
        }
         
        void Update()
        {
            
            lock (uiQueueLock)
            {
                // The lock is held for the whole drain. Because C# locks are reentrant, an action
                // that schedules another on this thread adds it to the same queue, and it runs in
                // this same loop.
                while (uiActions.Count>0)
                {
                    var action = uiActions.Dequeue();
                    action();
                }
            }
        }
        public void QuitScene()
        {
            UnsubscribeFromEvents();
            // StopAsync is not awaited. The scene load is queued and runs on the next Update.
            DataHolder.Instance.SocketConnection.StopAsync();
            ScheduleUIAction(() =>
            {
                SceneManager.LoadScene("MainScene");
            });            
        }
        void SubscribeToEvents()
        {
            DataHolder.Instance.OnConnect        += OnConnectSocket;
            DataHolder.Instance.OnDisconnect     += OnDisconnectSocket;
            DataHolder.Instance.OnConnectionError += OnConnectSocketError;
            DataHolder.Instance.OnGameUpdate     += OnGameUpdate;
        }
        void UnsubscribeFromEvents()
        {
            DataHolder.Instance.OnConnect        -= OnConnectSocket;
            DataHolder.Instance.OnDisconnect     -= OnDisconnectSocket;
            DataHolder.Instance.OnConnectionError -= OnConnectSocketError;
            DataHolder.Instance.OnGameUpdate     -= OnGameUpdate;
        }

        void UpdateTimer(float time)
        {
            if (DateTime.Now>timerStopTime)
            {
                CountdownLabel.text = string.Empty;
                return;
            }
            TimeSpan t = TimeSpan.FromSeconds(Math.Round((timerStopTime - DateTime.Now).TotalSeconds));            
            CountdownLabel.text = t.ToString("g");
        }

        void ScheduleUIAction(Action action)
        {
            lock (uiQueueLock)
            {
                uiActions.Enqueue(action);
            }
        }
        void OnConnectSocketError()
        {
            
        }

        void OnConnectSocket()
        {
            
        }

        void OnDisconnectSocket()
        {
            
        }

        void OnGameUpdate(BackGammon.Backend.Shared.Model.GameInfo game)
        {
            if (game == null)
            {                             
                Debug.Log("Could not make match");
                ScheduleUIAction(() =>
                {                    
                    ProgressBar.SetActive(false);
                    CountdownLabel.gameObject.SetActive(false);
                    MessageLabel.text = "Could not find a game, try again later.";
                });
                return;          
            }
            // Detaching before queueing the load keeps later game updates from queueing a second
            // scene load.
            UnsubscribeFromEvents();
            ScheduleUIAction(() =>
            {
                SceneManager.LoadScene("PlayScene");
            });
        }        
    }
}
