/*
 * Takes over the game's damaged-settings error screen in two stages. OnScreen first uses Harmony's
 * patch info to confirm that LethalRPG's KeepSaves prefix is on the restart and that no other
 * mod's deciding patch is on the restart or the button; only then does it rewrite the screen's
 * labels. Restart runs Rescue, which copies the game's files and LethalRPG profiles into a fresh
 * time-named folder and then deletes LCGeneralSaveData, but only when it sits in that same folder.
 * One Outcome object carries the copy and delete results to the log lines and to the closing text,
 * which QuitAfter shows for QuitDelay seconds before quitting. Folders, clock, delete, label
 * lookup and quit all go through replaceable delegate fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using TMPro;

namespace LethalRPG;

// The game's error screen for a damaged settings file: its button copies the files first, then deletes only the settings
// file and closes the game.
internal static class SaveProtection
{
    // The game's own files that are copied next to LethalRPG's profiles.
    internal static readonly string[] GameFiles = { "LCGeneralSaveData", "LCSaveFile1", "LCSaveFile2", "LCSaveFile3", "LCChallengeFile" };
    /// <summary>
    /// Matches numbered save slots with an optional extension, ignoring case: "LCSaveFile12" and
    /// "lcsavefile1.bak" match, but "LCSaveFile" alone does not, because at least one digit must
    /// follow.
    /// </summary>
    internal static readonly Regex SaveSlot = new(@"^LCSaveFile[0-9]+(\..*)?$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    // The game's restart after its error screen, and the screen's button.
    internal static MethodInfo RestartMethod => AccessTools.Method(typeof(PreInitSceneScript), "restartGameDueToCorruptedFile");
    /// <summary>
    /// Both methods are looked up by name on each access; WhyNotOurs, LeftToOthers and OnScreen
    /// read Harmony's patch lists for these two methods.
    /// </summary>
    internal static MethodInfo ButtonMethod => AccessTools.Method(typeof(PreInitSceneScript), "EraseFileAndRestart");

    // The folder of LCGeneralSaveData as ES3 resolves it. These can be replaced.
    internal static System.Func<string> SettingsFolder = () => System.IO.Path.GetDirectoryName(new ES3Settings("LCGeneralSaveData").FullPath);
    /// <summary>
    /// Defaults to the settings folder, so the SameFolder check in DeleteOnlySettings passes unless
    /// one of the two delegates is replaced with a different path.
    /// </summary>
    internal static System.Func<string> SaveFolder = () => SettingsFolder();
    internal static System.Func<System.DateTime> Now = () => System.DateTime.Now;
    /// <summary>
    /// The existence check means an absent settings file is not an error, and DeleteOnlySettings
    /// then still marks the settings as deleted.
    /// </summary>
    internal static System.Action DeleteSettings = () => { if (ES3.FileExists("LCGeneralSaveData")) { ES3.DeleteFile("LCGeneralSaveData"); } };
    /// <summary>
    /// Both OnScreen and ShowResult look up labels through this field, so a replacement changes
    /// both paths.
    /// </summary>
    internal static System.Func<PreInitSceneScript, List<PanelText>> FindTexts = TextsOf;
    internal static System.Action<PreInitSceneScript> ShowRestarting = screen =>
    {
        // Hides the dialog and shows the restarting text, whose labels ShowResult then fills with
        // the closing words.
        screen.FileCorruptedDialoguePanel.SetActive(false);
        screen.restartingGameText.SetActive(true);
    };
    internal static System.Action Quit = Application.Quit;

    // How the game's own text on its error screen starts.
    internal const string GameBodyStart = "Your files could not be loaded";

    /// <summary>
    /// Rewrite puts this into the body label; ButtonText goes into every button label, and
    /// ClosingText ends the words ShowResult writes.
    /// </summary>
    internal const string BodyText = "Your settings file could not be read or saved. "
        + "LethalRPG resets only this file (settings, key binds, rank); your saves stay. "
        + "All files are copied to 'LethalRPG Backups' first.";
    internal const string ButtonText = "[ Reset settings and restart]";
    internal const string ClosingText = "The game will now close so you can restart it.";

    /// <summary>
    /// Filled by Backup and DeleteOnlySettings during Rescue, then read by ReportCopy, ReportReset
    /// and ResultText to choose their wording.
    /// </summary>
    internal sealed class Outcome
    {
        /// <summary>
        /// Set only after the backup folder has been created, in the relative form "LethalRPG
        /// Backups/&lt;name&gt;"; null means the copy failed before any folder existed.
        /// </summary>
        public string Folder;
        public readonly List<string> Copied = new();
        /// <summary>
        /// Each entry is a file name followed by its reason in parentheses, for example
        /// "LCSaveFile1 (IOException: ...)".
        /// </summary>
        public readonly List<string> NotCopied = new();
        public Exception BackupError;
        /// <summary>
        /// SettingsDeleted becomes true only after DeleteSettings returns; DeleteError holds
        /// whatever stopped the delete, including the folder check.
        /// </summary>
        public bool SettingsDeleted;
        public Exception DeleteError;
        /// <summary>
        /// Backup sets this before doing anything else, so Reason can hide the path even in errors
        /// thrown while the backup folder is being created.
        /// </summary>
        public string SaveFolderPath;

        // At least one file copied, and every file copied without an error.
        public bool BackupComplete => BackupError == null && NotCopied.Count == 0 && Copied.Count > 0;

        // The error's message without the save folder's path.
        public string Reason(Exception error)
        {
            // A null error gives an empty message.
            var message = error?.Message ?? "";

            if (!string.IsNullOrEmpty(SaveFolderPath))
            {
                // Trailing separators are trimmed, and the path is replaced in its given form,
                // with backslashes and with forward slashes. For "C:\Save\" both "C:\Save" and
                // "C:/Save" become "<save folder>", whichever form the exception used. Distinct
                // and the length filter drop duplicate and empty spellings.
                var trimmed = SaveFolderPath.TrimEnd('\\', '/');
                foreach (var spelling in new[] { trimmed, trimmed.Replace('/', '\\'), trimmed.Replace('\\', '/') }.Distinct().Where(value => value.Length > 0))
                {
                    message = message.Replace(spelling, "<save folder>");
                }
            }

            // Prefixes the exception type's short name, as in "IOException: <message>".
            return error?.GetType().Name + ": " + message;
        }
    }

    internal const string SettingsFile = "LCGeneralSaveData";
    internal const string BackupsFolder = "LethalRPG Backups";
    internal const string TimeFormat = "yyyy-MM-dd_HH-mm-ss";
    // After the time: names sort by when, and a person can tell why the folder is there
    internal const string FolderReason = " damaged settings";

    internal const string ScreenLog = "The game could not load or save its settings file " + SettingsFile + " and shows its error screen. "
        + "With LethalRPG its button copies the game's files and LethalRPG's profiles to '" + BackupsFolder
        + "' in the save folder, then deletes only " + SettingsFile + " (settings, key binds, rank); the save files "
        + "LCSaveFile* stay.";

    // How long the closing words stay on screen before the game quits.
    internal const float QuitDelay = 8f;

    /// <summary>
    /// Rewrite and ShowResult choose which labels they change by this placement.
    /// </summary>
    internal enum TextPlace { Dialog, Button, Restarting }

    /// <summary>
    /// Text is the label's text at lookup time; Set writes to the live component.
    /// </summary>
    internal sealed class PanelText
    {
        public string Text;
        public TextPlace Place;
        public System.Action<string> Set;
    }

    /// <summary>
    /// Case-insensitive substring test, so "Delete", "deleted" and "deleting" all count; a null
    /// text never does.
    /// </summary>
    static bool SpeaksOfDeleting(string text) => text != null && (text.IndexOf("delet", System.StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("erase", System.StringComparison.OrdinalIgnoreCase) >= 0);

    // Null when only LethalRPG decides what the restart does; otherwise why the screen keeps its own text.
    internal static string WhyNotOurs(HarmonyLib.Patches restart, HarmonyLib.Patches button)
    {
        // Without LethalRPG's KeepSaves prefix on the restart, nothing else is checked and the
        // screen keeps its own text.
        if (restart == null || !restart.Prefixes.Any(IsKeepSaves))
        {
            return "LethalRPG's prefix is not on the game's restart (restartGameDueToCorruptedFile)";
        }

        // Owners of deciding patches on either method, deduplicated and sorted ordinally so the
        // message is the same each time; Deciding already leaves out LethalRPG's own patches.
        var others = Deciding(restart).Concat(Deciding(button)).Distinct().OrderBy(owner => owner, System.StringComparer.Ordinal).ToList();
        return others.Count == 0 ? null : "another mod patches the button or the game's restart (" + string.Join(", ", others) + ")";
    }

    // Another mod already runs its own prefix on the game's restart; LethalRPG copies and deletes nothing there.
    internal static void LeftToOthers()
    {
        // Lists owners of other mods' bool-returning prefixes on the restart, since such a prefix
        // can skip the original method. When Harmony has no patch info the list is empty and the
        // log says "unknown".
        var others = HarmonyLib.Harmony.GetPatchInfo(RestartMethod)?.Prefixes
            .Where(p => !IsOurs(p) && ReturnsBool(p)).Select(p => p.owner).Distinct()
            .OrderBy(owner => owner, System.StringComparer.Ordinal).ToList() ?? new List<string>();
        Plugin.Log.LogInfo("Save protection: another mod already took over the game's restart after its error screen ("
            + (others.Count > 0 ? string.Join(", ", others) : "unknown") + "); LethalRPG copies and deletes nothing there.");
    }

    /// <summary>
    /// Matches by declaring type, so every patch method of SaveProtectionPatch counts as
    /// LethalRPG's.
    /// </summary>
    static bool IsOurs(HarmonyLib.Patch patch) => patch.PatchMethod?.DeclaringType == typeof(Patches.SaveProtectionPatch);
    static bool IsKeepSaves(HarmonyLib.Patch patch) => IsOurs(patch) && patch.PatchMethod.Name == "KeepSaves";
    /// <summary>
    /// A prefix that returns bool can skip the original method, unlike a void prefix.
    /// </summary>
    static bool ReturnsBool(HarmonyLib.Patch patch) => patch.PatchMethod?.ReturnType == typeof(bool);

    /// <summary>
    /// Bool prefixes and every transpiler, postfix, finalizer and IL manipulator count as deciding,
    /// because each can change what the method does; void prefixes are left out. Null patch info
    /// yields no owners.
    /// </summary>
    static IEnumerable<string> Deciding(HarmonyLib.Patches info) => info == null ? System.Linq.Enumerable.Empty<string>() : info.Prefixes.Where(ReturnsBool)
            .Concat(info.Transpilers).Concat(info.Postfixes).Concat(info.Finalizers).Concat(info.ILManipulators)
            .Where(patch => !IsOurs(patch)).Select(patch => patch.owner);

    // When the game shows its error screen.
    internal static void OnScreen(PreInitSceneScript screen)
    {
        // The patch info is read each time the screen appears, not cached.
        var reason = WhyNotOurs(HarmonyLib.Harmony.GetPatchInfo(RestartMethod), HarmonyLib.Harmony.GetPatchInfo(ButtonMethod));
        if (reason != null)
        {
            Plugin.Log.LogWarning("Save protection: the game's error screen keeps its own text: " + reason + ". LethalRPG cannot say what its button does.");
            return;
        }

        Plugin.Log.LogWarning(ScreenLog);

        // The warning only reports that the labels did not look as expected; what the restart
        // deletes does not depend on Rewrite's result.
        if (!Rewrite(FindTexts(screen)))
        {
            Plugin.Log.LogWarning("Save protection: the error screen has not the text or the button LethalRPG expected; its button resets only the settings file all the same.");
        }
    }

    // Only the texts LethalRPG knows, rest untouched. The body is the one that speaks about the game's files; of the other dialog texts only ones that speak about deleting are emptied.
    internal static bool Rewrite(List<PanelText> texts)
    {
        var dialog = texts.Where(t => t.Place == TextPlace.Dialog).ToList();
        // Prefers the label that starts with the game's own sentence, ignoring leading spaces and
        // case. Otherwise it takes the longest non-blank dialog text that does not start with
        // "Tip", so a long tip line is never picked as the body.
        var body = dialog.FirstOrDefault(t => t.Text != null && t.Text.TrimStart().StartsWith(GameBodyStart, System.StringComparison.OrdinalIgnoreCase))
            ?? dialog.Where(t => !string.IsNullOrWhiteSpace(t.Text) && !t.Text.TrimStart().StartsWith("Tip", System.StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(t => t.Text.Length).FirstOrDefault();

        body?.Set(BodyText);
        // Compares by reference, so the chosen body is never blanked. It tests each label's text
        // as it was found, so blanking depends on the game's wording and not on BodyText.
        foreach (var other in dialog.Where(t => t != body && SpeaksOfDeleting(t.Text)))
        {
            other.Set("");
        }

        // Every label under the button receives the same text.
        var buttons = texts.Where(t => t.Place == TextPlace.Button).ToList();
        foreach (var label in buttons)
        {
            label.Set(ButtonText);
        }

        // True only when a body was found and at least one button label exists; OnScreen logs a
        // warning otherwise.
        return body != null && buttons.Count > 0;
    }

    // Every label on the error panel and the restarting text, with where it sits.
    static List<PanelText> TextsOf(PreInitSceneScript screen)
    {
        var all = new List<PanelText>();
        var panel = screen.FileCorruptedPanel;
        // These use Unity's overloaded null comparison, so a destroyed button or text counts as
        // absent.
        var button = screen.FileCorruptedRestartButton != null ? screen.FileCorruptedRestartButton.transform : null;
        var restarting = screen.restartingGameText != null ? screen.restartingGameText.transform : null;

        // Button ancestry is tested first, so a label under both the button and the restarting
        // text counts as a button label; any other label counts as Dialog.
        TextPlace PlaceOf(Component label) => button != null && label.transform.IsChildOf(button) ? TextPlace.Button
            : restarting != null && label.transform.IsChildOf(restarting) ? TextPlace.Restarting : TextPlace.Dialog;

        var panels = new List<GameObject>();
        if (panel != null)
        {
            panels.Add(panel);
        }
        // Inside the panel's own children it would be read and filled twice
        if (restarting != null && (panel == null || !restarting.IsChildOf(panel.transform)))
        {
            panels.Add(screen.restartingGameText);
        }

        foreach (var root in panels)
        {
            // Passing true includes inactive children, so labels of hidden parts such as the
            // restarting text are found as well.
            foreach (var label in root.GetComponentsInChildren<TMP_Text>(true))
            {
                // Each setter captures its own component, so PanelText.Text keeps the text seen at
                // lookup while Set changes the live label.
                all.Add(new PanelText { Text = label.text, Place = PlaceOf(label), Set = value => SetText(label, value) });
            }
            foreach (var label in root.GetComponentsInChildren<UnityEngine.UI.Text>(true))
            {
                all.Add(new PanelText { Text = label.text, Place = PlaceOf(label), Set = value => SetText(label, value) });
            }
        }

        return all;
    }

    // The game's own labels are sized for its sentences, a longer one shrinks on its own.
    static void SetText(TMP_Text text, string value)
    {
        // Applies only when the new text is longer and auto-sizing is off. The current size
        // becomes the maximum and half of it the minimum: fontSize 36 gives a range of 18 to 36. A
        // shorter or equal text keeps its size.
        if (!text.enableAutoSizing && value.Length > (text.text ?? "").Length)
        {
            text.fontSizeMax = text.fontSize;
            text.fontSizeMin = text.fontSize * 0.5f;
            text.enableAutoSizing = true;
        }
        text.text = value;
    }

    static void SetText(UnityEngine.UI.Text text, string value)
    {
        // Same rule for legacy UI text with integer sizes: fontSize 15 gives a range of 7 to 15,
        // and the minimum never drops below 1.
        if (!text.resizeTextForBestFit && value.Length > (text.text ?? "").Length)
        {
            text.resizeTextMaxSize = text.fontSize;
            text.resizeTextMinSize = System.Math.Max(1, text.fontSize / 2);
            text.resizeTextForBestFit = true;
        }
        text.text = value;
    }

    // Copies the game's files and LethalRPG's profiles into a new folder; nothing already there is overwritten.
    internal static void Backup(string saveFolder, System.DateTime time, Outcome outcome)
    {
        // Stored first so that Outcome.Reason can hide the path in any later error, including a
        // failure in GetFiles.
        outcome.SaveFolderPath = saveFolder;
        // Lists only top-level files, and does so before the backup folder exists, so earlier
        // backups in the subfolder are never copied.
        var files = System.IO.Directory.GetFiles(saveFolder);
        var name = FolderName(time);
        var backups = System.IO.Path.Combine(saveFolder, BackupsFolder);
        string directory = null;
        // Tries the plain name, then "name (2)" through "name (100)". A candidate is skipped when
        // a folder or file already has that name, so two backups in the same second never share a
        // folder. CreateDirectory also creates "LethalRPG Backups" when it is absent.
        for (var index = 1; index <= 100 && directory == null; index++)
        {
            var candidate = System.IO.Path.Combine(backups, index == 1 ? name : $"{name} ({index})");
            if (!System.IO.Directory.Exists(candidate) && !System.IO.File.Exists(candidate))
            {
                System.IO.Directory.CreateDirectory(candidate);
                directory = candidate;
            }
        }
        if (directory == null)
        {
            // Throwing leaves Folder null, which ReportCopy and ResultText treat as a failed copy.
            throw new System.IO.IOException("'" + BackupsFolder + "' already has 100 folders named '" + name + "'");
        }
        // A relative form with a forward slash is used in the log and on screen, never the full
        // path.
        outcome.Folder = BackupsFolder + "/" + System.IO.Path.GetFileName(directory);

        // Files are sorted by name ignoring case, so the log lists them in a stable order.
        foreach (var file in files.OrderBy(f => System.IO.Path.GetFileName(f), System.StringComparer.OrdinalIgnoreCase))
        {
            var fileName = System.IO.Path.GetFileName(file);
            if (!BacksUp(fileName))
            {
                continue;
            }
            try
            {
                // With overwrite false, a file already present in the new folder throws and goes
                // to NotCopied instead of being replaced; a failed file does not stop the rest.
                System.IO.File.Copy(file, System.IO.Path.Combine(directory, fileName), false);
                outcome.Copied.Add(fileName);
            }
            catch (System.Exception copy)
            {
                outcome.NotCopied.Add(fileName + " (" + outcome.Reason(copy) + ")");
            }
        }
    }

    /// <summary>
    /// Selects LethalRPG_Profile*, numbered save slots, and each listed game file either alone or
    /// with an extension, all ignoring case: "LCChallengeFile.bak" is copied, but
    /// "LCChallengeFileX" is not.
    /// </summary>
    internal static bool BacksUp(string name) => name != null && (name.StartsWith("LethalRPG_Profile", System.StringComparison.OrdinalIgnoreCase)
        || SaveSlot.IsMatch(name) || GameFiles.Any(file => name.Equals(file, System.StringComparison.OrdinalIgnoreCase)
            || name.StartsWith(file + ".", System.StringComparison.OrdinalIgnoreCase)));

    // The same folder, also when written with other slashes or in other case.
    internal static bool SameFolder(string a, string b)
    {
        // GetFullPath resolves relative parts; slashes are then made uniform and trailing
        // separators dropped, so "C:/Save/" and "c:\save" compare equal. GetFullPath can throw on
        // an invalid path, and DeleteOnlySettings records that as a delete error.
        static string Normal(string path) => System.IO.Path.GetFullPath(path).Replace('/', '\\').TrimEnd('\\');
        // A null or empty path never matches, so a folder that could not be resolved blocks the
        // delete.
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
        {
            return false;
        }
        // An exact match returns before any normalising.
        return string.Equals(a, b, System.StringComparison.Ordinal)
            || string.Equals(Normal(a), Normal(b), System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The invariant culture keeps digits and separators fixed; the time comes from Now, which
    /// defaults to local time.
    /// </summary>
    internal static string FolderName(System.DateTime time) => time.ToString(TimeFormat, CultureInfo.InvariantCulture) + FolderReason;

    // Copy first, then delete only the settings file, logging both.
    internal static void Rescue(Outcome outcome)
    {
        // A failed copy is stored rather than thrown, so the delete is still attempted afterwards;
        // Backup records failures of single files itself.
        try
        {
            Backup(SaveFolder(), Now(), outcome);
        }
        catch (System.Exception backup)
        {
            outcome.BackupError = backup;
        }
        // The copy is reported before the delete runs, so the log states the backup result before
        // the settings file is gone.
        ReportCopy(outcome);
        DeleteOnlySettings(outcome);
        ReportReset(outcome);
    }

    // LCGeneralSaveData only, and only in the folder LethalRPG just copied.
    static void DeleteOnlySettings(Outcome outcome)
    {
        try
        {
            // Another folder would delete a file LethalRPG never copied
            if (!SameFolder(SettingsFolder(), SaveFolder()))
            {
                // Thrown inside the try, so it ends up in DeleteError and is reported like any
                // other delete failure.
                throw new System.IO.IOException("the game keeps " + SettingsFile + " in another folder than the one LethalRPG copied; nothing was deleted");
            }
            DeleteSettings();
            outcome.SettingsDeleted = true;
            // Clearing DeleteError on success means ReportReset never sees a stale error next to a
            // completed delete.
            outcome.DeleteError = null;
        }
        catch (System.Exception delete)
        {
            outcome.DeleteError = delete;
        }
    }

    // The ending, coroutine so the screen stays up for QuitDelay before the process ends.
    internal static System.Collections.IEnumerator Restart(PreInitSceneScript screen)
    {
        // Restart has no yield of its own, so the rescue runs as soon as Restart is called; only
        // the QuitAfter enumerator it returns is the coroutine.
        var outcome = new Outcome();
        Guard.Run(Guard.SaveProtection, Rescue, outcome);

        // The rescue stopped before it tried the delete.
        if (!outcome.SettingsDeleted && outcome.DeleteError == null)
        {
            // Reached only when neither flag is set, meaning DeleteOnlySettings never ran; the
            // empty catch keeps a failing log call from preventing the quit.
            DeleteOnlySettings(outcome);
            try
            {
                ReportReset(outcome);
            }
            catch (System.Exception) { }
        }

        return QuitAfter(screen, outcome);
    }

    static System.Collections.IEnumerator QuitAfter(PreInitSceneScript screen, Outcome outcome)
    {
        // The screen changes come before the wait, so the closing words stay visible for the full
        // QuitDelay before Quit is called.
        Guard.Run(Guard.SaveProtection, ShowRestarting, screen);
        Guard.Run(Guard.SaveProtection, ShowResult, screen, outcome);
        yield return new WaitForSeconds(QuitDelay);
        Quit();
    }

    // The closing words, written into the restarting text.
    static void ShowResult(PreInitSceneScript screen, Outcome outcome)
    {
        // Only labels placed under the restarting text are filled; if none are found the words are
        // not shown, and the game still quits.
        var words = ResultText(outcome);
        foreach (var label in FindTexts(screen).Where(t => t.Place == TextPlace.Restarting))
        {
            label.Set(words);
        }
    }

    internal static string ResultText(Outcome outcome)
    {
        var settings = outcome.SettingsDeleted
            ? "Your settings were reset; your saves stay."
            : "Your settings file could not be reset (see the BepInEx log); your saves stay.";
        // Three copy outcomes: complete; a folder was made but something failed or nothing
        // matched; or no folder exists at all.
        var copy = outcome.BackupComplete ? "A copy of all files is in '" + BackupsFolder + "'."
            : outcome.Folder != null ? "Some files could not be copied to '" + BackupsFolder + "' (see the BepInEx log)."
            : "The copy to '" + BackupsFolder + "' failed (see the BepInEx log).";
        return settings + " " + copy + " " + ClosingText;
    }

    // What the copy did, as a warning when complete and an error otherwise.
    static void ReportCopy(Outcome outcome)
    {
        // A complete copy is logged as a warning; anything less is logged as an error.
        if (outcome.BackupComplete)
        {
            Plugin.Log.LogWarning($"Save protection: copied {outcome.Copied.Count} file(s) to '{outcome.Folder}' in the game's save folder: " + string.Join(", ", outcome.Copied) + ".");
            return;
        }
        if (outcome.Folder != null)
        {
            // A folder with nothing copied and nothing failed means no matching file was found in
            // the save folder.
            var missing = outcome.Copied.Count == 0 && outcome.NotCopied.Count == 0 ? "none of the game's files were found" : "could not copy " + string.Join(", ", outcome.NotCopied);
            Plugin.Log.LogError($"Save protection: copied {outcome.Copied.Count} file(s) to '{outcome.Folder}' in the game's save folder, but {missing}.");
            return;
        }
        // A null Folder means Backup threw before or while creating its folder, and BackupError
        // holds why.
        Plugin.Log.LogError("Save protection: the copy to '" + BackupsFolder + "' failed (" + outcome.Reason(outcome.BackupError) + ").");
    }

    static void ReportReset(Outcome outcome)
    {
        // " all the same" marks a delete that went ahead even though the copy was incomplete.
        var all = outcome.BackupComplete ? "" : " all the same";
        if (outcome.SettingsDeleted)
        {
            Plugin.Log.LogWarning("Save protection: deleted only " + SettingsFile + " (settings, key binds, rank)" + all + "; the saves stay. The game closes now.");
            return;
        }
        Plugin.Log.LogError("Save protection: could not delete " + SettingsFile + " (" + outcome.Reason(outcome.DeleteError) + "); the saves stay. The game closes now and may show its error screen again.");
    }
}
