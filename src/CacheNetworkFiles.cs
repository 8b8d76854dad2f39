/*
 * Finds the file nodes whose recorded source path begins with "\\", copies each source into a
 * local folder under a new unique name, and points the node's Extra at the copy. The original path
 * of each node is kept in a dictionary. Delete uses that dictionary to remove the copies and
 * restore the original paths, so it belongs after CacheFiles, once the local copies are no longer
 * needed.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.IO;
using Obrabex.Sdx.ClientServer.CommonData;
using Obrabex.Sdx.Container;

#endregion

namespace Obrabex.Sdx.Project
{
    /// <summary>
    /// Copies the files of a tree whose source is on the network (a UNC path) into a local folder,
    /// and gives them their network source back when the copies are deleted
    /// </summary>
    public class CacheNetworkFiles
    {
        /// <summary>
        /// Falls back to the system temp folder when the parameterless constructor is used.
        /// </summary>
        private readonly string _tempLocation;

        // The cached nodes and their network sources
        private readonly Dictionary<IFileNode, string> _cached = new Dictionary<IFileNode, string>();

        public CacheNetworkFiles()
            : this(Path.GetTempPath())
        {
        }

        public CacheNetworkFiles(string tempLocation)
        {
            _tempLocation = tempLocation;
        }

        public int GetNetworkFileCount(IDirectoryNode root, bool recursive)
        {
            return GetNetworkFiles(root, recursive).Count;
        }

        public void CacheFiles(IDirectoryNode root, bool recursive, INetworkCacheProgress progress)
        {
            List<IFileNode> files = GetNetworkFiles(root, recursive);

            foreach (IFileNode node in files)
            {
                SourceFileInfo sourceFileInfo = SourceFileInfo.Load(node.Extra);
                // The name is the Guid's 32 hex digits plus the source's extension: for a source
                // ending in "a.txt" the copy ends in ".txt", so anything that goes by extension
                // treats the copy as it treated the source.
                string copy = Path.Combine(_tempLocation, Guid.NewGuid().ToString("N") + Path.GetExtension(sourceFileInfo.SourceLocation));

                // File.Copy without overwrite throws if the target exists. Nodes cached before a
                // failure stay in the dictionary, so Delete still restores them.
                File.Copy(sourceFileInfo.SourceLocation, copy);
                // A node cached earlier now points to a local path and no longer matches the "\\"
                // test, so a repeated call does not add it twice.
                _cached.Add(node, sourceFileInfo.SourceLocation);

                sourceFileInfo.SourceLocation = copy;
                node.Extra = sourceFileInfo.ToArray();

                if (progress != null)
                {
                    // The count includes nodes cached by earlier calls that Delete has not
                    // cleared. After 3 files from one tree, a second tree of 2 reports 4 of 2 and
                    // then 5 of 2.
                    progress.FileCached(node, _cached.Count, files.Count);
                }
            }
        }

        public void Delete()
        {
            foreach (KeyValuePair<IFileNode, string> item in _cached)
            {
                SourceFileInfo sourceFileInfo = SourceFileInfo.Load(item.Key.Extra);
                File.Delete(sourceFileInfo.SourceLocation);

                sourceFileInfo.SourceLocation = item.Value;
                item.Key.Extra = sourceFileInfo.ToArray();
            }

            // Clearing makes a second Delete do nothing.
            _cached.Clear();
        }

        private static List<IFileNode> GetNetworkFiles(IDirectoryNode root, bool recursive)
        {
            List<IFileNode> files = new List<IFileNode>();

            foreach (INode node in recursive ? root.EntriesRecursive : root.Entries)
            {
                IFileNode file = node.ToFile();

                // Nodes without Extra are skipped before parsing. Only a leading "\\" marks a
                // network file, so a mapped drive letter does not count.
                if (file != null && file.Extra != null && SourceFileInfo.Load(file.Extra).SourceLocation.StartsWith(@"\\"))
                {
                    files.Add(file);
                }
            }

            return files;
        }
    }
}
