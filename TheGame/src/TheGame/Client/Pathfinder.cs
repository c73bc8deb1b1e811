using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using TheGame.GameFolder;
using TheGame.Protocol;

namespace TheGame.Client;

// A* over the locally-loaded tiles, 4-direction moves only. Returns an empty
// queue if no path is found within the node limit, the tile data isn't loaded
// yet, or the start equals the goal.

internal static class Pathfinder
{
    /// <summary>
    /// Counts dequeues, so a goal further away than this search allows gives an empty path.
    /// </summary>
    private const int MaxNodes = 800;
    private static readonly (int dx, int dy, CTC.Direction dir)[] Dirs =
    {
        (0, -1, CTC.Direction.North),
        (0, 1, CTC.Direction.South),
        (-1, 0, CTC.Direction.West),
        (1, 0, CTC.Direction.East),
    };

    public static Queue<CTC.Direction> FindPath(ContentLoader contentLoader, Point start, Point end, int z)
    {
        if (start == end) return new Queue<CTC.Direction>();

        var frontier = new PriorityQueue<Point, float>();
        var cameFrom = new Dictionary<Point, (Point prev, CTC.Direction dir)>();
        // Points not yet reached count as float.MaxValue.
        var gScore = new Dictionary<Point, float> { [start] = 0 };
        frontier.Enqueue(start, Heuristic(start, end));
        var expanded = 0;

        // PriorityQueue has no decrease-key, so a point can be queued more than once; stale
        // entries are still dequeued and count toward MaxNodes.
        while (frontier.Count > 0 && expanded < MaxNodes)
        {
            var current = frontier.Dequeue();
            expanded++;
            if (current == end)
            {
                var dirs = Reconstruct(cameFrom, current);
                // Interleave perpendicular moves where possible so the auto-walk
                // forms a diagonal staircase rather than the L-shape A* picks.
                // Falls back to the original path if interleaving isn't safe.
                return TryInterleave(contentLoader, dirs, start, end, z);
            }

            foreach (var (dx, dy, dir) in Dirs)
            {
                var next = new Point(current.X + dx, current.Y + dy);
                // The goal tile only has to exist and be free of other creatures;
                // it may hold something that blocks path finding.
                if (next == end)
                {
                    if (!TileExists(contentLoader, next.X, next.Y, z)) continue;
                    if (IsOccupiedByRemoteCreature(contentLoader, next.X, next.Y, z)) continue;
                }
                else if (!IsTileWalkable(contentLoader, next.X, next.Y, z))
                    continue;
                // Every step costs 1 and the Manhattan heuristic never overestimates on a 4-way
                // grid, so the path found is a shortest one.
                var tentative = gScore.GetValueOrDefault(current, float.MaxValue) + 1;
                if (tentative < gScore.GetValueOrDefault(next, float.MaxValue))
                {
                    cameFrom[next] = (current, dir);
                    gScore[next] = tentative;
                    frontier.Enqueue(next, tentative + Heuristic(next, end));
                }
            }
        }

        return new Queue<CTC.Direction>();
    }

    // A* on a 4-connected grid tends to run along one axis and then along the
    // other. Rebuild the path so the two axes alternate as evenly as their step
    // counts allow, giving a staircase toward the goal.
    //
    // Falls back to the original A* path when it moves both ways along an axis,
    // uses a single axis only, or if the rebuilt path would step through a
    // non-walkable tile from any intermediate position.
    private static Queue<CTC.Direction> TryInterleave(
        ContentLoader cl, List<CTC.Direction> dirs,
        Point start, Point end, int z)
    {
        if (dirs.Count == 0) return new Queue<CTC.Direction>(dirs);
        var hasEW = dirs.Any(d => d == CTC.Direction.East)
                 && dirs.Any(d => d == CTC.Direction.West);
        var hasNS = dirs.Any(d => d == CTC.Direction.North)
                 && dirs.Any(d => d == CTC.Direction.South);
        if (hasEW || hasNS) return new Queue<CTC.Direction>(dirs);

        var ew = dirs.Where(d => d == CTC.Direction.East || d == CTC.Direction.West).ToList();
        var ns = dirs.Where(d => d == CTC.Direction.North || d == CTC.Direction.South).ToList();
        if (ew.Count == 0 || ns.Count == 0)
            return new Queue<CTC.Direction>(dirs);

        // The check above leaves one direction per axis, so the first entry stands for every step
        // on that axis.
        var baseDir = ew[0];
        var interDir = ns[0];
        // Canonicalise so the larger axis is the base of the trajectory —
        // the smaller axis becomes the interleaved steps.
        int baseCount = ew.Count;
        int interCount = ns.Count;
        if (baseCount < interCount)
        {
            (baseCount, interCount) = (interCount, baseCount);
            (baseDir, interDir) = (interDir, baseDir);
        }

        // Spread the smaller axis' steps evenly over the larger one: after each
        // base step, add an interleaved step once its proportional share is due.
        var result = new List<CTC.Direction>(baseCount + interCount);
        int interDone = 0;
        // Example: 4 East and 2 North give E E N E E N, since 2/4 reaches 1/2 and 4/4 reaches 2/2.
        for (int i = 0; i < baseCount; i++)
        {
            result.Add(baseDir);
            if (interDone < interCount
                && (float)(i + 1) / baseCount
                   >= (float)(interDone + 1) / interCount)
            {
                result.Add(interDir);
                interDone++;
            }
        }
        // Places any interleaved steps the float comparison left over, so both step counts always
        // match the A* path.
        while (interDone < interCount) { result.Add(interDir); interDone++; }

        // Safety: simulate the rebuilt path from the start. As in the search,
        // the last tile only has to exist and be free of other creatures.
        var pos = start;
        // With the same step counts the rebuilt path ends on the same goal tile.
        for (int i = 0; i < result.Count; i++)
        {
            var (dx, dy) = DirDelta(result[i]);
            pos = new Point(pos.X + dx, pos.Y + dy);
            if (i == result.Count - 1)
            {
                if (!TileExists(cl, pos.X, pos.Y, z)) return new Queue<CTC.Direction>(dirs);
                if (IsOccupiedByRemoteCreature(cl, pos.X, pos.Y, z)) return new Queue<CTC.Direction>(dirs);
            }
            else if (!IsTileWalkable(cl, pos.X, pos.Y, z))
                return new Queue<CTC.Direction>(dirs);
        }

        return new Queue<CTC.Direction>(result);
    }

    /// <summary>
    /// Diagonals are mapped though the search only makes 4-way moves; anything else gives no
    /// movement.
    /// </summary>
    private static (int dx, int dy) DirDelta(CTC.Direction d) => d switch
    {
        CTC.Direction.North => (0, -1),
        CTC.Direction.South => (0, 1),
        CTC.Direction.West => (-1, 0),
        CTC.Direction.East => (1, 0),
        CTC.Direction.NorthEast => (1, -1),
        CTC.Direction.NorthWest => (-1, -1),
        CTC.Direction.SouthEast => (1, 1),
        CTC.Direction.SouthWest => (-1, 1),
        _ => (0, 0),
    };

    /// <summary>
    /// Walks back from the goal; the start has no entry, which ends the loop.
    /// </summary>
    private static List<CTC.Direction> Reconstruct(
        Dictionary<Point, (Point prev, CTC.Direction dir)> from, Point end)
    {
        var dirs = new List<CTC.Direction>();
        var cur = end;
        while (from.TryGetValue(cur, out var entry))
        {
            dirs.Add(entry.dir);
            cur = entry.prev;
        }
        dirs.Reverse();
        return dirs;
    }

    private static float Heuristic(Point a, Point b) => Math.Abs(a.X - b.X) + Math.Abs(a.Y - b.Y);

    // Walkable = no blockPathFind tile AND no remote creature.
    private static bool IsTileWalkable(ContentLoader contentLoader, int x, int y, int z)
    {
        // The tiles lock is released before the creature check, so the two locks are never held
        // together.
        lock (contentLoader.TilesLock)
        {
            // A tile that is not loaded counts as blocked.
            if (!contentLoader.TilesByPosition.TryGetValue((x, y, z), out var td))
                return false;
            foreach (var t in td)
            {
                if (t.BlockPathFind)
                    return false;
            }
        }
        return !IsOccupiedByRemoteCreature(contentLoader, x, y, z);
    }

    private static bool IsOccupiedByRemoteCreature(ContentLoader contentLoader, int x, int y, int z)
    {
        List<Game.Creature> snapshot;
        // Copies the list under the lock and scans the copy without holding it.
        lock (contentLoader.CreaturesLock)
            snapshot = contentLoader.CurrentCreatures.ToList();
        foreach (var c in snapshot)
        {
            // Dead creatures, the player and creatures with no location never block.
            if (c is null || c.IsDead || c.IsSelf || c.Location is null)
                continue;
            if (c.Location.Z != z)
                continue;
            // Check both the tile Location and the current drawn position, so a
            // creature that is moving between tiles counts as occupying both.
            if (c.Location.X == x && c.Location.Y == y) return true;
            // The drawn position is floored to a tile, e.g. X 10.6 counts as tile 10.
            int cx = (int)Math.Floor(c.CurrentPosition.X);
            int cy = (int)Math.Floor(c.CurrentPosition.Y);
            if (cx == x && cy == y) return true;
        }
        return false;
    }

    private static bool TileExists(ContentLoader contentLoader, int x, int y, int z)
    {
        lock (contentLoader.TilesLock)
            return contentLoader.TilesByPosition.ContainsKey((x, y, z));
    }
}
