using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace SafeGuard.Utilities.XML.Binary
{
    /// <summary>
    /// BinaryFormatter helpers: object graphs to and from byte arrays and files, and deep copies.
    /// </summary>
    public class Serialize
    {
        #region Public Methods

        /// <summary>
        /// Returns the BinaryFormatter bytes of the graph, or null for a null graph.
        /// </summary>
        public byte[] ToArray(object graph)
        {
            if (graph == null)
            {
                return null;
            }

            using (MemoryStream ms = new MemoryStream())
            {
                new BinaryFormatter().Serialize(ms, graph);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Rebuilds the graph from bytes made by ToArray; null or empty bytes give null.
        /// </summary>
        public object FromArray(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return null;
            }

            using (MemoryStream ms = new MemoryStream(data))
            {
                return new BinaryFormatter().Deserialize(ms);
            }
        }

        /// <summary>
        /// Deep copy through a serialize and deserialize round trip.
        /// </summary>
        public object CloneObject(object graph)
        {
            return FromArray(ToArray(graph));
        }

        /// <summary>
        /// Writes the graph to the file. Returns false when the file exists and overwrite is false,
        /// or when writing fails.
        /// </summary>
        public bool ToDisk(string path, object graph, bool overwrite)
        {
            bool bRetVal = false;
            try
            {
                if (overwrite || !System.IO.File.Exists(path))
                {
                    System.IO.File.WriteAllBytes(path, ToArray(graph) ?? new byte[0]);
                    bRetVal = true;
                }
            }
            catch (Exception)
            {
                bRetVal = false;
            }

            return bRetVal;
        }

        /// <summary>
        /// Reads a graph written by ToDisk; null when the file is missing or cannot be read.
        /// </summary>
        public object FromDisk(string path)
        {
            object retVal = null;
            try
            {
                if (System.IO.File.Exists(path))
                {
                    retVal = FromArray(System.IO.File.ReadAllBytes(path));
                }
            }
            catch (Exception)
            {
                retVal = null;
            }

            return retVal;
        }

        #endregion
    }
}
