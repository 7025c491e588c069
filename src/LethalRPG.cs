/*
 * Keeps each optional part of the mod from crashing the game, and holds two pieces of perk math.
 * Guard wraps calls in try/catch through its Run overloads, skips areas already switched off, and
 * hands every caught exception to that area's Fail. ResetSession and Report walk the All array, so
 * they see only areas listed there. GunkProof scales the game's visor-cleaning and slip values for
 * the local player, and runs its own factor lookups through Guard with 1f as the fallback.
 * HackGeometry turns an eye position and view direction into an angle, distance and point on a box
 * or on a thin panel.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using LethalCompanyInputUtils.Api;
using LethalConfig;
using LethalConfig.ConfigItems;
using LethalConfig.ConfigItems.Options;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LethalRPG
{
    // Each optional part of the mod has its own named safeguard, and they all live
    // here rather than next to the patch that wires them in.
    internal static class Guard
    {
        // Errors per area before it switches itself off, until the next lobby.
        public const int DefaultLimit = 10;

        public const string ErrorText = "LethalRPG error, see log (BepInEx/LogOutput.log).";

        // Returns every area to its limit and back on.
        public static void ResetSession()
        {
            // Walks only the All array, so an area left out of that list keeps its errors and
            // stays off across lobbies.
            foreach (GuardArea area in All)
            {
                area.Reset();
            }
        }

        // Runs the action if the area is still on, swallowing anything it
        // throws and counting it towards the limit.
        public static void Run(GuardArea area, Action action)
        {
            // A switched-off area never has its action called at all, not even once to test it
            // again.
            if (area.Disabled)
            {
                return;
            }

            try
            {
                action();
            }
            catch (Exception ex)
            {
                area.Fail(ex);
            }
        }

        /// <summary>
        /// These overloads take the arguments separately so a caller can pass a plain static method
        /// with its argument, as GunkProof does with SlipFactor and the local player.
        /// </summary>
        public static void Run<T>(GuardArea area, Action<T> action, T arg)
        {
            if (area.Disabled)
            {
                return;
            }

            try
            {
                action(arg);
            }
            catch (Exception ex)
            {
                area.Fail(ex);
            }
        }

        public static void Run<T1, T2>(GuardArea area, Action<T1, T2> action, T1 arg1, T2 arg2)
        {
            if (area.Disabled)
            {
                return;
            }

            try
            {
                action(arg1, arg2);
            }
            catch (Exception ex)
            {
                area.Fail(ex);
            }
        }

        /// <summary>
        /// The fallback comes back both when the area is off and when the call throws, so callers
        /// pass a neutral value; GunkProof passes 1f, which leaves the game's number unchanged.
        /// </summary>
        public static TResult Run<TResult>(GuardArea area, Func<TResult> func, TResult fallback)
        {
            if (area.Disabled)
            {
                return fallback;
            }

            try
            {
                return func();
            }
            catch (Exception ex)
            {
                area.Fail(ex);
                return fallback;
            }
        }

        public static TResult Run<T, TResult>(GuardArea area, Func<T, TResult> func, T arg, TResult fallback)
        {
            if (area.Disabled)
            {
                return fallback;
            }

            try
            {
                return func(arg);
            }
            catch (Exception ex)
            {
                area.Fail(ex);
                return fallback;
            }
        }

        public static TResult Run<T1, T2, TResult>(GuardArea area, Func<T1, T2, TResult> func, T1 arg1, T2 arg2, TResult fallback)
        {
            if (area.Disabled)
            {
                return fallback;
            }

            try
            {
                return func(arg1, arg2);
            }
            catch (Exception ex)
            {
                area.Fail(ex);
                return fallback;
            }
        }

        public static TResult Run<T1, T2, T3, TResult>(GuardArea area, Func<T1, T2, T3, TResult> func, T1 arg1, T2 arg2, T3 arg3, TResult fallback)
        {
            if (area.Disabled)
            {
                return fallback;
            }

            try
            {
                return func(arg1, arg2, arg3);
            }
            catch (Exception ex)
            {
                area.Fail(ex);
                return fallback;
            }
        }

        // One line per thing that went wrong.
        public static List<string> Report()
        {
            List<string> notes = new List<string>();
            // Each area lands in at most one list: off, or still on with at least one error, so
            // nothing is reported twice.
            List<GuardArea> switchedOff = All.Where(a => a.Disabled).ToList();
            List<GuardArea> wobbling = All.Where(a => !a.Disabled && a.Errors > 0).ToList();
            // With no errors anywhere, both lists are empty and Report returns an empty list. With
            // Menu off and Medic at 3 errors, it returns a warning naming the skill menu, then
            // "Errors so far, still running: Medic 3x."
            if (switchedOff.Count > 0)
            {
                notes.Add("WARNING: switched off after errors until the next lobby (see the " +
                          "BepInEx log): " + string.Join(", ", switchedOff.Select(a => a.Name)) + ".");
            }

            if (wobbling.Count > 0)
            {
                notes.Add("Errors so far, still running: " +
                          string.Join(", ", wobbling.Select(a => a.Name + " " + a.Errors + "x")) + ".");
            }

            return notes;
        }

        /// <summary>
        /// The third argument is a method handed to the area, here a HUD's Hide or a restore step,
        /// and null where the area has none.
        /// </summary>
        public static readonly GuardArea Movement = new GuardArea("Movement (speed, Surefooted)", DefaultLimit, null);
        public static readonly GuardArea Stamina = new GuardArea("Stamina (Recovery, Adrenaline)", DefaultLimit, null);
        public static readonly GuardArea PlayerSkills = new GuardArea("Local skills and HUD lines", DefaultLimit, LocalSkills.HideHud);
        public static readonly GuardArea Nerves = new GuardArea("Nerves", DefaultLimit, null);
        public static readonly GuardArea Damage = new GuardArea("Damage (Second Wind, Vitality)", DefaultLimit, null);
        public static readonly GuardArea InstantKills = new GuardArea("Instant kills (Second Wind, Blast Shield)", DefaultLimit, null);
        public static readonly GuardArea Electrician = new GuardArea("Electrician", DefaultLimit, null);
        public static readonly GuardArea LightningRod = new GuardArea("Lightning Rod", DefaultLimit, null);
        public static readonly GuardArea Stats = new GuardArea("Stats (speed, slots, health)", DefaultLimit, null);
        public static readonly GuardArea HostChecks = new GuardArea("Host checks (kill XP, Danger Sense, versions)", DefaultLimit, null);
        public static readonly GuardArea Profile = new GuardArea("Profile upload", DefaultLimit, null);
        public static readonly GuardArea Menu = new GuardArea("Skill menu", DefaultLimit, SkillMenu.CloseAfterErrors);
        public static readonly GuardArea Medic = new GuardArea("Medic", DefaultLimit, null);
        public static readonly GuardArea FastHands = new GuardArea("Fast Hands", DefaultLimit, null);
        public static readonly GuardArea Lockpicker = new GuardArea("Lockpicker", DefaultLimit, null);
        public static readonly GuardArea FieldHacker = new GuardArea("Field Hacker", DefaultLimit, null);
        public static readonly GuardArea CoilBreaker = new GuardArea("Coil Breaker", DefaultLimit, null);
        public static readonly GuardArea CoilBreakerHost = new GuardArea("Coil Breaker (host)", DefaultLimit, null);
        public static readonly GuardArea Wristwatch = new GuardArea("Wristwatch", DefaultLimit, null);
        public static readonly GuardArea TrainedEyes = new GuardArea("Trained Eyes", DefaultLimit, LethalRPG.TrainedEyes.Restore);
        public static readonly GuardArea GunkProof = new GuardArea("Gunk Proof", DefaultLimit, null);
        public static readonly GuardArea PestControl = new GuardArea("Pest Control", DefaultLimit, null);
        public static readonly GuardArea GentleCollector = new GuardArea("Gentle Collector", DefaultLimit, null);
        public static readonly GuardArea SoftLanding = new GuardArea("Soft Landing", DefaultLimit, null);
        public static readonly GuardArea GhostStep = new GuardArea("Ghost Step", DefaultLimit, null);
        public static readonly GuardArea Overcharge = new GuardArea("Overcharge", DefaultLimit, null);
        public static readonly GuardArea Mechanic = new GuardArea("Mechanic", DefaultLimit, null);
        public static readonly GuardArea DangerSense = new GuardArea("Danger Sense", DefaultLimit, DangerHud.Hide);
        public static readonly GuardArea BioMonitor = new GuardArea("Bio Monitor", DefaultLimit, InfectionHud.Hide);
        public static readonly GuardArea Compass = new GuardArea("Compass", DefaultLimit, CompassHud.Hide);
        public static readonly GuardArea Prospector = new GuardArea("Prospector", DefaultLimit, ProspectorHud.Hide);
        public static readonly GuardArea Quartermaster = new GuardArea("Quartermaster", DefaultLimit, QuartermasterHud.Hide);
        public static readonly GuardArea StatusLine = new GuardArea("Status line", DefaultLimit, StatusHud.Hide);
        public static readonly GuardArea SkillBox = new GuardArea("Skill box", DefaultLimit, SkillBoxHud.Hide);
        public static readonly GuardArea Tips = new GuardArea("Tips for new players", DefaultLimit, null);
        /// <summary>
        /// These areas pass 0 as their limit instead of DefaultLimit.
        /// </summary>
        public static readonly GuardArea Commands = new GuardArea("Commands (terminal, skill menu)", 0, null);
        public static readonly GuardArea Sync = new GuardArea("Sync to clients", 0, null);
        public static readonly GuardArea StateConfirmations = new GuardArea("State confirmations", 0, null);
        public static readonly GuardArea SaveProtection = new GuardArea("Save protection", 0, null);
        public static readonly GuardArea OrbitSwitch = new GuardArea("Team switch in orbit", 0, null);
        public static readonly GuardArea Journal = new GuardArea("Run journal", DefaultLimit, null);
        public static readonly GuardArea SelfTest = new GuardArea("Self-test", 0, null);

        /// <summary>
        /// Static fields are initialized in the order they are written, so this array must stay
        /// below every area it lists; declared above them, it would hold nulls.
        /// </summary>
        public static readonly GuardArea[] All =
        {
            Movement, Stamina, PlayerSkills, Nerves, Damage, InstantKills, Electrician, LightningRod,
            Stats, HostChecks, Profile, Menu, Medic, FastHands, Lockpicker, FieldHacker,
            CoilBreaker, CoilBreakerHost, Wristwatch, TrainedEyes, GunkProof, PestControl,
            GentleCollector, SoftLanding, GhostStep, Overcharge, Mechanic, DangerSense, BioMonitor,
            Compass, Prospector, Quartermaster, StatusLine, SkillBox, Tips, Commands, Sync,
            StateConfirmations, SaveProtection, OrbitSwitch, Journal, SelfTest
        };
    }

    // Both hooks pass the game's value through unchanged at 1f, so everyone
    // without the perk plays exactly as before.
    internal static class GunkProof
    {
        internal const float GameVisorRate = 0.05f;
        internal const float GameFullSlip = 5f;

        /// <summary>
        /// VisorFactor is never below 1, so the perk can only speed up visor clearing. With
        /// VisorClearSpeed 2 the rate doubles, while a setting of 0.5 is raised to 1 and changes
        /// nothing.
        /// </summary>
        public static float VisorRate(float rate) =>
            Guard.Run(Guard.GunkProof, VisorFactor, RpgState.LocalPlayer, 1f) * rate;

        public static float Slip(float slipperiness)
        {
            float factor = Guard.Run(Guard.GunkProof, SlipFactor, RpgState.LocalPlayer, 1f);
            // A factor of 1 means no perk, so the game's value passes through untouched. A NaN
            // factor also falls through here, because every comparison with NaN is false.
            if (!(factor < 1f))
            {
                return slipperiness;
            }

            // The value is first capped at GameFullSlip and then scaled. With SlipReduction 0.4
            // the factor is 0.6, so a slipperiness of 8 becomes min(8, 5) × 0.6 = 3.
            return Mathf.Min(slipperiness, GameFullSlip) * factor;
        }

        internal static float SlipFactor(PlayerControllerB player)
        {
            if (!Applies(player))
            {
                return 1f;
            }

            // Clamp01 keeps the factor between 0 and 1, so a reduction above 1 gives 0 instead of
            // a negative slip.
            return 1f - Mathf.Clamp01(RpgState.Param(UpgradeType.GunkProof, "SlipReduction"));
        }

        internal static float VisorFactor(PlayerControllerB player)
        {
            if (!Applies(player))
            {
                return 1f;
            }

            return Mathf.Max(1f, RpgState.Param(UpgradeType.GunkProof, "VisorClearSpeed"));
        }

        private static bool Applies(PlayerControllerB player)
        {
            // A null or dead player, or one without the perk, gets the neutral factor 1 from both
            // factor methods.
            return player != null && !player.isPlayerDead &&
                   RpgState.Has(player, UpgradeType.GunkProof);
        }
    }

    // The distance and aim rules around a hack. Every method is pure.
    internal static class HackGeometry
    {
        /// <summary>
        /// Angle is in degrees between the view and the target, Distance is in world units from the
        /// eye, and Point is the world position the reading refers to.
        /// </summary>
        internal readonly struct Aim
        {
            public readonly float Angle;
            public readonly float Distance;
            public readonly Vector3 Point;

            public Aim(float angle, float distance, Vector3 point)
            {
                Angle = angle;
                Distance = distance;
                Point = point;
            }
        }

        public static Aim AtPoint(Vector3 eye, Vector3 forward, Vector3 point)
        {
            Vector3 toPoint = point - eye;
            // Vector3.Angle gives degrees from 0 to 180 whatever the lengths of the two vectors.
            return new Aim(Vector3.Angle(forward, toPoint), toPoint.magnitude, point);
        }

        // From outside it is where the ray first meets the box; from inside
        // the eye itself is the reading.
        public static Aim AtBox(Box box, Vector3 eye, Vector3 forward)
        {
            // Forward is normalized before it is rotated into the box's frame, and rotation keeps
            // length, so the distance from Entry is in world units.
            forward = forward.normalized;
            Quaternion inverse = Conjugate(box.Rotation);
            Vector3 origin = inverse * (eye - box.Center);
            Vector3 direction = inverse * forward;
            Vector3 half = box.HalfSize;

            // Eye inside the box gives angle 0 and distance 0.
            if (Mathf.Abs(origin.x) <= half.x &&
                Mathf.Abs(origin.y) <= half.y &&
                Mathf.Abs(origin.z) <= half.z)
            {
                return new Aim(0f, 0f, eye);
            }

            if (Entry(origin, direction, half, out float distance))
            {
                return new Aim(0f, distance, eye + forward * distance);
            }

            // ClosestToView returns a point in box axes, so it is rotated back and moved to the
            // box centre before the distance is measured.
            Vector3 onBox = box.Center + (box.Rotation * ClosestToView(origin, direction, half, out float angle));
            return new Aim(angle, Vector3.Distance(eye, onBox), onBox);
        }

        internal readonly struct Box
        {
            public readonly Vector3 Center;
            public readonly Quaternion Rotation;
            public readonly Vector3 HalfSize;

            public Box(Vector3 center, Quaternion rotation, Vector3 halfSize)
            {
                Center = center;
                Rotation = rotation;
                HalfSize = halfSize;
            }

            public static Box FromCollider(Vector3 position, Quaternion rotation, Vector3 lossyScale, Vector3 center, Vector3 size)
            {
                // Abs keeps half sizes positive under a negative scale. Size (2,1,4) with scale
                // (1,-2,1) scales to (2,-2,4) and gives half size (1,1,2).
                Vector3 scaled = Vector3.Scale(size, lossyScale);
                return new Box(
                    position + (rotation * Vector3.Scale(center, lossyScale)),
                    rotation,
                    new Vector3(Mathf.Abs(scaled.x), Mathf.Abs(scaled.y), Mathf.Abs(scaled.z)) * 0.5f);
            }
        }
        /// <summary>
        /// Treats the box as a flat panel on its thinnest axis. An opening above 0 cuts a slot
        /// through the panel's centre, and a view that lands in the slot counts as 90 degrees off.
        /// </summary>
        public static Aim AtFace(Box box, Vector3 eye, Vector3 forward, float tolerance, float opening = 0f)
        {
            forward = forward.normalized;
            Quaternion inverse = Conjugate(box.Rotation);
            Vector3 origin = inverse * (eye - box.Center);
            Vector3 direction = inverse * forward;
            Vector3 half = box.HalfSize;

            // The face normal is the axis with the smallest half size, with ties going to x, then
            // y. Half size (0.05,1,0.5) gives face 0 and panel axes a = 1, b = 2.
            int face = half.x <= half.y && half.x <= half.z ? 0 : half.y <= half.z ? 1 : 2;
            int a = (face + 1) % 3;
            int b = (face + 2) % 3;
            Vector3 across = half;
            // Zeroing the face axis flattens the box onto its middle plane, so the panel has no
            // thickness.
            across[face] = 0f;

            // The slot runs along the panel axis whose world direction is the more level one,
            // meaning the smaller absolute y.
            int blade = Upright(box.Rotation, a) <= Upright(box.Rotation, b) ? a : b;
            // Opening is a fraction of that axis's half-width. Opening 0.2 with a half-width of
            // 0.5 gives a gap of 0.1, so blade coordinates between -0.1 and 0.1 lie in the slot.
            float gap = Mathf.Clamp01(opening) * across[blade];

            // Side points from the eye's side of the plane toward the panel. An eye exactly in the
            // plane uses the view's own sign instead, so approach is never negative there.
            float side = origin[face] > 0f ? -1f : origin[face] < 0f ? 1f : direction[face] < 0f ? -1f : 1f;
            // Approach is the cosine between the view and the normal facing into the panel.
            float approach = direction[face] * side;
            // A view within tolerance degrees of running along the plane, or pointing away, is
            // handled as a miss. With tolerance 10 the limit is sin 10° ≈ 0.174, so approach 0.1
            // gives the projected point at acos(0.1) ≈ 84.3 degrees.
            if (approach <= Mathf.Max(Mathf.Sin(tolerance * Mathf.Deg2Rad), 1e-6f))
            {
                // The small epsilon (1e-6) keeps a shot that brushes the
                // face edge-on from dividing by zero.
                Vector3 near = Vector3.zero;
                near[a] = Mathf.Clamp(origin[a], -across[a], across[a]);
                near[b] = Mathf.Clamp(origin[b], -across[b], across[b]);
                // A point that projects into the slot is pushed out to the slot's nearer edge.
                if (Mathf.Abs(near[blade]) < gap) near[blade] = near[blade] < 0f ? -gap : gap;
                Vector3 onPanel = box.Center + (box.Rotation * near);
                return new Aim(
                    Mathf.Acos(Mathf.Clamp(approach, -1f, 1f)) * Mathf.Rad2Deg,
                    Vector3.Distance(eye, onPanel),
                    onPanel);
            }

            // Ray and plane meet at the eye's distance from the plane divided by approach. An eye
            // 2 units away with approach 0.5 hits at distance 4.
            float distance = Mathf.Abs(origin[face]) / approach;
            Vector3 plane = origin + (direction * distance);
            if (Mathf.Abs(plane[a]) <= across[a] && Mathf.Abs(plane[b]) <= across[b])
            {
                return new Aim(
                    Mathf.Abs(plane[blade]) < gap ? 90f : 0f,
                    distance,
                    eye + forward * distance);
            }

            // With no slot, the edges along the face axis have zero length. ClosestOnEdge then
            // gets a zero denominator and checks only their end points, so only the rectangle's
            // outline counts.
            if (gap <= 0f)
            {
                Vector3 onEdge = box.Center + box.Rotation * ClosestToView(origin, direction, across, out float angle);
                return new Aim(angle, Vector3.Distance(eye, onEdge), onEdge);
            }

            Vector3 halfFace = across;
            // The panel is split into two solid halves on either side of the slot. A half-width of
            // 0.5 with gap 0.1 gives halves of half-width 0.2 centred at +0.3 and -0.3, covering
            // 0.1 to 0.5 and -0.5 to -0.1.
            halfFace[blade] = (across[blade] - gap) * 0.5f;
            Vector3 slot = Vector3.zero;
            slot[blade] = (across[blade] + gap) * 0.5f;

            // Each half is tested as a box centred at the origin by moving the eye, and the result
            // is moved back. Lower is the half at +slot and upper is the half at -slot.
            Vector3 lower = slot + ClosestToView(origin - slot, direction, halfFace, out float lowerAngle);
            Vector3 upper = ClosestToView(origin + slot, direction, halfFace, out float upperAngle) - slot;
            // The smaller angle wins, and on a tie the half at +slot is chosen.
            Vector3 pick = box.Center + (box.Rotation * (lowerAngle <= upperAngle ? lower : upper));
            return new Aim(Mathf.Min(lowerAngle, upperAngle), Vector3.Distance(eye, pick), pick);
        }

        private static float Upright(Quaternion rotation, int axis)
        {
            Vector3 local = Vector3.zero;
            local[axis] = 1f;
            return Mathf.Abs((rotation * local).y);
        }

        // Inverse of a rotation quaternion.
        private static Quaternion Conjugate(Quaternion rotation) =>
            new Quaternion(-rotation.x, -rotation.y, -rotation.z, rotation.w);

        // Where the ray meets the box -- the standard slab test
        // over three pairs of parallel planes.
        private static bool Entry(Vector3 origin, Vector3 direction, Vector3 half, out float distance)
        {
            // Near starts at 0, so a box lying wholly behind the eye gives a negative far, then
            // near > far, and no hit.
            float near = 0f;
            float far = float.PositiveInfinity;

            for (int axis = 0; axis < 3; axis++)
            {
                float o = origin[axis];
                float d = direction[axis];
                float h = half[axis];

                if (Mathf.Abs(d) < 1e-6f)
                {
                    // A ray parallel to a slab hits only if the origin already lies between that
                    // slab's planes.
                    if (o < -h || o > h)
                    {
                        distance = 0f;
                        return false;
                    }
                    continue;
                }

                // Origin (-3,0,0), direction (1,0,0) and half size (1,1,1) give 2 and 4 on x. The
                // y and z axes are parallel and inside their slabs, so the ray enters at distance
                // 2.
                float near1 = (-h - o) / d;
                float near2 = (h - o) / d;
                near = Mathf.Max(near, Mathf.Min(near1, near2));
                far = Mathf.Min(far, Mathf.Max(near1, near2));
            }

            distance = near;
            return near <= far;
        }

        // The point on the box's twelve edges closest to the view direction.
        // The point comes back in the box's own axes, like the eye.
        private static Vector3 ClosestToView(Vector3 eye, Vector3 forward, Vector3 half, out float angle)
        {
            // -2 lies below any real cosine, so the first edge always replaces the start value.
            float bestCos = -2f;
            Vector3 best = Vector3.zero;

            for (int axis = 0; axis < 3; axis++)
            {
                int u = (axis + 1) % 3;
                int v = (axis + 2) % 3;
                // For each axis, the four edges parallel to it start at corners picked by the two
                // bits of corner, which makes twelve edges in all.
                for (int corner = 0; corner < 4; corner++)
                {
                    Vector3 a = Vector3.zero;
                    a[axis] = -half[axis];
                    a[u] = (corner & 1) == 0 ? -half[u] : half[u];
                    a[v] = (corner & 2) == 0 ? -half[v] : half[v];

                    Vector3 b = a;
                    b[axis] = half[axis];

                    Vector3 point = ClosestOnEdge(eye, forward, a, b, out float cos);
                    // A larger cosine means a smaller angle to the view, so the edge point nearest
                    // the line of sight wins.
                    if (cos > bestCos)
                    {
                        bestCos = cos;
                        best = point;
                    }
                }
            }

            angle = Mathf.Acos(Mathf.Clamp(bestCos, -1f, 1f)) * Mathf.Rad2Deg;
            return best;
        }

        private static Vector3 ClosestOnEdge(Vector3 eye, Vector3 forward, Vector3 a, Vector3 b, out float bestCos)
        {
            Vector3 eyeToA = a - eye;
            Vector3 edge = b - a;

            float rayDotA = Vector3.Dot(forward, eyeToA);
            float rayDotEdge = Vector3.Dot(forward, edge);
            float eyeToA2 = Vector3.Dot(eyeToA, eyeToA);
            float ab = Vector3.Dot(eyeToA, edge);
            float b2 = Vector3.Dot(edge, edge);
            // The candidate comes from setting to zero the derivative of the cosine between the
            // view and the point a + t·edge. This assumes forward has length 1, which both callers
            // ensure.
            float denom = rayDotEdge * ab - rayDotA * b2;

            // clamped to the segment
            float position = Mathf.Abs(denom) > 1e-9f
                ? Mathf.Clamp01((rayDotA * ab - rayDotEdge * eyeToA2) / denom)
                : 0f;

            bestCos = -2f;
            Vector3 best = a;

            // Both end points (t = 0 and 1) and the inner candidate are compared, because the best
            // cosine on a segment can sit at an end.
            for (int candidate = 0; candidate < 3; candidate++)
            {
                float t = candidate == 2 ? position : candidate;
                Vector3 toPoint = eyeToA + (edge * t);
                float magnitude = toPoint.magnitude;
                // A point at the eye itself counts as dead ahead, with cosine 1, which avoids
                // dividing by zero.
                float cos = magnitude > 1e-6f ? Vector3.Dot(forward, toPoint) / magnitude : 1f;
                if (cos > bestCos)
                {
                    bestCos = cos;
                    best = a + (edge * t);
                }
            }

            return best;
        }
    }
}
