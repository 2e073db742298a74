// Host example, standing in for the Unity player and, with --user ID, for the sign-in service.
using System;
using System.Collections.Concurrent;
using System.Threading;
using Space.Galberex.Games.NardeBackgammon;
using UnityEngine;

namespace UnityPlayer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            FrameLoop.Install();
            int user = Array.IndexOf(args, "--user");
            if (user >= 0 && user + 1 < args.Length)
            {
                var id = args[user + 1];
                DataHolder.Instance.Credentials = new UserCredentials { Id = id, Name = "Player " + id, AccessToken = id };
            }
            Console.WriteLine("User: " + (DataHolder.Instance.Credentials.Name ?? "(not signed in)"));
            var lines = new BlockingCollection<string>();
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    lines.Add(line);
                }
                lines.Add("exit");
            }) { IsBackground = true };
            reader.Start();

            var host = new SceneHost();
            host.Load("MainScene");
            while (true)
            {
                if (lines.TryTake(out var line) && !host.Press(line))
                {
                    FrameLoop.RunFrame();
                    return;
                }
                host.RunFrame();
                Thread.Sleep(20);
            }
        }
    }
}
