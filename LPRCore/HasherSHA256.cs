/*
 * Maps a byte array to a 64-bit value with HMAC-SHA256 keyed by the iteration number; instances
 * with the same iteration are equal and hash alike, whichever way they were created.
 */
using LPRCore;
using System;
using System.Security.Cryptography;
using System.Text;

namespace LPRCore
{
    [Serializable]
    public class HasherSHA256 : IHashFunc,IEquatable<IHashFunc>
    {
        /// <summary>
        /// Not serialized; OnDeserialized calls init to rebuild it from iteration, since Hash would
        /// otherwise use a null field.
        /// </summary>
        [NonSerialized]
        private HMAC hasher;
        int iteration;
        public int Iteration => iteration;

        public HasherSHA256(int iteration)
        {
            this.iteration = iteration;
            init();
        }

        void init()
        {
            hasher = new HMACSHA256(BitConverter.GetBytes(iteration));
        }

        public ulong Hash( byte[] item)
        {
            // Keeps the first 8 of the 32 digest bytes, read in machine byte order.
            return BitConverter.ToUInt64(hasher.ComputeHash(item), 0);
        }

        [System.Runtime.Serialization.OnDeserialized]
        void OnDeserialized(System.Runtime.Serialization.StreamingContext c)
        {
            init();
        }

        public override bool Equals(object obj)
        {

            return (obj is IHashFunc) && Equals(obj as IHashFunc);
        }

        public bool Equals(IHashFunc other)
        {
            return (other is HasherSHA256) && (other as HasherSHA256).iteration == this.iteration;
        }
        public override int GetHashCode()
        {
            return iteration.GetHashCode();
        }
    }
}
