using System.Windows.Forms;

namespace neoCSNet2003
{
    /// <summary>
    /// Modal message boxes, shown from the window's thread or from a worker thread.
    /// </summary>
    public static class MessageBoxEx
    {
        public static DialogResult Show(string text)
        {
            return MessageBox.Show(text);
        }

        public static DialogResult Show(IWin32Window owner, string text)
        {
            return MessageBox.Show(owner, text);
        }
    }
}
