#region Using directives

using Obrabex.Sdx.Container;

#endregion

namespace Obrabex.Sdx.Project
{
    /// <summary>
    /// Told of each network file that has been copied into the local cache
    /// </summary>
    public interface INetworkCacheProgress
    {
        void FileCached(IFileNode node, int done, int total);
    }
}
