using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace LethalRPG
{
    /// <summary>
    /// Shared upgrade state and the per-player formulas every gameplay hook reads. Values come from
    /// Settings, so on a client they follow the host once its settings have arrived.
    /// </summary>
    public static class RpgState
    {
        /// <summary>
        /// Returned by ProgressOf for players without a usable key or entry. It is never stored in
        /// Data, so edits to it never reach a save.
        /// </summary>
        private static readonly PlayerProgress Empty = new PlayerProgress();

        // The host's settings are broadcast to every client; gameplay hooks read them through here
        // so a client always uses what the host configured. Until one arrives, the local config applies.
        public static RpgSettings SyncedSettings;

        private static RpgSettings localSettings;

        public const float SprintFloor = 0.1f;
        public const float JumpCost = 0.08f;

        public static RpgSettings Settings
        {
            get
            {
                // The host always reads its own config, even when a synced copy is present.
                if (SyncedSettings != null && !IsServer)
                    return SyncedSettings;
                // Built lazily from the config and cached until InvalidateLocalSettings or
                // ResetSession clears it.
                return localSettings ?? (localSettings = Plugin.Cfg.ToSettings());
            }
        }
        public static bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        public static int SettingsRevision { get; private set; }

        /// <summary>
        /// Call after the local config changes. SettingsRevision lets readers tell that derived
        /// values need recomputing.
        /// </summary>
        public static void InvalidateLocalSettings()
        {
            localSettings = null;
            SettingsRevision++;
        }

        // Progress per player, keyed by KeyOf.
        public static RpgData Data = new RpgData();
        // Steam ids recur every round and KeyOf runs on frame-rate HUD and prompt paths, so the
        // formatted key is cached.
        private static readonly Dictionary<ulong, string> steamKeys = new Dictionary<ulong, string>();
        private static readonly Dictionary<string, string> lanKeys = new Dictionary<string, string>();
        private static readonly List<string> crewKeys = new List<string>();

        /// <summary>
        /// The key caches are kept across sessions because a Steam id or LAN name always maps to
        /// the same string.
        /// </summary>
        public static void ResetSession()
        {
            Data = new RpgData();
            SyncedSettings = null;
            localSettings = null;
        }

        // The display key for a human player: Steam ID, or username on LAN. Null means the key
        // is not trustworthy yet (a Steam player whose id has not arrived), so the caller skips
        // that player until the synced values land — they never share a default save.
        public static string KeyOf(PlayerControllerB player)
        {
            if (player == null)
                return null;
            if (player.playerSteamId != 0)
            {
                // Until the player's values have been sent, wait while the host still expects them.
                if (!player.sentPlayerValues && ValuesPending(player))
                    return null;
                // A Steam id takes precedence over the LAN path, even when Steam is disabled.
                if (!steamKeys.TryGetValue(player.playerSteamId, out var steamKey))
                    steamKeys[player.playerSteamId] = steamKey = player.playerSteamId.ToString();
                return steamKey;
            }
            if (GameNetworkManager.Instance != null && GameNetworkManager.Instance.disableSteam
                && player.playerUsername != null)
            {
                if (!lanKeys.TryGetValue(player.playerUsername, out var lanKey))
                    lanKeys[player.playerUsername] = lanKey = "lan:" + player.playerUsername;
                return lanKey;
            }
            return null;
        }

        // On a Steam host: the player holds a slot in the lobby roster.
        private static bool ValuesPending(PlayerControllerB player)
        {
            // Clients and LAN hosts never wait, so on those the key is available as soon as the id
            // is nonzero.
            if (!IsServer || GameNetworkManager.Instance == null || GameNetworkManager.Instance.disableSteam)
                return false;
            var round = StartOfRound.Instance;
            return round != null && round.ClientPlayerList != null
                && round.ClientPlayerList.ContainsValue((int)player.playerClientId);
        }

        public static PlayerProgress ProgressOf(PlayerControllerB player)
        {
            string key = KeyOf(player);
            // Read-only lookup: an unknown player reads as Empty and no entry is created.
            return key != null && Data.Players.TryGetValue(key, out var saved) ? saved : Empty;
        }

        // Creates the entry on first use and refreshes the stored name.
        public static PlayerProgress GetOrCreateProgress(PlayerControllerB player)
        {
            string key = KeyOf(player);
            if (key == null)
                return null;
            if (!Data.Players.TryGetValue(key, out var saved))
                Data.Players[key] = saved = new PlayerProgress();
            // The name is refreshed on every call so that a renamed player shows the current name.
            saved.Name = player.playerUsername;
            return saved;
        }

        // Players in the lobby roster.
        public static IEnumerable<PlayerControllerB> ConnectedPlayers()
        {
            var round = StartOfRound.Instance;
            if (round == null)
                yield break;
            // Indices outside allPlayerScripts are skipped rather than allowed to throw.
            foreach (int index in round.ClientPlayerList.Values)
                if (index >= 0 && index < round.allPlayerScripts.Length)
                    yield return round.allPlayerScripts[index];
        }

        // A crew is players whose profile has loaded.
        public static List<PlayerControllerB> ModdedCrew()
        {
            var crew = new List<PlayerControllerB>();
            CollectCrew(crew);
            return crew;
        }

        // Crew size for shared prices, at least 1.
        public static int CrewSize() => Math.Max(1, CollectCrew(null));

        // One pass over the crew: returns the size, optionally materializing the list. Distinct
        // keys, since a lobby id is not guaranteed unique.
        private static int CollectCrew(List<PlayerControllerB> crew)
        {
            var round = StartOfRound.Instance;
            if (round == null || round.ClientPlayerList == null || round.allPlayerScripts == null)
                return 0;
            // crewKeys is static scratch space, so this path is single-threaded and not reentrant.
            crewKeys.Clear();
            foreach (int index in round.ClientPlayerList.Values)
            {
                if (index < 0 || index >= round.allPlayerScripts.Length)
                    continue;
                var player = round.allPlayerScripts[index];
                string key = KeyOf(player);
                // Players with no key, a duplicate key, no entry or an unloaded profile are left
                // out. A round with only such players counts as 0, which CrewSize raises to 1.
                if (key == null || crewKeys.Contains(key)
                    || !Data.Players.TryGetValue(key, out var progress) || !progress.ProfileLoaded)
                    continue;
                crewKeys.Add(key);
                crew?.Add(player);
            }
            return crewKeys.Count;
        }

        // In-game identity is the slot: P1..Pn by client id.
        public static string SlotName(PlayerControllerB player)
            => player == null ? "P?" : "P" + (player.playerClientId + 1);

        // Size of the player table, departed slots included.
        public static int SlotCount()
        {
            var round = StartOfRound.Instance;
            return round != null && round.allPlayerScripts != null ? round.allPlayerScripts.Length : 0;
        }

        // Logs only: keys are Steam ids or LAN names and must never reach the chat or a sharable
        // code, so in-game messages use SlotName and this is for logs alone.
        public static string LogName(PlayerControllerB player)
        {
            string key = KeyOf(player);
            return key != null ? SlotName(player) + " (" + ShortKey(key) + ")" : SlotName(player);
        }

        // Six hex digits of a stable 32-bit FNV-1a of the key, so neither the Steam id nor the
        // LAN name can be read back out of a log.
        public static string ShortKey(string key)
        {
            // FNV-1a offset basis and prime. The low 24 bits give six hex digits, for example
            // 0xabcdef becomes "abcdef".
            uint h = 2166136261;
            foreach (char c in key ?? "")
                h = unchecked((h ^ c) * 16777619);
            return (h & 0xffffff).ToString("x6");
        }

        // How many crew members one price is spread over, for "each pays": 1 when splitting is off.
        public static int PriceShareCount()
        {
            var settings = Settings;
            return settings.PricesSplit ? settings.PriceShareCount(CrewSize()) : 1;
        }

        public static int PriceShares(UpgradeType type)
            => Settings.SplitsPrice(type) ? PriceShareCount() : 1;

        public static int Price(UpgradeType type, int currentLevel)
            => Settings.PriceFor(type, currentLevel, PriceShares(type));

        // The player a client id maps to, or null.
        public static PlayerControllerB PlayerForClient(ulong clientId)
        {
            var round = StartOfRound.Instance;
            return round != null && round.ClientPlayerList.TryGetValue(clientId, out var index)
                && index >= 0 && index < round.allPlayerScripts.Length
                ? round.allPlayerScripts[index] : null;
        }

        public static PlayerControllerB LocalPlayer =>
            GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;

        // The player's client id: the lobby roster first, then the local player's own id, then
        // 0 for the player in slot 0.
        public static ulong? ClientIdOf(PlayerControllerB player)
        {
            if (player == null)
                return null;
            var round = StartOfRound.Instance;
            if (round != null && round.ClientPlayerList != null && round.allPlayerScripts != null)
                foreach (var entry in round.ClientPlayerList)
                    if (entry.Value >= 0 && entry.Value < round.allPlayerScripts.Length
                        && round.allPlayerScripts[entry.Value] == player)
                        return entry.Key;
            var network = NetworkManager.Singleton;
            if (network != null && GameNetworkManager.Instance != null
                && player == GameNetworkManager.Instance.localPlayerController)
                return network.LocalClientId;
            // Returns null when no lookup matches and the slot is not 0.
            return player.playerClientId == 0 ? 0 : (ulong?)null;
        }

        // Fires whenever this client's picture of the data changes. HUD screens use it to redraw.
        public static event Action DataChanged;

        public static void RaiseDataChanged()
        {
            try
            {
                // A throwing subscriber is logged so that it cannot break the code that raised the
                // event. Handlers after it in the invocation list are skipped.
                DataChanged?.Invoke();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError(ex);
            }
        }

        // Host-controlled availability. Disabled upgrades keep their stored level and resume
        // working if re-enabled.
        public static bool IsEnabled(UpgradeType type) => Settings.IsEnabled(type);

        // Why a level cannot be bought, or null.
        public static string LeftTo(UpgradeType type) => Settings.LeftTo(type);

        // The shared reason text: identical wording everywhere.
        public static string DisabledReason(UpgradeType type)
        {
            if (!Settings.For(type).Enabled)
                return "disabled on this ship";
            string left = LeftTo(type);
            if (left != null)
                return "in " + left;
            if (type == UpgradeType.Inventory && Settings.InventoryBlockedBy != null)
                return "disabled: " + Settings.InventoryBlockedBy + " manages slots";
            return null;
        }

        /// <summary>
        /// A disabled upgrade reads as level 0 while its stored level is kept. Levels are clamped
        /// to 0..MaxLevel so stale saves cannot exceed the cap.
        /// </summary>
        public static int Level(PlayerControllerB player, UpgradeType type)
            => IsEnabled(type) ? Mathf.Clamp(Settings.LevelOf(ProgressOf(player), type), 0, Settings.For(type).MaxLevel) : 0;

        private static float Effect(PlayerControllerB player, UpgradeType type)
            => Settings.EffectPerLevel(type) * Level(player, type);

        // Time multipliers, so levels add rather than compound.
        public static float SprintTimeMultiplier(PlayerControllerB player) => 1f + Effect(player, UpgradeType.Stamina);
        public static float MovementSpeedMultiplier(PlayerControllerB player) => 1f + Effect(player, UpgradeType.Agility);
        public static float JumpForceMultiplier(PlayerControllerB player) => 1f + Effect(player, UpgradeType.Jump);

        // Defaults live with the skill definition; Settings overrides by name. Missing keys
        // read as 0 so a stale config degrades gracefully.
        public static float Param(UpgradeType type, string key)
        {
            var skill = Settings.For(type);
            if (skill.Params != null && skill.Params.TryGetValue(key, out float value))
                return value;
            // The first default whose name matches wins.
            foreach (var skillParam in Upgrades.Get(type).Params)
                if (skillParam.Key == key)
                    return skillParam.Default;
            return 0f;
        }
        public static float RecoveryMultiplier(PlayerControllerB player) => 1f + Effect(player, UpgradeType.Recovery);
        public static float ClimbSpeedMultiplier(PlayerControllerB player) => 1f + Effect(player, UpgradeType.Climber);

        // How far this player's noise reaches, reduced by Sneak up to MaxReduction.
        public static float NoiseRangeMultiplier(PlayerControllerB player)
            => 1f - Mathf.Min(Param(UpgradeType.Sneak, "MaxReduction"), Effect(player, UpgradeType.Sneak));

        public static float BatteryLifeMultiplier(PlayerControllerB player) => 1f + Effect(player, UpgradeType.Electrician);
        public static float OxygenMultiplier(PlayerControllerB player) => 1f + Effect(player, UpgradeType.Lungs);
        // Fear gained, reduced by Nerves up to MaxReduction.
        public static float FearGainMultiplier(PlayerControllerB player)
            => 1f - Mathf.Min(Param(UpgradeType.Nerves, "MaxReduction"), Effect(player, UpgradeType.Nerves));
        public static float HoldInteractionMultiplier(PlayerControllerB player) => 1f + Effect(player, UpgradeType.Handyman);

        // Regeneration: health per second.
        public static float HealthRegenPerSecond(PlayerControllerB player) => Effect(player, UpgradeType.Medic);
        public static float ScanRangeMultiplier(PlayerControllerB player) => 1f + Effect(player, UpgradeType.Analyst);
        public static float GrabDistanceMultiplier(PlayerControllerB player) => 1f + Effect(player, UpgradeType.LongReach);

        // 0..1 discount on store purchases.
        public static float StoreDiscount(PlayerControllerB player)
            => Mathf.Clamp01(Mathf.Min(Param(UpgradeType.BargainHunter, "MaxReduction"),
                Effect(player, UpgradeType.BargainHunter)));

        // The single discount path for store prices.
        public static int DiscountedPrice(int cost, float discount)
            => cost <= 0 || discount <= 0f
                ? cost
                : Mathf.Max(0, Mathf.RoundToInt(cost * (1f - discount)));

        // Terminal checkout total for the local client, when node is a store purchase
        // (buyRerouteToMoon -1 main terminal, -2 routed vehicle).
        public static int BargainPrice(int cost, TerminalNode node)
        {
            // Any other reroute value means the node is not a store purchase, so the price is left
            // alone.
            if (node == null || node.buyRerouteToMoon != -1 && node.buyRerouteToMoon != -2)
                return cost;
            var player = LocalPlayer;
            return player == null ? cost : DiscountedPrice(cost, StoreDiscount(player));
        }

        public static float BrawlerBonus(PlayerControllerB player)
            => Settings.BrawlerBonus(Settings.EffectPerLevel(UpgradeType.Brawler), Level(player, UpgradeType.Brawler));

        public static bool Has(PlayerControllerB player, UpgradeType uniqueSkill) => Level(player, uniqueSkill) > 0;

        // Surefooted: the fraction taken off sinking speed, capped by MaxReduction.
        public static float TerrainResistance(PlayerControllerB player)
            => Mathf.Min(Param(UpgradeType.Surefooted, "MaxReduction"), Effect(player, UpgradeType.Surefooted));

        // Meter above SprintFloor is stretched by the sprint multiplier, capped at full.
        public static float ThresholdMeter(float meter, float sprintMultiplier)
        {
            if (sprintMultiplier <= 1f || meter <= SprintFloor)
                return meter;
            // For example, a meter of 0.5 with a 1.5 multiplier gives 0.1 + 0.4 * 1.5 = 0.7. At or
            // below the floor the meter is unchanged.
            return Mathf.Min(1f, SprintFloor + (meter - SprintFloor) * sprintMultiplier);
        }

        public static float AdjustSprintMeter(float meter, PlayerControllerB player)
            => ThresholdMeter(meter, SprintTimeMultiplier(player));

        // How much faster a refill runs for a given sprint time: the rest term is 9 walking,
        // 4 otherwise.
        public static float FloorRefillFactor(float sprintTime, float sprintMultiplier, bool walking)
        {
            if (sprintMultiplier <= 1f)
                return 1f;
            float rest = walking ? 9f : 4f;
            // For example, a sprint time of 5 and a multiplier of 2 while not walking give
            // (5+4)/(2.5+4), which is about 1.38.
            return (sprintTime + rest) / (sprintTime / sprintMultiplier + rest);
        }

        // Sinking speed reduced by Surefooted.
        public static float AdjustSinkingSpeed(float speed, PlayerControllerB player)
            => speed * (1f - TerrainResistance(player));

        // Reload-length multiplier for this player's shotguns.
        public static float ReloadTimeFactor(ShotgunItem shotgun)
        {
            var player = shotgun != null ? shotgun.playerHeldBy : null;
            return player == null ? 1f : 1f - Mathf.Min(Param(UpgradeType.Marksman, "MaxReduction"), Effect(player, UpgradeType.Marksman));
        }

        // Adrenaline is active while its owner is critically injured.
        public static bool AdrenalineActive(PlayerControllerB player)
            => player.criticallyInjured && Has(player, UpgradeType.Adrenaline);

        public static bool AdjustCriticallyInjured(bool injured, PlayerControllerB player)
            => injured && !Has(player, UpgradeType.Adrenaline);

        public static float CurrentSpeedMultiplier(PlayerControllerB player)
        {
            float multiplier = MovementSpeedMultiplier(player);
            // Surefooted's traction discount is deliberately not applied here.
            if (player.isCrouching)
                multiplier *= 1f + Effect(player, UpgradeType.CrouchWalk);
            // On top of Agility and the crouch bonus.
            if (AdrenalineActive(player))
                multiplier *= 1f + Param(UpgradeType.Adrenaline, "SpeedBonus");
            return multiplier;
        }

        public static bool HasPackmule(PlayerControllerB player) => Has(player, UpgradeType.Packmule);

        // True when a living teammate with Rallying Presence is in range.
        public static bool RallyNearby(PlayerControllerB player)
        {
            var round = StartOfRound.Instance;
            if (round == null || player == null)
                return false;
            foreach (var other in round.allPlayerScripts)
                if (other != null && other != player && other.isPlayerControlled && !other.isPlayerDead
                    && Has(other, UpgradeType.RallyingPresence) && InRallyRange(other, player))
                    return true;
            return false;
        }

        public static bool RallyTeammates(PlayerControllerB owner, out int inRange)
        {
            inRange = 0;
            var round = StartOfRound.Instance;
            if (round == null || owner == null || round.allPlayerScripts == null)
                return false;
            bool eligible = false;
            foreach (var other in round.allPlayerScripts)
            {
                // Dead players still count toward eligibility, so a dead teammate still makes the
                // rally eligible but is never counted in range.
                if (other == null || other == owner || !other.isPlayerControlled && !other.isPlayerDead)
                    continue;
                eligible = true;
                if (other.isPlayerControlled && !other.isPlayerDead && InRallyRange(owner, other))
                    inRange++;
            }
            return eligible;
        }

        private static bool InRallyRange(PlayerControllerB owner, PlayerControllerB other)
            => PlayerDistance(owner, other) <= Param(UpgradeType.RallyingPresence, "Range");

        /// <summary>
        /// A replaceable field so that the distance function can be substituted.
        /// </summary>
        internal static Func<PlayerControllerB, PlayerControllerB, float> PlayerDistance
            = (a, b) => Vector3.Distance(a.transform.position, b.transform.position);

        public static float StaminaRegenMultiplier(PlayerControllerB player)
            => RecoveryMultiplier(player)
               * (RallyNearby(player) ? 1f + Param(UpgradeType.RallyingPresence, "StaminaBonus") : 1f);

        public static float FearMultiplier(PlayerControllerB player) => FearGainMultiplier(player);

        // Packmule: a held two-handed item stops forcing two-handed pose while the count of
        // two-handed items stays within MaxTwoHandedItems. Reads the serialized slot directly.
        public static bool AdjustTwoHanded(bool twoHanded, PlayerControllerB player)
        {
            if (!twoHanded)
                return false;
            var item = player.currentlyHeldObjectServer;
            if (item == null || item.itemProperties == null || !item.itemProperties.twoHanded || !HasPackmule(player))
                return true;
            // If allowed is 0 or below, a Packmule holder never gets two-handed behaviour from a
            // two-handed item.
            int allowed = Mathf.RoundToInt(Param(UpgradeType.Packmule, "MaxTwoHandedItems"));
            // The held item is among the counted slots, so two-handed behaviour returns only once
            // the count exceeds the allowance.
            return allowed > 0 && CountTwoHanded(player) > allowed;
        }

        private static int CountTwoHanded(PlayerControllerB player)
        {
            int count = 0;
            if (player.ItemSlots != null)
                foreach (var item in player.ItemSlots)
                    if (item != null && item.itemProperties != null && item.itemProperties.twoHanded)
                        count++;
            return count;
        }

        // Extra maximum health from Vitality.
        public static int VitalityBonus(PlayerControllerB player)
            => Mathf.RoundToInt(Effect(player, UpgradeType.Vitality));
        public static int MaxHealth(PlayerControllerB player) => Upgrades.BaseHealth + VitalityBonus(player);

        // Scan range scaled by Analyst.
        public static int AdjustScanRange(int maxRange, PlayerControllerB player)
            => player == null ? maxRange : Mathf.RoundToInt(maxRange * ScanRangeMultiplier(player));

        // Inventory slots: 4 base plus the per-level slots, at most 20.
        public static int SlotCount(PlayerControllerB player)
        {
            // Each level adds at least one slot even if the configured effect rounds to 0.
            int perLevel = Mathf.Max(1,
                Mathf.RoundToInt(Settings.For(UpgradeType.Inventory).EffectPerLevel));
            // For example, 2 per level at level 3 gives 4 + 6 = 10 slots. The total is clamped to
            // 4..20.
            return Mathf.Clamp(Upgrades.BaseSlots + perLevel * Level(player, UpgradeType.Inventory), Upgrades.BaseSlots, Upgrades.MaxTotalSlots);
        }

        public static float EffectiveCarryWeight(PlayerControllerB player) => AdjustCarryWeight(player.carryWeight, player);

        // Strength removes part of the weight above 1, capped by MaxReduction.
        public static float AdjustCarryWeight(float weight, PlayerControllerB player)
        {
            if (weight <= 1f)
                return weight;
            float max = Mathf.Clamp01(Mathf.Min(Param(UpgradeType.Strength, "MaxReduction"), Effect(player, UpgradeType.Strength)));
            // For example, a weight of 1.5 with 0.4 off gives 1 + 0.5 * 0.6 = 1.3. The base weight
            // of 1 is never reduced.
            return 1f + (weight - 1f) * (1f - max);
        }
    }
}
