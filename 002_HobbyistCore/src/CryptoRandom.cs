using System;
using System.Security.Cryptography;

namespace Hobbyist_Core
{
    /// <summary>
    /// Random numbers from the cryptographic generator.
    /// </summary>
    public class CryptoRandom
    {
        private readonly RandomNumberGenerator _rng = RandomNumberGenerator.Create();
        private readonly byte[] _buffer;
        private int _position;

        /// <param name="pooled">Fetch the random bytes in 1 KB blocks rather than four at a time.</param>
        public CryptoRandom(bool pooled)
        {
            _buffer = new byte[pooled ? 1024 : 4];
            _position = _buffer.Length;
        }

        /// <summary>
        /// Uniform over [minValue, maxValue): draws from the incomplete last block of the range are
        /// rejected, so no value is favoured.
        /// </summary>
        public int Next(int minValue, int maxValue)
        {
            var range = (ulong)((long)maxValue - minValue);
            var limit = (1UL << 32) - (1UL << 32) % range;
            ulong value;
            do
            {
                value = NextUInt32();
            } while (value >= limit);
            return (int)(minValue + (long)(value % range));
        }

        private uint NextUInt32()
        {
            lock (_buffer)
            {
                if (_position + 4 > _buffer.Length)
                {
                    _rng.GetBytes(_buffer);
                    _position = 0;
                }
                var value = BitConverter.ToUInt32(_buffer, _position);
                _position += 4;
                return value;
            }
        }
    }
}
