namespace Shared.Cryptography
{
    /// <summary>
    ///     Secret bytes (e.g. a password) owned by one holder; <see cref="Dispose" /> wipes them.
    ///     Pass a <see cref="Clone" /> to another holder.
    /// </summary>
    public class SecureBytes : IDisposable
    {
        private byte[] _bytes;

        public SecureBytes() : this(Array.Empty<byte>())
        {
        }

        /// <summary>Takes a copy of the bytes.</summary>
        public SecureBytes(byte[] bytes)
        {
            _bytes = bytes == null ? Array.Empty<byte>() : (byte[])bytes.Clone();
        }

        /// <summary>A new, empty instance.</summary>
        public static SecureBytes Empty => new();

        public int Length => _bytes.Length;

        public SecureBytes Clone()
        {
            return new SecureBytes(_bytes);
        }

        /// <summary>A copy of the secret bytes; the caller should clear it after use.</summary>
        public byte[] ToArray()
        {
            return (byte[])_bytes.Clone();
        }

        public void Dispose()
        {
            Array.Clear(_bytes);
            _bytes = Array.Empty<byte>();
        }
    }
}
