#region Using directives

using Obrabex.Sdx.Container;

#endregion

namespace Obrabex.Sdx.Project
{
    /// <summary>
    /// Decides what happens to a file node whose source file is gone
    /// </summary>
    public interface IConflictResolver
    {
        /// <summary>
        /// Asked when the source file of a node is missing: Retry looks again, Ignore keeps the node,
        /// Cancel stops the validation and any other answer removes the node
        /// </summary>
        FileConflictResult SourceMissing(IFileNode node, string sourceLocation);
    }
}
