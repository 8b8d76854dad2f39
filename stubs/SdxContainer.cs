// Stand-in for the maker's container library Obrabex.Sdx.Container, which cannot be had: a working
// container in a plain format of its own. Written as: a magic string, the media id and the two
// algorithms in clear, the header (the node tree, AES-256 encrypted when the header protection
// asks for it), then each stream's data, Deflate-compressed and AES-256 encrypted as its algorithm
// asks.

#region Using directives

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Threading.Tasks;
using ZipFile = ICSharpCode.SharpZipLib.Zip.ZipFile;
using Obrabex.Common.Crypto;
using Obrabex.Sdx.Container.Streams;

#endregion

namespace Obrabex.Sdx.Container
{
    [Serializable]
    internal class SdxContainer : IContainer
    {
        private const string Magic = "SDX-STAND-IN-1";
        private const int IVLength = 16;

        private DirectoryNode _root;
        private uint _lastNodeId;
        private long _dataStart;

        [NonSerialized]
        private IKeyRetrieval _keyRetrieval;

        [NonSerialized]
        private object _infoProvider;

        [NonSerialized]
        private TaskScheduler _threadPool;

        public SdxContainer()
        {
            AlgorithmId none = new AlgorithmId(HashAlgorithmId.Unknown, CompressionAlgorithmId.None, EncryptionAlgorithmId.None);
            DefaultContentsAlgorithm = none;
            HeaderProtectionAlgorithm = none;
            SDXParameters = new SDXParameters();
            _root = new DirectoryNode(this, null, string.Empty, null);
        }

        public IDirectoryNode Root
        {
            get { return _root; }
        }

        public int NodeCount
        {
            get
            {
                int count = 0;
                _root.EveryNode((node, state) =>
                {
                    count++;

                    return true;
                }, null);

                return count;
            }
        }

        public AlgorithmId DefaultContentsAlgorithm { get; set; }
        public AlgorithmId HeaderProtectionAlgorithm { get; set; }
        public SDXParameters SDXParameters { get; set; }

        public IKeyRetrieval KeyRetrieval
        {
            get { return _keyRetrieval; }
            set { _keyRetrieval = value; }
        }

        public object InfoProvider
        {
            get { return _infoProvider; }
            set { _infoProvider = value; }
        }

        public TaskScheduler ThreadPool
        {
            get { return _threadPool; }
            set { _threadPool = value; }
        }

        internal long DataStart
        {
            get { return _dataStart; }
        }

        public INode Find(uint nodeId)
        {
            INode found = null;
            _root.EveryNode((node, state) =>
            {
                found = node.NodeId == nodeId ? node : null;

                return found == null;
            }, null);

            return found;
        }

        public void Write(TransactionHeader header, Stream stream, ContainerWriteOptions options)
        {
            using (MemoryStream data = new MemoryStream())
            {
                if ((options & ContainerWriteOptions.SuppressProjectData) == 0)
                {
                    _root.EveryNode((node, state) =>
                    {
                        ((Node)node).Streams.ForEach(s => s.WriteData(data));

                        return true;
                    }, null);
                }

                MemoryStream headerData = new MemoryStream();
                Stream target = headerData;

                if (HeaderProtectionAlgorithm.EncryptionId == EncryptionAlgorithmId.Aes256)
                {
                    target = Encrypt(headerData, KeyRetrieval.GetHeaderKey(this, KeyOperation.Encrypt, EncryptionAlgorithmId.Aes256, header ?? new TransactionHeader()));
                }

                using (target)
                {
                    new BinaryFormatter().Serialize(target, Tuple.Create(_root, _lastNodeId));
                }

                byte[] headerBytes = headerData.ToArray();

                BinaryWriter writer = new BinaryWriter(stream);
                writer.Write(Magic);
                writer.Write(SDXParameters.MediaId.ToByteArray());
                WriteAlgorithm(writer, DefaultContentsAlgorithm);
                WriteAlgorithm(writer, HeaderProtectionAlgorithm);
                writer.Write(headerBytes.Length);
                writer.Write(headerBytes);
                writer.Flush();

                data.WriteTo(stream);
            }
        }

        public void Read(Stream stream, ContainerReadOptions options)
        {
            BinaryReader reader = new BinaryReader(stream);

            if (reader.ReadString() != Magic)
            {
                throw new InvalidDataException("The stream holds no container.");
            }

            SDXParameters = new SDXParameters { MediaId = new Guid(reader.ReadBytes(16)) };
            DefaultContentsAlgorithm = ReadAlgorithm(reader);
            HeaderProtectionAlgorithm = ReadAlgorithm(reader);

            Stream headerData = new MemoryStream(reader.ReadBytes(reader.ReadInt32()));
            _dataStart = stream.Position;

            if (HeaderProtectionAlgorithm.EncryptionId == EncryptionAlgorithmId.Aes256)
            {
                headerData = Decrypt(headerData, KeyRetrieval.GetHeaderKey(this, KeyOperation.Decrypt, EncryptionAlgorithmId.Aes256, new TransactionHeader()));
            }

            using (headerData)
            {
                Tuple<DirectoryNode, uint> tree = (Tuple<DirectoryNode, uint>)new BinaryFormatter().Deserialize(headerData);
                _root = tree.Item1;
                _lastNodeId = tree.Item2;
            }

            _root.Attach(this);
        }

        internal uint NextNodeId()
        {
            return ++_lastNodeId;
        }

        internal static Stream Encrypt(Stream target, Secret key)
        {
            byte[] iv = new byte[IVLength];

            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(iv);
            }

            target.Write(iv, 0, iv.Length);

            return new CryptoStream(target, CreateTransform(key, iv, true), CryptoStreamMode.Write);
        }

        internal static Stream Decrypt(Stream source, Secret key)
        {
            byte[] iv = new BinaryReader(source).ReadBytes(IVLength);

            return new CryptoStream(source, CreateTransform(key, iv, false), CryptoStreamMode.Read);
        }

        private static ICryptoTransform CreateTransform(Secret key, byte[] iv, bool encrypt)
        {
            using (key)
            using (Aes aes = Aes.Create())
            {
                byte[] keyBytes = key.Unprotect().ToArray();

                return encrypt ? aes.CreateEncryptor(keyBytes, iv) : aes.CreateDecryptor(keyBytes, iv);
            }
        }

        private static void WriteAlgorithm(BinaryWriter writer, AlgorithmId algorithm)
        {
            writer.Write((int)algorithm.HashId);
            writer.Write((int)algorithm.CompressionId);
            writer.Write((int)algorithm.EncryptionId);
        }

        private static AlgorithmId ReadAlgorithm(BinaryReader reader)
        {
            return new AlgorithmId((HashAlgorithmId)reader.ReadInt32(), (CompressionAlgorithmId)reader.ReadInt32(), (EncryptionAlgorithmId)reader.ReadInt32());
        }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            _root.Attach(this);
        }
    }

    [Serializable]
    internal abstract class Node : INode
    {
        private readonly uint _nodeId;
        private readonly string _name;
        private readonly DirectoryNode _parent;
        private readonly List<StreamInfo> _streams = new List<StreamInfo>();

        // Only the root holds its container; the other nodes ask their parent.
        [NonSerialized]
        private SdxContainer _container;

        protected Node(SdxContainer container, DirectoryNode parent, string name)
        {
            _nodeId = container.NextNodeId();
            _name = name;
            _parent = parent;
            _container = parent == null ? container : null;
            CreationTimeUtc = LastAccessTimeUtc = ModificationTimeUtc = DateTime.UtcNow;
        }

        public uint NodeId
        {
            get { return _nodeId; }
        }

        public string Name
        {
            get { return _name; }
        }

        public IDirectoryNode Parent
        {
            get { return _parent; }
        }

        public IContainer Container
        {
            get { return _parent != null ? _parent.Container : _container; }
        }

        public DateTime CreationTimeUtc { get; set; }
        public DateTime LastAccessTimeUtc { get; set; }
        public DateTime ModificationTimeUtc { get; set; }
        public FileAttributes Attributes { get; set; }
        public byte[] Extra { get; set; }

        internal List<StreamInfo> Streams
        {
            get { return _streams; }
        }

        public IFileNode ToFile()
        {
            return this as IFileNode;
        }

        public IDirectoryNode ToDirectory()
        {
            return this as IDirectoryNode;
        }

        public void AddStream(string name, string sourceLocation, AlgorithmId algorithms, int sourceType)
        {
            _streams.Add(new StreamInfo(this, name, sourceLocation, algorithms, sourceType));
        }

        public void EveryNode(NodeCallback callback, object state)
        {
            Visit(callback, state);
        }

        internal virtual bool Visit(NodeCallback callback, object state)
        {
            return callback(this, state);
        }

        internal void Attach(SdxContainer container)
        {
            _container = container;
        }
    }

    [Serializable]
    internal class FileNode : Node, IFileNode
    {
        public FileNode(SdxContainer container, DirectoryNode parent, string name)
            : base(container, parent, name)
        {
        }

        public long? LengthUncompressed { get; set; }

        public IStreamInfo FindStream(string name)
        {
            return Streams.Find(s => s.Name == name);
        }
    }

    [Serializable]
    internal class DirectoryNode : Node, IDirectoryNode
    {
        private readonly List<Node> _entries = new List<Node>();
        private readonly string _sourceHint;

        public DirectoryNode(SdxContainer container, DirectoryNode parent, string name, string sourceHint)
            : base(container, parent, name)
        {
            _sourceHint = sourceHint;
        }

        public IEnumerable<INode> Entries
        {
            get { return _entries.ToArray(); }
        }

        public IEnumerable<INode> EntriesRecursive
        {
            get
            {
                List<INode> nodes = new List<INode>();
                EveryNode((node, state) =>
                {
                    nodes.Add(node);

                    return true;
                }, null);
                nodes.RemoveAt(0);

                return nodes;
            }
        }

        public string SourceHint
        {
            get { return _sourceHint; }
        }

        public IDirectoryNode CreateSubdirectory(string name, string sourceHint)
        {
            DirectoryNode node = new DirectoryNode((SdxContainer)Container, this, name, sourceHint);
            _entries.Add(node);

            return node;
        }

        public IFileNode CreateFile(string name)
        {
            FileNode node = new FileNode((SdxContainer)Container, this, name);
            _entries.Add(node);

            return node;
        }

        public void DeleteChild(uint nodeId)
        {
            _entries.RemoveAll(n => n.NodeId == nodeId);
        }

        internal override bool Visit(NodeCallback callback, object state)
        {
            return callback(this, state) && _entries.TrueForAll(n => n.Visit(callback, state));
        }
    }

    [Serializable]
    internal class StreamInfo : IStreamInfo
    {
        // ContainerCopy's source type of a zip entry: its location is "zipPath|entryName".
        private const int ZipEntrySource = 1;

        private readonly Node _node;
        private readonly string _name;
        private readonly string _sourceLocation;
        private readonly AlgorithmId _algorithms;
        private readonly int _sourceType;
        private long _offset;
        private long _length;

        public StreamInfo(Node node, string name, string sourceLocation, AlgorithmId algorithms, int sourceType)
        {
            _node = node;
            _name = name;
            _sourceLocation = sourceLocation;
            _algorithms = algorithms;
            _sourceType = sourceType;
        }

        public string Name
        {
            get { return _name; }
        }

        public Stream Open(Stream containerStream, bool closeContainer)
        {
            SdxContainer container = (SdxContainer)_node.Container;
            Stream data = new SubStream(containerStream, container.DataStart + _offset, _length, closeContainer);

            if (_algorithms.EncryptionId == EncryptionAlgorithmId.Aes256)
            {
                data = SdxContainer.Decrypt(data, container.KeyRetrieval.GetDataKey(container, KeyOperation.Decrypt, EncryptionAlgorithmId.Aes256, this));
            }

            if (_algorithms.CompressionId == CompressionAlgorithmId.Deflate)
            {
                data = new DeflateStream(data, CompressionMode.Decompress);
            }

            return data;
        }

        internal void WriteData(MemoryStream data)
        {
            MemoryStream part = new MemoryStream();
            Stream target = part;

            if (_algorithms.EncryptionId == EncryptionAlgorithmId.Aes256)
            {
                IContainer container = _node.Container;
                target = SdxContainer.Encrypt(part, container.KeyRetrieval.GetDataKey(container, KeyOperation.Encrypt, EncryptionAlgorithmId.Aes256, this));
            }

            if (_algorithms.CompressionId == CompressionAlgorithmId.Deflate)
            {
                target = new DeflateStream(target, CompressionMode.Compress);
            }

            using (target)
            {
                CopySource(target);
            }

            byte[] bytes = part.ToArray();
            _offset = data.Position;
            _length = bytes.Length;
            data.Write(bytes, 0, bytes.Length);
        }

        private void CopySource(Stream target)
        {
            if (_sourceType == ZipEntrySource)
            {
                string[] location = _sourceLocation.Split('|');

                using (ZipFile zipFile = new ZipFile(location[0]))
                using (Stream source = zipFile.GetInputStream(zipFile.GetEntry(location[1])))
                {
                    source.CopyTo(target);
                }
            }
            else
            {
                using (Stream source = File.OpenRead(_sourceLocation))
                {
                    source.CopyTo(target);
                }
            }
        }
    }
}
