/*
 * An empty Windows Forms window type with no members of its own.
 */
using System.Windows.Forms;

namespace Cytanor.Com.BaseUtil.UI
{
    public class DebugForm : Form
    {
    }
}
