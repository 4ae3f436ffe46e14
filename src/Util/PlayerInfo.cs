/*
 * Holds a player's name, color index and type, and round-trips it through XML strings. Equality
 * and hashing depend on Name alone. As a score-dictionary key, instances with the same name count
 * as one player whatever their color or type.
 */
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using UnityEngine;

namespace BombermanRift.Util
{
    public class PlayerInfo
    {
        static XmlSerializer serializer = new XmlSerializer(typeof(PlayerInfo));
        static readonly XmlReaderSettings readerSettings = new XmlReaderSettings { XmlResolver = null };

        public string Name { get; set; }

        public int ColorIndex { get; set; }

        public PlayerType PlayerType { get; set; }

        /// <summary>
        /// XmlSerializer needs this parameterless constructor to build instances on deserialize.
        /// </summary>
        public PlayerInfo() {}
        public PlayerInfo(string name, int color, PlayerType type)
        {
            this.Name = name;
            this.ColorIndex = color;
            this.PlayerType = type;
        }

        public string Serialize()
        {
            var writer = new StringBuilder();
            serializer.Serialize(XmlWriter.Create(writer), this);
            return writer.ToString();
        }

        public static PlayerInfo Deserialize(string serializedInfo)
        {
            // Reading resolves no external DTDs or entities, because the shared settings have a
            // null XmlResolver.
            using (var reader = XmlReader.Create(new StringReader(serializedInfo), readerSettings))
                return (PlayerInfo)serializer.Deserialize(reader);
        }
        // Override to make sure we are working with actual values, not just with references
        public override bool Equals(object obj)
        {
            if (object.ReferenceEquals(this, obj))
                return true;

            PlayerInfo info = obj as PlayerInfo;

            return this == info;
        }

        public override int GetHashCode()
        {
            // Hashes by Name only, matching equality; a null Name throws here.
            return Name.GetHashCode();
        }

        // We want '==' operator to compare objects by value, rather than by reference
        public static bool operator ==(PlayerInfo a, PlayerInfo b)
        {
            if (object.ReferenceEquals(a, b))
                return true;

            if (( (object) a == null ) || ( (object) b == null ))
                return false;

            // Only names are compared, so ("Player", 0) and ("Player", 3) are equal.
            return a.Name == b.Name;
        }

        public static bool operator !=(PlayerInfo a, PlayerInfo b)
        {
            return !( a == b );
        }
    }
}
