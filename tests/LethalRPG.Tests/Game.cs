// Loads the plugin once, as the example does, and opens a fresh lobby for each test.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using LethalRPG.Example;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LethalRPG.Tests
{
    internal static class Game
    {
        private static readonly StringBuilder console = new StringBuilder();
        private static bool open;

        /// <summary>Everything written to the console since the plugin loaded.</summary>
        internal static string Console => console.ToString();

        static Game()
        {
            var original = System.Console.Out;
            System.Console.SetOut(new Tee(original, console));
            data = Path.Combine(Path.GetTempPath(), "lethalrpg-tests-" + Environment.ProcessId);
            if (Directory.Exists(data)) Directory.Delete(data, true);
            Lobby.LoadPlugin(data);
        }

        private static string data;

        /// <summary>
        /// A new lobby hosted by this machine with no socket. Fresh: as on a new machine, with no
        /// saves and every setting at its default; otherwise the saves and settings stay. Returns the
        /// local player.
        /// </summary>
        internal static PlayerControllerB Host(bool fresh = true)
        {
            if (open) Lobby.End();
            if (fresh)
            {
                foreach (var entry in Lobby.Plugin.Config)
                    if (!Equals(entry.Value.BoxedValue, entry.Value.DefaultValue)) entry.Value.BoxedValue = entry.Value.DefaultValue;
                var saves = Path.Combine(data, "saves");
                if (Directory.Exists(saves)) Directory.Delete(saves, true);
                // A new game: its network manager starts with the game's own values.
                if (GameNetworkManager.Instance != null) Object.DestroyImmediate(GameNetworkManager.Instance.gameObject);
            }
            Lobby.Host(0, "Captain");
            open = true;
            return Local;
        }

        /// <summary>A new lobby as Host, and the frames until the host's own profile is loaded (its record is ready).</summary>
        internal static PlayerControllerB HostReady(bool fresh = true)
        {
            Host(fresh);
            WaitForProfile();
            return Local;
        }

        /// <summary>Frames until the host's own profile is loaded; none when it already is.</summary>
        private static void WaitForProfile()
        {
            for (int i = 0; i < 400 && !P(RpgState.LocalPlayer).ProfileLoaded; i++) Engine.Frame();
            Assert.True(P(RpgState.LocalPlayer).ProfileLoaded, "The host's own profile did not load.");
        }

        /// <summary>
        /// A fresh host lobby is ended and this machine joins one as a client without a socket (client
        /// id 1, slot 1), with the username given or the one its slot has on the host.
        /// </summary>
        internal static void JoinAsClient(string username = null)
        {
            Host();
            Lobby.End();
            Assert.True(Lobby.Join(0, username));
        }

        internal static void Load() { }

        /// <summary>The local player.</summary>
        internal static PlayerControllerB Local => StartOfRound.Instance.localPlayerController;

        /// <summary>A player's LethalRPG progress.</summary>
        internal static PlayerProgress P(PlayerControllerB player) => RpgState.ProgressOf(player);

        /// <summary>The ship's terminal.</summary>
        internal static Terminal Terminal => Object.FindObjectOfType<Terminal>();

        /// <summary>
        /// Owned through the ship's terminal, as the host: debug commands on, the frames until the
        /// host's profile is loaded, $100000 and 100000 XP, then each "name [levels]" bought; then the
        /// terminal is left.
        /// </summary>
        internal static void Own(params string[] buys) => OwnFor(null, buys);

        /// <summary>As Own, for the player in the slot given ("2": money and XP for P2, "rpg debug as 2 buy ...").</summary>
        internal static void OwnFor(string slot, params string[] buys)
        {
            Plugin.Cfg.DebugCommands.Value = true;
            WaitForProfile();
            Lobby.Type("rpg debug budget 100000" + (slot != null ? " " + slot : ""));
            Lobby.Type("rpg debug xp 100000" + (slot != null ? " " + slot : ""));
            foreach (var buy in buys)
            {
                var screen = Lobby.Type((slot != null ? "rpg debug as " + slot + " buy " : "rpg buy ") + buy);
                Assert.True(screen.StartsWith(slot != null ? "DEBUG as P" + slot + ": " : ">> ") && !screen.Contains("refused"), screen);
            }
            Terminal.QuitTerminal();
        }

        /// <summary>
        /// As the game at the deadline: the quota is met with this surplus and the next one is set.
        /// Sold: first the crew sold scrap worth the rest of the quota and the surplus, into the group
        /// credits (credits and quota go up together).
        /// </summary>
        internal static void MeetQuota(int surplus, bool sold = true)
        {
            var time = TimeOfDay.Instance;
            if (sold) Terminal.groupCredits += time.profitQuota - time.quotaFulfilled + surplus;
            time.quotaFulfilled = time.profitQuota + surplus;
            time.SetNewProfitQuota();
        }

        // ---- messages ----

        /// <summary>This version's hello from a PC where gzip does not work: the host answers it with unpacked states.</summary>
        internal const string PlainHello = "0.10.0 protocol=4 build=9a70785";

        /// <summary>A client joins this host (AddRemoteClient) and says its hello, this version's unless given; returns its player.</summary>
        internal static PlayerControllerB Connect(ulong id, string hello = null)
        {
            NetworkManager.Singleton.AddRemoteClient(id);
            Deliver(RpgNetwork.MsgRequestSync, id, hello ?? RpgNetwork.Hello);
            return RpgState.PlayerForClient(id);
        }

        /// <summary>A client with LethalRPG joins this host: its hello (as Connect), then its profile (an empty one unless given).</summary>
        internal static PlayerControllerB Join(ulong id, PlayerProfile profile = null, string hello = null)
        {
            var player = Connect(id, hello);
            Deliver(RpgNetwork.MsgProfile, id, RpgJson.ToWire(profile ?? new PlayerProfile()));
            return player;
        }

        /// <summary>A named message's payload written as RpgNetwork writes it.</summary>
        internal static FastBufferWriter Wire(string name, string payload)
        {
            var writer = new FastBufferWriter(256, Allocator.Temp, 1 << 20);
            writer.WriteValueSafe(payload, RpgNetwork.OneByteChars(name));
            return writer;
        }

        /// <summary>A message handed to its registered handler as if it came from that client (or the host); the handler must be there.</summary>
        internal static void Deliver(string name, ulong from, string payload) =>
            Assert.True(NetworkManager.Singleton.CustomMessagingManager.Deliver(name, from, Wire(name, payload)));

        /// <summary>Every named message this lobby sent, in order (tests read and clear it).</summary>
        internal static List<CustomMessagingManager.SentMessage> Sent => NetworkManager.Singleton.CustomMessagingManager.Sent;

        /// <summary>The messages sent to one client (to the host: NetworkManager.ServerClientId), name and text, in order.</summary>
        internal static List<(string Name, string Text)> SentTo(ulong clientId) =>
            Sent.Where(m => m.ClientId == clientId).Select(m => (m.Name, m.ReadString(RpgNetwork.OneByteChars(m.Name)))).ToList();

        /// <summary>The texts of the messages of one name sent to one client, in order.</summary>
        internal static List<string> TextsTo(ulong clientId, string name) =>
            SentTo(clientId).Where(m => m.Name == name).Select(m => m.Text).ToList();

        /// <summary>In a client lobby: the texts of the messages of one name this client sent the host, in order.</summary>
        internal static List<string> ToHost(string name) => TextsTo(NetworkManager.ServerClientId, name);

        // ---- HUD and plugins ----

        /// <summary>One of the plugin's HUD texts by its object's name, or null.</summary>
        internal static TextMeshProUGUI HudText(string name) =>
            Object.FindObjectsOfType<TextMeshProUGUI>().FirstOrDefault(t => t.name == name);

        /// <summary>The text of one of the plugin's HUD lines, empty when it is not there.</summary>
        internal static string Line(string name) => HudText(name)?.text ?? "";

        /// <summary>Another plugin in BepInEx's list, as if installed; LethalRPG looks at the list again.</summary>
        internal static void Install(string guid, string name, string version)
        {
            Chainloader.PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, name, version) };
            ForgetDetectedPlugins();
        }

        /// <summary>LethalRPG looks at the plugin list again: it looks once per game start, and here the list changes within one process.</summary>
        internal static void ForgetDetectedPlugins()
        {
            Compat.checkedInventory = false;
            Compat.inventoryConflict = null;
            Compat.hasLethalThings = Compat.hasLateGameUpgrades = Compat.hasMoreCompany = null;
        }

        private sealed class Tee : TextWriter
        {
            private readonly TextWriter inner;
            private readonly StringBuilder copy;
            public Tee(TextWriter inner, StringBuilder copy) { this.inner = inner; this.copy = copy; }
            public override Encoding Encoding => inner.Encoding;
            public override void Write(char value) { inner.Write(value); lock (copy) copy.Append(value); }
            public override void Write(string value) { inner.Write(value); lock (copy) copy.Append(value); }
        }
    }
}
