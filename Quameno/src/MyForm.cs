using System.Windows.Forms;

namespace Quameno
{
    /// <summary>
    /// Base of the program's dialogs.
    /// </summary>
    public class MyForm : Form
    {
    }
}
