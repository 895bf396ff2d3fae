using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Selvotro
{
    #region class ConnHist

    /// <summary>
    /// The connection history, newest first, kept in an XML file. Entries are host::port.
    /// </summary>
    public class ConnHist
    {
        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(List<string>));

        public List<string> Entries = new List<string>();

        // A missing or unreadable file starts an empty history.
        public ConnHist(string filename)
        {
            try
            {
                using (FileStream fs = File.OpenRead(filename))
                    Entries = (List<string>)serializer.Deserialize(fs);
            }
            catch (Exception)
            {
            }
        }

        // Keeps each entry once, newest first.
        public void Add(string entry)
        {
            Entries.Remove(entry);
            Entries.Insert(0, entry);
        }

        public void Save(string filename)
        {
            using (FileStream fs = File.Create(filename))
                serializer.Serialize(fs, Entries);
        }
    }

    #endregion
}
