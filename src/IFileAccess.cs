#region Using directives

using System.IO;

#endregion

namespace Obrabex.Sdx.Project
{
    /// <summary>
    /// Gives access to the container file whose streams are extracted
    /// </summary>
    public interface IFileAccess
    {
        /// <summary>
        /// Opens a new read-only stream on the container file
        /// </summary>
        Stream GetContainerStream();
    }
}
