#region Using directives

using Obrabex.Sdx.Container;
using Obrabex.Common.Crypto;
using Obrabex.Sdx.ClientServer.CommonData;

#endregion

namespace Obrabex.Sdx.Project
{
    /// <summary>
    /// Storage key used when decrypting the project
    /// </summary>
    public class StorageKey : IKeyRetrieval
    {
        private readonly Secret _userEntropy;

        /// <summary>
        /// Creates the storage key with the given user entropy
        /// </summary>
        /// <param name="userEntropy">User entropy</param>
        public StorageKey(Secret userEntropy)
        {
            _userEntropy = userEntropy;
        }

        #region IKeyRetrieval Members
        /// <summary>
        /// Data and header keys are derived the same way, from the container's media id with length
        /// 32, so every stream and the header of one medium share a key.
        /// </summary>
        public Secret GetDataKey(IContainer container, KeyOperation operation, EncryptionAlgorithmId encrAlgorithm, IStreamInfo streamInfo)
        {
            return _userEntropy.DeriveKey(container.SDXParameters.MediaId, 32);
        }
        public Secret GetHeaderKey(IContainer container, KeyOperation operation, EncryptionAlgorithmId encrAlgorithm, TransactionHeader transactionHeader)
        {
            return _userEntropy.DeriveKey(container.SDXParameters.MediaId, 32);
        }
        #endregion
    }
}
