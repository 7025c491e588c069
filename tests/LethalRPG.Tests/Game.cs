// Loads the plugin once, as the example does, and opens a fresh lobby for each test.
using System;
using System.IO;
using System.Text;
using LethalRPG.Example;
using Xunit;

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
        /// saves and every setting at its default; otherwise the saves and settings stay.
        /// </summary>
        internal static void Host(bool fresh = true)
        {
            if (open) Lobby.End();
            if (fresh)
            {
                foreach (var entry in Lobby.Plugin.Config)
                    if (!Equals(entry.Value.BoxedValue, entry.Value.DefaultValue)) entry.Value.BoxedValue = entry.Value.DefaultValue;
                var saves = Path.Combine(data, "saves");
                if (Directory.Exists(saves)) Directory.Delete(saves, true);
            }
            Lobby.Host(0, "Captain");
            open = true;
        }

        internal static void Load() { }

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
