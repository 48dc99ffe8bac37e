using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using VRSketch4;
using VRSketch4.Player;
using Xunit;

namespace VRSketch.Tests
{
    /* The Player's scene, built once per test process (SceneLoader.Get<T> keeps its first answer):
     * every test class that touches the scene or other engine-global state is in this collection. */
    [CollectionDefinition("scene")]
    public class SceneCollection : ICollectionFixture<SceneFixture> { }

    public class SceneFixture
    {
        public SceneFixture()
        {
            /* the tests' settings, not the user's */
            MessageBox.SettingsPath = Path.Combine(Path.GetTempPath(), "vrsketch-tests-" + Guid.NewGuid(), "settings.json");
            PlayerScene.Build();
            EngineLoop.RunFrames(3, Program.FRAME_TIME);
        }

        /* the exceptions the app logged while 'run' ran (the engine logs them and goes on, as Unity does) */
        public static List<string> Exceptions(Action run)
        {
            var logged = new List<string>();
            Application.LogCallback log = (text, stack, type) => { if (type == LogType.Exception) logged.Add(text + stack); };
            Application.logMessageReceived += log;
            try { run(); }
            finally { Application.logMessageReceived -= log; }
            return logged;
        }

        /* a desktop plug-in connected to the scene's NetworkConn through a loopback socket */
        public static void ConnectDesktop(TcpClient desktop)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            desktop.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            SceneLoader.Get<NetworkConn>().AcceptedCloudConnection(new SocketBinaryConnection(listener.AcceptSocket()), null, false);
            listener.Stop();
        }
    }
}
