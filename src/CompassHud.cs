using System;
using System.Globalization;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace LethalRPG
{
    // Compass: a route to the nearest way out, found along the navmesh. Where there is
    // no navmesh route, a straight line from where you stand to the way out stands in, and
    // `Roughly` marks its distance as a guess. Where a route ends at a shut door, which the
    // navmesh does not carve a hole for, the line is cut at the door. Where the way out is
    // through the mine lift, the route rides it.
    // The route is worked out twice a second rather than every frame.
    internal static class CompassHud
    {
        private static readonly HudLine Line = new HudLine("LethalRPG Compass");

        private const float SearchInterval = 1.0f;
        private const float RouteInterval = 0.5f;
        private const float SampleRadius = 3.0f;  // how far off the mesh a point may be and still be snapped onto it
        internal const int MaxCorners = 128;       // the most corners a route holds
        private const float KeepOffMesh = 30.0f;   // how long a lift route outlasts being off the mesh

        // How far off the mesh a door may stand and still be counted.
        private const float DoorSample = 4.0f;
        internal const int MaxDoors = 12;

        private static EntranceTeleport[] exits = new EntranceTeleport[0];
        private static int outsideCount;
        private static int[] outside = new int[0];

        private static float nextSearch;
        private static float nextRoute;

        // One route, worked out twice a second and read every frame afterwards.
        private sealed class Way
        {
            public readonly Vector3[] Corners;
            public readonly float[] Rest;
            public int Count;
            public int Segment;
            public int Ride = -1;       // the corner the route boards the mine lift at; -1 when it does not ride it
            public CompassMark Mark;
            public bool Fire;
            public EntranceTeleport Exit;
            public Vector3 Door;
            // The door the line is cut at and its code, so the words for it are only redone
            // when the door changes.
            public UnityEngine.Component Shut;
            public string ShutCode;
            public string Words;
            public int Floor;
            // When the player last stood on the mesh.
            public float OnMeshAt;

            public Way(int corners)
            {
                Corners = new Vector3[corners];
                Rest = new float[corners];
            }
        }

        private static readonly Way way = new Way(MaxCorners);

        // A route to one of the mine lift's landings.
        private sealed class Leg
        {
            public readonly Vector3[] Corners;
            public int Count;
            public bool Complete;
            public float Length;

            public Leg(int corners)
            {
                Corners = new Vector3[corners];
            }
        }

        // The mine lift's two landings, and the route from the start to each, asked once per search.
        private sealed class Lift
        {
            public MineshaftElevatorController Controller;
            public bool Asked;
            public Vector3 Bottom;
            public Vector3 Top;
            public bool BottomOnMesh;
            public bool TopOnMesh;
            public readonly Leg ToBottom;
            public readonly Leg ToTop;

            public Lift(int corners)
            {
                ToBottom = new Leg(corners);
                ToTop = new Leg(corners);
            }
        }

        private static readonly Lift lift = new Lift(MaxCorners);

        private static TerminalAccessibleObject[] bigDoors = new TerminalAccessibleObject[0];
        private static DoorLock[] locks = new DoorLock[0];

        // The mesh carving of a locked door, read off its private field.
        private static readonly AccessTools.FieldRef<DoorLock, NavMeshObstacle> Obstacle =
            AccessTools.FieldRefAccess<DoorLock, NavMeshObstacle>("navMeshObstacle");
        private static readonly int[] shut = new int[MaxDoors];
        private static readonly float[] detours = new float[MaxDoors];
        private static readonly Vector3[] doorPoints = new Vector3[MaxDoors];
        private static readonly Vector3[] doorRoots = new Vector3[MaxDoors];
        private static readonly Vector3[] toDoor = new Vector3[MaxCorners];
        private static readonly Vector3[] fromDoor = new Vector3[MaxCorners];
        private static bool doorsFound;

        private static UnityEngine.AI.NavMeshPath path;
        private static readonly Vector3[] scratch = new Vector3[MaxCorners];
        private static readonly Vector3[] leg = new Vector3[MaxCorners];

        // What was last shown, so the line is only rebuilt where the reading on it changes.
        private static int lastMeters = -1;
        private static int lastDirection;
        private static bool lastFire;
        private static int lastFloor;
        private static CompassMark lastMark;
        private static string lastDoor;
        private static string lastText;

        public static void Hide()
        {
            Line.Clear();
        }

        // `line` is the next free line in the corner; returns the next one after.
        public static int Tick(PlayerControllerB player, int line)
        {
            if (!player.isInsideFactory || player.isPlayerDead
                || !RpgState.Has(player, UpgradeType.Compass))
            {
                Line.Clear();
                // Forgetting here makes the search run on the very next tick the compass is in use
                // again.
                Forget();
                return line;
            }

            if (Time.time >= nextSearch)
            {
                nextSearch = Time.time + SearchInterval;
                // The exits and the lift are found again every second, since they can come and go
                // with the level.
                exits = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>();
                FindOutside();
                lift.Controller = UnityEngine.Object.FindObjectOfType<MineshaftElevatorController>();
            }

            Vector3 position = player.transform.position;
            if (Time.time >= nextRoute)
            {
                nextRoute = Time.time + RouteInterval;
                Search(position);
            }
            if (way.Count == 0)
            {
                Line.Clear();
                return line;
            }

            way.Segment = CompassRoute.Follow(way.Corners, way.Count, position, way.Segment);
            // While riding the lift, `Car()` gives where the car is now, so the arrow follows it.
            Vector3 target = CompassRoute.Target(way.Corners, way.Count, position, way.Segment, way.Mark, way.Ride, Car());
            int direction = CompassRoute.Direction(CompassRoute.Angle(player.transform.forward, target - position));
            CompassMark shown = CompassRoute.Shown(way.Mark, way.Ride, way.Segment);
            bool roughly = shown == CompassMark.Roughly;
            // A guessed route's distance is the straight line to the way out rather than what is
            // left along the corners.
            float meters = roughly ? Vector3.Distance(position, way.Door)
                : CompassRoute.Remaining(way.Corners, way.Count, way.Rest, position, way.Segment);
            // The floor is only redone while grounded, so it holds through a drop or a climb.
            if (player.thisController == null || player.thisController.isGrounded)
            {
                way.Floor = roughly
                    ? CompassRoute.Floor(way.Door.y - position.y)
                    : CompassRoute.Floor(way.Corners, way.Count, position.y, way.Segment + 1);
            }
            int floor = way.Floor;

            int shownMeters = Mathf.RoundToInt(meters);
            string doorWords = shown == CompassMark.Door ? way.Words : null;

            // While the skill box is up, it shows the reading in place of this line.
            if (SkillBoxHud.InUse)
            {
                Line.Clear();
                // The reading is handed to the skill box, so this line takes no space and `line`
                // comes back unchanged.
                SkillBoxHud.Live.Exit = true;
                SkillBoxHud.Live.ExitDirection = direction;
                SkillBoxHud.Live.ExitMeters = shownMeters;
                SkillBoxHud.Live.ExitFire = way.Fire;
                SkillBoxHud.Live.ExitFloor = floor;
                SkillBoxHud.Live.ExitMark = shown;
                SkillBoxHud.Live.ExitDoor = doorWords;
                return line;
            }

            // A null `lastText` forces the text to be built on the first frame.
            if (lastText == null || shownMeters != lastMeters || direction != lastDirection
                || way.Fire != lastFire || floor != lastFloor || shown != lastMark || doorWords != lastDoor)
            {
                lastMeters = shownMeters;
                lastDirection = direction;
                lastFire = way.Fire;
                lastFloor = floor;
                lastMark = shown;
                lastDoor = doorWords;
                lastText = LineText(direction, shownMeters, way.Fire, floor, shown, doorWords);
            }
            return Line.Show(lastText, line);
        }

        // The line in the corner: the way out and its distance, `?` where the distance is a
        // guess, then the shut door, the lift, or UP or DOWN for the floor the way out is on,
        // flanked by arrows for which way to turn.
        internal static string LineText(int direction, int meters, bool fire, int floor,
            CompassMark mark, string door = null)
        {
            string what = "EXIT " + CompassRoute.ExitName(fire) + " "
                + meters.ToString(CultureInfo.InvariantCulture) + "m"
                + (mark == CompassMark.Roughly ? "?" : "")
                + (mark == CompassMark.Door ? " " + (string.IsNullOrEmpty(door) ? "CLOSED DOOR" : door)
                    : mark == CompassMark.Elevator ? " ELEVATOR"
                    : floor > 0 ? " UP" : floor < 0 ? " DOWN" : "");
            // 0 means ahead and 3 means behind. Negative values mean turn left. Any other value
            // falls to the right-hand arrows.
            switch (direction)
            {
                case 0: return "^ " + what + " ^";
                case 3: return "v " + what + " v";
                case -2: return "<< " + what;
                case -1: return "< " + what;
                case 1: return what + " >";
                default: return what + " >>";
            }
        }

        private static void Forget()
        {
            way.Count = 0;
            way.Floor = 0;
            nextSearch = 0.0f;
            nextRoute = 0.0f;
            doorsFound = false;
        }

        // The point to aim at while the route rides the lift: where the car is now.
        private static Vector3? Car()
        {
            MineshaftElevatorController controller = lift.Controller;
            return way.Mark == CompassMark.Elevator && controller != null && controller.elevatorInsidePoint != null
                ? controller.elevatorInsidePoint.position : null;
        }

        // Every entrance id whose teleport leads into the building, so finding whether an exit
        // leads out is a lookup.
        private static void FindOutside()
        {
            // The array only ever grows. Only its first `outsideCount` entries are valid.
            if (outside.Length < exits.Length)
            {
                outside = new int[exits.Length];
            }
            outsideCount = 0;
            // Null entries are skipped, since an object may have left the scene since the search.
            foreach (EntranceTeleport teleport in exits)
            {
                if (teleport != null && teleport.isEntranceToBuilding)
                {
                    outside[outsideCount++] = teleport.entranceId;
                }
            }
        }

        private static void Search(Vector3 position)
        {
            if (path == null)
            {
                path = new UnityEngine.AI.NavMeshPath();
            }

            // The player is snapped onto the mesh first; off it, a route riding the lift is kept
            // for a while.
            bool onMesh = NavMesh.SamplePosition(position, out UnityEngine.AI.NavMeshHit stood, SampleRadius, NavMesh.AllAreas);
            if (onMesh)
            {
                way.OnMeshAt = Time.time;
            }
            else if (way.Count > 0 && way.Mark == CompassMark.Elevator
                && Time.time - way.OnMeshAt < KeepOffMesh)
            {
                // While riding the lift the player is off the mesh, so the lift route is kept for
                // up to `KeepOffMesh` seconds after they last stood on it rather than being lost.
                return;
            }
            // Off the mesh, the raw position stands in as the start. Only the straight-line
            // guesses use it.
            Vector3 start = onMesh ? stood.position : position;
            // This resets the lift, so its landings and routes are asked again once in this
            // search, for the new start.
            lift.Asked = false;

            // Each way out is weighed by its route; one off the mesh or without a route is held
            // as a straight line from where you stand.
            EntranceTeleport prior = way.Count > 0 ? way.Exit : null;
            CompassRoute.Candidate? best = null;
            bool bestMeshed = false;
            Vector3 bestStood = default;
            foreach (EntranceTeleport teleport in exits)
            {
                if (teleport == null || teleport.isEntranceToBuilding
                    || !CompassRoute.LeadsOut(teleport.entranceId, outside, outsideCount))
                {
                    continue;
                }
                // This tells Beats which exit is the one already shown.
                bool kept = prior != null && teleport == prior;
                Vector3 end = teleport.entrancePoint != null ? teleport.entrancePoint.position : teleport.transform.position;
                int count;
                int ride = -1;
                CompassRoute.Candidate candidate;
                bool exitMeshed = false;
                Vector3 exitStood = default;
                // The exit is only routed on the mesh when the player stands on it too. Otherwise
                // both ends could not be snapped.
                if (onMesh && NavMesh.SamplePosition(end, out UnityEngine.AI.NavMeshHit meshed, SampleRadius, NavMesh.AllAreas))
                {
                    exitMeshed = true;
                    exitStood = meshed.position;
                    count = Calculate(start, meshed.position, scratch, out bool complete, out float length);
                    if (complete)
                    {
                        candidate = new CompassRoute.Candidate(CompassMark.None, length, kept);
                    }
                    else if (ThroughLift(start, meshed.position, out int liftCount, out ride, out float liftLength))
                    {
                        count = liftCount;
                        candidate = new CompassRoute.Candidate(CompassMark.Elevator, liftLength, kept);
                    }
                    else
                    {
                        // The straight line is used when there is no route, when the route hit the
                        // corner cap, or when the partial route does not end nearer the way out.
                        // Otherwise the partial route is kept and the way out is put on as its
                        // last corner.
                        if (count == 0 || count >= MaxCorners || !CompassRoute.GetsCloser(start, scratch[count - 1], end))
                        {
                            count = Straight(position, end);
                        }
                        else
                        {
                            scratch[count++] = end;
                        }
                        // A guessed route is weighed by straight-line distance from the player,
                        // not by the length of its corners.
                        candidate = new CompassRoute.Candidate(CompassMark.Roughly, Vector3.Distance(position, end), kept);
                    }
                }
                else
                {
                    count = Straight(position, end);
                    candidate = new CompassRoute.Candidate(CompassMark.Roughly, Vector3.Distance(position, end), kept);
                }
                if (CompassRoute.Beats(candidate, best))
                {
                    best = candidate;
                    bestMeshed = exitMeshed;
                    bestStood = exitStood;
                    Keep(count, candidate.Mark, candidate.Length, ride);
                    way.Fire = CompassRoute.IsFire(teleport.entranceId);
                    way.Exit = teleport;
                    way.Door = end;
                }
            }
            if (!best.HasValue)
            {
                way.Count = 0;
            }
            else if (best.Value.Mark == CompassMark.Roughly && onMesh && bestMeshed)
            {
                ThroughDoor(start, bestStood, way.Door);
            }
            // The corners may have been replaced, so following starts again from the first
            // segment.
            way.Segment = 0;
        }

        // Keeps the route held in `scratch`: `Rest` then holds its distance at each corner, with
        // whatever the route is longer than its corners added on.
        private static void Keep(int count, CompassMark mark, float length, int ride)
        {
            System.Array.Copy(scratch, way.Corners, count);
            way.Count = count;
            way.Mark = mark;
            way.Ride = ride;
            // A guessed route has nothing added on. Otherwise the gap between the given length and
            // the corners' own length is spread into `Rest`. For example, a length of 60 m over
            // corners measuring 52 m adds 8 m.
            float recorded = mark == CompassMark.Roughly ? 0.0f
                : Mathf.Max(0.0f, length - CompassRoute.Length(scratch, count));
            CompassRoute.Rest(way.Corners, count, recorded, way.Rest);
        }

        // Where the way out is only a straight line, looks for a shut door between you and it and
        // cuts the route at the one it best runs through, with the words for that door.
        private static void ThroughDoor(Vector3 start, Vector3 exitEnd, Vector3 exit)
        {
            int count = ShutDoors(start, exit);
            int shutDoor = -1;
            int beforeCount = 0;
            int afterCount = 0;
            CompassRoute.DoorWay? chosen = null;
            for (int i = 0; i < count; i++)
            {
                CompassRoute.DoorWay way = Weigh(start, exitEnd, doorPoints[i], doorRoots[i],
                    shut[i] >= bigDoors.Length, out int before, out int after);
                if (!CompassRoute.Takes(way, chosen))
                {
                    continue;
                }
                shutDoor = i;
                chosen = way;
                beforeCount = before;
                afterCount = after;
                // The next door's Weigh will overwrite `scratch` and `leg`, so the legs of the
                // best door so far are saved now.
                System.Array.Copy(scratch, toDoor, beforeCount);
                System.Array.Copy(leg, fromDoor, afterCount);
            }
            if (!chosen.HasValue)
            {
                return;
            }
            System.Array.Copy(toDoor, scratch, beforeCount);
            Keep(CompassRoute.Through(scratch, beforeCount, fromDoor, afterCount),
                CompassMark.Door, chosen.Value.Length, -1);
            // This uses the same index layout as `shut`: below `bigDoors.Length` it is a big door
            // with a code, and from there on it is a lock with no code.
            int doorIndex = shut[shutDoor];
            string code = null;
            bool locked = doorIndex >= bigDoors.Length;
            UnityEngine.Component door;
            if (locked)
            {
                door = locks[doorIndex - bigDoors.Length];
            }
            else
            {
                door = bigDoors[doorIndex];
                code = bigDoors[doorIndex].objectCode;
            }
            // The door words are rebuilt only when the door or its code changes, or when none have
            // been made yet.
            if (door != way.Shut || code != way.ShutCode || way.Words == null)
            {
                way.Shut = door;
                way.ShutCode = code;
                way.Words = CompassRoute.DoorWords(locked, code);
            }
        }

        // How a route through this door comes out: walked from the start up to the door, and
        // from the way out back to it.
        private static CompassRoute.DoorWay Weigh(Vector3 start, Vector3 exitEnd, Vector3 point, Vector3 root, bool locked,
            out int first, out int second)
        {
            second = 0;
            first = Calculate(start, point, scratch, out bool fromWalked, out float fromBefore);
            // The walk counts as reaching the door only if its last corner ends within 5 m of the
            // door. An empty route or one cut off at `MaxCorners` gets an infinite gap, so this
            // door is never taken.
            float fromGap = first > 0 && first < MaxCorners ? Vector3.Distance(scratch[first - 1], point) : float.PositiveInfinity;
            if (fromGap > CompassRoute.DoorReach)
            {
                return new CompassRoute.DoorWay(fromGap, float.PositiveInfinity, float.PositiveInfinity, false);
            }
            // The second leg is worked out from the way out back to the door. The route is later
            // stitched so it meets the first leg at the door.
            second = Calculate(exitEnd, point, leg, out bool throughWalked, out float through);
            // Zero corners means there is no route, and `MaxCorners` corners means it was cut off.
            // Either way no length is given for going through this door.
            if (second == 0 || second == MaxCorners)
            {
                return new CompassRoute.DoorWay(fromGap, float.PositiveInfinity, float.PositiveInfinity, false);
            }
            Vector3 fromFinish = scratch[first - 1];
            Vector3 throughFinish = leg[second - 1];
            return new CompassRoute.DoorWay(fromGap,
                Vector3.Distance(throughFinish, point), fromBefore + Vector3.Distance(fromFinish, throughFinish) + through,
                CompassRoute.Across(fromFinish, throughFinish, root, locked));
        }

        // The shut big doors and locked doors nearest the line to the way out, down to `MaxDoors`
        // of them, narrowed to those standing on the mesh.
        private static int ShutDoors(Vector3 position, Vector3 exit)
        {
            if (!doorsFound)
            {
                doorsFound = true;
                bigDoors = UnityEngine.Object.FindObjectsOfType<TerminalAccessibleObject>();
                locks = UnityEngine.Object.FindObjectsOfType<DoorLock>();
            }
            int count = 0;
            for (int i = 0; i < bigDoors.Length + locks.Length; i++)
            {
                UnityEngine.Component door;
                if (i < bigDoors.Length)
                {
                    TerminalAccessibleObject terminal = bigDoors[i];
                    if (terminal == null)
                    {
                        // A door gone from the scene means the lists are stale, so they are found
                        // again next time.
                        doorsFound = false;
                        continue;
                    }
                    door = CompassRoute.ClosedBigDoor(terminal.isBigDoor, LocalSkills.IsOpen(terminal))
                        ? terminal : null;
                }
                else
                {
                    DoorLock pair = locks[i - bigDoors.Length];
                    if (pair == null)
                    {
                        doorsFound = false;
                        continue;
                    }
                    DoorLock twin = pair.twinDoor;
                    bool twinStands = twin != null && twin.isActiveAndEnabled && twin.isLocked;
                    // A locked door counts only if its twin does not stand locked in its place.
                    // Which of the two is kept is decided from their instance ids.
                    door = pair.isLocked
                        && !CompassRoute.TwinCounts(twinStands, pair.GetInstanceID(), twinStands ? twin.GetInstanceID() : 0)
                        ? pair : null;
                }
                if (door != null)
                {
                    CompassRoute.KeepNearest(shut, detours, ref count, i,
                        CompassRoute.Detour(position, door.transform.position, exit));
                }
            }
            // Narrowed to the ones that stand on the mesh.
            int kept = 0;
            for (int i = 0; i < count; i++)
            {
                int n = shut[i];
                // A lock is placed at its mesh carving, while a big door is placed at its own
                // position.
                Vector3 point = n < bigDoors.Length ? bigDoors[n].transform.position : Carve(locks[n - bigDoors.Length]);
                if (NavMesh.SamplePosition(point, out UnityEngine.AI.NavMeshHit hit, DoorSample, NavMesh.AllAreas))
                {
                    shut[kept] = n;
                    doorRoots[kept] = point;
                    doorPoints[kept++] = hit.position;
                }
            }
            return kept;
        }

        // Where a locked door stands, off its own mesh carving; falls back to the door's own
        // position where it carves nothing.
        private static Vector3 Carve(DoorLock door)
        {
            NavMeshObstacle obstacle = Obstacle(door);
            return obstacle != null ? obstacle.transform.TransformPoint(obstacle.center)
                : door.transform.position;
        }

        private static int Calculate(Vector3 from, Vector3 to, Vector3[] into, out bool complete, out float length)
        {
            complete = false;
            length = 0.0f;
            if (!NavMesh.CalculatePath(from, to, NavMesh.AllAreas, path))
            {
                return 0;
            }
            // GetCornersNonAlloc fills at most the array's length. The count is held to it so it
            // never reads past the array.
            int count = System.Math.Min(path.GetCornersNonAlloc(into), into.Length);
            complete = count > 0 && path.status == UnityEngine.AI.NavMeshPathStatus.PathComplete;
            // Where the corners are cut off at the cap, the gap to the end is counted too.
            length = CompassRoute.Length(into, count) + (count == into.Length ? Vector3.Distance(into[count - 1], to) : 0.0f);
            return count;
        }

        private static int Straight(Vector3 position, Vector3 door)
        {
            scratch[0] = position;
            scratch[1] = door;
            return 2;
        }

        // A route that rides the mine lift: to one landing, across the shaft, and from the other
        // landing to the way out.
        private static bool ThroughLift(Vector3 start, Vector3 end, out int count, out int ride, out float length)
        {
            count = 0;
            ride = -1;
            length = 0.0f;
            if (!AskLift(start))
            {
                return false;
            }
            // Boarding at the bottom landing needs the top landing on the mesh so the walk can go
            // on from there, and the other way round for the second check.
            if (lift.ToBottom.Complete && lift.TopOnMesh)
            {
                Join(lift.ToBottom, lift.Bottom, lift.Top, end, ref count, ref ride, ref length);
            }
            if (lift.ToTop.Complete && lift.BottomOnMesh)
            {
                Join(lift.ToTop, lift.Top, lift.Bottom, end, ref count, ref ride, ref length);
            }
            return count > 0;
        }

        // One way across the lift, kept where the walk on from the far landing is complete and
        // the whole is shorter than the way found before it.
        private static void Join(Leg first, Vector3 from, Vector3 to, Vector3 end,
            ref int count, ref int ride, ref float length)
        {
            // A first leg already at the cap leaves no room for the walk from the far landing.
            if (first.Count >= MaxCorners)
            {
                return;
            }
            int farCount = Calculate(to, end, leg, out bool complete, out float part);
            float through = first.Length + Vector3.Distance(from, to) + part;
            // A crossing is only taken where the walk from the far landing reaches the way out,
            // and only where it beats the crossing found before it.
            if (!complete || (count > 0 && through >= length))
            {
                return;
            }
            System.Array.Copy(first.Corners, scratch, first.Count);
            // The second leg is clipped so the whole route never holds more than `MaxCorners`
            // corners.
            int take = System.Math.Min(farCount, MaxCorners - first.Count);
            System.Array.Copy(leg, 0, scratch, first.Count, take);
            // The first leg's last corner is its landing, so that is where the route boards the
            // lift.
            ride = first.Count - 1;
            count = first.Count + take;
            length = through;
        }

        // The lift's landings and the routes to them, asked once per search.
        private static bool AskLift(Vector3 start)
        {
            MineshaftElevatorController controller = lift.Controller;
            if (controller == null || controller.elevatorBottomPoint == null || controller.elevatorTopPoint == null)
            {
                return false;
            }
            if (!lift.Asked)
            {
                lift.Asked = true;
                Vector3 bottom = controller.elevatorBottomPoint.position;
                Vector3 top = controller.elevatorTopPoint.position;
                lift.BottomOnMesh = NavMesh.SamplePosition(bottom, out UnityEngine.AI.NavMeshHit onBottom, SampleRadius, NavMesh.AllAreas);
                lift.TopOnMesh = NavMesh.SamplePosition(top, out UnityEngine.AI.NavMeshHit onTop, SampleRadius, NavMesh.AllAreas);
                // Where a sample fails its position is not used, because Ask leaves that landing's
                // leg empty.
                lift.Bottom = onBottom.position;
                lift.Top = onTop.position;
                Ask(lift.ToBottom, start, lift.Bottom, lift.BottomOnMesh);
                Ask(lift.ToTop, start, lift.Top, lift.TopOnMesh);
            }
            return true;
        }

        private static void Ask(Leg into, Vector3 start, Vector3 end, bool onMesh)
        {
            into.Complete = false;
            into.Length = 0.0f;
            into.Count = onMesh
                ? Calculate(start, end, into.Corners, out into.Complete, out into.Length)
                : 0;
        }
    }
}
