/*
 * Generates a random arena and decides who plays in it. When this side is in control (single
 * player or network server), Awake picks spawn points, grows wall chains from seeds, scatters
 * crates on the cells that are left and places the players. On the server, each joining client is
 * sent either a spawn point or spectator mode, followed by the match options. A leaving player's
 * point goes back into the pool through allocatedSpawnPoints. StartGame is relayed to clients as a
 * buffered RPC and starts the timer that Update uses to end the match.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using BombermanRift.UI;
using BombermanRift.Player;
using BombermanRift.Util;

namespace BombermanRift
{
    public class GameSetup : MonoBehaviour
    {
        public int MinSpawnPointDistance = 8;
        public int SpawnPointCount = 4;
        public int WallSeeds = 6;
        public int MinSpawnSafeDistance = 2;
        public int MinSeedToSeedDistance = 7;
        public int MinWallLength = 3;
        public float WallContinuationProbability = 0.7f;
        /// <summary>
        /// Chance, from 0 to 1, that each free cell gets a crate; it is a per-cell roll, not an
        /// exact share.
        /// </summary>
        public float CratePercentage = 0.6f;
        /// <summary>
        /// Corners of the border; the cells used for play lie strictly between Min and Max on x and
        /// z.
        /// </summary>
        public Vector3 Min, Max;

        public GameObject WallPrefab, CratePrefab, SpawnPointIndicator, 
                          PlayerPrefab, AIPrefab, SpectatorCam; // Need to assign this in editor

        private UI.GameUIController UIComponent;

        private List<Vector3> spawnPointLocations;
        private List<Vector3> wallLocations;
        /// <summary>
        /// Number of entries at the front of spawnPointLocations already handed out; on the server
        /// the host takes the first one.
        /// </summary>
        private int allocatedSpawnPoints;

        private float gameStartedAt = -1;

        /// <summary>
        /// Records, for each connected client guid, whether it joined as a player or a spectator;
        /// Dictionary.Add throws if the same guid is added twice.
        /// </summary>
        private Dictionary<string, PlayerMode> modes =
            new Dictionary<string, PlayerMode>();
        /// <summary>
        /// The spawn point handed to each joined player, looked up again when that player leaves so
        /// the point can be reused.
        /// </summary>
        private Dictionary<string, Vector3> spawnPoints = new Dictionary<string, Vector3>();

        /// <summary>
        /// Raised on a client once SetOptions has applied the match options received from the
        /// server.
        /// </summary>
        internal static event System.Action OptionsUpdated;

        /// <summary>
        /// Only the side in control generates the level in Awake; network clients skip generation.
        /// </summary>
        private bool InControl
        {
            get { return Options.Match.SinglePlayer || Network.isServer; }
        }

        public void Awake()
        {
            // Cleared at load, so OnPlayerConnected treats joiners as players until StartGame sets
            // it again.
            Options.Match.GameRunning = false;

            if (InControl)
            {
                // Each accepted wall seed removes its own column and row and the neighbouring ones
                // from the candidates in CreateWalls, so the field needs room along both axes.
                // Example: Min.x 0 and Max.x 20 gives 6.67, enough for 6 seeds; Max.x 15 gives 5
                // and throws.
                if ((Max.x - Min.x)/3 < WallSeeds || (Max.z - Min.z)/3 < WallSeeds)
                {
                    throw new System.ArgumentException(
                        "Field dimensions are too small for the number of wall seeds.");
                }

                // Order matters: CreateWalls keeps clear of spawnPointLocations, and SpawnCrates
                // needs both the spawn points and wallLocations.
                CreateSpawnPoints();
                CreateWalls();
                SpawnCrates();
                SpawnPlayersAndAI();
            }

            // Looked up on every peer, because StartGame and OnDisconnectedFromServer also use it
            // on clients.
            UIComponent = GameObject.Find("UI").GetComponent<GameUIController>();
        }

        private Vector3 GetRandomPoint()
        {
            // The integer Random.Range excludes its upper bound, so x and z are whole numbers
            // strictly inside the border; with Min.x 0 and Max.x 20, x runs from 1 to 19.
            return new Vector3(Random.Range((int)Min.x + 1, (int)Max.x), 0.5f, Random.Range((int)Min.z + 1, (int)Max.z));
        }

        private void CreateSpawnPoints()
        {
            spawnPointLocations = new List<Vector3>();
            var tries = 0;
            while (spawnPointLocations.Count < SpawnPointCount)
            {
                var point = GetRandomPoint();
                
                // tries rises once per distance check, not once per candidate, and the required
                // distance shrinks by one about every 100 checks so that a crowded field still
                // fills. Example: with a minimum of 8, after 350 checks a point needs a distance
                // greater than 5. The first point always passes because All is true on an empty
                // list.
                if (spawnPointLocations.All(p => Vector3.Distance(p, point) > MinSpawnPointDistance - (int)(0.01f * tries++)))
                {
                    spawnPointLocations.Add(point);
                    Debug.Log("Spawn point: " + point);
                }
            }

            // The indicator prefab is optional; without it the points are used but not shown.
            if (SpawnPointIndicator != null)
            {
                foreach (var point in spawnPointLocations)
                {
                    InstantiateHelper.Instantiate(SpawnPointIndicator, point, Quaternion.identity);
                }
            }
        }

        private void CreateWalls()
        {
            var seeds = new List<Vector3>();

            // Enumerable.Range takes a start and a count, so candidates run from Min+1 to Max-2;
            // with Min.x 0 and Max.x 20 that is 1 to 18.
            var xs = Enumerable.Range((int)Min.x + 1, (int)(Max.x - Min.x - 2)).ToList();
            var zs = Enumerable.Range((int)Min.z + 1, (int)(Max.z - Min.z - 2)).ToList();
            while (seeds.Count < WallSeeds)
            {
                var seed = new Vector3(xs[Random.Range(0, xs.Count)], 0.5f,
                    zs[Random.Range(0, zs.Count)]);

                // A seed too close to a spawn is dropped without removing anything, and the loop
                // draws again.
                if (spawnPointLocations.All(p => Vector3.Distance(p, seed) > MinSpawnSafeDistance))
                {
                    // Removing every column and row within one of the seed forces later seeds to
                    // be at least two cells away on both x and z.
                    xs.RemoveAll(x => Mathf.Abs(seed.x - x) <= 1);
                    zs.RemoveAll(z => Mathf.Abs(seed.z - z) <= 1);
                    seeds.Add(seed);
                }
            }

            var directions = new[]
            {
                Vector3.forward,
                Vector3.back,
                Vector3.left,
                Vector3.right,
                Vector3.forward + Vector3.left,
                Vector3.forward + Vector3.right,
                Vector3.back + Vector3.left,
                Vector3.back + Vector3.right
            };

            // Returns a direction together with the two directions 45 degrees to either side.
            // Example: forward+left (-1,0,1) gives itself, forward, and left.
            System.Func<Vector3, IEnumerable<Vector3>> GetNeighbors = (d) =>
            {
                if (Mathf.Abs(d.x) < 0.1)
                {
                    return new[] {d, d + Vector3.left, d + Vector3.right};
                }

                if (Mathf.Abs(d.z) < 0.1)
                {
                    return new[] {d, d + Vector3.forward, d + Vector3.back};
                }

                return new[] 
                { 
                    d, 
                    d + (d.x < 0 ? Vector3.right : Vector3.left), 
                    d + (d.z < 0 ? Vector3.forward : Vector3.back)
                };
            };

            // Starts with all seeds, so each wall's growth already avoids seeds whose walls have
            // not grown yet.
            wallLocations = new List<Vector3>(seeds);

            foreach (var seed in seeds)
            {
                InstantiateHelper.Instantiate(WallPrefab, seed, Quaternion.identity);

                var length = 0;
                var current = seed;
                var tries = 0;
                var direction = Vector3.zero;
                // Grows until MinWallLength cells are added, then continues with
                // WallContinuationProbability per step. tries also counts rejected steps and stops
                // at 100, so a wall can end shorter than MinWallLength.
                while ((length < MinWallLength || Random.value < WallContinuationProbability) && tries++ < 100)
                {
                    // The first step may go any of eight ways; later steps turn at most 45 degrees
                    // from the last chosen direction, which stays set even when that step was
                    // rejected.
                    var availableDirections = length == 0 ? directions : GetNeighbors(direction).ToArray();
                    direction = availableDirections[
                        Random.Range(0, availableDirections.Count())];

                    var next = current + direction;

                    // Taking away the three directions that point back toward current leaves five
                    // neighbours of next. The step is refused if any of them lies outside the
                    // field or is already a wall, or if next is too close to a spawn. Example:
                    // going right, the left and both left diagonals are skipped, since current and
                    // its side cells lie there.
                    if (directions.Except(GetNeighbors(-direction))
                                  .Any(d => {
                                        var neighbor = next + d;
                                        // A neighbour on the border line itself counts as outside,
                                        // so next keeps a free cell between itself and the border
                                        // on the checked sides.
                                        var outOfBounds = neighbor.x <= Min.x || neighbor.x >= Max.x || neighbor.z <= Min.z || neighbor.z >= Max.z;
                                        var alreadyWalled = wallLocations.Contains(neighbor);

                                        return outOfBounds || alreadyWalled;
                                    }) || spawnPointLocations.Any(spawn => Vector3.Distance(spawn, next) < MinSpawnSafeDistance))
                    {
                        // One of the neighbours is a wall already, do not process!
                        continue;
                    }

                    wallLocations.Add(next);
                    InstantiateHelper.Instantiate(WallPrefab, next, Quaternion.identity);

                    current = next;
                    length++;
                }
            }
        }

        private void SpawnCrates()
        {
            var allFields = GetAllFields();
            // A cell passes only if it is more than one away from every spawn on x or on z, which
            // keeps the 3 by 3 block around each spawn free of crates. Except compares exact
            // coordinates; these match because all positions here have whole-number x and z and a
            // y of 0.5.
            var fieldsWithoutSpawnPointAndWall = allFields.Except(spawnPointLocations).Except(wallLocations)
                .Where(p => spawnPointLocations.All(s => Mathf.Abs(p.x - s.x) > 1 || Mathf.Abs(p.z - s.z) > 1));

            // Each cell rolls Random.value on its own, so the crate count varies; with 100 free
            // cells and 0.6, there are about 60 crates.
            foreach (var point in fieldsWithoutSpawnPointAndWall.Where(_ => Random.value < CratePercentage))
            {
                InstantiateHelper.Instantiate(CratePrefab, point, Quaternion.identity);
            }
        }

        private IEnumerable<Vector3> GetAllFields()
        {
            // Every cell strictly inside the border at Min and Max; the Where above keeps crates
            // off walls and spawns.
            for (int x = (int)Min.x + 1; x < Max.x; x++)
            {
                for (int z = (int)Min.z + 1; z < Max.z; z++)
                {
                    yield return new Vector3(x, 0.5f, z);
                }
            }
        }

        /// <summary>
        /// Places the host's own player on the server, or in single player the human plus the AIs.
        /// Each faces along minus its position, that is, toward the world origin.
        /// </summary>
        private void SpawnPlayersAndAI()
        {
            // The host uses index 0 and advances the counter, so joining clients start at index 1.
            if (Network.isServer)
            {
                // Spawn first player
                var point = spawnPointLocations[allocatedSpawnPoints++];
				InstantiateHelper.Instantiate(PlayerPrefab, point, Quaternion.LookRotation(-point));
            }
            else if (Options.Match.SinglePlayer)
            {
                // Spawn first player
                InstantiateHelper.Instantiate(PlayerPrefab, spawnPointLocations[0], Quaternion.LookRotation(-spawnPointLocations[0]));

                // Spawn AIs
                foreach (var point in spawnPointLocations.Skip(1).Take(Options.Match.PlayerSlots - 1))
                {
                    // AIs fill the next PlayerSlots - 1 points. Example: with PlayerSlots 3 and
                    // four points, AIs stand at indexes 1 and 2; fewer points mean fewer AIs.
                    InstantiateHelper.Instantiate(AIPrefab, point, Quaternion.LookRotation(-point));
                }
            }
        }

        /************* NETWORK HANDLING **************/

        public void OnPlayerConnected(NetworkPlayer player)
        {
            // Only the server assigns points; a joiner without a point still receives the options
            // below.
            if (Network.isServer)
            {
                // Late joiners, joiners with no free spawn point and joiners past the match's
                // player slots (the host's included) become spectators.
                if (Options.Match.GameRunning || (allocatedSpawnPoints >= spawnPointLocations.Count) || (allocatedSpawnPoints >= Options.Match.PlayerSlots))
                {
                    networkView.RPC("Spectate", player);

                    modes.Add(player.guid, PlayerMode.Spectator);
                }
                else
                {
                    // The post-increment sends the point at the old counter value; the next lines
                    // record that same point through allocatedSpawnPoints - 1.
                    networkView.RPC("SpawnAt", player, spawnPointLocations[allocatedSpawnPoints++]);
                    modes.Add(player.guid, PlayerMode.Player);
                    spawnPoints.Add(player.guid, spawnPointLocations[allocatedSpawnPoints - 1]);
                }

                // Sent to every joiner, player or spectator, after the spawn or spectate call.
                networkView.RPC("SetOptions", player, Options.Match.Serialize());
            }
        }

        [RPC]
        private void SetOptions(string matchOptions)
        {
            Options.SetMatchOptions(Options.MatchOptions.Deserialize(matchOptions));
            OptionsUpdated();
        }

        public void OnPlayerDisconnected(NetworkPlayer player)
        {
            // Drops the leaving player's buffered RPCs and network objects, so they are not
            // replayed to clients that join later.
            Network.RemoveRPCs(player);
            Network.DestroyPlayerObjects(player);

            if (modes.ContainsKey(player.guid) && modes[player.guid] == PlayerMode.Player)
            {
                // The freed point trades places with the last one handed out and the counter steps
                // back onto it, so the next joiner gets the point that was freed.
                var freed = spawnPointLocations.IndexOf(spawnPoints[player.guid]);
                // Example: points A B C D with 3 handed out and the player at A leaving. freed is
                // 0, the counter drops to 2, the list becomes C B A D, and the next joiner gets A.
                spawnPointLocations[freed] = spawnPointLocations[--allocatedSpawnPoints];
                spawnPointLocations[allocatedSpawnPoints] = spawnPoints[player.guid];
            }
        }

        public void OnDisconnectedFromServer(NetworkDisconnection info)
        {
            UIComponent.DisconnectedFromServer();

            if (Options.Local.UseOculus)
            {
                Application.LoadLevel("menu_oculus");
            }
            else
            {
                Application.LoadLevel("menu");
            }
        }

        /************* RPC METHODS *******************/
        [RPC]
        public void SpawnAt(Vector3 location)
        {
            // Runs on the client that the server addressed in OnPlayerConnected, facing the origin
            // like the host's player.
            InstantiateHelper.Instantiate(PlayerPrefab, location, Quaternion.LookRotation(-location));
        }

        [RPC]
        public void Spectate()
        {
            // A spectator camera 20 units above the origin, looking straight down; it is created
            // with Unity's Instantiate, not InstantiateHelper.
            Instantiate(SpectatorCam, Vector3.up * 20, Quaternion.LookRotation(Vector3.down));
        }

        /************ HELPER METHODS ***************/

        public Vector3 GetRespawnPoint()
        {
            // Any spawn point may be returned, including one that another player occupies.
            return spawnPointLocations[Random.Range(0, spawnPointLocations.Count)];
        }

        [RPC]
        public void StartGame()
        {   
            // Clients run this same RPC body, but Network.isServer is false there, so they do not
            // relay it again. OthersBuffered also delivers it to clients that connect later.
            if(Network.isServer)
            {
                // Tell all other clients to start
                networkView.RPC("StartGame", RPCMode.OthersBuffered);
            }

            if(!Options.Match.SinglePlayer)
            {
                UIComponent.ServerSaysGOGOGO();
            }

            // Scores are cleared on every peer before the match starts.
            Options.Match.Points.Clear ();
            Options.Match.GameRunning = true;
            // Marks the match start for the timeout check in Update; the field is -1 before then,
            // and again once the timeout has fired, so the timeout fires once.
            gameStartedAt = Time.time;

            foreach(GameObject g in GameObject.FindGameObjectsWithTag("Player"))
            {
                AbstractPlayerController pc = g.GetComponent<AbstractPlayerController>();

                if(pc != null)
                {
                    pc.StartGame();
                }
            }
        }

        public void EndGame()
        {
            foreach(GameObject g in GameObject.FindGameObjectsWithTag("Player"))
            {
                g.GetComponent<AbstractPlayerController>().EndGame(GameEndReason.Timeout);
            }
        }

        public void Update()
        {
            // A GameDuration of zero or less means no time limit. Example: with a start at 10 s
            // and a duration of 180, the match ends on the first frame after 190 s.
            if(gameStartedAt > 0 && 
               Options.Match.GameDuration > 0 &&
               Time.time - gameStartedAt > Options.Match.GameDuration)
            {
                EndGame();
                gameStartedAt = -1;
            }
        }
    }
}
