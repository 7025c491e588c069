using GameNetcodeStuff;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace LethalRPG
{
    /// <summary>
    /// A profile is the permanent part of a player's progress next to their save: XP, spent XP, the
    /// unique skills they have unlocked and the build they bought last. Applied when they join a lobby,
    /// saved back when that changes, it puts the same character into every company's save.
    /// </summary>
    public class PlayerProfile
    {
        /// <summary>
        /// Unspent XP; SpentXp holds what went into upgrades, and the two add up to the total.
        /// </summary>
        public int Xp;
        public int SpentXp;
        /// <summary>Unique skills, by UpgradeDef.Id. Absent = not unlocked.</summary>
        public Dictionary<string, int> UniqueSkills = new Dictionary<string, int>();
        /// <summary>The last bought build.</summary>
        public List<string> LastBuild;
        /// <summary>
        /// Restored only together with LastBuild, see ApplyTo.
        /// </summary>
        public bool AutoRebuy;

        /// <summary>The profile format the file was written in; 0 for files from before this field existed.</summary>
        [FileOnly] public int Schema;

        /// <summary>Version of the profile format this version writes and reads.</summary>
        public const int CurrentSchema = 1;

        /// <summary>
        /// Whatever this version does not know, kept so that a newer version's data survives a save.
        /// </summary>
        [JsonExtensionData] public IDictionary<string, JToken> Unknown;

        public static PlayerProfile From(PlayerProgress progress)
        {
            return new PlayerProfile
            {
                Xp = progress.Xp,
                SpentXp = progress.SpentXp,
                UniqueSkills = Upgrades.All.Where(u => u.Unique && progress.GetLevel(u.Type) > 0)
                    .ToDictionary(u => u.Id, u => progress.GetLevel(u.Type)),
                LastBuild = new List<string>(progress.LastBuild ?? new List<string>()),
                AutoRebuy = progress.AutoRebuy,
                Schema = CurrentSchema,
            };
        }

        public void ApplyTo(PlayerProgress progress)
        {
            // Negative values from an edited or damaged file are raised to 0.
            progress.Xp = Math.Max(0, Xp);
            progress.SpentXp = Math.Max(0, SpentXp);
            // Every unique skill is set, so one missing from the profile is reset to 0 rather than
            // keeping a level from before.
            foreach (UpgradeDef def in Upgrades.All.Where(u => u.Unique))
            {
                progress.SetLevel(def.Type, UniqueSkills != null && UniqueSkills.TryGetValue(def.Id, out int level) ? level : 0);
            }

            // A profile without a build keeps the build and auto-rebuy setting already in the
            // progress.
            if (LastBuild != null)
            {
                progress.LastBuild = new List<string>(LastBuild);
                progress.AutoRebuy = AutoRebuy;
            }
        }

        /// <summary>
        /// Copies the permanent part of one progress onto another, along with its name and whether its
        /// profile was loaded.
        /// </summary>
        public static void CopyPermanent(PlayerProgress from, PlayerProgress to)
        {
            // Goes through a profile so the same rules apply as when a saved profile is loaded.
            PlayerProfile.From(from).ApplyTo(to);
            to.Name = from.Name;
            to.ProfileLoaded = from.ProfileLoaded;
        }

        public int CountSkills()
        {
            return UniqueSkills?.Values.Count(level => level > 0) ?? 0;
        }

        /// <summary>
        /// Keeps what this version does not know from the profile it replaces. Unknown unique skills also
        /// survive, unless XP was refunded since.
        /// </summary>
        public void KeepUnknown(PlayerProfile old)
        {
            if (old == null)
            {
                return;
            }

            // The unknown part is copied, not shared, so the new profile does not change when the
            // old one does.
            if (old.Unknown != null && old.Unknown.Count > 0)
            {
                Unknown = new Dictionary<string, JToken>(old.Unknown);
            }

            // A lower spent XP means a refund happened, and skills unknown here are then dropped
            // with the rest.
            if (old.UniqueSkills == null || SpentXp < old.SpentXp)
            {
                return;
            }

            foreach (KeyValuePair<string, int> skill in old.UniqueSkills)
            {
                // Only skills this version does not define are carried over; known ones always
                // come from the progress.
                if (!Upgrades.All.Any(u => u.Unique && u.Id == skill.Key))
                {
                    UniqueSkills[skill.Key] = skill.Value;
                }
            }
        }

        /// <summary>
        /// What a profile loses compared to the one it would replace; e.g. "total XP 3000 -> 600".
        /// Spent XP counts with the total, a refund is not a loss.
        /// </summary>
        public static string Shrinks(PlayerProfile old, PlayerProfile next)
        {
            if (old == null)
            {
                return null;
            }

            List<string> losses = new List<string>();
            // Summed as long so two large int values cannot overflow; e.g. 2500 free + 500 spent
            // is a total of 3000.
            long oldTotal = (long)old.Xp + old.SpentXp;
            long nextTotal = (long)next.Xp + next.SpentXp;
            if (nextTotal < oldTotal)
            {
                losses.Add("total XP " + oldTotal + " -> " + nextTotal);
            }

            int oldSkills = old.CountSkills();
            int nextSkills = next.CountSkills();
            if (nextSkills < oldSkills)
            {
                losses.Add("skills " + oldSkills + " -> " + nextSkills);
            }

            return losses.Count > 0 ? string.Join(", ", losses) : null;
        }
    }

    internal sealed class ProfileBackup
    {
        /// <summary>The stored JSON, as written (the file format is <see cref="Backup"/>).</summary>
        public string Raw;
        public Backup Record;
        /// <summary>The profile in the backup; null when it cannot be read as one.</summary>
        public PlayerProfile Profile;

        /// <summary>Whether this backup can be restored (it holds a readable profile of a known version).</summary>
        public bool Usable => Profile != null && Profile.Schema <= PlayerProfile.CurrentSchema;
    }

    /// <summary>
    /// The machine's own profile file (LethalRPG_Profile, or LethalRPG_Profile_x with '-lethalrpg-profile x').
    /// </summary>
    internal static class LocalProfile
    {
        internal const string DefaultFile = "LethalRPG_Profile";
        internal const string ProfileArgument = "-lethalrpg-profile";

        /// <summary>
        /// Which file this installation uses. Two installations share a file when they pass the same
        /// '-lethalrpg-profile' value. Letters, digits, hyphens and underscores only, at most 16 of them.
        /// </summary>
        internal static string FileFor(string[] args)
        {
            // The value is the argument after the flag, so a flag given as the last argument is
            // ignored.
            for (int a = 0; args != null && a + 1 < args.Length; a++)
            {
                if (string.Equals(args[a], ProfileArgument, StringComparison.OrdinalIgnoreCase))
                {
                    // Other characters are dropped and the rest cut to 16; e.g. "test 1!" becomes
                    // "test1", giving LethalRPG_Profile_test1.
                    string name = new string((args[a + 1] ?? "").Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').Take(16).ToArray());
                    // A value with no allowed characters falls back to the default file.
                    return name.Length > 0 ? DefaultFile + "_" + name : DefaultFile;
                }
            }

            return DefaultFile;
        }

        /// <summary>The test profile's name; null without one.</summary>
        public static string TestProfile
        {
            // Strips "LethalRPG_Profile_" to give the name after the underscore.
            get { return file == DefaultFile ? null : file.Substring(DefaultFile.Length + 1); }
        }

        /// <summary>
        /// Set once when the class is first used, from the process's command line.
        /// </summary>
        internal static string file = FileFor(StartArguments());

        /// <summary>The process's command line; empty where it is not available.</summary>
        private static string[] StartArguments()
        {
            try
            {
                // Some platforms do not support reading the command line and throw here.
                return Environment.GetCommandLineArgs();
            }
            catch (NotSupportedException)
            {
                return new string[0];
            }
        }

        internal const string Key = "Profile";
        internal const string BackupKey = "Backup";

        /// <summary>How many profile backups are kept.</summary>
        public const int BackupCount = 3;

        /// <summary>How often a yet-unacknowledged profile is resent. The host tolerates repeats.</summary>
        private const float RetryInterval = 2f;

        private static PlayerProfile profile;
        private static bool loaded;
        private static bool submitted;
        private static bool sentNone;
        /// <summary>The saved profile could not be read; it is left alone (and backed up before being replaced).</summary>
        private static bool unreadable;
        /// <summary>
        /// The saved profile was written by a newer version of the mod than this one; it is never saved over.
        /// </summary>
        private static bool newer;
        private static int restored;
        private static string lastSaved;
        private static float nextSubmit;
        private static ProfileBackup[] backups;

        /// <summary>
        /// Clears everything cached, so the next lobby reads the profile and its backups from disk
        /// again.
        /// </summary>
        public static void ResetSession()
        {
            profile = null;
            loaded = false;
            unreadable = false;
            newer = false;
            restored = 0;
            submitted = false;
            sentNone = false;
            lastSaved = null;
            nextSubmit = 0f;
            backups = null;
        }

        private static PlayerProfile Loaded
        {
            get
            {
                // Read once per session, even when the read failed.
                if (loaded)
                {
                    return profile;
                }

                loaded = true;
                try
                {
                    // The raw text is kept to compare against later saves and as the content
                    // backed up before a loss.
                    lastSaved = SaveFiles.Read(file, Key);
                    profile = string.IsNullOrEmpty(lastSaved) ? null : JsonConvert.DeserializeObject<PlayerProfile>(lastSaved);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError("Could not read the LethalRPG profile, it will not be changed this session: " + ex);
                    profile = null;
                    unreadable = true;
                    RpgNotices.Show("LethalRPG profile", "Your profile could not be read. It is left untouched and this session starts without it. 'rpg profile' shows your backups.");
                }

                if (profile != null && profile.Schema > PlayerProfile.CurrentSchema)
                {
                    Plugin.Log.LogWarning("The LethalRPG profile was saved by a newer LethalRPG (format " + profile.Schema +
                        ", this version reads up to " + PlayerProfile.CurrentSchema + "); it will not be changed.");
                    RpgNotices.Show("LethalRPG profile", "Your profile was saved by a newer LethalRPG version. This version leaves it untouched and plays without it. Update LethalRPG to keep your progress.");
                    // A newer profile is not used, so this version never writes its own smaller
                    // data over it.
                    profile = null;
                    newer = true;
                }

                return profile;
            }
        }

        /// <summary>
        /// Called every frame: submits this machine's profile to the host, retrying until the host has
        /// applied it.
        /// </summary>
        public static void Tick()
        {
            PlayerControllerB local = RpgState.LocalPlayer;
            // Once the host has applied the profile nothing is sent again; until then it is resent
            // every RetryInterval seconds.
            if (local == null || RpgState.KeyOf(local) == null || RpgState.ProgressOf(local).ProfileLoaded
                || Time.time < nextSubmit)
            {
                return; // loaded already, too early to ask, or no lobby data to submit it to
            }

            if (!RpgState.IsServer && !RpgNetwork.HasHostData)
            {
                return; // wait for the host's data
            }

            // The next attempt is set before sending, so a send that gets no answer is repeated
            // later.
            nextSubmit = Time.time + RetryInterval;
            submitted = true;
            bool profiles = ProgressScopes.ReadsProfiles(RpgState.Data);
            // When profiles are not read, an empty profile is sent, and OnDataChanged will then
            // not write to the file.
            sentNone = !profiles;
            PlayerProfile outgoing = profiles ? Loaded : null;
            if (RpgState.IsServer)
            {
                RpgServer.ApplyProfile(local, outgoing);
            }
            else
            {
                RpgNetwork.SubmitProfile(outgoing);
            }
        }

        /// <summary>
        /// Called when the lobby data changes: the local player's XP and skills are mirrored to the
        /// profile file when they differ from what was saved last.
        /// </summary>
        public static void OnDataChanged()
        {
            PlayerControllerB local = RpgState.LocalPlayer;
            if (local == null || !ProgressScopes.UsesProfiles(RpgState.Data))
            {
                return;
            }

            PlayerProgress progress = RpgState.ProgressOf(local);
            // Each flag stops a write: nothing submitted, nothing sent, a file that could not be
            // read or is newer, or a restored backup that must be used from the next lobby.
            if (!progress.ProfileLoaded || !submitted || sentNone || unreadable || newer || restored != 0)
            {
                return; // only mirror what this installation submitted
            }

            PlayerProfile copy = PlayerProfile.From(progress);
            // Carries over data and skills this version does not know, so saving does not remove
            // them.
            copy.KeepUnknown(profile);
            string json = JsonConvert.SerializeObject(copy);
            // Nothing is written when the content is unchanged, which avoids writing on every data
            // change.
            if (json == lastSaved)
            {
                return;
            }

            string loss = PlayerProfile.Shrinks(profile, copy);
            // Only a change that loses progress backs up first, and a failed backup stops the
            // save; with no earlier file there is nothing to lose.
            if (loss != null && lastSaved != null && !BackUp(lastSaved, loss, 0, out _))
            {
                return; // the current profile is not backed up: it is not replaced either
            }

            try
            {
                SaveFiles.Write(file, Key, json);
                // Updated only after the write succeeded, so a failed write is tried again on the
                // next change.
                profile = copy;
                lastSaved = json;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Could not save the LethalRPG profile: " + ex);
            }
        }

        /// <summary>The saved profile, or null before the first one exists.</summary>
        public static PlayerProfile Saved
        {
            get { return Loaded; }
        }

        public static string Problem()
        {
            // Reading Loaded sets the newer and unreadable flags checked below.
            _ = Loaded;
            if (newer)
            {
                return "Your profile was saved by a newer LethalRPG version. This version leaves it untouched; update LethalRPG.";
            }

            if (unreadable)
            {
                return "Your profile could not be read and is left untouched this session (details in the BepInEx log).";
            }

            return restored == 0
                ? null
                : "Backup " + restored + " was restored. It is used from the next lobby you join; this session is no longer saved.";
        }

        // ---------------------------------------------------------- backups

        /// <summary>
        /// Up to three backups, 1 the most recent; an empty place is null. A change that removes progress
        /// saves the profile being replaced here first.
        /// </summary>
        public static IReadOnlyList<ProfileBackup> Backups
        {
            // Read from the files once and cached; cleared to null when a failed write leaves them
            // uncertain.
            get { return backups ?? (backups = ReadBackups()); }
        }

        internal static string BackupFile(int number)
        {
            return string.Format("{0}.bak{1}", file, number);
        }

        private static ProfileBackup[] ReadBackups()
        {
            ProfileBackup[] all = new ProfileBackup[BackupCount];
            for (int n = 1; n <= BackupCount; n++)
            {
                string raw;
                try
                {
                    raw = SaveFiles.Read(BackupFile(n), BackupKey);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Could not read LethalRPG profile backup " + n + ": " + ex.Message);
                    // A backup that cannot be read from disk leaves its place empty.
                    continue;
                }

                if (string.IsNullOrEmpty(raw))
                {
                    continue;
                }

                // A backup whose JSON cannot be parsed is still kept, with a null profile, so it
                // is listed as unreadable rather than lost.
                ProfileBackup backup = new ProfileBackup { Raw = raw };
                try
                {
                    backup.Record = JsonConvert.DeserializeObject<Backup>(raw);
                    backup.Profile = backup.Record?.Json != null ? JsonConvert.DeserializeObject<PlayerProfile>(backup.Record.Json) : null;
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("LethalRPG profile backup " + n + " cannot be read: " + ex.Message);
                }

                all[n - 1] = backup;
            }

            return all;
        }

        /// <summary>
        /// Puts a profile at backup 1, moving the older backups down a place up to the first empty one
        /// (the last one falls off the end). The place of the backup being restored is emptied first.
        /// On a failure the places already written are put back and false is returned.
        /// </summary>
        /// <remarks>
        /// <paramref name="intact"/> tells whether the backup files could all be put back as they were;
        /// when it is false they may hold a mixture of the old and the new backups.
        /// </remarks>
        private static bool BackUp(string json, string reason, int restoring, out bool intact)
        {
            intact = true;
            IReadOnlyList<ProfileBackup> before = Backups;
            Backup record = Backup.Of(json, reason);
            ProfileBackup[] next = new ProfileBackup[BackupCount];
            for (int i = 0; i < BackupCount; i++)
            {
                // The place being restored is emptied so that the backup does not appear twice
                // after the shift.
                next[i] = i == restoring - 1 ? null : before[i];
            }

            ProfileBackup fresh = new ProfileBackup { Raw = JsonConvert.SerializeObject(record), Record = record, Profile = ParseOrNull(json) };
            // The new backup goes in place 1 and each swap carries the displaced one down; it
            // stops at the first empty place, and with all three full the last one is dropped.
            // E.g. [A, B, C] gives [new, A, B].
            for (int i = 0; i < BackupCount && fresh != null; i++)
            {
                (fresh, next[i]) = (next[i], fresh);
            }

            // Only the places that change need a write, emptied ones clear the old file.
            List<int> moved = new List<int>();
            try
            {
                // Written from the last place to the first, so an entry is written to its new
                // place before the place it came from is overwritten.
                for (int n = BackupCount; n >= 1; n--)
                {
                    // Compared by reference: an unchanged place keeps the same object and is not
                    // written again.
                    if (next[n - 1] != before[n - 1])
                    {
                        moved.Add(n);
                        // An empty string empties the place; ReadBackups treats an empty file as
                        // no backup.
                        SaveFiles.Write(BackupFile(n), BackupKey, next[n - 1] != null ? next[n - 1].Raw : "");
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Could not back up the LethalRPG profile, it is left as it was: " + ex);
                // Only the places already written are put back.
                intact = PutBack(before, moved);
                backups = null; // read again from the files
                return false;
            }

            // The cache is replaced only after every write succeeded.
            backups = next;
            Plugin.Log.LogInfo("Backed up the LethalRPG profile (" + reason + ")");
            return true;
        }

        /// <summary>
        /// Writes the earlier backup contents back (null empties a place) and reports whether every one could be.
        /// </summary>
        private static bool PutBack(IReadOnlyList<ProfileBackup> before, List<int> places)
        {
            bool intact = true;
            foreach (int n in places)
            {
                try
                {
                    SaveFiles.Write(BackupFile(n), BackupKey, before[n - 1] != null ? before[n - 1].Raw : "");
                }
                catch (Exception again)
                {
                    Plugin.Log.LogError("Could not put LethalRPG profile backup " + n + " back: " + again.Message);
                    intact = false;
                }
            }

            if (intact && places.Count > 0)
            {
                Plugin.Log.LogInfo("Put the LethalRPG profile backups back as they were");
            }

            return intact;
        }

        private static PlayerProfile ParseOrNull(string json)
        {
            try
            {
                return JsonConvert.DeserializeObject<PlayerProfile>(json);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Puts a backup in effect from the next lobby this machine joins. The profile being replaced is
        /// backed up first (as the newest backup), so this is not destructive either.
        /// </summary>
        public static bool Restore(int number, out string message)
        {
            _ = Loaded;
            if (newer)
            {
                message = "Your profile was saved by a newer LethalRPG version and this version never changes it. Update LethalRPG.";
                return false;
            }

            // A number outside 1 to BackupCount is treated like an empty place.
            ProfileBackup backup = number >= 1 && number <= BackupCount ? Backups[number - 1] : null;
            if (backup == null)
            {
                message = "There is no backup " + number + ". 'rpg profile' lists your backups.";
                return false;
            }

            if (!backup.Usable)
            {
                message = backup.Profile == null
                    ? "Backup " + number + " cannot be read."
                    : "Backup " + number + " was saved by a newer LethalRPG version. Update LethalRPG to use it.";
                return false;
            }

            // The backup's own place is emptied during the shift, so the current profile can take
            // place 1 without losing the others.
            if (lastSaved != null && !BackUp(lastSaved, "before restoring backup " + number, number, out bool intact))
            {
                message = intact
                    ? "Your current profile could not be backed up, so nothing was changed. See the BepInEx log."
                    : "Your current profile could not be backed up and the backups could not be put back as they were; your profile is unchanged. 'rpg profile' shows the backups, the BepInEx log the details.";
                return false;
            }

            try
            {
                SaveFiles.Write(file, Key, backup.Record.Json);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Could not restore LethalRPG profile backup " + number + ": " + ex);
                message = "The backup could not be written. See the BepInEx log.";
                return false;
            }

            // lastSaved now matches the file, so a later backup saves the restored profile.
            lastSaved = backup.Record.Json;
            profile = backup.Profile;
            unreadable = false;
            // A non-zero value blocks OnDataChanged, so the current session does not overwrite the
            // restored file.
            restored = number;
            Plugin.Log.LogInfo("Restored LethalRPG profile backup " + number + " (" + backup.Record.LocalTime() + "); it is used from the next lobby on");
            message = "Backup " + number + " restored: " + Reports.ProfileSummary(backup.Profile) + ". " + Reports.RestoreUse(RpgState.Data);
            return true;
        }
    }
}
