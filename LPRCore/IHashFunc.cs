namespace LPRCore
{
    /// <summary>
    /// A keyed hash function that maps an item's bytes to a 64-bit value.
    /// </summary>
    public interface IHashFunc
    {
        /// <summary>
        /// Hashes the bytes of an item.
        /// </summary>
        ulong Hash(byte[] item);
    }
}
