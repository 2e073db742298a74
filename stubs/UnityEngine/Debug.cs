// Stand-in for Unity's engine: the log, the data folder and scene loading.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogException(Exception exception)
        {
            Console.WriteLine(exception);
        }
    }

    public static class Application
    {
        private static string dataPath;

        public static string persistentDataPath
        {
            get { return dataPath ?? Directory.GetCurrentDirectory(); }
            set { dataPath = value; }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>
        /// The scene a script asked for, which the host loads after the frame.
        /// </summary>
        public static string RequestedScene { get; set; }

        public static void LoadScene(string sceneName)
        {
            RequestedScene = sceneName;
        }
    }
}

namespace UnityEngine.UI
{
    public class Text : Component
    {
        public string text { get; set; } = string.Empty;
    }

    public class Image : Component
    {
        public Sprite sprite { get; set; }
    }
}
