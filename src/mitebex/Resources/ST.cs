/*
 * Gives the Google Drive part's UI strings by key from the mitebex.Resources.ST resources of this
 * assembly. Every property reads through one ResourceManager that is created on first use. Each
 * read resolves against the UI culture current at that moment, so the same property can return
 * different text after the culture changes.
 */
namespace mitebex.Resources
{
    /// <summary>
    /// The strings of the Google Drive part, read from ST.resx for the current UI culture.
    /// </summary>
    internal class ST
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                // Created lazily and reused; this is the only place the resource base name is
                // given.
                if (resourceMan == null)
                    resourceMan = new global::System.Resources.ResourceManager("mitebex.Resources.ST", typeof(ST).Assembly);
                return resourceMan;
            }
        }

        /// <summary>
        /// GetString returns null for a key that is in none of the resources, so a missing entry
        /// shows as empty text rather than an error.
        /// </summary>
        internal static string UPDATING { get { return ResourceManager.GetString("UPDATING"); } }
        internal static string DOWNLOADING { get { return ResourceManager.GetString("DOWNLOADING"); } }
        internal static string FROM { get { return ResourceManager.GetString("FROM"); } }
        internal static string TO { get { return ResourceManager.GetString("TO"); } }
        internal static string ESTABLISH_LOGIN { get { return ResourceManager.GetString("ESTABLISH_LOGIN"); } }
        internal static string WAIT_FOR_LOGIN { get { return ResourceManager.GetString("WAIT_FOR_LOGIN"); } }
        internal static string FILE_ENCRYPTION { get { return ResourceManager.GetString("FILE_ENCRYPTION"); } }
        internal static string FILE_DECRYPTION { get { return ResourceManager.GetString("FILE_DECRYPTION"); } }
        internal static string FILE_IS_ENCRYPTED { get { return ResourceManager.GetString("FILE_IS_ENCRYPTED"); } }
        internal static string FILE_ENCRYPT_CANCELLED { get { return ResourceManager.GetString("FILE_ENCRYPT_CANCELLED"); } }
        internal static string FILE_DECRYPT_CANCELLED { get { return ResourceManager.GetString("FILE_DECRYPT_CANCELLED"); } }
        internal static string FILE_ENCRYPTION_ENABLED { get { return ResourceManager.GetString("FILE_ENCRYPTION_ENABLED"); } }
        /// <summary>
        /// Title and body text of the note that CreateOwnProjectForm shows.
        /// </summary>
        internal static string OWN_PROJECT_TITLE { get { return ResourceManager.GetString("OWN_PROJECT_TITLE"); } }
        internal static string OWN_PROJECT_TEXT { get { return ResourceManager.GetString("OWN_PROJECT_TEXT"); } }
    }
}
