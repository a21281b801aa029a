using System.Windows.Forms;

namespace Quameno
{
    /// <summary>
    /// The program's message window.
    /// </summary>
    public static class MyMessageBox
    {
        public static DialogResult Show(string text, string caption)
        {
            return MessageBox.Show(text, caption);
        }
    }
}
