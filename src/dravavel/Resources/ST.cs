/*
 * Gives the sync part's UI strings by key from the dravavel.Resources.ST resources of this
 * assembly. Each property looks its key up on every read, so the current UI culture picks the
 * translation at that moment.
 */
namespace dravavel.Resources
{
    /// <summary>
    /// The strings of the sync part, read from ST.resx for the current UI culture.
    /// </summary>
    internal class ST
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                // Built on first read and kept for every later one.
                if (resourceMan == null)
                    resourceMan = new global::System.Resources.ResourceManager("dravavel.Resources.ST", typeof(ST).Assembly);
                return resourceMan;
            }
        }

        /// <summary>
        /// GetString returns null when the key is in none of the resources.
        /// </summary>
        internal static string SRC_TAB { get { return ResourceManager.GetString("SRC_TAB"); } }
        internal static string TAR_TAB { get { return ResourceManager.GetString("TAR_TAB"); } }
        internal static string SOURCE_FOLDER { get { return ResourceManager.GetString("SOURCE_FOLDER"); } }
        internal static string TARGET_FOLDER { get { return ResourceManager.GetString("TARGET_FOLDER"); } }
    }
}
