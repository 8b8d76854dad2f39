/*
 * Turns the directory paths of zip entries into a folder tree under one root node, creating each
 * missing level once and reusing it afterwards. The root is stored under a fresh GUID key, and an
 * empty or null path maps to it.
 */
#region Using directives

using System;
using System.Collections.Generic;

using Obrabex.Sdx.Container;
using Obrabex.Sdx.ClientServer.CommonData;

#endregion

namespace Obrabex.Sdx.Project
{
    /// <summary>
    /// Class to help with maintaing the in-memory hierarchical structure of a Zip file and tracking
    /// it's location
    /// </summary>
    public class ZipHelper
    {
        #region Used to store the dir structure
        private readonly Dictionary<string, IDirectoryNode> _nodeMap = new Dictionary<string, IDirectoryNode>();
        #endregion

        private readonly string _rootId = Guid.NewGuid().ToString();

        public ZipHelper(IDirectoryNode rootNode)
        {
            _nodeMap.Add(_rootId, rootNode);
        }

        public IDirectoryNode GetNode(string path)
        {
            // An empty or null path means the root.
            path = string.IsNullOrEmpty(path) ? _rootId : path;

            // Node doesn't exist ... create and return
            if (!_nodeMap.ContainsKey(path))
            {
                string pathAccumulator = string.Empty;
                IDirectoryNode node = _nodeMap[_rootId];

                if (System.IO.Path.IsPathRooted(path))
                {
                    int trim = System.IO.Path.GetPathRoot(path).Length;
                    // A rooted path such as "/a/b" loses its root so its folders are created under
                    // the zip folder.
                    path = path.Substring(trim, path.Length - trim);
                }

                foreach (string item in path.Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // Keys are built with the platform separator, so "a/b" is stored step by step
                    // as "a" and then "a" joined with "b".
                    pathAccumulator = System.IO.Path.Combine(pathAccumulator, item);

                    if (_nodeMap.ContainsKey(pathAccumulator))
                    {
                        // Node found
                        node = _nodeMap[pathAccumulator];
                    }
                    else
                    {
                        node = node.CreateSubdirectory(item, null);

                        // Store the node
                        _nodeMap.Add(pathAccumulator, node);
                    }
                }

                return node;
            }

            return _nodeMap[path];
        }
    }
}
