using LethalRPG.Patches;

namespace LethalRPG;

/// <summary>
/// Drops per-run state when connecting or leaving as a client. Host-owned server state
/// resets only in <see cref="ResetHost"/> — host exit / kick.
/// </summary>
internal static class Session
{
    /// <summary>
    /// Table of reset steps run in listed order; the flag marks host-owned entries. Reset runs
    /// every false entry, ResetHost only true ones, so a new entry lands in exactly one path.
    /// </summary>
    internal static readonly (System.Action Run, bool Host)[] Resets =
    {
        (RpgState.ResetSession, false),
        (LocalSkills.ResetSession, false),
        (LocalProfile.ResetSession, false),
        (DayReport.Reset, false),
        (Onboarding.ResetSession, false),
        (StatusHud.ResetSession, false),
        (InfectionHud.ResetSession, false),
        (DangerHud.ResetSession, false),
        (ConcussiveBlowsPatch.ResetSession, false),
        (BrawlerFractionPatch.ResetSession, false),
        (CoilBreaker.ResetSession, false),
        (TrainedEyes.ResetSession, false),
        (GhostStep.ResetSession, false),
        (Mechanic.ResetSession, false),

        (Reports.ResetSession, false),
        (SelfTest.ResetSession, false),
        (Guard.ResetSession, false),
        (Compat.ResetSession, false),
        (RunJournal.ResetSession, false),
        (RpgServer.ResetPeers, false),
        (RpgServer.ResetSession, true),
    };

    /// <summary>Client connect / disconnect — never clears host-owned tables.</summary>
    internal static void Reset()
    {
        // RpgServer.ResetPeers is flagged false, so peer state clears on every client connect or
        // disconnect, host included.
        foreach (var (run, host) in Resets)
        {
            if (host)
            {
                continue;
            }
            run();
        }
    }

    /// <summary>Host exit or kick from game — full authority wipe.</summary>
    internal static void ResetHost()
    {
        // A non-server instance owns no host tables, so the wipe is skipped entirely there.
        if (!RpgState.IsServer)
        {
            return;
        }
        foreach (var (run, host) in Resets)
        {
            if (!host)
            {
                continue;
            }
            run();
        }
    }
}
