namespace cyvavo
{
    public static class StringUtil
    {
        /// <summary>
        /// Shortens a path to at most length characters by replacing its middle with "...", so the
        /// drive and the file name stay readable.
        /// </summary>
        public static string TruncateFileName(string path, int length)
        {
            if (path == null || path.Length <= length)
                return path;
            if (length <= 3)
                return path.Substring(0, length);
            int tail = (length - 3) / 2;
            int head = length - 3 - tail;
            return path.Substring(0, head) + "..." + path.Substring(path.Length - tail);
        }
    }
}
