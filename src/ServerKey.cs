/*
 * Supplies one fixed key, derived once in the constructor, as both the data key and the header key
 * for any request; disposing releases the held secret.
 */
using System;

using Obrabex.Common.Crypto;
using Obrabex.Sdx.Container;

namespace Obrabex.Sdx.Project
{
    public class ServerKey : IKeyRetrieval, IDisposable
    {
        private Secret _key;

        public ServerKey(Secret key)
        {
            if (key == null) throw new ArgumentNullException("key");
            using (Secret secret = key.Copy())
            {
                byte[] keyBytes = secret.Unprotect().ToArray();
                // Skips the first byte of the unprotected key, so a key of n bytes keeps n-1; a
                // one-byte key leaves zero bytes.
                _key = Secret.FromByteArray(keyBytes, 1, keyBytes.Length - 1,
                                    SecretProtection.Protect).Protect();
            }
        }

        #region IKeyRetrieval Members

        public Secret GetDataKey(IContainer container, KeyOperation operation,
                             EncryptionAlgorithmId encrAlgorithm, IStreamInfo streamInfo)
        {
            // Container, operation, algorithm and stream info are ignored; each call returns a
            // copy of the same held key.
            return _key.Copy();
        }

        public Secret GetHeaderKey(IContainer container, KeyOperation operation,
                               EncryptionAlgorithmId encrAlgorithm, TransactionHeader transactionHeader)
        {
            return _key.Copy();
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if(disposing && _key != null)
            {
                _key.Dispose();
                // Nulling the field makes a second Dispose call skip the release.
                _key = null;
            }
        }
        #endregion
    }
}
