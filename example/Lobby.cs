// The host program's part: what BepInEx and the game do around the plugin (paths, plugin list,
// creating the plugin, the lobby's scene objects, the terminal's typing). Used by the example and
// the tests, so both run the plugin the same way.
using System.Collections.Generic;
using System.IO;
using BepInEx;
using Unity.Netcode;
using UnityEngine;

namespace LethalRPG.Example
{
    public static class Lobby
    {
        public const int DefaultPort = 7777;
        public const float FrameSeconds = 0.05f;
        private static readonly List<GameObject> scene = new List<GameObject>();

        public static Plugin Plugin { get; private set; }

        /// <summary>As BepInEx: the folders under the data folder, then the plugin's object (Awake runs).</summary>
        public static void LoadPlugin(string dataFolder)
        {
            Directory.CreateDirectory(dataFolder);
            Paths.SetRoot(dataFolder);
            Engine.DataPath = Path.Combine(dataFolder, "saves");
            var manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(manager);
            Plugin = manager.AddComponent<Plugin>();
        }

        /// <summary>As the game: a lobby hosted by this machine (port 0: no socket), the local player in slot 0; false when the port is taken.</summary>
        public static bool Host(int port, string username) => Open(port, username, true);

        /// <summary>
        /// As the game: join the lobby hosted on this machine at the port (port 0: a client with no
        /// socket, connected at once); false when no host answered. Without a username the local player
        /// keeps the name its slot has on the host: the stand-in does not carry the game's player values,
        /// so the host would not know another name (and LAN records are kept by name).
        /// </summary>
        public static bool Join(int port, string username = null) => Open(port, username, false);

        private static bool Open(int port, string username, bool host)
        {
            NetworkManager.Port = port;
            var network = Make<NetworkManager>("NetworkManager");
            bool started = host ? network.StartHost() : network.StartClient();
            // As the game, a client loads the ship only once the host has let it in.
            while (started && !host && network.IsListening && !network.IsConnectedClient)
            {
                Engine.Frame(FrameSeconds);
                System.Threading.Thread.Sleep((int)(FrameSeconds * 1000));
            }
            if (!started || !network.IsConnectedClient)
            {
                End();
                return false;
            }
            // The game's network manager lives as long as the game, across lobbies. A LAN lobby
            // (127.0.0.1): players are known by their names, the host keeps the save.
            var game = GameNetworkManager.Instance != null ? GameNetworkManager.Instance : new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
            game.isHostingGame = host;
            game.disableSteam = true;
            Make<QuickMenuManager>("QuickMenu");
            Make<HUDManager>("HUDManager");
            Make<TimeOfDay>("TimeOfDay");
            Make<RoundManager>("RoundManager");
            var round = Make<StartOfRound>("StartOfRound");
            Make<Terminal>("Terminal");
            foreach (var player in round.allPlayerScripts) scene.Add(player.gameObject);
            // The next frame runs StartOfRound.Start and Terminal.Start, as the scene's first frame does.
            Engine.Frame(FrameSeconds);
            var local = round.localPlayerController;
            if (local != null && username != null) local.playerUsername = username;
            return true;
        }

        private static T Make<T>(string name) where T : Component
        {
            var made = new GameObject(name);
            scene.Add(made);
            return made.AddComponent<T>();
        }

        /// <summary>One line typed into the ship's terminal and submitted; returns the screen.</summary>
        public static string Type(string line)
        {
            var terminal = Object.FindObjectOfType<Terminal>();
            if (!terminal.terminalInUse) terminal.BeginUsingTerminal();
            terminal.screenText.text += line;
            terminal.textAdded = line.Length;
            terminal.OnSubmit();
            return terminal.screenText.text;
        }

        /// <summary>The ship terminal's screen now (an answer from the host can change it after Type).</summary>
        public static string Screen()
        {
            var terminal = Object.FindObjectOfType<Terminal>();
            return terminal == null ? "" : terminal.screenText.text;
        }

        /// <summary>The HUD's current tip, header and body.</summary>
        public static string Tip()
        {
            var hud = HUDManager.Instance;
            return hud == null ? "" : hud.tipsPanelHeader.text + ": " + hud.tipsPanelBody.text;
        }

        /// <summary>Leaving the lobby: the scene is destroyed (StartOfRound.OnDestroy) and the connection closed.</summary>
        public static void End()
        {
            var network = NetworkManager.Singleton;
            if (network != null) network.Shutdown();
            foreach (var made in scene) if (made != null) Object.Destroy(made);
            scene.Clear();
            Engine.Frame(FrameSeconds);
        }
    }
}
