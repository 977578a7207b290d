/*
 * Wraps the WinForms MessageBox with fixed buttons, icons and Chinese captions for warnings,
 * errors and yes/no questions; each call blocks until the operator closes the box.
 */
using System.Windows.Forms;

namespace Zennenex.CommonUI.Winform.Commons
{
    /// <summary>
    /// The product's message boxes.
    /// </summary>
    public static class CustomMessageBox
    {
        public static void Warn(string message)
        {
            MessageBox.Show(message, "警告", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        public static void Error(string message)
        {
            MessageBox.Show(message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Same as Error(message), but the caller chooses the caption.
        /// </summary>
        public static void Error(string message, string caption)
        {
            MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// True when the operator answers Yes.
        /// </summary>
        public static bool AskQuestion(string question)
        {
            // Any answer other than Yes gives false.
            return MessageBox.Show(question, "询问", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }
    }
}
