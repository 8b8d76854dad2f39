#region Using directives

using Obrabex.Sdx.Container;

#endregion

namespace Obrabex.Sdx.Project.Container
{
    /// <summary>
    /// Where an extraction stands; a handler sets Cancel to stop it
    /// </summary>
    public class ExtractProgressInfo
    {
        public ExtractOperation Operation { get; set; }
        public long TotalBytes { get; set; }
        public int TotalFiles { get; set; }
        public INode Node { get; set; }
        public long BytesDone { get; set; }
        public bool Cancel { get; set; }
    }
}
