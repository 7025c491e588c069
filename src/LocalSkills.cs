using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LethalRPG
{
    /// Effects that act on the local player only, ticked every frame from the
    /// PlayerControllerB.Update patch.
    internal static class LocalSkills
    {
        /// <summary>Below this health the Medic does not regenerate.</summary>
        private const int MedicMinimumHealth = 20;

        private static float lastDamageTime;
        private static float healAccumulator;

        /// <summary>Times Second Wind has fired today.</summary>
        internal static int secondWindUsed;

        /// <summary>After a save, further lethal hits inside this window are absorbed
        /// without spending another charge, so one death reached by two routes pays once.</summary>
        private const float SecondWindGrace = 1.5f;

        internal static float graceUntil;

        private static int lastHealth = -1;
        private static readonly AccessTools.FieldRef<PlayerControllerB, float> TimeSinceSwitchingSlots =
            AccessTools.FieldRefAccess<PlayerControllerB, float>("timeSinceSwitchingSlots");

        private static DoorLock pickingDoor;
        private static float pickProgress;
        private static InputAction interactAction;

        // --- Field Hacker ---
        internal const float HackRange = 4f;
        private const float HackAngle = 30f;
        internal const float HackDoorTolerance = 5f;
        internal const float HackOpenDoorway = 0.5f;
        private const float HackOnTarget = 10f;
        private const float HackPointSightSlack = 1f;
        private const float HackBoxSightSlack = 0.2f;
        private const float HackSearchInterval = 2f;

        private static float nextHackSearch;
        private static TerminalAccessibleObject[] hackables = new TerminalAccessibleObject[0];

        // The big doors' box volumes, parallel to `hackables`; null for every other device.
        private static BoxCollider[] hackableDoors = new BoxCollider[0];
        private static TerminalAccessibleObject hacking;
        private static float hackProgress;
        private static bool waitForRelease;

        // TerminalAccessibleObject keeps its cooldown and door state in private fields.
        private static readonly AccessTools.FieldRef<TerminalAccessibleObject, bool> InCooldown =
            AccessTools.FieldRefAccess<TerminalAccessibleObject, bool>("inCooldown");
        private static readonly AccessTools.FieldRef<TerminalAccessibleObject, bool> DoorOpened =
            AccessTools.FieldRefAccess<TerminalAccessibleObject, bool>("isDoorOpen");
        private static readonly AccessTools.FieldRef<TerminalAccessibleObject, bool> PoweredOn =
            AccessTools.FieldRefAccess<TerminalAccessibleObject, bool>("isPoweredOn");

        private static string ownTip;
        private static bool tipSetThisFrame;

        // --- Coil Breaker ---
        internal enum TargetKind
        {
            Point,
            Door,
            Body,
        }

        internal readonly struct Candidate<T> where T : Component
        {
            public readonly T Target;
            public readonly HackGeometry.Aim Aim;
            public readonly TargetKind Kind;

            public Candidate(T target, HackGeometry.Aim aim, TargetKind kind)
            {
                Target = target;
                Aim = aim;
                Kind = kind;
            }
        }

        private static SpringManAI shuttingDown;
        private static float shutdownProgress;

        internal const float SaveLineSeconds = 6f;

        /// <summary>How many times at most Second Wind can fire in one game day; rounding
        /// keeps it whole rather than truncating a 1.9999998 to one.</summary>
        private static int SecondWindCharges
        {
            // A day limit that rounds to zero or less means Second Wind never fires, because the
            // used count starts at zero.
            get { return Mathf.RoundToInt(RpgState.Param(UpgradeType.SecondWind, "ChargesPerDay")); }
        }

        public static int SecondWindChargesPerDay { get { return SecondWindCharges; } }
        public static int SecondWindLeft { get { return Mathf.Max(0, SecondWindCharges - secondWindUsed); } }

        /// <summary>Health kept after a save.</summary>
        private static int SecondWindHealthLeft
        {
            // The kept health is at least 1, so a save can never leave the player at zero.
            get { return Mathf.Max(1, Mathf.RoundToInt(RpgState.Param(UpgradeType.SecondWind, "HealthLeft"))); }
        }

        private static bool SecondWindReady(PlayerControllerB player)
        {
            return secondWindUsed < SecondWindCharges && player.IsOwner && !player.isPlayerDead
                   && player.AllowPlayerDeath() && RpgState.Has(player, UpgradeType.SecondWind);
        }

        private static bool InGrace(PlayerControllerB player)
        {
            return Time.time < graceUntil && player.IsOwner && !player.isPlayerDead;
        }

        private static void ConsumeSecondWind(CauseOfDeath cause)
        {
            secondWindUsed++;
            graceUntil = Time.time + SecondWindGrace;
            // The limit is read once so that the log line and the tip quote the same figure.
            int limit = SecondWindCharges;
            Plugin.Log.LogInfo(string.Format(
                "Second Wind saved the local player from {0} ({1}/{2} today)", cause, secondWindUsed, limit));
            ReportSave(UpgradeType.SecondWind, cause, false);

            try
            {
                var hud = HUDManager.Instance;
                if (hud != null)
                {
                    int left = limit - secondWindUsed;
                    hud.DisplayTip("Second Wind",
                        left > 0
                            ? string.Format("You survived a lethal hit! {0} more today.", left)
                            : "You survived a lethal hit! Available again tomorrow.",
                        true, false, "LC_Tip1");
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Second Wind: could not show its message: " + e.Message);
            }
        }

        /// <summary>Records a save in the run journal and the day report, and shows it
        /// on the status line.</summary>
        internal static void ReportSave(UpgradeType skill, CauseOfDeath cause, bool alsoSecondWind)
        {
            try
            {
                RunJournal.Saved(skill);
                DayReport.AddSave(skill, cause);
                StatusHud.Notice(SaveLine(skill, cause, alsoSecondWind), SaveLineSeconds);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning(Upgrades.Get(skill).DisplayName + ": could not report the save: " + e.Message);
            }
        }

        /// <summary>Reports a Blast Shield save if the player is still standing after the
        /// blast and no grace period caught it.</summary>
        internal static void ReportBlastShieldSave(PlayerControllerB player, int secondWindBefore, bool graceCatches)
        {
            try
            {
                // A save caught by the grace window was already reported when its charge was
                // spent, so it is not reported a second time here.
                if (graceCatches || !player.AllowPlayerDeath() || player.health <= 0 || player.isPlayerDead) return;

                // If the used count went up during the blast, Second Wind also paid for this save,
                // and the status line names both skills.
                bool secondWindPaid = secondWindUsed > secondWindBefore;

                ReportSave(UpgradeType.BlastShield, CauseOfDeath.Blast, secondWindPaid);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Blast Shield: could not report the save: " + e.Message);
            }
        }


        /// <summary>The status line for a save: the skill and the death escaped. When the
        /// line would exceed 50 characters, the cause is replaced by the generic one.</summary>
        internal static string SaveLine(UpgradeType skill, CauseOfDeath cause, bool alsoSecondWind)
        {
            string subject = Upgrades.Get(skill).DisplayName.ToUpperInvariant()
                             + (alsoSecondWind ? ", 2ND WIND" : "");

            string full = subject + " - SAVED FROM " + Reports.CauseText(cause).ToUpperInvariant();
            if (full.Length <= 50) return full;
            // Example: a subject of 20 characters plus " - SAVED FROM " leaves 16 characters for
            // the cause. Any longer cause text falls back to the text for an unknown cause, which
            // is not checked against the limit again.
            return subject + " - SAVED FROM " + Reports.CauseText(CauseOfDeath.Unknown).ToUpperInvariant();
        }

        /// <summary>The kill causes Second Wind can turn into a survivable hit.</summary>
        private static readonly System.Collections.Generic.HashSet<CauseOfDeath> SurvivableKills =
            new System.Collections.Generic.HashSet<CauseOfDeath>
            {
                CauseOfDeath.Kicking, CauseOfDeath.Gunshots, CauseOfDeath.Blast,
                CauseOfDeath.Crushing, CauseOfDeath.Inertia,
            };

        /// <summary>Lethal damage is reduced so the player keeps a little health, once per
        /// charge; inside the grace window it is reduced without spending a charge.</summary>
        public static int SecondWindDamage(
            PlayerControllerB player, int damage, CauseOfDeath cause)
        {
            // A hit that leaves health above zero, or a zero or negative one, is passed on
            // unchanged and never touches the charge count.
            if (damage <= 0 || player.health - damage > 0) return damage;
            // Inside the grace window no charge is spent, and the damage only takes the player
            // down to the kept health. It is floored at zero so a player already at or below that
            // health takes no damage at all.
            if (InGrace(player)) return Mathf.Max(0, player.health - SecondWindHealthLeft);
            if (!SecondWindReady(player) || (!player.criticallyInjured && damage < 50)) return damage;
            // Each charge is spent here only when the hit would kill; a blow of under 50 also
            // passes through unless the player is already critically injured.
            ConsumeSecondWind(cause);
            // Example: at 30 health with 1 kept, this returns 29, so the hit leaves exactly 1
            // health whatever the original damage was.
            return player.health - SecondWindHealthLeft;
        }


        /// <summary>Turns an outright kill with a survivable cause into damage that leaves
        /// the player alive. Returns true when the kill should be skipped.</summary>
        public static bool TrySecondWindOnKill(
            PlayerControllerB player, CauseOfDeath cause, bool spawnBody)
        {
            // Only the listed causes, deaths that leave a body, and a player not held in an
            // animation or by an enemy can be saved. Anything else falls through to the normal
            // kill.
            if (!SurvivableKills.Contains(cause) || !spawnBody
                || player.health <= 0 || player.inSpecialInteractAnimation
                || player.inAnimationWithEnemy != null) return false;
            // Second callout of the same death: paid once already on the other route.
            if (InGrace(player)) return true;
            if (!SecondWindReady(player)) return false;
            // The damage is applied before the charge is spent, so the grace window is not yet
            // open for this hit. A second lethal callout inside the same 1.5 seconds is then
            // caught by InGrace and costs nothing.
            player.DamagePlayer(player.health - SecondWindHealthLeft, true, true, cause);
            ConsumeSecondWind(cause);
            return true;
        }

        public static void ResetSession()
        {
            lastHealth = -1;
            healAccumulator = 0f;
            secondWindUsed = 0;
            graceUntil = 0f;
            pickingDoor = null;
            pickProgress = 0f;
            // Clearing the cached action makes InteractHeld look it up again.
            interactAction = null;
            hackables = new TerminalAccessibleObject[0];
            hackableDoors = new BoxCollider[0];
            nextHackSearch = 0f;
            hacking = null;
            shuttingDown = null;
            shutdownProgress = 0f;
            waitForRelease = false;
            ownTip = null;
            tipSetThisFrame = false;
        }

        /// <summary>Called when the run is left: hides every skill HUD.</summary>
        public static void HideHud()
        {
            TrainedEyes.Restore();
            DangerHud.Hide();
            InfectionHud.Hide();
            CompassHud.Hide();
            ProspectorHud.Hide();
            QuartermasterHud.Hide();
            StatusHud.Hide();
            SkillBoxHud.Hide();
        }

        /// <summary>New game day: the daily skill's counter goes back to zero.</summary>
        public static void ResetDaily()
        {
            // Only the charge count resets each day. The grace window keeps its end time.
            secondWindUsed = 0;
        }

        public static void Tick(PlayerControllerB player)
        {
            tipSetThisFrame = false;

            // A dead player has every hold cancelled so that no progress survives into the next
            // life. The eye and step effects below still tick.
            if (player.isPlayerDead)
            {
                lastHealth = -1;
                StopPicking();
                StopHacking(player);
                StopShutdown();
            }
            else
            {
                EndCriticalInjury(player);

                Guard.Run(Guard.Medic, TickMedic, player);
                Guard.Run(Guard.FastHands, TickFastHands, player);

                // The lockpicker's prompt wins; the hacker and the coil breaker stand
                // down while it has a door in focus.
                if (!Guard.Run(Guard.Lockpicker, TickLockpicker, player, false))
                {
                    var hackable = Guard.Run(Guard.FieldHacker, FindHackable, player, default(Candidate<TerminalAccessibleObject>));
                    var coilHead = Guard.Run(Guard.CoilBreaker, FindCoilHead, player, default(Candidate<SpringManAI>));

                    // One prompt: whichever target the view line favours answers.
                    bool coil = coilHead.Target != null
                        && (hackable.Target == null || BeatsHack(coilHead.Aim, coilHead.Kind, hackable.Aim, hackable.Kind));

                    Guard.Run(Guard.FieldHacker, TickFieldHacker, player, coil ? null : hackable.Target);
                    Guard.Run(Guard.CoilBreaker, TickCoilBreaker, player, coil ? coilHead.Target : null);
                }

                Guard.Run(Guard.Wristwatch, TickWristwatch, player);
            }

            Guard.Run(Guard.TrainedEyes, TrainedEyes.Tick, player);
            Guard.Run(Guard.GhostStep, GhostStep.Tick, player);

            // A tip this class set on an earlier frame and did not renew is cleared.
            if (!tipSetThisFrame && ownTip != null && player.cursorTip != null && player.cursorTip.text == ownTip)
            {
                player.cursorTip.text = "";
                ownTip = null;
            }

            SkillBoxHud.Begin();

            // Each panel takes the slot where it starts and returns the next free slot, so the
            // order of these calls fixes the stacking order on screen. The default is the same
            // slot it was given, so a failed panel does not shift the ones below it.
            int at = Guard.Run(Guard.DangerSense, DangerHud.Tick, player, 1, 1);
            at = Guard.Run(Guard.BioMonitor, InfectionHud.Tick, player, at, at);
            at = Guard.Run(Guard.Compass, CompassHud.Tick, player, at, at);
            at = Guard.Run(Guard.Prospector, ProspectorHud.Tick, player, at, at);
            at = Guard.Run(Guard.Quartermaster, QuartermasterHud.Tick, player, at, at);

            Guard.Run(Guard.StatusLine, StatusHud.Tick, player, at, at);
            Guard.Run(Guard.SkillBox, SkillBoxHud.Tick, player);
        }

        private static void EndCriticalInjury(PlayerControllerB player)
        {
            // Critical injury is lifted at the same 20 health at which regeneration stops. Without
            // this, a player healed above 20 would stay blocked, since regeneration skips
            // critically injured players.
            if (player.criticallyInjured && player.health >= MedicMinimumHealth)
                player.MakeCriticallyInjured(false);
        }

        internal static void TickWristwatch(PlayerControllerB player)
        {
            // Keeps the HUD clock visible inside the facility while the skill is owned.
            var hud = HUDManager.Instance;
            if (hud != null && hud.Clock != null && player.isInsideFactory
                && hud.Clock.targetAlpha < 1f && RpgState.Has(player, UpgradeType.Wristwatch))
                hud.SetClockVisible(true);
        }

        // --- Field Hacker ---

        /// <summary>A door that is open, or one without power.</summary>
        internal static bool IsOpen(TerminalAccessibleObject door)
        {
            return DoorOpened(door) || !PoweredOn(door);
        }

        internal static void TickFieldHacker(PlayerControllerB player, TerminalAccessibleObject target)
        {
            bool held = HoldingInteract(player);

            if (target == null)
            {
                StopHacking(player);
                return;
            }

            string what = HackableName(target);
            // A big door with a turret, mine or spike trap nearby takes that device's name, and is
            // then hacked like a device rather than overridden like a door.
            bool bigDoor = target.isBigDoor && what == "door";
            string verb = bigDoor ? "Override" : "Hack";
            string refusal = HackRefused(target, bigDoor);
            if (refusal != null)
            {
                StopHacking(player);
                SetTip(player, verb + " " + what + " : " + refusal);
                return;
            }

            // After a device fires, waitForRelease keeps the prompt at "[Hold E]" until Interact
            // has been let go. This stops one long hold from firing again as soon as the cooldown
            // ends.
            if (!held || waitForRelease)
            {
                StopHacking(player);
                SetTip(player, verb + " " + what + " : [Hold E]");
                return;
            }

            // Switching to a different device does not carry the hold over.
            if (target != hacking)
            {
                hacking = target;
                hackProgress = 0f;
            }

            // A multiplier above 1 shortens the hold; for example, 4 seconds at 2x takes 2
            // seconds. A multiplier of zero would make the hold time infinite.
            float seconds = RpgState.Param(UpgradeType.FieldHacker, "Seconds") / RpgState.HoldInteractionMultiplier(player);
            hackProgress += Time.deltaTime;
            SetTip(player, "Hacking " + what + "... "
                           + Mathf.CeilToInt(Mathf.Max(0f, seconds - hackProgress)) + "s");
            ShowHoldBar(hackProgress / seconds);

            if (hackProgress >= seconds)
            {
                target.CallFunctionFromTerminal();
                Plugin.Log.LogInfo("Field Hacker: " + what + " " + target.objectCode + " triggered");
                StopHacking(player);
                waitForRelease = true;
            }
        }

        /// <summary>Why a hack would do nothing right now, or null if it would work.</summary>
        internal static string HackRefused(TerminalAccessibleObject target, bool door)
        {
            // Only doors are refused for lack of power. Other devices are refused only while their
            // cooldown runs.
            if (door && !PoweredOn(target)) return "no power";
            return InCooldown(target) ? "rebooting..." : null;
        }

        /// <summary>The device the player is aiming at within reach and in sight.</summary>
        internal static Candidate<TerminalAccessibleObject> FindHackable(PlayerControllerB player)
        {
            if (!RpgState.Has(player, UpgradeType.FieldHacker) || !TipIsFree(player))
                return default(Candidate<TerminalAccessibleObject>);

            // The scene is scanned for devices at most every 2 seconds. A device spawned in
            // between is found at the next scan, and one destroyed in between shows up as null and
            // is skipped.
            if (Time.time >= nextHackSearch)
            {
                nextHackSearch = Time.time + HackSearchInterval;
                hackables = Object.FindObjectsOfType<TerminalAccessibleObject>();

                // This is rebuilt at the same time as the device list so that index i still refers
                // to the same device in both arrays.
                hackableDoors = new BoxCollider[hackables.Length];
                for (int i = 0; i < hackables.Length; i++)
                    hackableDoors[i] = DoorVolume(hackables[i]);
            }

            Camera cam = player.gameplayCamera;
            if (cam == null) return default(Candidate<TerminalAccessibleObject>);
            Vector3 eye = cam.transform.position;
            Vector3 forward = cam.transform.forward;
            Candidate<TerminalAccessibleObject> best = default(Candidate<TerminalAccessibleObject>);

            for (int i = 0; i < hackables.Length; i++)
            {
                TerminalAccessibleObject target = hackables[i];
                if (target == null || !target.isActiveAndEnabled) continue;

                BoxCollider panel = hackableDoors[i];
                TargetKind kind = panel != null ? TargetKind.Door : TargetKind.Point;
                HackGeometry.Aim aim = HackAim(
                    panel != null ? (HackGeometry.Box?)BoxOf(panel) : null,
                    panel != null && IsOpen(target), target.transform.position, eye, forward);
                if (!InHackReach(aim, kind)) continue;
                // The ranking is checked before the line-of-sight test, so a candidate that loses
                // is never raycast.
                if (best.Target != null && !BeatsHack(aim, kind, best.Aim, best.Kind)) continue;
                // A mine that already blew is not worth a hack.
                if (kind == TargetKind.Point && IsExplodedMine(target)) continue;

                // Doors use the tighter 0.2 slack, because a hit near a point on their face is
                // more likely to be a different object.
                if (!InSight(eye, aim.Point, target, kind == TargetKind.Door ? HackBoxSightSlack : HackPointSightSlack))
                    continue;
                best = new Candidate<TerminalAccessibleObject>(target, aim, kind);
            }

            return best;
        }

        /// <summary>What the view line points at on one device: a face of a door's volume,
        /// or the device's position.</summary>
        internal static HackGeometry.Aim HackAim(HackGeometry.Box? volume, bool open, Vector3 position, Vector3 eye, Vector3 forward)
        {
            if (volume == null) return HackGeometry.AtPoint(eye, forward, position);
            return HackGeometry.AtFace(volume.Value, eye, forward, HackDoorTolerance,
                                       open ? HackOpenDoorway : 0f);
        }

        /// <summary>One target's reach: within range, and within the angle for its kind.</summary>
        internal static bool InHackReach(HackGeometry.Aim aim, TargetKind kind)
        {
            if (aim.Distance > HackRange) return false;
            // Points use a cone of 30 degrees. Doors and bodies use the 5 degree tolerance around
            // their volume.
            return kind == TargetKind.Point ? aim.Angle < HackAngle : aim.Angle <= HackDoorTolerance;
        }

        /// <summary>Which of two candidates owns the prompt: one the view line is on beats
        /// one it is only near; then non-doors before doors; then a dead-centre aim; otherwise
        /// the nearest.</summary>
        internal static bool BeatsHack(HackGeometry.Aim aim, TargetKind kind, HackGeometry.Aim best, TargetKind bestKind)
        {
            // Doors and bodies count as on target whenever they are in reach. A point counts only
            // within 10 degrees of the view line.
            bool pointed = kind != TargetKind.Point || aim.Angle <= HackOnTarget;
            if (pointed != (bestKind != TargetKind.Point || best.Angle <= HackOnTarget))
                return pointed;
            // When neither candidate is on target, the smaller angle wins and distance is not
            // considered.
            if (!pointed) return aim.Angle < best.Angle;
            if ((kind == TargetKind.Door) != (bestKind == TargetKind.Door))
                return kind != TargetKind.Door;
            // For two doors, or two bodies, a view line that actually crosses the volume, giving
            // an angle of exactly zero, beats one that only passes within the tolerance.
            if (kind == bestKind && kind != TargetKind.Point && (aim.Angle == 0f) != (best.Angle == 0f))
                return aim.Angle == 0f;
            return aim.Distance < best.Distance;
        }

        /// <summary>A big door's own box collider, or null for any other device.</summary>
        private static BoxCollider DoorVolume(TerminalAccessibleObject target)
        {
            if (HackableName(target) != "door") return null;
            return target.GetComponent<BoxCollider>();
        }

        private static HackGeometry.Box BoxOf(BoxCollider collider)
        {
            Transform t = collider.transform;
            return HackGeometry.Box.FromCollider(t.position, t.rotation, t.lossyScale,
                                                 collider.center, collider.size);
        }

        private static bool IsExplodedMine(TerminalAccessibleObject target)
        {
            var mine = target.GetComponentInChildren<Landmine>();
            if (mine == null) mine = target.GetComponentInParent<Landmine>();
            return mine != null && mine.hasExploded;
        }

        /// <summary>Whether the view line from the player's eye to the target is unobstructed.</summary>
        private static bool InSight(Vector3 eye, Vector3 target, Component owner, float slack)
        {
            RaycastHit hit;
            if (StartOfRound.Instance == null || !Physics.Linecast(eye, target, out hit,
                    StartOfRound.Instance.collidersAndRoomMask, QueryTriggerInteraction.Ignore))
                return true;
            // The hit belongs to the target itself, or lies within the slack of the aim point
            return hit.collider.GetComponentInParent(owner.GetType()) == owner
                   || Vector3.Distance(hit.point, target) < slack;
        }


        /// <summary>Found on the object itself, on a parent or on a child.</summary>
        private static bool Has<T>(Component target) where T : Component
        {
            return target.GetComponentInParent<T>() != null || target.GetComponentInChildren<T>() != null;
        }

        private static string HackableName(TerminalAccessibleObject target)
        {
            if (Has<Turret>(target)) return "turret";
            if (Has<Landmine>(target)) return "mine";
            if (Has<SpikeRoofTrap>(target)) return "spike trap";
            return target.isBigDoor ? "door" : "system";
        }

        /// <summary>Whether the cursor tip is ours to overwrite: empty, our own, or the
        /// disabled tip of the trigger the player is hovering over.</summary>
        private static bool TipIsFree(PlayerControllerB player)
        {
            if (player.cursorTip == null || player.inSpecialMenu
                || (player.quickMenuManager != null && player.quickMenuManager.isMenuOpen))
                return false;
            string now = player.cursorTip.text;
            // The game's own tip is never overwritten, except the disabled tip of a trigger that
            // cannot be used. That one gives way so a locked door or a device can still show a
            // prompt.
            if (string.IsNullOrEmpty(now) || now == ownTip) return true;
            var pointed = player.hoveringOverTrigger;
            return pointed != null && !pointed.interactable && now == pointed.disabledHoverTip;
        }

        /// <summary>Puts a prompt on the cursor and marks it as ours for this frame.</summary>
        private static void SetTip(PlayerControllerB player, string text)
        {
            ownTip = text;
            tipSetThisFrame = true;
            player.cursorTip.text = text;
        }

        /// <summary>The game's hold-interaction bar, driven by the skill's own progress.</summary>
        private static void ShowHoldBar(float fill)
        {
            var hud = HUDManager.Instance;
            if (hud != null)
            {
                hud.holdInteractionFillAmount.fillAmount = Mathf.Clamp01(fill);
                if (hud.holdInteractionCanvasGroup != null)
                    hud.holdInteractionCanvasGroup.alpha = 1f;
            }
        }

        private static void StopHacking(PlayerControllerB player)
        {
            // Only if this skill was the one driving it
            if (hacking != null && HUDManager.Instance != null)
                HUDManager.Instance.holdInteractionFillAmount.fillAmount = 0f;
            hacking = null;
            hackProgress = 0f;
        }

        private static bool HoldingInteract(PlayerControllerB player)
        {
            bool held = InteractHeld() && !player.isTypingChat && !player.inTerminalMenu
                        && !player.inSpecialInteractAnimation;
            // Letting go of Interact for any reason, including chat, the terminal or an animation,
            // clears waitForRelease.
            if (!held) waitForRelease = false;
            return held;
        }


        /// <summary>The living coil head the player is aiming at within reach and in sight.</summary>
        internal static Candidate<SpringManAI> FindCoilHead(PlayerControllerB player)
        {
            RoundManager rm = RoundManager.Instance;
            if (!RpgState.Has(player, UpgradeType.CoilBreaker) || !TipIsFree(player) || rm == null
                || rm.SpawnedEnemies == null || player.gameplayCamera == null)
                return default(Candidate<SpringManAI>);

            Vector3 eye = player.gameplayCamera.transform.position;
            Vector3 forward = player.gameplayCamera.transform.forward;
            var best = default(Candidate<SpringManAI>);

            foreach (var enemy in rm.SpawnedEnemies)
            {
                var coil = enemy as SpringManAI;
                if (coil == null || coil.isEnemyDead) continue;

                Collider body = coil.mainCollider;
                TargetKind kind = body != null ? TargetKind.Body : TargetKind.Point;
                HackGeometry.Aim aim = kind == TargetKind.Body
                    ? HackGeometry.AtBox(BodyBox(body), eye, forward)
                    : HackGeometry.AtPoint(eye, forward, coil.eye != null
                        ? coil.eye.position : coil.transform.position);
                if (!InHackReach(aim, kind)) continue;
                if (best.Target != null && !BeatsHack(aim, kind, best.Aim, best.Kind)) continue;
                if (!InSight(eye, aim.Point, coil, kind == TargetKind.Body ? HackBoxSightSlack : HackPointSightSlack)) continue;
                best = new Candidate<SpringManAI>(coil, aim, kind);
            }

            return best;
        }

        private static HackGeometry.Box BodyBox(Collider collider)
        {
            if (collider is BoxCollider box) return BoxOf(box);
            Bounds b = collider.bounds;
            // A collider that is not a box is approximated by its axis-aligned world bounds, so
            // the box is larger than the body when the body is rotated.
            return new HackGeometry.Box(b.center, Quaternion.identity, b.extents);
        }

        internal static void TickCoilBreaker(PlayerControllerB player, SpringManAI target)
        {
            bool held = HoldingInteract(player);

            if (target == null) { StopShutdown(); return; }

            // Each refusal sets its own tip and resets the hold, so progress never builds while
            // the shutdown cannot be requested.
            if (CoilBreaker.IsPoweredDown(target))
            { StopShutdown(); SetTip(player, "Coil head is powered down"); return; }

            float left = CoilBreaker.RechargeLeft;
            if (left > 0f)
            { StopShutdown(); SetTip(player, "Coil Breaker recharging " + CoilBreaker.Clock(left)); return; }

            // While a request has gone out and no answer has come back, further holds are refused,
            // so one shutdown cannot be requested twice.
            if (CoilBreaker.AwaitingAnswer)
            { StopShutdown(); SetTip(player, "Shutting down coil head..."); return; }

            if (!held || waitForRelease)
            { StopShutdown(); SetTip(player, "Shut down coil head : [Hold E]"); return; }

            if (target != shuttingDown) { shuttingDown = target; shutdownProgress = 0f; }

            float seconds = RpgState.Param(UpgradeType.CoilBreaker, "Seconds") / RpgState.HoldInteractionMultiplier(player);
            shutdownProgress += Time.deltaTime;
            SetTip(player, string.Format("Shutting down coil head... {0}s",
                Mathf.CeilToInt(Mathf.Max(0f, seconds - shutdownProgress))));
            ShowHoldBar(shutdownProgress / seconds);

            if (shutdownProgress >= seconds)
            {
                CoilBreaker.Request(target);
                StopShutdown();
                waitForRelease = true;   // the prompt can only come back after a fresh press
            }
        }

        private static void StopShutdown()
        {
            // Only if this skill was the one driving it (see StopHacking above)
            if (shuttingDown != null && HUDManager.Instance != null)
                HUDManager.Instance.holdInteractionFillAmount.fillAmount = 0f;
            shuttingDown = null;
            shutdownProgress = 0f;
        }

        internal static void TickMedic(PlayerControllerB player)
        {
            // Any drop in health restarts the regeneration delay. A reading of -1 means there is
            // no reading yet, set after death or a new session, so the first frame is never taken
            // as damage.
            if (lastHealth >= 0 && player.health < lastHealth)
            {
                lastDamageTime = Time.time;
                healAccumulator = 0f;
            }
            lastHealth = player.health;

            float rate = RpgState.HealthRegenPerSecond(player);
            int maximum = RpgState.MaxHealth(player);
            if (rate <= 0f || player.criticallyInjured || player.health < MedicMinimumHealth
                || player.health >= maximum
                || Time.time - lastDamageTime < RpgState.Param(UpgradeType.Medic, "RegenDelaySeconds"))
            {
                // Any frame that blocks regeneration empties the accumulator.
                healAccumulator = 0f;   // no banking partial progress toward a past injury
                return;
            }

            healAccumulator += rate * Time.deltaTime;
            if (healAccumulator >= 1f)
            {
                // Only whole points are applied and the fraction is kept. For example, at 0.4 per
                // second, 1.2 banked becomes 1 health with 0.2 carried over.
                int amount = Mathf.FloorToInt(healAccumulator);
                healAccumulator -= amount;
                player.health = Mathf.Min(maximum, player.health + amount);
                // Updating the last reading keeps the heal from counting as a change in health on
                // the next frame.
                lastHealth = player.health;
                if (HUDManager.Instance != null)
                    HUDManager.Instance.UpdateHealthUI(player.health, false);
            }
        }

        /// <summary>Speeds up switching between inventory slots.</summary>
        internal static void TickFastHands(PlayerControllerB player)
        {
            if (RpgState.Has(player, UpgradeType.FastHands))
                TimeSinceSwitchingSlots(player) += Time.deltaTime
                    * (RpgState.Param(UpgradeType.FastHands, "SwitchSpeedMultiplier") - 1f);
        }

        /// <summary>Shortens the grab animation for a player with Fast Hands.</summary>
        public static void ApplyFastGrab(PlayerControllerB player)
        {
            if (!player.isGrabbingObjectAnimation || !RpgState.Has(player, UpgradeType.FastHands))
                return;

            float factor = RpgState.Param(UpgradeType.FastHands, "GrabTimeFactor");
            // The grab time has a floor of 0.2 seconds. This reuses the box sight slack constant
            // only for its value.
            player.grabObjectAnimationTime = Mathf.Max(HackBoxSightSlack, player.grabObjectAnimationTime * factor);
        }

        /// <summary>Hold Interact in view of a locked door to pick it. Returns true when a
        /// locked door is in focus and the lockpicker owns the prompt this frame.</summary>
        internal static bool TickLockpicker(PlayerControllerB player)
        {
            var door = RpgState.Has(player, UpgradeType.Lockpicker) && TipIsFree(player)
                ? LockedDoorInFocus(player) : null;
            if (door == null)
            {
                StopPicking();
                return false;
            }

            // Unlike the hacker's hold, this one has no wait-for-release: a door that stays locked
            // after picking can be picked again while Interact is still held.
            bool held = InteractHeld() && !player.isTypingChat && !player.inTerminalMenu
                        && !player.inSpecialInteractAnimation;
            if (!held)
            {
                StopPicking();
                // Say what the hold is for rather than sitting silent on a locked door
                SetTip(player, "Pick lock : [Hold E]");
                return true;
            }

            // Aiming at another door (or none) does not carry the hold over
            if (door != pickingDoor)
            {
                pickingDoor = door;
                pickProgress = 0f;
            }

            float seconds = RpgState.Param(UpgradeType.Lockpicker, "Seconds") / RpgState.HoldInteractionMultiplier(player);
            pickProgress += Time.deltaTime;
            SetTip(player, "Picking lock... "
                           + Mathf.CeilToInt(Mathf.Max(0f, seconds - pickProgress)) + "s");
            ShowHoldBar(pickProgress / seconds);

            if (pickProgress >= seconds)
            {
                door.UnlockDoorSyncWithServer();
                // A double door has two DoorLocks; picking one opens both
                if (door.twinDoor != null && door.twinDoor.isLocked)
                    door.twinDoor.UnlockDoorSyncWithServer();
                Plugin.Log.LogInfo("Lockpicker opened a door");
                StopPicking();
            }
            return true;
        }

        /// <summary>The locked DoorLock under the crosshair within interaction distance,
        /// unless the player holds the item with id 14.</summary>
        private static DoorLock LockedDoorInFocus(PlayerControllerB player)
        {
            var held = player.currentlyHeldObjectServer;
            // Holding the item with this id turns the lockpicker off, leaving the door to the
            // game's own handling.
            if (held != null && held.itemProperties != null && held.itemProperties.itemId == 14)
                return null;

            if (player.gameplayCamera == null) return null;

            var ray = new Ray(player.gameplayCamera.transform.position, player.gameplayCamera.transform.forward);
            RaycastHit hit;

            if (!Physics.Raycast(ray, out hit, KeyRaycastDistance, KeyRaycastMask))
                return null;

            DoorLock door = DoorOf(hit.transform);
            return door != null && door.isLocked ? door : null;
        }

        private const int KeyRaycastMask = 0b101100000000;
        private const float KeyRaycastDistance = 3f;

        // The DoorLock on the hit object, the one its TriggerPointToDoor points at, or one on a parent
        private static DoorLock DoorOf(Transform target)
        {
            var lockOnHit = target.GetComponent<DoorLock>();
            if (lockOnHit != null) return lockOnHit;

            var point = target.GetComponent<TriggerPointToDoor>();
            if (point != null && point.pointToDoor != null)
                return point.pointToDoor;

            // The parent search comes last, so a DoorLock on the hit object or a pointer's target
            // wins over one further up.
            return target.GetComponentInParent<DoorLock>();
        }

        private static bool InteractHeld()
        {
            // The action is looked up once and cached. ResetSession clears the cache so the lookup
            // runs again next session.
            if (interactAction == null && InputSystem.actions != null)
                interactAction = InputSystem.actions.FindAction("Interact");
            return interactAction != null && interactAction.IsPressed();
        }

        private static void StopPicking()
        {
            // Only if this skill actually owned the hold bar (see StopHacking)
            if (pickingDoor != null && HUDManager.Instance != null)
                HUDManager.Instance.holdInteractionFillAmount.fillAmount = 0f;
            pickingDoor = null;
            pickProgress = 0f;
        }
    }
}
