using System.Windows.Forms;

namespace DatabaseSynchronizer
{
    /// <summary>
    /// Message boxes shown to the user; each returns the button that closed the box.
    /// </summary>
    public static class Msg
    {
        public static DialogResult Alert(string text)
        {
            return MessageBox.Show(text, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        public static DialogResult Ask(string text)
        {
            return MessageBox.Show(text, Application.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        }

        public static DialogResult Info(string text)
        {
            return MessageBox.Show(text, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
