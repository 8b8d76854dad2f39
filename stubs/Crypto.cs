// Stand-in for the maker's Obrabex.Common.Crypto library, which cannot be had: a secret held in
// memory, optionally masked, with the members that the project's files call.

#region Using directives

using System;
using System.Security.Cryptography;

#endregion

namespace Obrabex.Common.Crypto
{
    /// <summary>How a secret is held in memory.</summary>
    public enum SecretProtection
    {
        None,
        Protect
    }

    /// <summary>Key material, masked in memory while protected.</summary>
    public sealed class Secret : IDisposable
    {
        private const int PBKDF2Iterations = 1000;

        private static readonly byte[] s_mask = CreateMask();

        private readonly byte[] _data;
        private bool _protected;

        private Secret(byte[] data, bool isProtected)
        {
            _data = data;
            _protected = isProtected;
        }

        public static Secret FromByteArray(byte[] data, int offset, int count, SecretProtection protection)
        {
            byte[] copy = new byte[count];
            Array.Copy(data, offset, copy, 0, count);

            Secret secret = new Secret(copy, false);

            return protection == SecretProtection.Protect ? secret.Protect() : secret;
        }

        public Secret Copy()
        {
            return new Secret((byte[])_data.Clone(), _protected);
        }

        public Secret Protect()
        {
            if (!_protected)
            {
                Mask();
                _protected = true;
            }

            return this;
        }

        public Secret Unprotect()
        {
            if (_protected)
            {
                Mask();
                _protected = false;
            }

            return this;
        }

        /// <summary>The bytes as held: the plain bytes once unprotected.</summary>
        public byte[] ToArray()
        {
            return (byte[])_data.Clone();
        }

        public Secret DeriveKey(Guid salt, int length)
        {
            using (Secret plain = Copy().Unprotect())
            using (Rfc2898DeriveBytes derive = new Rfc2898DeriveBytes(plain._data, salt.ToByteArray(), PBKDF2Iterations))
            {
                return new Secret(derive.GetBytes(length), false);
            }
        }

        public void Dispose()
        {
            Array.Clear(_data, 0, _data.Length);
        }

        private void Mask()
        {
            for (int i = 0; i < _data.Length; i++)
            {
                _data[i] ^= s_mask[i % s_mask.Length];
            }
        }

        private static byte[] CreateMask()
        {
            byte[] mask = new byte[64];

            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(mask);
            }

            return mask;
        }
    }
}
