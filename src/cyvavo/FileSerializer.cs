using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace cyvavo
{
    /// <summary>
    /// Writes a [Serializable] object graph to a file and reads it back.
    /// </summary>
    public static class FileSerializer
    {
        public static void Serialize(string fileName, object objectToSerialize)
        {
            using (FileStream stream = File.Create(fileName))
            {
                new BinaryFormatter().Serialize(stream, objectToSerialize);
            }
        }

        public static T Deserialize<T>(string fileName)
        {
            using (FileStream stream = File.OpenRead(fileName))
            {
                return (T)new BinaryFormatter().Deserialize(stream);
            }
        }
    }
}
