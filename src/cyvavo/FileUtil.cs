using System.Windows.Forms;

namespace cyvavo
{
    public static class FileUtil
    {
        /// <summary>
        /// Fits a path into the width of a control, replacing its middle with "..." where it is
        /// too wide for the control's font.
        /// </summary>
        public static string TruncateFileName(string path, Control control)
        {
            if (path == null)
                return path;
            int width = control.ClientSize.Width;
            int length = path.Length;
            string text = path;
            while (length > 3 && TextRenderer.MeasureText(text, control.Font).Width > width)
            {
                length--;
                text = StringUtil.TruncateFileName(path, length);
            }
            return text;
        }
    }
}
