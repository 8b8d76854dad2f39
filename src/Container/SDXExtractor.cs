/*
 * Copies file and directory nodes out of a container to disk, either into a caller-given folder or
 * into a per-instance temporary folder that mirrors each node's ancestor names. ExtractNodes walks
 * the top-level nodes and recurses through ExtractDirectory into ExtractFileNode, which streams
 * each file from the stream Files returns and records it in the shared extracted-file list. Node
 * names are checked with IsInsideFolder, so the directory and file targets they produce cannot
 * land outside the folder they were built under. ExtractProgressWrapper carries byte counts and
 * the cancel flag between these calls and forwards prompts to an optional progress handler.
 * DeleteTemporaryFolder later clears the temporary folder and its records.
 */
using System;
using System.Collections.Generic;
using System.Text;
using FSLibNet;
using Obrabex.Sdx.Container;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Threading;

namespace Obrabex.Sdx.Project.Container
{
    public class SDXExtractor
    {
        /// <summary>
        /// Supplies the container stream that every extraction and GetFileBuffer opens, so it must
        /// be set before either is called.
        /// </summary>
        public IFileAccess Files;
 
        /// <summary>
        /// One record per completed write, holding the node id and whether it was temporary;
        /// temporary records let a repeated temporary extraction of the same node be skipped.
        /// </summary>
        private readonly List<ExtractedFile> _extracted = new List<ExtractedFile>();

        /// <summary>
        /// Random folder name under the system temp path, fixed for the life of the instance;
        /// GetTempPath ends with a separator, so plain concatenation gives a valid path.
        /// </summary>
        public readonly string ContainerTempPath = string.Format("{0}{1}", Path.GetTempPath(), Path.GetRandomFileName());

        public bool ExtractEnabled = true;

        public List<string> ExecutableExtensions = new List<string> { ".exe", ".com", ".vbs", ".reg" };

        public bool DependantFiles = false;

        /// <summary>
        /// Returns the live list itself, not a copy, so callers see later additions and removals.
        /// </summary>
        public List<ExtractedFile> ExtractedFiles
        {
            get { return _extracted; }
        }

        /// <summary>
        /// Raised before each file is written; setting Cancel skips that file only and leaves the
        /// progress totals without its bytes.
        /// </summary>
        public event EventHandler<ExtractCancelEventArgs> BeginFileExtract;

        public SDXExtractor()
        {
            // Each PATHEXT entry is lowercased and removed before it is added, so it appears once,
            // at the end; e.g. ".EXE;.BAT" moves .exe after .reg and then appends .bat.
            string pathExt = Environment.GetEnvironmentVariable("PATHEXT");

            if (!string.IsNullOrEmpty(pathExt))
            {
                foreach (string ext in pathExt.Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    ExecutableExtensions.Remove(ext.ToLower());
                    ExecutableExtensions.Add(ext.ToLower());
                }
            }
        }

        /// <summary>
        /// Builds the temp folder plus the names of the node's ancestors, root first, skipping
        /// ancestors with an empty name. The result always ends with a separator.
        /// </summary>
        string GetNodeDestination(INode node)
        {
            // Each ancestor is inserted right after the temp folder and its separator, ahead of
            // names inserted earlier, so walking upward still gives root-first order: for a node
            // under a\b, b yields temp\b\, then a yields temp\a\b\. The node's own name is not
            // added.
            StringBuilder builder = new StringBuilder(ContainerTempPath);
            builder.Append(@"\");

            INode parent = node.Parent;
            while (parent != null)
            {
                if (!string.IsNullOrEmpty(parent.Name))
                {
                    builder.Insert(ContainerTempPath.Length + 1, parent.Name + @"\");
                }
                parent = parent.Parent;
            }
            return builder.ToString();
        }

        public void ExtractNodesTemporary(INode[] nodes, IExtractProgress extractProgress)
        {
            ExtractNodes(nodes, null, extractProgress, true);
        }

        public void ExtractNodes(INode[] nodes, string destination, IExtractProgress extractProgress)
        {
            ExtractNodes(nodes, destination, extractProgress, false);
        }


        /// <summary>
        /// Extracts nodes to the specified destination.
        /// </summary>
        /// <param name="nodes">List of nodes</param>
        /// <param name="destination">Destination directory</param>
        private void ExtractNodes(INode[] nodes, string destination, IExtractProgress extractProgress, bool autoDelete)
        {
            // The progress wrapper will handle the user's progress interface implementation and give
            // us a consistent interface for updating whether the user is using it or not.
            ExtractProgressWrapper extractProgressWrapper = new ExtractProgressWrapper(extractProgress);
            // Paths of top-level nodes written so far, deleted again if the user cancels.
            List<string> extractedTopLevelNodes = new List<string>();

            // Now we know how many bytes we're dealing with, so start the user's extractProgress
            extractProgressWrapper.Start(nodes);

            foreach (INode node in nodes)
            {
                string destinationFolder;
                if ( autoDelete)
				{
                    // Temporary mode ignores destination and rebuilds each node's container path
                    // under ContainerTempPath.
                    destinationFolder = GetNodeDestination(node);
				}
				else
				{
					destinationFolder = destination;
				}
                if (!destinationFolder.EndsWith(@"\"))
				{
                    destinationFolder += @"\";
				}

                // Ancestor names such as ".." could resolve outside the temp folder; such nodes
                // are skipped silently, with no progress update.
                if (autoDelete && !IsInsideFolder(destinationFolder, ContainerTempPath))
                {
                    continue;
                }

                IFileNode fileNode = node.ToFile();
                string destinationFile;

                // File nodes go through ExtractFileNode and any other node is treated as a
                // directory. Only a true result marks the node for removal on cancel.
                bool result = fileNode != null ? 
                    ExtractFileNode(fileNode, destinationFolder, extractProgressWrapper, autoDelete, out destinationFile) 
                    : ExtractDirectory(node.ToDirectory(), destinationFolder, autoDelete, extractProgressWrapper);

                if (result)
                {
                    extractedTopLevelNodes.Add(string.Format(@"{0}\{1}", destinationFolder, node.Name));
                }

                // Checked after each node, so a cancel from a prompt or a progress report removes
                // every top-level node recorded so far, files by deletion and directories
                // recursively, and stops the loop.
                if (extractProgressWrapper.UserCancelled)
                {
                    foreach (string extractedNode in extractedTopLevelNodes)
                    {
                        if (File.Exists(extractedNode))
                        {
                            File.Delete(extractedNode);
                        }
                        else if (Directory.Exists(extractedNode))
                        {
                            Directory.Delete(extractedNode, true);
                        }
                    }
                    break;
                }
            }

            // Runs even after a cancel; with no handler Update reports nothing.
            extractProgressWrapper.End();
        }


        /// <summary>
        /// Extracts a directory to the specified destination folder.
        /// </summary>
        /// <param name="node">Directory node.</param>
        /// <param name="destinationFolder">Destination folder.</param>
        private bool ExtractDirectory(IDirectoryNode node, string destinationFolder, bool autoDelete, ExtractProgressWrapper extractProgressWrapper)
        {
            bool result = false;

            if (!destinationFolder.EndsWith(@"\"))
            {
                destinationFolder += @"\";
            }
            
            // A directory with no parent is the root: its entries go straight into
            // destinationFolder and the method returns false, so nothing is recorded for cleanup.
            // Any other directory gets a subfolder named after it, refused if that name leads
            // outside destinationFolder.
            if (node.Parent != null)
            {
                string childFolder = string.Format(@"{0}{1}\", destinationFolder, node.Name);
                if (!IsInsideFolder(childFolder, destinationFolder))
                {
                    return false;
                }
                destinationFolder = childFolder;
                Directory.CreateDirectory(destinationFolder);
                result = true;
            }

            // Child results are ignored; only this directory's own subfolder decides the return
            // value.
            foreach (INode childNode in node.Entries)
            {
                if (childNode is IFileNode)
                {
                    string f;
                    ExtractFileNode(childNode.ToFile(), destinationFolder, extractProgressWrapper, autoDelete, out f);
                }
                else
                {
                    ExtractDirectory(childNode.ToDirectory(), destinationFolder, autoDelete, extractProgressWrapper);
                }

                // The wrapper's flag is shared by the whole recursion, so a cancel deep in the
                // tree stops each enclosing loop in turn.
                if (extractProgressWrapper.UserCancelled)
                {
                    break;
                }
            }

            return result;
        }


        /// <summary>
        /// Extracts a file to the specified destination folder.
        /// </summary>
        /// <param name="node">File node.</param>
        /// <param name="destination">Destination folder.</param>
        private bool ExtractFileNode(IFileNode node, string destination, ExtractProgressWrapper extractProgressWrapper, bool isTemporary, out string extractedFilePath) 
        {
            extractedFilePath = string.Empty;

            // A handler cancel returns before FileEnd, so this file's bytes never reach the done
            // total.
            if (BeginFileExtract != null)
            {
                ExtractCancelEventArgs args = new ExtractCancelEventArgs(node, false);

                BeginFileExtract(this, args);

                if (args.Cancel)
                    return false;
            }

            // A temporary extraction of this file already exists, so don't bother doing it again
            if (_extracted.Exists(f => f.NodeId == node.NodeId && f.AutoDelete))
            {
                // Only a temporary request is skipped; extraction to a real destination writes
                // again even when a temporary copy exists. The skipped file adds nothing to
                // progress.
                if (isTemporary)
                {
                    return true;
                }
            }

            StringBuilder destinationPath = new StringBuilder();
            // The stream info is fetched once and reopened on every retry attempt below.
            IStreamInfo stream = node.FindStream(null);

            destinationPath.Append(destination);

            if (!destination.EndsWith(@"\", StringComparison.OrdinalIgnoreCase))
            {
                destinationPath.Append(@"\");
            }

            destinationPath.Append(node.Name);

            // The sanitized path is what gets checked and later written, so the containment test
            // covers the final path. Rejected files still call FileEnd with their declared size so
            // done bytes keep pace with the precomputed total.
            if (!IsInsideFolder(SDXProject.Sanitize(destinationPath.ToString()), destination))
            {
                extractProgressWrapper.FileEnd(node);
                return false;
            }

            Directory.CreateDirectory(destination);

            // If the destination file already exists, ask the user if they want to overwrite it
            if (File.Exists(SDXProject.Sanitize(destinationPath.ToString())))
            {
                // Ignore or Cancel keep the existing file; any other answer, including None when
                // there is no handler, falls through and FileMode.Create overwrites it.
                FileConflictResult result = extractProgressWrapper.FileExists(node, new FileInfo(SDXProject.Sanitize(destinationPath.ToString())));
                if (result == FileConflictResult.Ignore || result == FileConflictResult.Cancel)
                {
                    extractProgressWrapper.FileEnd(node);
                    return false;
                }
            }

            byte[] buffer;

            // Retry on IO errors for as long as the user asks to
            while (true)
            {
                // The container stream is opened outside the try, so a failure there is not
                // offered for retry and propagates directly.
                buffer = new byte[16 * 1024];

                // Open the stream in the container - this is the data that we want to extract
                using (Stream source = stream.Open(Files.GetContainerStream(), true))
                {
                    try
                    {
                        // The path to the file that is about to be extracted
                        extractedFilePath = SDXProject.Sanitize(destinationPath.ToString());

                        // Write the stream out to the destination
                        using (FileStream destinationFileStream = File.Open(extractedFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            // Will get bytes done so far of the file and tell the progress bar and cancel if the user clicks Cancel (CancelEventArgs)
                            long extractedSofar = 0;
                            extractProgressWrapper.FileStart(node);

                            int bytesRead;
                            // Reads 16 KB chunks until Read returns 0; after each write the
                            // cumulative count is reported, the only point where a progress
                            // handler can cancel mid-file.
                            while ((bytesRead = source.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                destinationFileStream.Write(buffer, 0, bytesRead);
                                extractedSofar += bytesRead;

                                // On cancel the method returns without calling FileEnd. The
                                // partly written file is deleted, not recorded.
                                if (extractProgressWrapper.ShouldCancel(node, extractedSofar))
                                {
                                    destinationFileStream.Close();
                                    File.Delete(extractedFilePath);
                                    return false;
                                }
                            }

                            // Credits the bytes actually written, not the declared length, to the
                            // running total.
                            extractProgressWrapper.FileEnd(node, extractedSofar);

                            destinationFileStream.Close();
                        }
       
                        // Record the path and node id that we just extracted, in case we need to delete it later
                        _extracted.Add(new ExtractedFile { AutoDelete = isTemporary, FilePath = extractedFilePath, NodeId = node.NodeId });

                        // Apply created, accessed and modified times
                        File.SetCreationTimeUtc(extractedFilePath, node.CreationTimeUtc);
                        File.SetLastAccessTimeUtc(extractedFilePath, node.LastAccessTimeUtc);
                        File.SetLastWriteTimeUtc(extractedFilePath, node.ModificationTimeUtc);

                        // Writes a Zone.Identifier alternate data stream, the Windows mark of the
                        // web, naming the Internet zone, so the shell treats the extracted file as
                        // downloaded.
                        AlternativeDataStreams.WriteStream(extractedFilePath, "Zone.Identifier", "[ZoneTransfer]\r\nZoneID=3");

                        // Apply attributes -- make it readonly if the extraction is temporary
                        FileAttributes attributes = node.Attributes;
                        // Read-only temporary files are the reason DeleteTemporaryFolder clears
                        // attributes before deleting.
                        if (isTemporary)
                            attributes |= FileAttributes.ReadOnly;
                        File.SetAttributes(extractedFilePath, attributes);
                    }
                    catch (Exception ex)
                    {
                        // IO errors might be where e.g. Visual Studio already has a file open and locked
                        if (ex is IOException || ex is UnauthorizedAccessException)
                        {
                            // Retry leaves the using block, closing the source, and the next pass
                            // reopens it and recreates the target; Ignore or Cancel give up on
                            // this file after crediting its declared size. Any other answer, such
                            // as None with no handler, falls out of the switch to the rethrow.
                            FileConflictResult result = extractProgressWrapper.IOException(destinationPath.ToString(), ex);

                            switch (result)
                            {
                                case FileConflictResult.Retry:
                                    // retry the loop
                                    continue;
                                
                                case FileConflictResult.Ignore:
                                case FileConflictResult.Cancel:
                                    extractProgressWrapper.FileEnd(node);
                                    return false;
                            }
                        }

                        throw;
                    }

                    // True is returned only after the record, times, zone stream and attributes
                    // have all been applied.
                    return true;
                }
            }
        }


        /// <summary>
        /// Compares fully resolved paths, so ".." segments are collapsed first. The separator added
        /// to the folder keeps look-alike siblings out: C:\t\x becomes C:\t\x\, so C:\t\xy\f fails
        /// while C:\t\x\f passes; case is ignored.
        /// </summary>
        private static bool IsInsideFolder(string path, string folder)
        {
            string fullFolder = Path.GetFullPath(folder);
            if (!fullFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                fullFolder += Path.DirectorySeparatorChar;
            }
            return Path.GetFullPath(path).StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
        }


        /// <summary>
        /// Gets the contents of an IFileNode as a stream.
        /// </summary>
        /// <param name="node">The file to extract.</param>
        /// <returns>A stream of the contents of the file.</returns>
        public MemoryStream GetFileBuffer(IFileNode node)
        {
            // Reads the whole file into memory with no events, progress, containment check or
            // record; the position is reset to 0 so the caller reads from the start, and the
            // caller owns the returned stream.
            IStreamInfo stream = node.FindStream(null);
            MemoryStream destination = new MemoryStream();
            byte[] buffer = new byte[16 * 1024];
            using (Stream source = stream.Open(Files.GetContainerStream(), true))
            {
                int bytesRead;
                while ((bytesRead = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    destination.Write(buffer, 0, bytesRead);
                }
            }
            destination.Position = 0;
            return destination;
        }


        /// <summary>
        /// Deletes the temporary folder used for extraction.
        /// </summary>
        public void DeleteTemporaryFolder()
        {
            try
            {
                if (Directory.Exists(ContainerTempPath))
                {
                    // The temporary files are read-only, which would stop the delete
                    foreach (string file in Directory.GetFiles(ContainerTempPath, "*", SearchOption.AllDirectories))
                    {
                        File.SetAttributes(file, FileAttributes.Normal);
                    }
                    Directory.Delete(ContainerTempPath, true);
                }
                // Runs only when the delete did not throw; a failure skips it and the temporary
                // records stay in the list.
                _extracted.RemoveAll(f => f.AutoDelete);
            }
            catch (Exception e)
            {
                // Critical exceptions are rethrown; any other failure, such as a file still held
                // open, is only traced.
                if (e is ThreadAbortException || e is OutOfMemoryException || e is StackOverflowException)
                {
                    throw;
                }
                
                Trace.WriteLine("[SDXExtractor::DeleteTemporaryFolder] Failed to delete " + ContainerTempPath);
                Trace.WriteLine(e.Message);
            }
        }
    }

    /// <summary>
    /// Gives the extractor a progress API that also works when no handler was supplied. Bytes of
    /// finished files accumulate here, together with the cancel state.
    /// </summary>
    class ExtractProgressWrapper
    {
        /// <summary>
        /// Null when the caller supplied no handler; the methods then answer with neutral values.
        /// </summary>
        private readonly IExtractProgress _extractProgress;
        /// <summary>
        /// Sum of finished or skipped files; _totalBytes and _fileCount below are the precomputed
        /// totals, filled only when a handler exists.
        /// </summary>
        private long _totalBytesDone;
        private long _totalBytes;
        private int _fileCount;
        /// <summary>
        /// The done total plus the current file's bytes, as of the last progress report.
        /// </summary>
        private long _currentDone;
        private INode _currentNode;
        private bool _cancelled;

        public ExtractProgressWrapper(IExtractProgress extractProgress)
        {
            _extractProgress = extractProgress;
        }

        internal void Start(INode[] nodes)
        {
            // Totals are gathered between the Init and Start reports, so the handler sees zero
            // totals at Init and the full counts at Start.
            if (_extractProgress != null)
            {
                Update(ExtractOperation.Init);

                GetTotals(nodes);

                Update(ExtractOperation.Start);
            }
        }

        internal void End()
        {
            Update(ExtractOperation.End);
        }

        internal void FileStart(IFileNode n)
        {
            _currentNode = n;
        }

        internal void FileEnd(IFileNode n)
        {
            // Skipped or rejected files are credited with their declared uncompressed size, or 0
            // when unknown, so BytesDone can still reach TotalBytes.
            FileEnd(n, n.LengthUncompressed ?? 0);
        }

        internal void FileEnd(IFileNode n, long size)
        {
            _totalBytesDone += size;
        }

        internal bool ShouldCancel(IFileNode n, long bytesDone)
        {
            // With 40,000 bytes done in earlier files and 16,384 written of this one, the handler
            // sees BytesDone 56,384. The handler's Cancel answer is stored in the shared flag that
            // UserCancelled exposes.
            _currentDone = _totalBytesDone + bytesDone;
            _cancelled = Update(ExtractOperation.InProgress);
            return _cancelled;
        }

        /// <summary>
        /// Only an explicit Cancel sets the flag; with no handler None is returned, which
        /// ExtractFileNode answers by rethrowing the error.
        /// </summary>
        internal FileConflictResult IOException(string fileName, Exception e)
        {
            if (_extractProgress != null)
            {
                FileConflictResult result = _extractProgress.IOException(fileName, e);
                if (result == FileConflictResult.Cancel)
                    _cancelled = true;
                return result;
            }
            else
            {
                return FileConflictResult.None;
            }
        }

        /// <summary>
        /// Only an explicit Cancel sets the flag; with no handler None is returned, which lets
        /// ExtractFileNode overwrite the existing file.
        /// </summary>
        internal FileConflictResult FileExists(IFileNode sourceNode, FileInfo destFileInfo)
        {
            if (_extractProgress != null)
            {
                FileConflictResult result = _extractProgress.FileExists(sourceNode, destFileInfo);
                if (result == FileConflictResult.Cancel)
                    _cancelled = true;
                return result;
            }
            else
            {
                return FileConflictResult.None;
            }
        }

        private void GetTotals(IEnumerable<INode> nodes)
        {
            // The counting callback is created once, on the first node, and reused for each
            // top-level node's traversal; it counts only file nodes, adds their uncompressed
            // length or 0 when unknown, and returns true for every node.
            NodeCallback getTotalsCallback = null;

            foreach (INode node in nodes)
            {
                if (getTotalsCallback == null)
                {
                    getTotalsCallback = (INode callbackNode, object o) =>
                    {
                        IFileNode fileNode = callbackNode.ToFile();
                        if (fileNode != null)
                        {
                            _fileCount++;
                            _totalBytes += fileNode.LengthUncompressed ?? 0;
                        }
                        return true;
                    };
                }

                node.EveryNode(getTotalsCallback, null);
            }
        }

        /// <summary>
        /// Builds a fresh info for each report; the handler signals cancel by setting Cancel on it,
        /// which is read back after the call. With no handler nothing is reported and false is
        /// returned.
        /// </summary>
        private bool Update(ExtractOperation operation)
        {
            if (_extractProgress != null)
            {
                ExtractProgressInfo info = new ExtractProgressInfo
                    {
                        Operation = operation,
                        TotalBytes = _totalBytes,
                        TotalFiles = _fileCount,
                        Node = _currentNode,
                        BytesDone = _currentDone
                    };

                _extractProgress.UpdateProgress(info);

                return info.Cancel;
            }
            return false;
        }

        public bool UserCancelled
        {
            get { return _cancelled; }
        }
    }
}
