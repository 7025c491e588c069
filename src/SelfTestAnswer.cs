/*
 * Data shapes of the self-test. SelfTestAnswer is what a PC reports, and the host reuses it for
 * its expected values; SelfTestExpectation adds what the host knows about the other PC;
 * SelfTestDiff is one compared row; PcFacts carries the live session facts that Collect copies
 * into an answer.
 */
using System;
using System.Collections.Generic;

namespace LethalRPG;

public class SelfTestAnswer
{
    public int Format = 1;

    /// <summary>
    /// Echoes the ping id and is left out of the reported fields, so it is never listed as missing.
    /// </summary>
    public int Id;
    public string Version;
    public int Protocol;
    public string Build;
    public bool HasHostData;
    public int Seq;
    public int SettingsRevision;

    public string SettingsPrint;
    public string DataPrint;

    public int LobbySlots;
    public int CrewSize;
    public int PriceShares;

    public int Budget;
    public int Xp;
    public int SpentXp;
    public bool ProfileLoaded;
    public int TeamBudget;
    // The level per skill name.
    public Dictionary<string, int> Levels;
    /// <summary>
    /// One level hash per connected player, keyed by slot name.
    /// </summary>
    public Dictionary<string, string> LevelPrints;

    public Dictionary<string, int> SlotLengths;
    public int SlotsWant;
    public int SlotsHeld;
    public bool InventoryAllowed;
    public bool InventoryApplies;

    public int MaxHealth;

    public int Health;
    public Dictionary<string, float> Factors;
    public Dictionary<string, float> Applied;

    public List<string> FailedPatches;
    public List<string> LimitedSkills;
    public List<string> GuardOff;

    public string Error;

    /// <summary>
    /// -1 means not known, and Compare skips the applied-slot and applied-max-HP checks for
    /// negative values.
    /// </summary>
    public int SlotsAdded = -1;
    public int AppliedMaxHealth = -1;
    public string ProfileNote;
}

internal sealed class SelfTestExpectation
{
    public SelfTestAnswer Values;
    public bool Remote;
    public bool HelloKnown;
    public string SlotsManagedBy;
    /// <summary>
    /// Empty unless the host knows its last delivery to that client; Compare shows it only when it
    /// is not empty.
    /// </summary>
    public string StateReason = "";
}

// One checked row.
internal sealed class SelfTestDiff
{
    public string Row;
    public SelfTestKind Kind;
    public string Text;
    public string Log;
    public override string ToString() => $"{Row} {Kind}: {Text}";
}

internal sealed class PcFacts
{
    public Dictionary<string, int> SlotLengths = new();
    public int SlotsHeld;

    /// <summary>
    /// Has the same -1 meaning as in the answer and keeps it when ReadFacts finds no record.
    /// </summary>
    public int SlotsAdded = -1;
    public int Health;
    public int AppliedMaxHealth = -1;

    public Dictionary<string, float> Applied;
    public List<string> FailedPatches = new();
    public List<string> LimitedSkills = new();
    public List<string> GuardOff = new();
    public string ProfileNote;
}
