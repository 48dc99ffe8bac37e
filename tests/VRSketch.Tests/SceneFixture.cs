using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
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
        /* the tests' settings and files (MessageBox's, Application.persistentDataPath) in a temporary folder, not the user's */
        [ModuleInitializer]
        internal static void ConfigFolder() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("vrsketch-tests").FullName);

        public SceneFixture()
        {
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

        /* as a new start of the app with the settings file holding 'content' (null: as it is): pending values
         * written, the file read again on next use; returns what the file held */
        public static string RestartSettings(string content = null)
        {
            typeof(MessageBox).GetMethod("FlushLazyWrites", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VRSketch", "settings.json");
            string old = File.Exists(path) ? File.ReadAllText(path) : "{}";
            if (content != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, content);
            }
            typeof(MessageBox).GetField("settings", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            return old;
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
