/*
 * Drives a computer-controlled bomber that picks a new movement direction every Difficulty+1
 * physics steps and blends into it over the first few steps. Start builds a grid of wall tiles,
 * and Decide then either keeps running from a recent bomb or refreshes the target and an A* path,
 * heading for the first waypoint. ConsiderActions then adjusts that heading: it turns at walls,
 * bombs nearby crates or players, or flees from bombs it sees. The flee state lives in
 * bombPlacedAt and bombPosition. The path in currentPath is used up from its front, and the two
 * nested exceptions make Decide stand still when there is no path or no enemy.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using System.Linq;
using BombermanRift.Player;
using BombermanRift.Util;

namespace BombermanRift.AI
{
    // Hand-written AI
    public class AIController : AbstractPlayerController
    {
        /// <summary>
        /// Radius for dropping bombs: a crate closer than this, or any other player or bomb within
        /// this sphere, triggers a bomb or flight.
        /// </summary>
        public float BombDropDistance;
        /// <summary>
        /// Number of extra physics steps between decisions, since FixedUpdate decides only once
        /// counter exceeds it; higher values react more slowly.
        /// </summary>
        public int Difficulty = 10;

        /// <summary>
        /// Height for placed bombs, and also the radius GetCost probes around a field centre.
        /// </summary>
        private const float bombY = 0.4f;
        // Ignore bombs
        const int ignoreBombsMask = ~(1 << 8);
        /// <summary>
        /// Look-ahead distance while fleeing, and the per-axis offset below which Flee treats the
        /// agent as still on the bomb's tile.
        /// </summary>
        const float bombSafeRadius = 1.0f;

        private Vector3 currentDirection;
        /// <summary>
        /// Time.time when flee mode began; -1 means not fleeing, because Decide only tests for a
        /// positive value.
        /// </summary>
        private float bombPlacedAt = -1.0f;
        /// <summary>
        /// Seconds flee mode lasts, and Flee also reuses it as a distance: a bomb farther than
        /// BombRunDuration + 0.5 is ignored.
        /// </summary>
        public int BombRunDuration;
        /// <summary>
        /// The path is rebuilt once it is more than 5 seconds older than this.
        /// </summary>
        float lastPathRecalculationAt;

        /// <summary>
        /// Flee tries these in this order when the agent stands on a bomb and takes the first clear
        /// one.
        /// </summary>
        private readonly Vector3[] cardinalDirections = new Vector3[] { Vector3.forward, Vector3.back, Vector3.left, Vector3.right };
        private const int LerpSteps = 3;
        /// <summary>
        /// Physics steps since the last decision; it drives both the decision rate and the blend.
        /// </summary>
        private int counter = 0;
        /// <summary>
        /// Last bomb dropped or seen; it stays set after flee mode ends, so Flee can still react to
        /// it.
        /// </summary>
        private Vector3? bombPosition;

        private FieldInformation fieldInfo;
        /// <summary>
        /// Fields from the start tile to the target; the front one is removed once the agent is
        /// within 0.5 units of it.
        /// </summary>
        private LinkedList<Field> currentPath;
        private GameObject target;
        /// <summary>
        /// Start point of the blend toward currentDirection.
        /// </summary>
        private Vector3 previousDirection;

		/// <summary>
		/// Name and colour are drawn from values no other player uses. The grid must exist before
		/// the first Decide, which pathfinds over it.
		/// </summary>
		private void Start()
		{
			SetInfo (new PlayerInfo (GenerateName(), GenerateColor(), PlayerType.AI), true);
            InspectField();
            currentDirection = Decide();

            Debug.Log(String.Format("My name is {0}", Info.Name));
        }

        /// <summary>
        /// Tile (x,z) is impassable when any wall covers it. Bounds come from wall edges truncated
        /// to int, so a unit wall at x=3 spans 2.5..3.5 and contributes 2 to xMin and 3 to xMax.
        /// </summary>
        private void InspectField()
        {
            // Find all walls
            var walls = GameObject.FindGameObjectsWithTag("Wall").Select(wall => wall.transform).AsQueryable();
            
            // Find min and max of field size
            int xMin = int.MaxValue, xMax = 0, zMin = int.MaxValue, zMax = 0;
            foreach (var wall in walls)
            {
                xMin = (int)Math.Min(xMin, wall.position.x - wall.lossyScale.x / 2);
                xMax = (int)Math.Max(xMax, wall.position.x + wall.lossyScale.x / 2);
                zMin = (int)Math.Min(zMin, wall.position.z - wall.lossyScale.z / 2);
                zMax = (int)Math.Max(zMax, wall.position.z + wall.lossyScale.z / 2);
            }

            // Initialize impassibleTiles array
            bool[,] impassableTiles = new bool[xMax - xMin + 1, zMax - zMin + 1];
            foreach (var wall in walls) 
            {
                // Wall tiles are marked from the centre minus the truncated half size: a wall of
                // scale 5 at x=0 has xHalf 2 and marks x from -2 to 2, while a wall of scale 1
                // marks only its own tile.
                int xHalf = (int)(wall.lossyScale.x / 2);
                int zHalf = (int)(wall.lossyScale.z / 2);
                for (int i = 0; i < wall.lossyScale.x; i++)
                    for (int j = 0; j < wall.lossyScale.z; j++)
                        impassableTiles[(int)wall.position.x - xMin - xHalf + i, (int)wall.position.z - zMin - zHalf + j] = true;
            }

            // The offsets let IsPassable take world coordinates.
            fieldInfo = new FieldInformation(impassableTiles, xMin, zMin);
        }

        /// <summary>
        /// Returns a world direction for the next few steps: the current direction while fleeing,
        /// otherwise a heading toward the path's front field, adjusted by ConsiderActions. It
        /// returns zero when no path or enemy exists.
        /// </summary>
        private Vector3 Decide()
        {
            try
            {
                if (bombPlacedAt > 0)
                {
                    if (Time.time - bombPlacedAt < BombRunDuration)
                    {
                        RaycastHit raycast;
                        if (currentDirection.magnitude > 0)
                        {
                            // Only the stretch just ahead is probed; a wall or crate there means
                            // the flee route is blocked and a new one is picked.
                            if (Physics.Raycast(transform.position, currentDirection, out raycast, bombSafeRadius, ignoreBombsMask))
                            {
                                if (raycast.collider.gameObject.tag == "Wall" || raycast.collider.gameObject.tag == "Crate")
                                {
                                    return Flee();
                                }
                            }
                        }
                        return currentDirection;
                    }
                    else
                    {
                        // Flee time is over and the agent has moved, so the old path is discarded
                        // and rebuilt.
                        bombPlacedAt = -1;
                        CheckTargetAndFindPath(true);
                    }
                }
                else
                {
                    CheckTargetAndFindPath(false);
                }

                // The path starts at the agent's own rounded tile, so early on this waypoint is
                // often just under the agent.
                Vector3 directionToGo = (Vector3)currentPath.First.Value - transform.position;

                // A waypoint is dropped once within half a tile, but this call still steers toward
                // it. An emptied path is rebuilt on the next call, because CheckTargetAndFindPath
                // checks Count == 0.
                if (directionToGo.magnitude < 0.5f)
                {
                    currentPath.RemoveFirst();
                }

                directionToGo = directionToGo.normalized;

                return ConsiderActions(directionToGo);
            }
            catch (NoPathFoundException)
            {
                Debug.Log("Failed to find path");
                return Vector3.zero;
            }
            catch (OutOfEnemiesException)
            {
                // Game has ended
                return Vector3.zero;
            }
        }

        /// <summary>
        /// Rebuilds the path when forced, when it is older than 5 seconds, or when it is missing or
        /// empty. A dead, inactive or destroyed target also triggers a new target search and a
        /// rebuild; that search throws OutOfEnemiesException when no one is left.
        /// </summary>
        private void CheckTargetAndFindPath(bool forcePathRecalculation)
        {
            bool recalcPath = forcePathRecalculation || Time.time - lastPathRecalculationAt > 5.0f || currentPath == null || currentPath.Count == 0;

            // Check if target is still a valid target
            if (target == null || !target.activeInHierarchy || target.GetComponent<AbstractPlayerController>().State != PlayerState.Alive)
            {
                FindEnemies();
                recalcPath = true;
            }

            if (recalcPath)
            {
                currentPath = FindPath();
                lastPathRecalculationAt = Time.time;
            }
        }

        /// <summary>
        /// Probes one unit along direction. Turning, bombing and bomb avoidance are only considered
        /// when that probe hits something; otherwise direction is returned unchanged.
        /// </summary>
        private Vector3 ConsiderActions(Vector3 direction)
        {
            RaycastHit raycast;
            if (Physics.Raycast(transform.position, direction, out raycast, 1))
            {
                var other = raycast.collider.gameObject;
                if (other.tag == "Wall")
                {
                    // These are direction rotated 90 degrees either way: forward (0,0,1) gives
                    // (1,0,0) and (-1,0,0). If both are blocked, the nearby scan below runs
                    // instead.
                    Vector3[] possibleDirections = new Vector3[] { new Vector3(direction.z, 0, -direction.x), new Vector3(-direction.z, 0, direction.x) };

                    foreach (var possibleDirection in possibleDirections)
                    {
                        if (!Physics.Raycast(transform.position, possibleDirection, 1))
                        {
                            return possibleDirection;
                        }
                    }
                }
                else if (other.tag == "Crate" && Vector3.Distance(transform.position, other.transform.position) < BombDropDistance)
                {
                    DropBomb();
                    return Flee();
                }

                // The first matching collider in OverlapSphere order decides: another player makes
                // the agent bomb and flee, and a bomb makes it flee.
                foreach (var nearby in Physics.OverlapSphere(transform.position, BombDropDistance))
                {
                    if (nearby.tag == "Player" && nearby.gameObject != gameObject)
                    {
                        DropBomb();
                        return Flee();
                    }
                    else if (nearby.tag == "Bomb")
                    {
                        // A seen bomb starts flee mode without dropping one.
                        bombPlacedAt = Time.time;
                        bombPosition = nearby.transform.position;
                        return Flee();
                    }
                }
            }

            return direction;
        }

        #region A-Star

        /// <summary>
        /// A* over integer tiles with priority cost + Manhattan distance. It stops when the target
        /// tile is popped and rebuilds the path backward through cameFrom, so the result runs from
        /// the start tile to the target tile inclusive. It throws NoPathFoundException when the
        /// frontier empties before the target is reached.
        /// </summary>
        private LinkedList<Field> FindPath()
        {
            // A-Star algorithmn
            var frontier = new PriorityQueue<Field>();
            var startField = new Field((int)Mathf.Round(transform.position.x), (int)Mathf.Round(transform.position.z));
            frontier.Add(startField, 0);

            var cameFrom = new Dictionary<Field, Field>();
            // The null parent marks the start, which ends the backward walk below.
            cameFrom[startField] = null;

            var costSoFar = new Dictionary<Field, int>();
            costSoFar[startField] = 0;

            var targetField = (Field)target.transform.position;

            while (frontier.Count > 0) 
            {
                var current = frontier.RemoveMin();

                if (current == targetField)
                    break;

                foreach (var next in GetNeighbors(current))
                {
                    // The cost is that of entering next, so crates are passable but cost 7 tiles'
                    // worth, because they can be bombed away.
                    int newCost = costSoFar[current] + GetCost(next);
                    // A cheaper route re-adds a tile instead of updating it, so stale queue
                    // entries may be expanded again.
                    if (!costSoFar.ContainsKey(next) || costSoFar[next] > newCost)
                    {
                        costSoFar[next] = newCost;
                        frontier.Add(next, newCost + GetHeuristic(next));
                        cameFrom[next] = current;
                    }
                }
            }

            if (cameFrom.ContainsKey(targetField))
            {
                var pathFields = new LinkedList<Field>();
                var curr = targetField;
                while (curr != null && cameFrom.ContainsKey(curr))
                {
                    pathFields.AddFirst(curr);
                    curr = cameFrom[curr];
                }

                return pathFields;
            }

            throw new NoPathFoundException();
        }

        /// <summary>
        /// Yields the four axis-aligned neighbours that are not wall tiles. Coordinates must lie
        /// inside the wall-bounded grid, because IsPassable indexes the array directly.
        /// </summary>
        private IEnumerable<Field> GetNeighbors(Field current)
        {
            Field[] neighbors = new Field[]
			{
				current + Field.UnitX,
				current - Field.UnitX,
				current + Field.UnitZ,
				current - Field.UnitZ
			};

            foreach (var neighbor in neighbors)
            {
                if (fieldInfo.IsPassable(neighbor.X, neighbor.Z))
                    yield return neighbor;
            }
        }

        private int GetCost(Field next)
        {
            // The first Wall or Crate collider found within 0.4 units of the tile centre sets the
            // cost; an empty tile costs 1.
            foreach (var obstacle in Physics.OverlapSphere((Vector3)next, bombY))
            {
                if (obstacle.tag == "Wall")
                    return (int)1e6;
                if (obstacle.tag == "Crate")
                    return 7;

            }

            return 1;
        }

        /// <summary>
        /// Manhattan distance to the target: target (5,2) and next (3,4) give 2 + 2 = 4.
        /// </summary>
        private int GetHeuristic(Field next)
        {
            var difference = (Field)target.transform.position - next;
            return Math.Abs(difference.X) + Math.Abs(difference.Z);
        }
        #endregion

        /// <summary>
        /// Sets target to the nearest living player other than itself and throws
        /// OutOfEnemiesException if there is none.
        /// </summary>
        private void FindEnemies()
        {
            target = null;
            foreach (var player in GameObject.FindGameObjectsWithTag("Player"))
            {
                if (player != gameObject && player.GetComponent<AbstractPlayerController>().State == PlayerState.Alive)
                {
                    if (target == null)
                    {
                        target = player;
                    }
                    else
                    {
                        float currentDistance = Vector3.Distance(transform.position, target.transform.position);
                        float newDistance = Vector3.Distance(transform.position, player.transform.position);
						if (currentDistance > newDistance)
                        {
                            target = player;
                        }
                    }
                }
            }

            if (target == null)
                throw new OutOfEnemiesException();
        }

        /// <summary>
        /// Snaps to the dominant axis, with ties going to x: (0.3,0,-0.8) becomes (0,0,-1). Because
        /// Mathf.Sign returns 1 for zero, a zero vector becomes (1,0,0).
        /// </summary>
        public Vector3 ConstrainDirection(Vector3 newDirection)
        {
            var constrainedDirection = new Vector3(0f, 0f, 0f);
            if (Mathf.Abs(newDirection.x) - Mathf.Abs(newDirection.z) >= 0)
            {
                constrainedDirection.x = Mathf.Sign(newDirection.x);
            }
            else
            {
                constrainedDirection.z = Mathf.Sign(newDirection.z);
            }

            return constrainedDirection;
        }

        public void DropBomb()
        {
            // The bomb goes on the centre of the current tile, while bombPosition keeps the
            // unrounded position.
            DropBomb(new Vector3(Mathf.Round(transform.position.x), bombY, Mathf.Round(transform.position.z)));
            bombPlacedAt = Time.time;
            bombPosition = transform.position;
        }

        /// <summary>
        /// Chooses a direction away from bombPosition, or zero when no bomb is within
        /// BombRunDuration + 0.5, when the agent is already diagonal to it (off its row and
        /// column), or when no probe finds room.
        /// </summary>
        private Vector3 Flee()
        {
            if (bombPosition.HasValue && Vector3.Distance(bombPosition.Value, transform.position) < BombRunDuration + 0.5f)
            {
                IEnumerable<Vector3> possibleDirections;

                float differenceX = Math.Abs(transform.position.x - bombPosition.Value.x);
                float differenceZ = Math.Abs(transform.position.z - bombPosition.Value.z);
                int layerMask;

                if (differenceX >= 1f && differenceZ >= 1f)
                {
                    return Vector3.zero;
                }

                Vector3 fleeDirection = transform.position - bombPosition.Value;
                var constrainedDirection = ConstrainDirection(fleeDirection);

                // Still on the bomb's tile, so all four directions are tried, seeing past bombs.
                // Otherwise the agent tries the away direction and one perpendicular to it, with a
                // mask that excludes layer 2.
                if (differenceX < bombSafeRadius && differenceZ < bombSafeRadius)
                {
                    possibleDirections = cardinalDirections;
                    layerMask = ignoreBombsMask;
                }
                else
                {
                    possibleDirections = new List<Vector3> {
                        constrainedDirection,
                        new Vector3(Mathf.Sign(fleeDirection.z) * constrainedDirection.z, 0, Mathf.Sign(fleeDirection.x) * constrainedDirection.x)
                    };
                    layerMask = ~(1 << 2);
                }

                RaycastHit raycast;
                Vector3 bestDirection = Vector3.zero;
                float distanceFromObject = 0;
                // Returns the first direction with no hit within 10 units. Failing that, it takes
                // the one whose nearest non-bomb obstacle is farthest, provided it is over 0.5
                // units away.
                foreach (var direction in possibleDirections)
                {
                    if (!Physics.Raycast(transform.position, direction, out raycast, 10, layerMask))
                    {
                        return direction;
                    }
                    else
                    {
                        if (raycast.collider.gameObject.tag != "Bomb")
                        {
                            if (raycast.distance > distanceFromObject && raycast.distance > 0.5f)
                            {
                                distanceFromObject = raycast.distance;
                                bestDirection = direction;
                            }
                        }
                    }
                }
                if (distanceFromObject > 0)
                {
                    return bestDirection;
                }
            }

            return Vector3.zero;
        }

        /// <summary>
        /// Only a living AI moves, and only in single player or on the server.
        /// </summary>
        private void FixedUpdate()
        {
			if (State != PlayerState.Alive || (!Options.Match.SinglePlayer && !Network.isServer))
				return;

            if (++counter > Difficulty)
            {
                previousDirection = currentDirection;
                currentDirection = Decide();
                counter = 0;
            }

            Vector3 newDirection;
            // Blends over the steps after a decision: counter 0 gives previousDirection, 1 and 2
            // give a third and two thirds of the way, and 3 onward give currentDirection.
            if (counter < LerpSteps)
                newDirection = Vector3.Lerp(previousDirection, currentDirection, counter / (float)LerpSteps);
            else
                newDirection = currentDirection;

            rigidbody.MovePosition(transform.position + (newDirection * Speed * Time.deltaTime));
        }

		/// <summary>
		/// Picks a random line from the Names text resource, excluding names already in
		/// Options.Match.Points.
		/// </summary>
		public string GenerateName()
		{
			var textAsset = (TextAsset)Resources.Load("Names");
			var words = System.Text.RegularExpressions.Regex.Split(textAsset.text, "\r\n|\r|\n").Except((from p in Options.Match.Points.Keys
				select p.Name)).ToList();

			return words[UnityEngine.Random.Range(0, words.Count)];
		}

		// Returns an int representing the index of the fancycolor
		public int GenerateColor()
		{
			// Candidates are all FancyColors indices minus those already held by a player with
			// Info. Random.Range's upper bound is exclusive for ints.
			int[] unusedColors = Enumerable.Range(0, Options.Local.FancyColors.Length)
				.Except((from p in GameObject.FindGameObjectsWithTag("Player")
					select p.GetComponent<AbstractPlayerController>()
					into player
					where player.Info != null
					select player.Info.ColorIndex)).ToArray();

			return unusedColors[UnityEngine.Random.Range(0, unusedColors.Length)];
		}
    }

    /// <summary>
    /// Thrown by FindEnemies; Decide then returns zero.
    /// </summary>
    class OutOfEnemiesException : Exception
    {
        public OutOfEnemiesException() { }
    }

    /// <summary>
    /// Thrown by FindPath; Decide then returns zero.
    /// </summary>
    class NoPathFoundException : Exception
    {
        public NoPathFoundException() { }
    }

    /// <summary>
    /// Wall grid indexed by world tile coordinates minus the offsets.
    /// </summary>
    public class FieldInformation
    {
        bool[,] impassableTiles;

        public FieldInformation(bool[,] impassableTiles, int xOffset, int zOffset)
        {
            this.impassableTiles = impassableTiles;
            XOffset = xOffset;
            ZOffset = zOffset;
        }

        public int XOffset { private set; get; }
        public int ZOffset { private set; get; }

        public bool IsPassable(int x, int z)
        {
            // True in the array means a wall, so the result is negated.
            return !impassableTiles[x - XOffset, z - ZOffset];
        }
    }
}
