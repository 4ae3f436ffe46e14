/*
 * Represents an integer grid cell on the X–Z plane. Equality and hashing go by coordinates, with
 * addition, subtraction and conversions to and from Unity world positions.
 */
using UnityEngine;

namespace BombermanRift.Util
{
    public class Field
    {
        public static Field UnitX = new Field(1, 0);
        public static Field UnitZ = new Field(0, 1);

        public int X { get; private set; }

        public int Z { get; private set; }

        public Field(int x, int z)
        {
            this.X = x;
            this.Z = z;
        }

        public override bool Equals(object obj)
        {
            if (object.ReferenceEquals(this, obj))
                return true;

            Field field = obj as Field;

            return this == field;
        }

        public override int GetHashCode()
        {
            // Equal cells hash equally, e.g. (1, 2) gives 7921.
            return 7919 * this.X + this.Z;
        }

        /// <summary>
        /// The cast truncates toward zero and drops y, so (2.9, 1, -0.5) becomes (2, 0).
        /// </summary>
        public static implicit operator Field(Vector3 vec)
        {
            return new Field((int)vec.x, (int)vec.z);
        }

        public static explicit operator Vector3(Field field)
        {
            // Converting back always puts y at 0.5.
            return new Vector3(field.X, 0.5f, field.Z);
        }

        public static Field operator +(Field a, Field b)
        {
            return new Field(a.X + b.X, a.Z + b.Z);
        }

        public static Field operator -(Field a, Field b)
        {
            return new Field(a.X - b.X, a.Z - b.Z);
        }

        public static bool operator ==(Field a, Field b)
        {
            if (object.ReferenceEquals(a, b))
                return true;

            // The casts to object avoid calling this operator recursively; null equals only null.
            if (( (object) a == null ) || ( (object) b == null ))
                return false;

            return a.X == b.X && a.Z == b.Z;
        }

        public static bool operator !=(Field a, Field b)
        {
            return !( a == b );
        }
    }

}
