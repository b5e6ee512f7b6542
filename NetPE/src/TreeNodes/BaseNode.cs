/*
 * Abstract tree node that pairs a Data object with a factory for its editor control.
 */
using System.Windows.Forms;
using NetPE;

namespace NetPE.TreeNodes
{
    public abstract class BaseNode : TreeNode
    {
        public abstract BaseEditor GetEditorControl();
        public abstract object Data { get;  }
        public BaseNode(object dat)
        {
        }
    }
}
