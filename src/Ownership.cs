using System;
using System.Collections.Generic;
using System.Linq;

namespace LethalRPG;

/// <summary>
/// Explicit conversion of an existing RPG data block between the two
/// ownership modes. Pure data operations on levels, budgets, spendings and
/// purchase orders.
/// </summary>
public static class Ownership
{
    /// <summary>Money upgrade definitions — everything except the unique skills, which stay per-player either way.</summary>
    private static IEnumerable<UpgradeDef> MoneyUpgrades =>
        Upgrades.All.Where(u => !u.Unique);

    /// <summary>
    /// Individual → Team: money levels join the team at the highest level any
    /// player holds, the players' budgets join the pot (or, with full-share
    /// budgets, the pot is one share as <see cref="OneShareLeft"/> counts it),
    /// and every per-player money level, budget, spent sum and purchase order
    /// is discarded. The team's purchase order is then taken from its build.
    /// </summary>
    public static void ToTeam(RpgData data)
    {
        PlayerProgress team = data.Team;
        bool fullShareOnJoin = data.FullShareBudgets;
        Dictionary<UpgradeType, int> merged = [];
        foreach (UpgradeDef def in MoneyUpgrades)
            merged[def.Type] = data.Players.Values.Select(p => p.GetLevel(def.Type)).DefaultIfEmpty(0).Max();
        team.Levels = [];
        foreach (KeyValuePair<UpgradeType, int> entry in merged.Where(e => e.Value > 0))
            team.SetLevel(entry.Key, entry.Value);
        // Under full-share budgets each player held a copy of the same pot, so adding them up
        // would multiply it.
        team.Budget = fullShareOnJoin ? OneShareLeft(data.Players.Values) : 0;
        team.SpentMoney = 0;
        foreach (PlayerProgress joiner in data.Players.Values)
        {
            if (!fullShareOnJoin) team.Budget += joiner.Budget;
            joiner.Budget = 0; // budgets belong to Team mode only
            // Levels are keyed by Id, so the removal is done by def.Id; unique skills are left on
            // the player.
            foreach (UpgradeDef def in MoneyUpgrades) joiner.Levels.Remove(def.Id);
            joiner.BuildOrder = [];
            joiner.SpentMoney = 0;
        }
        // The order is cleared first, so CurrentBuild sees the merged levels with no stale order.
        team.BuildOrder = [];
        team.BuildOrder = Builds.CurrentBuild(team);
        // The full-share mode only applies to Individual mode and ends here.
        data.FullShareBudgets = false;
        data.ActiveOwnership = UpgradeOwnership.Team;
    }

    /// <summary>
    /// The pot under full-share budgets: the most any one player held and
    /// spent, less everything all players spent, never below zero.
    /// </summary>
    private static int OneShareLeft(ICollection<PlayerProgress> players)
    {
        // The sums use long and are clamped to int. For example, budgets 100 and 50 with 20 and 80
        // spent give the largest total max(120, 130) = 130, less 100 spent, so 30 is left.
        long largest = players.Select(p => (long)Math.Max(0, p.Budget) + Math.Max(0, p.SpentMoney)).DefaultIfEmpty(0L).Max();
        long spent = players.Sum(p => (long)Math.Max(0, p.SpentMoney));
        return (int)Math.Max(0L, Math.Min(int.MaxValue, largest - spent));
    }

    /// <summary>
    /// Team → Individual: every player gets the team's money levels and
    /// purchase order with nothing spent, and the team budget is split among
    /// the present players (the remainder to the first), or given to each in
    /// full with <paramref name="fullShare"/>. Without anyone present, all
    /// stored players share it. Returns the share of one player.
    /// </summary>
    public static int ToIndividual(RpgData data, IList<string> present, bool fullShare = false)
    {
        PlayerProgress team = data.Team;
        foreach (PlayerProgress player in data.Players.Values)
        {
            foreach (UpgradeDef def in MoneyUpgrades)
                player.SetLevel(def.Type, team.GetLevel(def.Type));
            player.BuildOrder = [.. team.BuildOrder];
            player.SpentMoney = 0;
        }
        // Ids without stored data are skipped, and duplicates are removed so nobody gets two
        // shares.
        List<string> targets = (present ?? [])
            .Where(data.Players.ContainsKey).Distinct().ToList();
        if (targets.Count == 0)
            targets = [.. data.Players.Keys]; // nobody to consult: save as stored
        int perPlayer = 0;
        if (targets.Count > 0)
        {
            // Shares are added to any budget a player already holds. For example, 10 split among 3
            // players gives 3 each, with the remainder of 1 going to the first player, who gets 4.
            perPlayer = fullShare ? team.Budget : team.Budget / targets.Count;
            int remainder = fullShare ? 0 : team.Budget - perPlayer * targets.Count;
            for (int i = 0; i < targets.Count; i++)
                data.Players[targets[i]].Budget += perPlayer + (i == 0 ? remainder : 0);
        }
        team.Levels = [];
        team.BuildOrder = [];
        team.Budget = 0;
        team.SpentMoney = 0;
        // This is remembered so that ToTeam later counts the pot once instead of summing copies.
        data.FullShareBudgets = fullShare;
        data.ActiveOwnership = UpgradeOwnership.Individual;
        return perPlayer;
    }
}
