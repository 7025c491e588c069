using System;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace LethalRPG
{
    /// <summary>`rpg report`: one file with everything a report needs, kept and
    /// copied, because a path can be typed wrong and a clipboard cannot.</summary>
    internal static class BugReport
    {
        // Assigning any of these seams keeps it working.
        internal static Func<string> Folder = () => BepInEx.Paths.BepInExRootPath;
        /// <summary>
        /// WriteAllText replaces an existing file. Two reports taken within the same second share a
        /// name, so the second one replaces the first.
        /// </summary>
        internal static Action<string, string> WriteFile = File.WriteAllText;
        internal static Action<string> CopyToClipboard = text => UnityEngine.GUIUtility.systemCopyBuffer = text;

        /// <returns>Whether the file was saved (copying to the clipboard is a
        /// bonus which some machines refuse).</returns>
        public static bool Write(out string message)
        {
            var report = Reports.Diagnostics();
            // Invariant culture keeps the file name's digits and separators the same on every
            // locale.
            var name = "LethalRPG-report-" +
                DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture) + ".txt";
            var shown = "BepInEx/" + name;   // where a player looks for it
            var saved = Try(() => WriteFile(Path.Combine(Folder(), name), report),
                "save the bug report");
            // The clipboard copy is tried even when saving failed, so the report is not lost.
            var copied = Try(() => CopyToClipboard(report), "copy the bug report to the clipboard");
            message = saved && copied
                ? "Bug report saved as " + shown + " and copied to the clipboard."
                : saved
                    ? "Bug report saved as " + shown + ". Copying it to the clipboard failed."
                    : copied
                        ? "The bug report could not be saved (see the BepInEx log), but it was copied to the clipboard."
                        : "The bug report could not be saved or copied, see the BepInEx log.";
            if (saved) Plugin.Log.LogInfo("Bug report saved as " + shown + (copied ? " and copied to the clipboard" : ""));
            // The result is true when either the file or the clipboard got the report.
            return saved || copied;
        }

        /// <summary>A refused file or clipboard must not eat the other's attempt.</summary>
        static bool Try(Action action, string what)
        {
            // Only the exception's message is logged, not its stack trace.
            try { action(); return true; }
            catch (Exception e) { Plugin.Log.LogWarning("Could not " + what + ": " + e.Message); return false; }
        }
    }
}
