using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace LethalRPG;

// Re-applies multiplicative stats whenever state changes and on a short timer.
// Always applied relative to the unboosted value, so multiple skills stack
// instead of compounding across frames.
internal class StatApplier : MonoBehaviour
{
    public static StatApplier Instance { get; private set; }

    private float timer;
    /// <summary>
    /// Timed passes run every quarter second; ApplyNow restarts this wait, so a change-driven pass
    /// pushes the next timed one back.
    /// </summary>
    private const float Interval = 0.25f;

    // The book keeps each player's own slot count apart from the slots added to it.
    internal readonly Dictionary<PlayerControllerB, AppliedFactors> applied = new();
    /// <summary>
    /// Keys compare by reference, so a player Unity has destroyed still finds its own entry and can
    /// be removed.
    /// </summary>
    internal static readonly Dictionary<PlayerControllerB, SlotBook> slotBooks = new(new SamePlayer());
    internal int lastLocalMaxHealth = Upgrades.BaseHealth;
    /// <summary>
    /// -1 matches no health value, so the first live pass always reports.
    /// </summary>
    private int lastReportedHealth = -1;

    // A mod bug must never poison the frame loop, so each idea guards itself.
    internal void Update()
    {
        Guard.Run(Guard.Profile, LocalProfile.Tick);
        Guard.Run(Guard.Tips, Onboarding.Tick);
        timer -= Time.deltaTime;
        if (timer <= 0f) ApplyNow();
    }

    private void LateUpdate()
    {
        RpgNetwork.FlushNow();
        Guard.Run(Guard.Sync, RpgNetwork.RepeatHello);
        Guard.Run(Guard.StateConfirmations, RpgNetwork.CheckConfirmations);
        // After the rest, so it sees this frame's levels and misses.
        Guard.Run(Guard.SelfTest, SelfTest.Tick);
    }

    private void Awake()
    {
        Instance = this;
        // Data changes apply at once instead of waiting for the timer.
        RpgState.DataChanged += ApplyNow;
        TrainedEyes.Attach();
    }

    private void OnDestroy()
    {
        RpgState.DataChanged -= ApplyNow;
        // Cleared only if no newer instance has taken over.
        if (Instance == this) Instance = null;
        TrainedEyes.Detach();
        Guard.Run(Guard.TrainedEyes, TrainedEyes.Restore);
    }

    public void ApplyNow()
    {
        // Reset before the early return, so a missing round is retried once per interval rather
        // than every frame.
        timer = Interval;
        var round = StartOfRound.Instance;
        if (round == null || round.allPlayerScripts == null) return;
        Guard.Run(Guard.Stats, (StatApplier applier, PlayerControllerB[] players) => applier.ApplyStats(players),
            this, round.allPlayerScripts);
        // Host checks run on every pass, timed or change-driven.
        if (RpgState.IsServer) Guard.Run(Guard.HostChecks, HostChecks);
    }

    internal static void HostChecks()
    {
        RpgServer.CheckClientVersions();
        RpgServer.SettleKills(false);
        RpgServer.ReportDanger();
    }

    internal void ApplyStats(PlayerControllerB[] players)
    {
        // The HUD is sized for the widest inventory among all players, never fewer than 4.
        int maxSlots = Upgrades.BaseSlots;
        bool applySlots = Compat.InventoryApplies;
        // Destroyed players are pruned before any book is read or created this pass.
        PruneSlotBooks();

        foreach (var player in players)
        {
            if (player == null) continue;

            ApplyMovementStats(player);
            // Another mod owns slot count; assigning here would fight it.
            if (applySlots) ApplySlotCount(player);
            else if (player.ItemSlots != null) BookOf(player);
            if (player.ItemSlots != null) maxSlots = Mathf.Max(maxSlots, player.ItemSlots.Length);
        }

        var local = RpgState.LocalPlayer;
        if (local == null) return;

        // Health is shifted first, so the report below sees the new value.
        ApplyLocalHealth(local);

        // Each client reports its own health whenever it changes.
        if (!local.isPlayerDead && local.health != lastReportedHealth)
        {
            lastReportedHealth = local.health;
            RpgNetwork.ReportHealth(local.health);
        }

        if (applySlots) InventoryHud.Refresh(maxSlots, local.ItemSlots?.Length ?? Upgrades.BaseSlots);
    }

    // The factor last applied is kept per player, so the next pass can
    // rescale from it instead of multiplying an already boosted value.
    private AppliedFactors FactorsOf(PlayerControllerB player)
    {
        if (!applied.TryGetValue(player, out var factors))
        {
            factors = new AppliedFactors();
            applied[player] = factors;
        }
        return factors;
    }

    /// <summary>
    /// Divides out the factor last applied and multiplies in the new one. Example: speed 6 at
    /// factor 1.5 becomes 6 / 1.5 * 1.2 = 4.8 at factor 1.2.
    /// </summary>
    private static float Rescale(float current, ref float appliedFactor, float newFactor)
    {
        if (Mathf.Approximately(appliedFactor, newFactor)) return current;
        // A factor of zero or below cannot be divided out, so the value is kept as it is and only
        // the new factor is recorded.
        float rescaled = appliedFactor > 0f ? current / appliedFactor * newFactor : current;
        appliedFactor = newFactor;
        return rescaled;
    }

    private void ApplyMovementStats(PlayerControllerB player)
    {
        var factors = FactorsOf(player);

        player.sprintTime = Rescale(player.sprintTime, ref factors.SprintTime, RpgState.SprintTimeMultiplier(player));
        player.movementSpeed = Rescale(player.movementSpeed, ref factors.MovementSpeed, RpgState.CurrentSpeedMultiplier(player));
        player.jumpForce = Rescale(player.jumpForce, ref factors.JumpForce, RpgState.JumpForceMultiplier(player));
        player.climbSpeed = Rescale(player.climbSpeed, ref factors.ClimbSpeed, RpgState.ClimbSpeedMultiplier(player));
        player.grabDistance = Rescale(player.grabDistance, ref factors.GrabDistance, RpgState.GrabDistanceMultiplier(player));

        if (player.nightVision != null)
        {
            // Without NightOwl the factor returns to 1, which undoes any earlier boost.
            bool nightOwl = RpgState.Has(player, UpgradeType.NightOwl);
            player.nightVision.intensity = Rescale(player.nightVision.intensity, ref factors.NightVisionIntensity,
                nightOwl ? RpgState.Param(UpgradeType.NightOwl, "BrightnessMultiplier") : 1f);
            player.nightVision.range = Rescale(player.nightVision.range, ref factors.NightVisionRange,
                nightOwl ? RpgState.Param(UpgradeType.NightOwl, "RangeMultiplier") : 1f);
        }
    }

    // Called by anything else that rewrites movementSpeed between passes,
    // so the skill's bonus doesn't wait for the next pass to show.
    public static void RefreshMovementSpeed(PlayerControllerB player)
    {
        if (Instance == null) return;
        var factors = Instance.FactorsOf(player);
        player.movementSpeed =
            Rescale(player.movementSpeed, ref factors.MovementSpeed, RpgState.CurrentSpeedMultiplier(player));
    }

    internal class AppliedFactors
    {
        public float SprintTime = 1f;
        public float MovementSpeed = 1f;
        public float JumpForce = 1f;
        public float ClimbSpeed = 1f;
        public float NightVisionIntensity = 1f;
        public float NightVisionRange = 1f;
        public float GrabDistance = 1f;
    }

    // Players are told apart by reference, also after Unity destroyed them.
    private sealed class SamePlayer : IEqualityComparer<PlayerControllerB>
    {
        public bool Equals(PlayerControllerB a, PlayerControllerB b) => (object)a == (object)b;

        public int GetHashCode(PlayerControllerB player) =>
            System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(player);
    }

    internal readonly struct SlotBook
    {
        public readonly int Base;
        public readonly int Added;

        public SlotBook(int baseLength, int added)
        {
            Base = baseLength;
            Added = added;
        }
    }

    // Players destroyed since the last pass are dropped from the book.
    private static void PruneSlotBooks()
    {
        List<PlayerControllerB> gone = null;
        foreach (var player in slotBooks.Keys)
            if (player == null) (gone ??= new List<PlayerControllerB>()).Add(player);
        gone?.ForEach(player => slotBooks.Remove(player));
    }

    // A book is created the first time a player is seen, with its slot count
    // at that moment (at least 4) as the base.
    private static SlotBook BookOf(PlayerControllerB player)
    {
        if (!slotBooks.TryGetValue(player, out var book))
        {
            book = new SlotBook(Mathf.Max(Upgrades.BaseSlots, player.ItemSlots?.Length ?? 0), 0);
            slotBooks[player] = book;
        }
        return book;
    }

    public static void EnsureSlotCapacity(PlayerControllerB player, int count)
    {
        // Only ever grows; a null array or one already long enough is left alone.
        if (player.ItemSlots == null || player.ItemSlots.Length >= count) return;
        // Booked before resizing, so the base is the count before growth. Example: 4 slots grown
        // to 7 adds 3 to Added.
        var book = BookOf(player);
        var slots = player.ItemSlots;
        int grown = count - slots.Length;
        Array.Resize(ref slots, count);
        player.ItemSlots = slots;
        slotBooks[player] = new SlotBook(book.Base, book.Added + grown);
    }

    internal static void OnPlayerLeft(PlayerControllerB player)
    {
        // Only a vacant player, neither controlled nor dead, is handled.
        if (player == null || player.isPlayerControlled || player.isPlayerDead) return;
        if (Compat.InventoryApplies) ApplySlotCount(player);
    }

    // A utility belt worn before this PC joined never added its slots here.
    // Each belt whose `previousPlayerHeldBy` is not yet its wearer gets its
    // slots added on this PC and is marked as done.
    internal static void SyncWornBelts(PlayerControllerB[] players)
    {
        if (players == null || !Compat.InventoryUpgradeAllowed) return;
        // The warning is logged at most once per call.
        bool warned = false;
        foreach (var player in players)
        {
            if (player == null || player.ItemSlots == null) continue;
            var belts = new List<GrabbableObject>();
            foreach (var item in player.ItemSlots)
                if (Compat.IsUtilityBelt(item)) belts.Add(item);
            if (Compat.IsUtilityBelt(player.ItemOnlySlot)) belts.Add(player.ItemOnlySlot);

            bool changed = false;
            // Kept to report how many slots the belts added.
            int before = player.ItemSlots.Length;
            foreach (var belt in belts)
            {
                var owner = belt.GetType().GetField("previousPlayerHeldBy",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                var add = belt.GetType().GetMethod("AddItemSlots",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                // A belt that no longer has the expected marker or method: leave it be.
                if (owner == null || owner.FieldType != typeof(PlayerControllerB) || add == null)
                {
                    if (!warned)
                    {
                        warned = true;
                        Plugin.Log.LogWarning(
                            "LethalThings: its Utility Belt changed; players who join while someone wears one get its 3 slots only when the wearer selects it again.");
                    }
                    continue;
                }
                // Already marked for this player: its slots were added before, and adding them
                // again would double them.
                if ((PlayerControllerB)owner.GetValue(belt) == player) continue;
                // Only belts that are unheld or held by this player.
                if (belt.playerHeldBy != null && belt.playerHeldBy != player) continue;
                // Book the player's own slots before the belt adds its own.
                BookOf(player);
                // The wearer is set before AddItemSlots runs and the marker only after it returns,
                // so a call that throws leaves the belt unmarked.
                belt.playerHeldBy = player;
                add.Invoke(belt, null);
                owner.SetValue(belt, player);
                changed = true;
            }
            if (changed)
            {
                Plugin.Log.LogInfo(
                    $"LethalThings: {RpgState.SlotName(player)} wears a Utility Belt; its {player.ItemSlots.Length - before} slots are added " +
                    "on this PC too (this PC joined later).");
                // Skill slots are then applied on top of the belt's.
                if (Compat.InventoryApplies) ApplySlotCount(player);
            }
        }
    }

    private static readonly MethodInfo SwitchToItemSlot =
        AccessTools.Method(typeof(PlayerControllerB), "SwitchToItemSlot");
    private static readonly MethodInfo SwitchToSlotServerRpc =
        AccessTools.Method(typeof(PlayerControllerB), "SwitchToSlotServerRpc");
    private static readonly MethodInfo SwitchToSlotClientRpc =
        AccessTools.Method(typeof(PlayerControllerB), "SwitchToSlotClientRpc");

    // The host tells a client which slot every other controlled player with
    // an empty hand has selected.
    internal static void TellSelections(ulong clientId)
    {
        var round = StartOfRound.Instance;
        if (round == null || round.allPlayerScripts == null || !RpgState.IsServer ||
            !Compat.InventoryApplies) return;
        // The newcomer's own selector is left alone.
        var newcomer = RpgState.PlayerForClient(clientId);
        var told = new List<string>();
        foreach (var player in round.allPlayerScripts)
        {
            if (player == null || player == newcomer || !player.isPlayerControlled) continue;
            // Players holding something are not moved.
            if (player.currentlyHeldObjectServer != null) continue;
            // The host sends this player's current slot through the ClientRpc.
            SwitchToSlotClientRpc.Invoke(player, [player.currentItemSlot]);
            told.Add(RpgState.SlotName(player));
        }
        if (told.Count > 0)
        {
            // Example: three names read "A, B and C".
            string names = told.Count == 1
                ? told[0]
                : $"{string.Join(", ", told.GetRange(0, told.Count - 1))} and {told[told.Count - 1]}";
            string who = newcomer != null ? RpgState.SlotName(newcomer) : $"client {clientId}";
            Plugin.Log.LogDebug(told.Count == 1
                ? $"Slots: told {who}'s PC which slot {names} has selected (their hand is empty)."
                : $"Slots: told {who}'s PC which slot {names} have selected (their hands are empty).");
        }
    }

    // Grows or shrinks a player's slots to the count its skills grant on top
    // of the booked base; a vacant player with nothing in its slots goes back
    // to the base.
    private static void ApplySlotCount(PlayerControllerB player)
    {
        var full = player.ItemSlots;
        if (full == null) return;
        var book = BookOf(player);

        bool vacant = !player.isPlayerControlled && !player.isPlayerDead;
        bool itemOnlyEmpty = player.ItemOnlySlot == null;
        int emptyAtEnd = 0;
        // Counts empty slots from the end; a count equal to the length means every slot is empty.
        for (int i = full.Length - 1; i >= 0 && full[i] == null; i--) emptyAtEnd++;
        itemOnlyEmpty = itemOnlyEmpty && emptyAtEnd == full.Length;

        // Without host data only a vacant, empty player is reset.
        bool hostHere = RpgState.IsServer || RpgNetwork.HasHostData;
        // Without host data the skill count is not known, so nothing else is resized.
        if (!(vacant && itemOnlyEmpty) && !hostHere) return;

        // Skills grant slots beyond 4, and a vacant player gets none.
        int addedSlots = vacant ? 0 : RpgState.SlotCount(player) - Upgrades.BaseSlots;

        // The selection is only moved by its owner, while alive and not in the middle of a grab.
        bool mayMoveSelection = player.IsOwner && !player.isPlayerDead && !player.isGrabbingObjectAnimation;
        var step = SlotPlan(full.Length, book, addedSlots, emptyAtEnd, itemOnlyEmpty,
            vacant, player.currentItemSlot, mayMoveSelection);

        // The selector goes to slot 0 before the array shrinks, so it never points past the end.
        if (step.SwitchFirst)
        {
            SwitchToItemSlot.Invoke(player, [0, null]);
            SwitchToSlotServerRpc.Invoke(player, [0]);
        }
        if ((vacant && itemOnlyEmpty) &&
            (step.Length != full.Length || step.ResetCurrent))
            Plugin.Log.LogDebug(
                $"Slots of {RpgState.SlotName(player)}: the player slot is free, back to {step.Length} slots.");
        if (step.ResetCurrent) player.currentItemSlot = 0;
        if (step.Length != full.Length)
        {
            Array.Resize(ref full, step.Length);
            player.ItemSlots = full;
        }
        // The book changes only when the added count does; its base is never rewritten here.
        if (step.Added != book.Added) slotBooks[player] = new SlotBook(book.Base, step.Added);
    }

    internal readonly struct SlotStep
    {
        public readonly int Length;
        public readonly int Added;
        public readonly bool SwitchFirst;
        public readonly bool ResetCurrent;

        public SlotStep(int length, int added, bool switchFirst, bool resetCurrent) =>
            (Length, Added, SwitchFirst, ResetCurrent) = (length, added, switchFirst, resetCurrent);
    }

    /// <summary>
    /// Plans the step without touching the player. Example: 4 slots, base 4, nothing added, want 2
    /// gives 6 slots with 2 added.
    /// </summary>
    internal static SlotStep SlotPlan(int length, SlotBook book, int want, int emptyAtEnd,
        bool allEmpty, bool vacant, int current, bool mayMoveSelection)
    {
        if (vacant && allEmpty) return new SlotStep(book.Base, 0, false, current != 0);
        want = Math.Max(0, want);
        emptyAtEnd = Math.Max(0, Math.Min(emptyAtEnd, length));
        // The booked count is capped by what actually lies beyond the base. Example: base 4, Added
        // 3, but only 5 slots now counts as 1.
        int added = Math.Max(0, Math.Min(book.Added, length - book.Base));
        int target = length;
        // The plan never goes below the booked base.
        if (target < book.Base) target = book.Base;
        bool switchFirst = false;
        if (added < want)
        {
            target += want - added;
            added = want;
        }
        else if (added > want)
        {
            // Only empty slots at the end are ever dropped.
            int drop = Math.Min(added - want, emptyAtEnd);
            // UtilitySlot is never treated as an index into the slots.
            if (drop > 0 && current != StatApplier.UtilitySlot && current >= target - drop)
            {
                // The selection sits in a slot that would be dropped but may not move, so nothing
                // shrinks this pass.
                if (!mayMoveSelection) return new SlotStep(target, added, false, false);
                switchFirst = true;
            }
            target -= drop;
            added -= drop;
        }
        // A selector beyond the new count must move back to the first slot.
        if (current != StatApplier.UtilitySlot && current >= target && mayMoveSelection)
            switchFirst = true;
        return new SlotStep(target, added, switchFirst, false);
    }

    // When the health cap changes, the player is shifted by the change
    // instead of being left at the old cap. Ignored while dead.
    private void ApplyLocalHealth(PlayerControllerB local)
    {
        int cap = RpgState.MaxHealth(local);
        if (cap == lastLocalMaxHealth) return;
        if (!local.isPlayerDead)
        {
            // Example: a cap raised from 100 to 120 lifts 80 health to 100; a cap lowered from 120
            // to 100 brings 115 down to 100 and leaves 90 as it is.
            int delta = cap - lastLocalMaxHealth;
            if (delta > 0) local.health += delta;
            else if (local.health > cap) local.health = Mathf.Max(cap, local.health + delta);
            if (HUDManager.Instance != null) HUDManager.Instance.UpdateHealthUI(local.health, false);
        }
        // Recorded even while dead, so a change made during death does not shift health later.
        lastLocalMaxHealth = cap;
    }

    public void OnPlayersRevived()
    {
        var local = RpgState.LocalPlayer;
        if (local == null) return;
        // Recorded first, so the next pass sees no cap change and does not add the difference
        // again.
        lastLocalMaxHealth = RpgState.MaxHealth(local);
        // Health is at least 1 before the bonus is added.
        local.health = Mathf.Max(local.health, 1) + RpgState.VitalityBonus(local);
        if (HUDManager.Instance != null)
            HUDManager.Instance.UpdateHealthUI(local.health, false);
    }

    // The text is produced as it is shown.
    public void ShowDelayed(string header, string body, float delay) =>
        StartCoroutine(ShowTipAfter(header, () => body, delay));

    public void ShowDelayed(string header, Func<string> body, float delay) =>
        StartCoroutine(ShowTipAfter(header, body, delay));

    // One notice at a time: the game shows a single tip panel.
    private float tipsFreeAt;
    internal const int UtilitySlot = 50;
    internal const float TipSeconds = 6f;

    private System.Collections.IEnumerator ShowTipAfter(string header, Func<string> body, float delay)
    {
        yield return new WaitForSeconds(delay);
        // The body is built only after the delay, and an empty result is neither shown nor given
        // panel time.
        string text = body();
        if (string.IsNullOrEmpty(text)) yield break;
        float now = Time.time;
        float wait = tipsFreeAt - now;
        // Each tip reserves 6 seconds from when the panel is free. Example: two tips ready at time
        // 10 show at 10 and 16, and the panel is next free at 22.
        tipsFreeAt = Mathf.Max(tipsFreeAt, now) + TipSeconds;
        if (wait > 0f) yield return new WaitForSeconds(wait);
        RpgNotices.ShowNow(header, text);
    }
}

internal static class RpgNotices
{
    public static void Show(string header, string body)
    {
        // Goes through the queue after 8 seconds; without an applier it shows at once and is not
        // queued.
        if (StatApplier.Instance != null) StatApplier.Instance.ShowDelayed(header, body, 8f);
        else ShowNow(header, body);
    }

    public static void ShowNow(string header, string body)
    {
        if (HUDManager.Instance != null)
            HUDManager.Instance.DisplayTip(header, body, false, false, "LC_Tip1");
    }
}
