/*
 * Builds a new container that mirrors a source container. Container-wide settings are taken over
 * first, then the node tree is walked recursively from root to root. Each copied node's source id
 * is recorded against its new id, so callers can later remove copied nodes or trace them back.
 * Files ending in .zip can be opened and turned into folders of their entries, falling back to a
 * plain file when the archive can't be read. AddStreams, ExpandZips and DemMechanism are read
 * during the walk, so they must be set before Copy is called.
 */
#region Using directives

using System;
using System.Collections.Generic;
using Obrabex.Sdx.Container;
using Obrabex.Sdx.ClientServer.CommonData;
using ICSharpCode.SharpZipLib.Zip;
using System.IO;
using System.Diagnostics;
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;

#endregion

namespace Obrabex.Sdx.Project
{
    public class ContainerCopy
    {
        // Used to map source node ids to destination node ids
        private readonly Dictionary<uint, uint> _nodeMap = new Dictionary<uint, uint>();
        /// <summary>
        /// Destination built by the latest Copy call; null until then, and replaced on each call.
        /// </summary>
        private IContainer _copy = null;

        public void Copy(IContainer source)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }

            _copy = ContainerFactory.Create();
            // Cleared so a reused copier holds only this copy's nodes. The root pair is never
            // added, so NodeCount excludes the root.
            _nodeMap.Clear();

            // Steal the container info
            _copy.DefaultContentsAlgorithm = source.DefaultContentsAlgorithm;
            _copy.HeaderProtectionAlgorithm = source.HeaderProtectionAlgorithm;
            _copy.KeyRetrieval = source.KeyRetrieval;
            _copy.InfoProvider = source.InfoProvider;
            _copy.SDXParameters = source.SDXParameters;

            Trace.WriteLine("Copy nodes");
            // Extra data is always carried over; both flags are passed down unchanged to every
            // level.
            CopyNode(source.Root, _copy.Root, true, AddStreams, ExpandZips);
            Trace.WriteLine("Copy nodes complete");
        }

        public bool AddStreams { get; set; }
        public bool ExpandZips { get; set; }
        public DataExchangeMechanism DemMechanism { get; set; }
        public IContainer Container { get { return _copy; } }

        public int NodeCount
        {
            get
            {
                return _nodeMap.Count;
            }
        }

        /// <summary>
        /// Takes a source node id, deletes its copy from the destination tree and drops the
        /// mapping; ids that were never mapped are ignored.
        /// </summary>
        public void RemoveNode(uint nodeId)
        {
            if (_nodeMap.ContainsKey(nodeId))
            {
                INode node = this.Container.Find(_nodeMap[nodeId]);
                node.Parent.DeleteChild(node.NodeId);

                _nodeMap.Remove(nodeId);
            }
        }

        /// <summary>
        /// Reverse lookup by scanning the whole map. A result of 0 means no copy has this id, which
        /// can't be told apart from a source id of 0.
        /// </summary>
        public uint GetSourceNodeId(uint nodeId)
        {
            foreach (KeyValuePair<uint, uint> item in _nodeMap)
            {
                if (item.Value == nodeId)
                {
                    return item.Key;
                }
            }

            return 0;
        }

        /// <summary>
        /// Copies one node's times, attributes and optionally Extra, gives a file its length and
        /// optionally a stream, then creates, maps and recurses into each child.
        /// </summary>
        private void CopyNode(INode source, INode destination, bool includeExtra, bool addStream, bool expandZip)
        {
            destination.LastAccessTimeUtc = source.LastAccessTimeUtc;
            destination.ModificationTimeUtc = source.ModificationTimeUtc;
            destination.CreationTimeUtc = source.CreationTimeUtc;

            if (includeExtra)
            {
                destination.Extra = source.Extra;
            }

            destination.Attributes = source.Attributes;

            if (source.ToFile() != null)
            {
                // File info is good enough ... as the source files have been verified by the time we get here.
                destination.ToFile().LengthUncompressed = source.ToFile().LengthUncompressed;

                // A file's Extra holds its SourceFileInfo, whose SourceLocation names where the
                // stream's data is read from.
                SourceFileInfo sourceFileInfo = SourceFileInfo.Load(source.Extra);

                if (addStream)
                {
                    AlgorithmId algorithms = destination.Container.DefaultContentsAlgorithm;

                    if (DemMechanism != null)
                    {
                        // Compression is chosen per file from its location and uncompressed
                        // length, with an unknown length passed as 0.
                        algorithms.CompressionId = DemMechanism.GetCompressionAlgorithm(sourceFileInfo.SourceLocation, destination.ToFile().LengthUncompressed ?? 0);
                    }

                    destination.AddStream(null, sourceFileInfo.SourceLocation, algorithms, 0);
                }
            }

            IDirectoryNode dnSrc = source.ToDirectory();
            if (dnSrc != null)
            {
                IDirectoryNode dnDst = destination.ToDirectory();

                // Copy the child stuff across
                foreach (INode item in dnSrc.Entries)
                {
                    IDirectoryNode dnItem = item.ToDirectory();

                    if (dnItem == null)
                    {
                        // FILE
                        if (System.IO.Path.GetExtension(item.Name).Equals(".zip", StringComparison.OrdinalIgnoreCase))
                        {
                            if (expandZip)
                            {
                                // Zip clause
                                SourceFileInfo zipInfo = SourceFileInfo.Load(item.Extra);

                                try
                                {
                                    using (ZipFile zipFile = new ZipFile(zipInfo.SourceLocation))
                                    {
                                        // The archive becomes a folder named after the zip file,
                                        // and the zip's source id maps to that folder. Its entries
                                        // are not mapped, so NodeCount and GetSourceNodeId don't
                                        // see them.
                                        IDirectoryNode root = dnDst.CreateSubdirectory(item.Name, null);
                                        _nodeMap.Add(item.NodeId, root.NodeId);

                                        ZipHelper zipHelper = new ZipHelper(root);

                                        foreach (ZipEntry ze in zipFile)
                                        {
                                            if (ze.IsFile)
                                            {
                                                string name = System.IO.Path.GetFileName(ze.Name);
                                                string path = System.IO.Path.GetDirectoryName(ze.Name);

                                                // Missing intermediate folders are created on
                                                // demand, so entries need no particular order.
                                                IDirectoryNode containingFolder = zipHelper.GetNode(path);

                                                IFileNode fn = containingFolder.CreateFile(name);
                                                fn.LengthUncompressed = ze.Size;

                                                SourceFileInfo fileInfo = new SourceFileInfo();
                                                fileInfo.FileType = "INTERNALZIP";
                                                // The location joins archive path and entry name
                                                // with '|', e.g. a.zip|docs/x.txt. The stream is
                                                // added whatever AddStreams says.
                                                fileInfo.SourceLocation = string.Format("{0}|{1}", zipInfo.SourceLocation, ze.Name);
                                                fn.Extra = fileInfo.ToArray();

                                                fn.AddStream(null, fileInfo.SourceLocation, destination.Container.DefaultContentsAlgorithm, 1);
                                            }
                                        }
                                    }
                                }
                                catch (ICSharpCode.SharpZipLib.Zip.ZipException)
                                {
                                    // Removes the partly filled folder if it was already created
                                    // and mapped; if opening the archive failed, nothing was
                                    // mapped and this does nothing. The zip is then copied as an
                                    // ordinary file.
                                    RemoveNode(item.NodeId);
                                    IFileNode fn = dnDst.CreateFile(item.Name);
                                    Trace.WriteLine("Adding file node to map:" + fn.Name);
                                    _nodeMap.Add(item.NodeId, fn.NodeId);
                                    CopyNode(item, fn, includeExtra, addStream, expandZip);
                                }
                            }
                            else
                            {
                                IFileNode fn = dnDst.CreateFile(item.Name);
                                Trace.WriteLine("Adding file node to map:" + fn.Name);
                                _nodeMap.Add(item.NodeId, fn.NodeId);
                                CopyNode(item, fn, includeExtra, addStream, expandZip);
                            }
                        }
                        else
                        {
                            IFileNode fn = dnDst.CreateFile(item.Name);
                            Trace.WriteLine("Adding file node to map:" + fn.Name);
                            // Dictionary.Add throws on a repeated source id, so each source node
                            // may appear only once in the tree.
                            _nodeMap.Add(item.NodeId, fn.NodeId);
                            CopyNode(item, fn, includeExtra, addStream, expandZip);
                        }
                    }
                    else
                    {
                        // FOLDER
                        IDirectoryNode dnDstFolder = dnDst.CreateSubdirectory(dnItem.Name, dnItem.SourceHint);
                        // Folders keep their SourceHint and are mapped before recursing, so a
                        // parent is always mapped before its children.
                        _nodeMap.Add(dnItem.NodeId, dnDstFolder.NodeId);

                        CopyNode(dnItem, dnDstFolder, includeExtra, addStream, expandZip);
                    }
                }
            }
        }
    }
}
