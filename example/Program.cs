// The start: BepInEx loads LethalRPG, the game hosts (or joins) a lobby, and each line read from
// standard input is typed into the ship's terminal. `dotnet run --project example [-- join] [port]`.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using UnityEngine;

namespace LethalRPG.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            bool join = args.Length > 0 && args[0] == "join";
            int port = args.Length > (join ? 1 : 0) ? int.Parse(args[join ? 1 : 0]) : Lobby.DefaultPort;
            Lobby.LoadPlugin(Path.Combine(Environment.CurrentDirectory, "example-data", join ? "client" : "host"));
            if (join ? !Lobby.Join(port) : !Lobby.Host(port, null))
            {
                Console.Error.WriteLine(join ? $"No lobby answered on 127.0.0.1:{port}." : $"Cannot host on 127.0.0.1:{port}.");
                return 1;
            }

            var lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();

            string tip = Lobby.Tip();
            string screen = Lobby.Screen();
            while (!lines.IsCompleted)
            {
                Engine.Frame(Lobby.FrameSeconds);
                if (join && !Unity.Netcode.NetworkManager.Singleton.IsListening)
                {
                    Console.WriteLine("The host closed the lobby.");
                    break;
                }
                while (lines.TryTake(out var line))
                {
                    Console.WriteLine(screen = Lobby.Type(line));
                    Console.Write("> ");
                }
                if (Lobby.Screen() != screen)
                {
                    Console.WriteLine(screen = Lobby.Screen());
                    Console.Write("> ");
                }
                if (Lobby.Tip() != tip)
                {
                    tip = Lobby.Tip();
                    Console.WriteLine("[TIP] " + tip);
                }
                Thread.Sleep((int)(Lobby.FrameSeconds * 1000));
            }
            // As the game when the host leaves its lobby: it saves first (the plugin saves with it).
            if (!join) GameNetworkManager.Instance.SaveGame();
            Lobby.End();
            return 0;
        }
    }
}
