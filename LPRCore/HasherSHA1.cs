/*
 * Maps a byte array to a 64-bit value with HMAC-SHA1 keyed by the iteration number, so each
 * iteration gives a distinct hash function; only the iteration is serialized and the HMAC is
 * rebuilt from it.
 */
using LPRCore;
using System;
using System.Security.Cryptography;
using System.Text;

namespace LPRCore
{
    [Serializable]
    public class HasherSHA1 : IHashFunc,IEquatable<IHashFunc>
    {
        [NonSerialized]
        private HMAC hasher;
        int iteration;

        public int Iteration => iteration;

        public HasherSHA1(int iteration)
        {
            this.iteration = iteration;
            init();
        }

        void init()
        {
            // The key is the four bytes of the int in machine byte order.
            hasher = new HMACSHA1(BitConverter.GetBytes(iteration), false);
        }

        public ulong Hash( byte[] item)
        {
            // Keeps the first 8 of the 20 digest bytes.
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
            return (other is HasherSHA1) && (other as HasherSHA1).iteration == this.iteration;
        }
        public override int GetHashCode()
        {
            return  iteration.GetHashCode();
        }
    }
}
