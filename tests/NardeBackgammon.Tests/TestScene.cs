/*
 * Lets a test drive a scene one frame at a time. Module setup points the data folder and server
 * URL at per-process values before any test runs. Each test then presses lines and runs frames
 * while Printed collects the output, and Dispose restores the thread's earlier synchronization
 * context.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;
using UnityPlayer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NardeBackgammon.Tests
{
    /// <summary>
    /// A scene built by the host example, run frame by frame on the test's thread.
    /// </summary>
    internal sealed class TestScene : IDisposable
    {
        public static readonly int ServerPort = FreePort();

        /// <summary>
        /// This is captured before FrameLoop.Install runs in the constructor, so Dispose can put
        /// back the thread's earlier context.
        /// </summary>
        private readonly SynchronizationContext previous = SynchronizationContext.Current;

        public readonly SceneHost Host = new SceneHost();
        public readonly List<string> Printed = new List<string>();

        /// <summary>
        /// DataHolder is made once a process: its data folder and server address are set first.
        /// </summary>
        [ModuleInitializer]
        internal static void Setup()
        {
            var folder = Path.Combine(Path.GetTempPath(), "backgammon-tests-" + Environment.ProcessId);
            Directory.CreateDirectory(folder);
            Application.persistentDataPath = folder;
            // The URL targets loopback on ServerPort, which is fixed once per process.
            Environment.SetEnvironmentVariable("BACKGAMMON_SERVER_URL", $"http://127.0.0.1:{ServerPort}/hubs/long-bg");
        }

        public TestScene(string sceneName)
        {
            FrameLoop.Install();
            Host.OnPrint += line => Printed.Add(line);
            Host.Load(sceneName);
        }

        public void Press(string line)
        {
            Host.Press(line);
            // Running one frame right after the press lets the scene react before the test
            // inspects Printed.
            Host.RunFrame();
        }

        public void RunUntil(Func<bool> done, double seconds = 10)
        {
            var deadline = DateTime.Now.AddSeconds(seconds);
            // This checks roughly every 10 ms, so the 10-second default allows about 1000 frames
            // before the assertion fails and dumps everything printed.
            while (!done())
            {
                Assert.True(DateTime.Now < deadline, "Timed out; the screen showed:\n" + string.Join("\n", Printed));
                Host.RunFrame();
                Thread.Sleep(10);
            }
        }

        public void Dispose()
        {
            FrameLoop.Clear();
            SynchronizationContext.SetSynchronizationContext(previous);
        }

        private static int FreePort()
        {
            // Port 0 makes the operating system choose an unused port, which is read back and then
            // released.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
