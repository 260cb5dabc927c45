using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace dao4syncgdoc
{
    /// <summary>
    /// Writes and reads a single object graph with BinaryFormatter. The object's types must be
    /// marked serializable.
    /// </summary>
    internal static class FileSerializer
    {
        public static void Serialize(string filename, object objectToSerialize)
        {
            Stream stream = null;
            try
            {
                //Create the file and write the object to it.
                stream = File.Open(filename, FileMode.Create);
                BinaryFormatter formatter = new BinaryFormatter();

                formatter.Serialize(stream, objectToSerialize);
            }
            finally
            {
                if (stream != null) stream.Close();
            }
        }

        /// <summary>
        /// Throws if the file is missing or if the stored object is not a T. The finally block
        /// closes the stream in either case.
        /// </summary>
        public static T Deserialize<T>(string filename)
        {
            T val = default(T);
            Stream stream = null;
            try
            {
                //Open the file and read values from it.
                stream = File.Open(filename, FileMode.Open);
                BinaryFormatter formatter = new BinaryFormatter();

                //Deserialize the object from the file and 
                //assign the reference to the local variable.

                val = (T)formatter.Deserialize(stream);
            }
            finally
            {
                if (stream != null) stream.Close();
            }
            return val;
        }
    }
}
