/*
 * Holds the state every project shares: the media info, a container created with the object, the
 * folder and file counts, the package size and a dirty flag. It opens the container file named by
 * ContainerPath for extraction. ValidateChildNodes walks the tree and checks each file node
 * against the source file recorded in its Extra. Missing sources go to the resolver, which may
 * have the node removed. Changed sources refresh the node's length and times. Both cases adjust
 * the counters and set the dirty flag, so the counts stay in step with the tree.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Obrabex.Sdx.ClientServer.CommonData;
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;
using Obrabex.Sdx.Container;

#endregion

namespace Obrabex.Sdx.Project
{
    /// <summary>
    /// The state every SDX project shares: its media info, its container of files and their counts
    /// </summary>
    [Serializable]
    public abstract class SDXProjectBase : IFileAccess
    {
        protected static readonly TaskScheduler s_threadPool = TaskScheduler.Default;

        protected MediaInfo _mediaInfo;
        protected ProjectType _projectType;
        protected bool _contentsDirty;
        protected int _folderCount;
        protected int _fileCount;
        protected long _packageSize;

        /// <summary>
        /// Each project creates its own container when constructed; being readonly, it is never
        /// swapped, only its contents change.
        /// </summary>
        private readonly IContainer _container = ContainerFactory.Create();
        private DataExchangeMechanism _demMechanism;
        private string _containerPath;

        public IContainer Container
        {
            get
            {
                return _container;
            }
        }

        public DataExchangeMechanism DemMechanism
        {
            get
            {
                return _demMechanism;
            }
            set
            {
                _demMechanism = value;
            }
        }

        public int FolderCount
        {
            get
            {
                return _folderCount;
            }
        }

        public int FileCount
        {
            get
            {
                return _fileCount;
            }
        }

        public long Size
        {
            get
            {
                return _packageSize;
            }
        }

        public abstract string ProjectLabel
        {
            get;
            set;
        }

        /// <summary>The container file whose streams are extracted</summary>
        public string ContainerPath
        {
            get
            {
                return _containerPath;
            }
            set
            {
                _containerPath = value;
            }
        }

        public Stream GetContainerStream()
        {
            // Every call opens a new stream that the caller must dispose. FileShare.Read lets
            // several such streams read the file at once. ContainerPath must be set first.
            return new FileStream(_containerPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        protected void ValidateChildNodes(IDirectoryNode directory, IConflictResolver resolver)
        {
            // A cancel from the resolver ends the walk early. Removals and updates made before it
            // are kept.
            ValidateNodes(directory, resolver);
        }

        /// <summary>
        /// Checks the file nodes below the directory against their source files; false when the
        /// resolver cancelled
        /// </summary>
        private bool ValidateNodes(IDirectoryNode directory, IConflictResolver resolver)
        {
            foreach (INode node in directory.Entries)
            {
                IFileNode file = node.ToFile();

                if (file == null)
                {
                    // Any node that is not a file is treated as a directory, and a cancel anywhere
                    // in a subtree stops every level above it.
                    if (!ValidateNodes(node.ToDirectory(), resolver))
                    {
                        return false;
                    }

                    continue;
                }

                // A node with no recorded source cannot be checked, so it is left as it is.
                if (file.Extra == null)
                {
                    continue;
                }

                string sourceLocation = SourceFileInfo.Load(file.Extra).SourceLocation;
                FileInfo source = new FileInfo(sourceLocation);

                // The resolver is asked again after every Retry, until the file appears or another
                // answer ends the loop.
                while (!source.Exists)
                {
                    FileConflictResult result = resolver.SourceMissing(file, sourceLocation);

                    if (result == FileConflictResult.Cancel)
                    {
                        return false;
                    }

                    if (result == FileConflictResult.Ignore)
                    {
                        break;
                    }

                    if (result != FileConflictResult.Retry)
                    {
                        // A removed 1000-byte file lowers the file count by one and the package
                        // size by 1000. An unknown length counts as 0.
                        directory.DeleteChild(file.NodeId);
                        _fileCount--;
                        _packageSize -= file.LengthUncompressed ?? 0;
                        _contentsDirty = true;
                        break;
                    }

                    // FileInfo caches the state it first read, so without Refresh a Retry would
                    // never see the file reappear.
                    source.Refresh();
                }

                // An ignored missing source fails the Exists test and keeps its old values. A
                // source that grew from a recorded 1000 bytes to 1200 adds 200 to the package size
                // before the node takes the new length and times.
                if (source.Exists && (file.LengthUncompressed != source.Length || file.ModificationTimeUtc != source.LastWriteTimeUtc))
                {
                    _packageSize += source.Length - (file.LengthUncompressed ?? 0);
                    file.LengthUncompressed = source.Length;
                    file.CreationTimeUtc = source.CreationTimeUtc;
                    file.LastAccessTimeUtc = source.LastAccessTimeUtc;
                    file.ModificationTimeUtc = source.LastWriteTimeUtc;
                    _contentsDirty = true;
                }
            }

            return true;
        }
    }
}
