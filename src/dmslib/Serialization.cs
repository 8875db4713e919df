/*
 * Reads and writes objects as XML files with XmlSerializer.
 */
using System.IO;
using System.Xml.Serialization;

namespace dmslib
{
    public static class Serialization
    {
        /// <summary>
        /// Reads an object from an XML file; null where the file can't be read.
        /// </summary>
        public static T DeserializeObject<T>(string path) where T : class
        {
            try
            {
                using (var stream = File.OpenRead(path))
                    return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
            }
            catch
            {
                // A missing file, bad XML or wrong type all give null alike.
                return null;
            }
        }

        public static void SerializeObject<T>(string path, T obj)
        {
            // The full path keeps a bare file name from giving an empty directory name, which
            // CreateDirectory would reject.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            using (var stream = File.Create(path))
                new XmlSerializer(typeof(T)).Serialize(stream, obj);
        }
    }
}
