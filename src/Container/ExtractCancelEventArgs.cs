#region Using directives

using System.ComponentModel;
using Obrabex.Sdx.Container;

#endregion

namespace Obrabex.Sdx.Project.Container
{
    /// <summary>
    /// Raised before a file is extracted; setting Cancel skips it
    /// </summary>
    public class ExtractCancelEventArgs : CancelEventArgs
    {
        private readonly IFileNode _node;

        public ExtractCancelEventArgs(IFileNode node, bool cancel)
            : base(cancel)
        {
            _node = node;
        }

        public IFileNode Node
        {
            get
            {
                return _node;
            }
        }
    }
}
