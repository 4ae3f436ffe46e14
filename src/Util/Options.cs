/*
 * Keeps one settings instance for the process, split into match settings shared between peers as
 * XML and local preferences stored in PlayerPrefs. The first access to Match or Local creates it
 * under a lock, loads the local preferences and fills match defaults. SetMatchOptions later swaps
 * in a whole MatchOptions, such as one deserialized from received XML. Points is left out of that
 * XML and sent separately as an array of Item pairs.
 */
using System.IO;
using System.Text;
using System.Xml.Serialization;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace BombermanRift.Util
{
    public class Options
    {
		[System.Serializable]
        public class MatchOptions
        {
            static XmlSerializer matchOptionsSerializer = new XmlSerializer(typeof(MatchOptions));
            static XmlSerializer pointsSerializer = new XmlSerializer(typeof(Item[]), new XmlRootAttribute { ElementName = "items" });
            /// <summary>
            /// A null XmlResolver stops the reader from resolving external DTDs or entities.
            /// </summary>
            static readonly XmlReaderSettings readerSettings = new XmlReaderSettings { XmlResolver = null };

            public bool GameRunning { get; set; }

            public string MatchWinner { get; set; }

            public int PlayerSlots { get; set; }

            public bool SinglePlayer { get; set; }

            public int GameDuration { get; set; }

            public int Lives { get; set; }

            public string MatchName { get; set; }

            /// <summary>
            /// XmlSerializer cannot handle a Dictionary, so points are ignored here and go through
            /// SerializePoints instead.
            /// </summary>
            [XmlIgnore]
            public Dictionary<PlayerInfo, int> Points { get; private set; }

            internal MatchOptions()
            {
                // Deserialize also runs this constructor, so a deserialized MatchOptions starts
                // with empty Points.
                Points = new Dictionary<PlayerInfo, int>();
            }

            public string Serialize()
            {
                var writer = new StringBuilder();
                matchOptionsSerializer.Serialize(XmlWriter.Create(writer), this);
                return writer.ToString();
            }

            public static MatchOptions Deserialize(string serialized)
            {
                using (var reader = XmlReader.Create(new StringReader(serialized), readerSettings))
                    return (MatchOptions)matchOptionsSerializer.Deserialize(reader);
            }

            public string SerializePoints()
            {
                var writer = new StringBuilder();
                // Each dictionary entry becomes one Item holding the player and the score.
                pointsSerializer.Serialize(XmlWriter.Create(writer), Points.Select(e => new Item { Info = e.Key, Points = e.Value }).ToArray());
                return writer.ToString();
            }

            public static Dictionary<PlayerInfo, int> DeserializePoints(string serializedPoints)
            {
                Item[] items;
                using (var reader = XmlReader.Create(new StringReader(serializedPoints), readerSettings))
                    items = (Item[])pointsSerializer.Deserialize(reader);
                // PlayerInfo keys compare by Name, so two items with the same name make
                // ToDictionary throw.
                return items.ToDictionary(i => i.Info, i => i.Points);
            }
        }

		public class Item {
			[XmlElement]
			public PlayerInfo Info { get; set; }
			[XmlElement]
			public int Points { get; set; }
		}
		
		public class LocalOptions {
			public bool UseOculus;
			public bool ForceNormal;
			public bool ForceRift;
			public string Name;
			public int Color;
			public float Volume;
			public string MasterServerIp;
			public float ControllerSensitivity;
			
			/// <summary>
			/// Eight colors indexed by Color and PlayerInfo.ColorIndex, so valid indices run 0 to
			/// 7.
			/// </summary>
			public readonly Color[] FancyColors = new Color[] {
				CreateUnityColor(46, 22, 177),
				CreateUnityColor(52, 216, 0),
				CreateUnityColor(243, 0, 33),
				CreateUnityColor(255, 203, 0),
				CreateUnityColor(240, 92, 159),
				CreateUnityColor(191, 9, 255),
				CreateUnityColor(255, 137, 0),
				CreateUnityColor(0, 255, 255)
			};
			
			public void Save() {
				PlayerPrefs.SetString("Name", Name);
				PlayerPrefs.SetInt("Color", Color);
				PlayerPrefs.SetInt("ForceNormal", ForceNormal ? 1 : 0);
				PlayerPrefs.SetInt("ForceRift", ForceRift ? 1 : 0);
				PlayerPrefs.SetFloat("Volume", Volume);
				PlayerPrefs.SetString("MasterServerIp", MasterServerIp);
				PlayerPrefs.SetFloat("ControllerSensitivity", ControllerSensitivity);
			}
			
			public void Load() {
				Name = PlayerPrefs.GetString("Name", "Player");
				// A random index in 0..7 is used only when no color has been saved.
				Color = PlayerPrefs.GetInt("Color", Random.Range(0, FancyColors.Length));
				ForceNormal = PlayerPrefs.GetInt("ForceNormal", 0) == 1;
				ForceRift = PlayerPrefs.GetInt("ForceRift", 0) == 1;
				Volume = PlayerPrefs.GetFloat("Volume", 0.7f);
				// With no saved value, this reads as an empty string.
				MasterServerIp = PlayerPrefs.GetString("MasterServerIp");
				ControllerSensitivity = PlayerPrefs.GetFloat("ControllerSensitivity", 1.0f);
			}
		}
		
		private static Options instance;

		private static object instanceLock = new object();

		private MatchOptions match;
		private LocalOptions options;

		public static Options.MatchOptions Match {
			get {
				// Any read of Match or Local builds the instance on first use.
				return Instance.match;   
			}
		}
		
		public static Options.LocalOptions Local {
			get {
				return Instance.options;   
			}
		}

		private static Options Instance {
			get {
                // The lock means concurrent first accesses create only one instance.
                lock (instanceLock)
                {
                    if (instance == null)
                    {
                        instance = new Options();
                    }
                    return instance;
                }
			}
		}

		private Options() {
			options = new LocalOptions();
			match = new MatchOptions();
			options.Load();
			// UseOculus is set after Load and is not written by Save, so it is not kept in
			// PlayerPrefs.
			options.UseOculus = CheckForOculus();
			match.MatchWinner = string.Empty;
			match.GameRunning = false;
			match.PlayerSlots = 4;
			match.SinglePlayer = true;
			match.MatchName = "BombermanRift";
			// -1 means no time limit: GameUIController never runs the clock and shows no time.
			match.GameDuration = -1;
			match.Lives = 3;
		}

		public static bool CheckForOculus () {
            // Returns true unconditionally, so UseOculus always starts true.
            return true;
		}
		
		public static void SaveName (string newName) {
			Local.Name = newName;
			Local.Save();
		}
		
		public static void SetMatchOptions (MatchOptions match) {
			// Replaces the whole object, so points held by the previous MatchOptions are dropped.
			Instance.match = match;
		}
		
		private static Color CreateUnityColor (float r, float g, float b) {
			// Maps 0..255 channels to 0..1 with full alpha, e.g. 255 becomes 1.0.
			return new Color(r / 255f, g / 255f, b / 255f, 1f);
		}
    }
}
