#region Using directives

using System;
using System.IO;
using System.Xml.Serialization;

#endregion

namespace Obrabex.Sdx.Project
{
    /// <summary>
    /// The counts and size of a project's contents
    /// </summary>
    [Serializable]
    public class SDXProjectSummary
    {
        public int FileCount { get; set; }
        public int FolderCount { get; set; }
        public long TotalSize { get; set; }

        /// <summary>
        /// Reads the summary the server keeps in MediaContents.Summary
        /// </summary>
        public static SDXProjectSummary Load(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            {
                return (SDXProjectSummary)new XmlSerializer(typeof(SDXProjectSummary)).Deserialize(ms);
            }
        }
    }
}
