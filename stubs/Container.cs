// Stand-in for the maker's container library Obrabex.Sdx.Container, which cannot be had: the types
// that the project's files use. SdxContainer.cs holds the working container behind them.

#region Using directives

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Obrabex.Common.Crypto;

#endregion

namespace Obrabex.Sdx.Container
{
    public delegate bool NodeCallback(INode node, object state);

    public enum HashAlgorithmId
    {
        Unknown
    }

    public enum CompressionAlgorithmId
    {
        Unknown,
        None,
        Deflate
    }

    public enum EncryptionAlgorithmId
    {
        Unknown,
        None,
        Aes256
    }

    public enum KeyOperation
    {
        Encrypt,
        Decrypt
    }

    [Flags]
    public enum ContainerReadOptions
    {
        None = 0
    }

    [Flags]
    public enum ContainerWriteOptions
    {
        None = 0,
        SuppressProjectData = 1
    }

    /// <summary>The hash, compression and encryption applied to a stream or a header.</summary>
    [Serializable]
    public struct AlgorithmId
    {
        public AlgorithmId(HashAlgorithmId hashId, CompressionAlgorithmId compressionId, EncryptionAlgorithmId encryptionId)
            : this()
        {
            HashId = hashId;
            CompressionId = compressionId;
            EncryptionId = encryptionId;
        }

        public HashAlgorithmId HashId { get; set; }
        public CompressionAlgorithmId CompressionId { get; set; }
        public EncryptionAlgorithmId EncryptionId { get; set; }
    }

    /// <summary>Parameters of the medium a container is written for.</summary>
    [Serializable]
    public class SDXParameters
    {
        public Guid MediaId { get; set; }
    }

    /// <summary>The transaction a container is written in; handed to the header key.</summary>
    public class TransactionHeader
    {
    }

    /// <summary>Hands the container the keys of its data and its header.</summary>
    public interface IKeyRetrieval
    {
        Secret GetDataKey(IContainer container, KeyOperation operation, EncryptionAlgorithmId encrAlgorithm, IStreamInfo streamInfo);
        Secret GetHeaderKey(IContainer container, KeyOperation operation, EncryptionAlgorithmId encrAlgorithm, TransactionHeader transactionHeader);
    }

    /// <summary>A tree of nodes, written to and read from a stream.</summary>
    public interface IContainer
    {
        IDirectoryNode Root { get; }
        int NodeCount { get; }
        AlgorithmId DefaultContentsAlgorithm { get; set; }
        AlgorithmId HeaderProtectionAlgorithm { get; set; }
        IKeyRetrieval KeyRetrieval { get; set; }
        object InfoProvider { get; set; }
        SDXParameters SDXParameters { get; set; }
        TaskScheduler ThreadPool { get; set; }

        INode Find(uint nodeId);
        void Read(Stream stream, ContainerReadOptions options);
        void Write(TransactionHeader header, Stream stream, ContainerWriteOptions options);
    }

    /// <summary>A file or a folder of a container.</summary>
    public interface INode
    {
        uint NodeId { get; }
        string Name { get; }
        IDirectoryNode Parent { get; }
        IContainer Container { get; }
        DateTime CreationTimeUtc { get; set; }
        DateTime LastAccessTimeUtc { get; set; }
        DateTime ModificationTimeUtc { get; set; }
        FileAttributes Attributes { get; set; }
        byte[] Extra { get; set; }

        IFileNode ToFile();
        IDirectoryNode ToDirectory();
        void AddStream(string name, string sourceLocation, AlgorithmId algorithms, int sourceType);
        void EveryNode(NodeCallback callback, object state);
    }

    public interface IFileNode : INode
    {
        long? LengthUncompressed { get; set; }

        IStreamInfo FindStream(string name);
    }

    public interface IDirectoryNode : INode
    {
        IEnumerable<INode> Entries { get; }
        IEnumerable<INode> EntriesRecursive { get; }
        string SourceHint { get; }

        IDirectoryNode CreateSubdirectory(string name, string sourceHint);
        IFileNode CreateFile(string name);
        void DeleteChild(uint nodeId);
    }

    /// <summary>A data stream of a file node.</summary>
    public interface IStreamInfo
    {
        Stream Open(Stream containerStream, bool closeContainer);
    }

    public static class ContainerFactory
    {
        public static IContainer Create()
        {
            return new SdxContainer();
        }
    }
}
