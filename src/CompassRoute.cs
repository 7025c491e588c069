using System;
using System.Globalization;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace LethalRPG
{
    internal static class CompassRoute
    {
        public const float AimDistance = 1.75f;
        public const float MinFlat = 0.01f;
        public const float FloorHeight = 2.5f;
        public const float MinProgress = 2f;
        public const float KeepMargin = 3f;
        public const string MainName = "MAIN";
        public const string FireName = "FIRE";
        public const float DoorReach = 5f;
        public const float PointReach = 0.5f;
        public const float GapMiddle = 1.2f;
        public const float LockedMiddle = 0.6f;
        public const int MaxDoorCode = 4;
        public const string DoorName = "DOOR";
        public const string ClosedDoor = "CLOSED DOOR";
        public const string LockedDoor = "LOCKED DOOR";

        internal readonly struct Candidate
        {
            public readonly CompassMark Mark;
            public readonly float Length;
            public readonly bool Shown;

            public Candidate(CompassMark mark, float length, bool shown = false)
            {
                Mark = mark;
                Length = length;
                Shown = shown;
            }

            public override string ToString() =>
                Mark + " " + Length.ToString("0.##", CultureInfo.InvariantCulture) + "m" + (Shown ? " shown" : "");
        }

        internal readonly struct DoorWay
        {
            public readonly float FromPlayer;
            public readonly float FromExit;
            public readonly float Length;
            public readonly bool Across;

            public DoorWay(float fromPlayer, float fromExit, float length, bool across)
            {
                FromPlayer = fromPlayer;
                FromExit = fromExit;
                Length = length;
                Across = across;
            }

            public override string ToString()
            {
                string plan = "player " + FromPlayer.ToString("0.##", CultureInfo.InvariantCulture) + "m, " +
                    "exit " + FromExit.ToString("0.##", CultureInfo.InvariantCulture) + "m, " +
                    "way " + Length.ToString("0.##", CultureInfo.InvariantCulture) + "m";
                return plan + (Across ? "" : ", not across");
            }
        }

        public static bool Beats(Candidate challenger, Candidate? best)
        {
            if (best == null)
            {
                return true;
            }
            bool challengerWalkable = Walkable(challenger.Mark);
            bool bestWalkable = Walkable(best.Value.Mark);
            if (challengerWalkable != bestWalkable)
            {
                return challengerWalkable;
            }
            float challengerWeight = Weighed(challenger);
            float bestWeight = Weighed(best.Value);
            // A walkable mark always beats one that is not, whatever the lengths. On equal weighed
            // length a shown candidate wins, so ties keep the current choice.
            return challengerWeight < bestWeight || challenger.Shown && challengerWeight == bestWeight;
        }

        public static bool Walkable(CompassMark mark)
        {
            return mark == CompassMark.None || mark == CompassMark.Elevator;
        }

        private static float Weighed(Candidate candidate)
        {
            // A candidate already shown counts 3 m shorter, so the needle does not flip between
            // two nearly equal choices.
            return candidate.Shown ? candidate.Length - KeepMargin : candidate.Length;
        }

        public static bool LeadsOut(int entranceId, int[] outside, int count)
        {
            for (int i = 0; i < count; i++)
            {
                if (outside[i] == entranceId)
                {
                    return true;
                }
            }
            return false;
        }

        public static bool IsFire(int entranceId)
        {
            // Entrance id 0 is taken as the main entrance; any other id is a fire exit.
            return entranceId != 0;
        }

        public static string ExitName(bool fire)
        {
            return fire ? FireName : MainName;
        }

        public static float Length(Vector3[] corners, int count)
        {
            float length = 0f;
            for (int i = 1; i < count; i++)
            {
                length += Vector3.Distance(corners[i - 1], corners[i]);
            }
            return length;
        }

        /// <summary>
        /// Fills rest[i] with the route length from point i to the end, plus the tail after the
        /// last point. Example: points 0, 3 and 7 m along a line with tail 1 gives rest 8, 5, 1.
        /// </summary>
        public static void Rest(Vector3[] corners, int count, float tail, float[] rest)
        {
            if (count <= 0)
            {
                return;
            }

            rest[count - 1] = tail;
            for (int i = count - 2; i >= 0; i--)
            {
                rest[i] = rest[i + 1] + Vector3.Distance(corners[i], corners[i + 1]);
            }
        }

        public static int Follow(Vector3[] corners, int count, Vector3 position, int segment)
        {
            if (count < 2)
            {
                return 0;
            }

            // The hint is clamped to a valid segment index, so a stale index from a longer route
            // cannot read past the end.
            segment = Math.Min(Math.Max(segment, 0), count - 2);
            float distance = SegmentDistanceSq(position, corners[segment], corners[segment + 1]);
            // Moves forward only while the next segment is at least as close; a route that loops
            // back near the player cannot pull the index backwards.
            while (segment + 2 < count)
            {
                float ahead = SegmentDistanceSq(position, corners[segment + 1], corners[segment + 2]);
                if (ahead > distance)
                {
                    break;
                }
                segment++;
                distance = ahead;
            }
            return segment;
        }

        /// <summary>
        /// How far ahead the needle aims: the first point down the route that is more than the aim
        /// distance away across the floor, so points right beside the player are skipped.
        /// </summary>
        public static int Aim(Vector3[] corners, int count, Vector3 position, int segment)
        {
            for (int index = Math.Max(segment + 1, 0); index < count; index++)
            {
                if (FlatDistanceSq(position, corners[index]) > AimDistance * AimDistance)
                {
                    return index;
                }
            }

            return Math.Max(count - 1, 0);
        }

        /// <summary>
        /// The point the needle points at. Normally that is the aimed point down the route. On the way
        /// to a lift it aims no further than the riding point, and once the player has reached it, at the
        /// car itself.
        /// </summary>
        public static Vector3 Target(
            Vector3[] corners, int count, Vector3 position, int segment, CompassMark mark, int ride,
            Vector3? car)
        {
            if (count <= 0)
            {
                return position;
            }
            if (!BeforeRide(corners, count, position, segment, mark, ride))
            {
                return corners[Aim(corners, count, position, segment)];
            }

            // Aims only within the points up to the riding point, so the needle never leads past
            // the lift before the player rides it.
            int first = Aim(corners, ride + 1, position, segment);
            // The walk to the riding point is done once the player stands within a step of it, or
            // stands closer to the car than the riding point does.
            bool steppedPast = FlatDistanceSq(position, corners[ride]) <= AimDistance * AimDistance;
            bool towardsCar = car != null && FlatDistanceSq(position, car.Value) < FlatDistanceSq(corners[ride], car.Value);
            // Until the riding point is reached, or while the aim is still short of it, the needle
            // keeps to the walk towards it.
            if (first < ride || !(steppedPast || towardsCar))
            {
                return corners[first];
            }

            // Once at the car the needle points at it, or at the player's own position when they
            // already stand within a step of it.
            return car != null && FlatDistanceSq(position, car.Value) > AimDistance * AimDistance
                ? car.Value
                : position;
        }

        public static bool BeforeRide(
            Vector3[] corners, int count, Vector3 position, int segment, CompassMark mark, int ride)
        {
            // Only counts while the player is still on the riding point's floor; after a ride up
            // or down the height gap ends it.
            return mark == CompassMark.Elevator && ride >= 0 && ride + 1 < count && segment <= ride &&
                   Mathf.Abs(position.y - corners[ride].y) < FloorHeight;
        }

        public static float Remaining(Vector3[] corners, int count, float[] rest, Vector3 position, int segment)
        {
            if (count <= 0)
            {
                return 0f;
            }

            // Distance to the next point ahead plus everything after it, so the part of the
            // current segment already walked is not counted.
            int first = Math.Min(Math.Max(segment + 1, 0), count - 1);
            return Vector3.Distance(position, corners[first]) + rest[first];
        }

        public static int Floor(Vector3[] corners, int count, float height, int from)
        {
            // Returns the first floor change met from the given point on, so a later change back
            // is not seen.
            for (int index = Math.Max(from, 0); index < count; index++)
            {
                int floor = Floor(corners[index].y - height);
                if (floor != 0)
                {
                    return floor;
                }
            }

            return 0;
        }

        public static int Floor(float rise)
        {
            // More than 2.5 m up is one floor up, more than 2.5 m down is one floor down; anything
            // between is the same floor.
            return rise > FloorHeight ? 1 : rise < -FloorHeight ? -1 : 0;
        }

        /// <summary>
        /// The mark shown for the route being followed. The lift mark is dropped once the route has been
        /// followed past the riding point, so the player is not still told to do a step already done.
        /// </summary>
        public static CompassMark Shown(CompassMark mark, int ride, int segment)
        {
            return mark == CompassMark.Elevator && segment > ride ? CompassMark.None : mark;
        }

        /// <summary>
        /// A door counts when the end of the stretch is at least two metres closer to it than the start.
        /// </summary>
        public static bool GetsCloser(Vector3 start, Vector3 end, Vector3 door)
        {
            // The margin is 3 * 2 / 3 = 2 m. Example: a stretch starting 6 m from the door counts
            // only if it ends 4 m or closer.
            return Vector3.Distance(end, door) + KeepMargin * 2f / 3f <= Vector3.Distance(start, door);
        }

        /// <summary>
        /// A big door only stands in the way while it is closed.
        /// </summary>
        public static bool ClosedBigDoor(bool isBigDoor, bool open)
        {
            return isBigDoor && !open;
        }

        /// <summary>
        /// How far the player walks to the door and on from it to the exit.
        /// </summary>
        public static float Detour(Vector3 player, Vector3 door, Vector3 exit)
        {
            return Vector3.Distance(player, door) + Vector3.Distance(door, exit);
        }

        /// <summary>
        /// Keeps the closest few, held in ascending order of key.
        /// </summary>
        public static void KeepNearest(int[] indices, float[] keys, ref int count, int index, float key)
        {
            int slot = count;
            // Walks back past larger keys only, so an equal key lands after the ones already held
            // and earlier entries keep their place.
            while (slot > 0 && keys[slot - 1] > key)
            {
                slot--;
            }
            // A key larger than every held one is dropped when the list is full.
            if (slot >= indices.Length)
            {
                return;
            }

            // Shifting stops at the last slot, so the largest key falls off when the list is full.
            for (int i = Math.Min(count, indices.Length - 1); i > slot; i--)
            {
                indices[i] = indices[i - 1];
                keys[i] = keys[i - 1];
            }
            indices[slot] = index;
            keys[slot] = key;
            count = Math.Min(count + 1, indices.Length);
        }

        public static bool TwinCounts(bool twinLocked, int id, int twinId)
        {
            // Of two locked twin doors only the one whose twin has the lower id counts, so the
            // pair is not counted twice.
            return twinLocked && twinId < id;
        }

        /// <summary>
        /// Whether a door sits in the middle of a stretch between two ends on the same floor.
        /// </summary>
        public static bool Across(Vector3 playerEnd, Vector3 exitEnd, Vector3 door, bool locked)
        {
            // Ends on different floors or at the same spot on the floor never count as across.
            if (Mathf.Abs(playerEnd.y - exitEnd.y) >= FloorHeight || FlatDistanceSq(playerEnd, exitEnd) < MinFlat * MinFlat)
            {
                return false;
            }

            // Smaller for a locked door, so it only counts where it sits right between the two ends.
            float middle = locked ? LockedMiddle : GapMiddle;
            return FlatDistanceSq((playerEnd + exitEnd) * 0.5f, door) <= middle * middle;
        }

        /// <summary>
        /// A door is in the way when both ends are within reach of it, one end is right at it, and it
        /// sits across the stretch between them.
        /// </summary>
        public static bool Blocks(DoorWay door)
        {
            // Example: 0.3 m from the player end and 4 m from the exit end blocks; 0.6 m from both
            // does not, since neither end is right at it.
            return door.FromPlayer <= DoorReach && door.FromExit <= DoorReach &&
                   Math.Min(door.FromPlayer, door.FromExit) <= PointReach && door.Across;
        }

        /// <summary>
        /// Whether one door is kept over the best so far: it has to block, and have a shorter way.
        /// </summary>
        public static bool Takes(DoorWay door, DoorWay? chosen)
        {
            return Blocks(door) && (chosen == null || door.Length < chosen.Value.Length);
        }

        /// <summary>
        /// The door in the route the needle would otherwise lead through, or -1 when there is none.
        /// </summary>
        public static int Blocking(DoorWay[] doors, int count)
        {
            int blocking = -1;
            for (int index = 0; index < count; index++)
            {
                DoorWay door = doors[index];
                // On equal way lengths the earlier door is kept, since only a strictly shorter way
                // takes over.
                if (Takes(door, blocking < 0 ? (DoorWay?)null : doors[blocking]))
                {
                    blocking = index;
                }
            }
            return blocking;
        }

        /// <summary>
        /// Appends the second route, reversed, after the first points of the route, and returns the new
        /// number of points.
        /// </summary>
        public static int Through(Vector3[] corners, int first, Vector3[] back, int second)
        {
            // Writes stop at the array's end, so a long second route is cut off rather than
            // overflowing.
            first = Math.Min(Math.Max(first, 0), corners.Length);
            int take = Math.Min(Math.Max(second, 0), corners.Length - first);
            for (int index = 0; index < take; index++)
            {
                corners[first + index] = back[second - 1 - index];
            }
            return first + take;
        }

        /// <summary>
        /// Reduces whatever the door panel says to the key a door is shown and remembered with: the
        /// letters A-Z and digits 0-9 in it, in order and upper case, at most four of them.
        /// </summary>
        public static string DoorCode(string code)
        {
            if (string.IsNullOrEmpty(code))
            {
                return "";
            }

            char[] buffer = new char[MaxDoorCode];
            int size = 0;
            string upper = code.ToUpperInvariant();
            for (int index = 0; index < upper.Length; index++)
            {
                char letter = upper[index];
                // Characters past the fourth kept one are skipped, so "ab-12c9" gives "AB12".
                if (size < MaxDoorCode && (letter >= 'A' && letter <= 'Z' || letter >= '0' && letter <= '9'))
                {
                    buffer[size++] = letter;
                }
            }

            return new string(buffer, 0, size);
        }

        /// <summary>
        /// What a door is called: locked takes it over whether or not a code is known. With no code left
        /// at all it is only a closed door.
        /// </summary>
        public static string DoorWords(bool locked, string code)
        {
            if (locked)
            {
                return LockedDoor;
            }

            string digits = DoorCode(code);
            return digits.Length > 0 ? DoorName + " " + digits : ClosedDoor;
        }

        public static float Angle(Vector3 forward, Vector3 to)
        {
            // A direction with almost no flat length gives 0, so it reads as straight ahead.
            // Height is ignored throughout.
            return FlatDistanceSq(to, Vector3.zero) < MinFlat * MinFlat
                ? 0f
                : Mathf.Atan2(forward.z * to.x - forward.x * to.z, forward.x * to.x + forward.z * to.z) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// Sorts a turn angle into a direction: 0 ahead, 1 slight, 2 sharp, carrying the sign of the
        /// angle, and 3 behind.
        /// </summary>
        public static int Direction(float angle)
        {
            float turn = Mathf.Abs(angle);
            if (turn <= 20f)
            {
                return 0;
            }
            if (turn >= 150f)
            {
                return 3;
            }
            // Example: -100 degrees gives -2 for sharp, 45 degrees gives 1 for slight.
            return (turn > 90f ? 2 : 1) * (angle < 0f ? -1 : 1);
        }

        private static float FlatDistanceSq(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return dx * dx + dz * dz;
        }

        private static float SegmentDistanceSq(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 segment = b - a;
            float lengthSq = Vector3.Dot(segment, segment);
            // A segment whose two points are the same is measured from its start.
            float t = lengthSq > 0f
                ? Mathf.Clamp01(Vector3.Dot(p - a, segment) / lengthSq)
                : 0f;
            return (p - (a + segment * t)).sqrMagnitude;
        }
    }
}
