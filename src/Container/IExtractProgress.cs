#region Using directives

using System;
using System.IO;
using Obrabex.Sdx.Container;

#endregion

namespace Obrabex.Sdx.Project.Container
{
    /// <summary>
    /// Told how an extraction goes, and asked about files that can't simply be written
    /// </summary>
    public interface IExtractProgress
    {
        void UpdateProgress(ExtractProgressInfo info);

        FileConflictResult IOException(string fileName, Exception e);

        FileConflictResult FileExists(IFileNode sourceNode, FileInfo destFileInfo);
    }
}
