/*
 * Keeps the shared ScanState.Records dictionary in an XML file at XMLFile and reloads it from
 * there. SaveToXml writes each record as a File element, and LoadFromXml reads them back,
 * overwriting entries with matching keys. XMLFile must be set before either call. Dispose clears
 * both the records and the path.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;

namespace NordaFen.asyncModels
{
    public static class FileInfoStore
    {
        private static string _xmlPath = "";

        /// <summary>
        /// File or folder to cache download information in.
        /// </summary>
        public static string XMLFile
        {
            get
            {
                return _xmlPath;
            }
            set
            {
                _xmlPath = value;
            }
        }

        /// <summary>
        /// Saves the records to the cache
        /// </summary>
        public static void SaveToXml()
        {
            // With a null or empty path, saving does nothing and the records stay only in memory.
            if (string.IsNullOrEmpty(_xmlPath)) return;

            // A null Folder or FileHash is written as an empty string, so those attributes are
            // still present.
            var doc = new XDocument(
                new XElement("NordaFenFileList",
                    from r in ScanState.Records.Values
                    select new XElement("File",
                        new XAttribute("Name", r.Name),
                        new XAttribute("Folder", r.Folder ?? ""),
                        new XAttribute("Size", r.Size),
                        new XAttribute("ETag", r.ETag),
                        new XAttribute("FileHash", r.FileHash ?? "")
                    )
                )
            );

            try
            {
                doc.Save(_xmlPath);
            }
            catch (System.Exception ex)
            {
                // If the save fails and no file exists, the location is treated as unwritable and
                // the application exits.
                if (!System.IO.File.Exists(_xmlPath))
                {
                    MessageBox.Show($"Please make sure you have write access to file '{_xmlPath}'. Error Code: CFT001.", "Error");
                    System.Environment.Exit(0);
                }

                // If a file exists, it is parsed with external resolution disabled. If it cannot
                // be read, the application exits; if it parses, the failed save is ignored and the
                // earlier file remains.
                try
                {
                    XmlTextReader xr = new XmlTextReader(_xmlPath);
                    xr.XmlResolver = null;
                    XmlDocument xd = new XmlDocument();
                    xd.Load(xr);
                    xr.Close();
                }
                catch (System.Exception exc)
                {
                    MessageBox.Show($"Please make sure you have write access to file '{_xmlPath}'. Error Code: CFT002.", "Error");
                    System.Environment.Exit(0);
                }
            }
        }

        /// <summary>
        /// Loads the cached contents of the XML
        /// </summary>
        public static void LoadFromXml()
        {
            // A missing file leaves the records unchanged.
            if (!System.IO.File.Exists(_xmlPath))
                return;

            // Any load error is swallowed, and a missing Size attribute loads as 0.
            try
            {
                var doc = XDocument.Load(_xmlPath);
                var recs = from x in doc.Root.Elements("File")
                           select new FileRecord
                           {
                               Name = (string)x.Attribute("Name"),
                               Folder = (string)x.Attribute("Folder"),
                               Size = (long?)x.Attribute("Size") ?? 0L,
                               ETag = (string)x.Attribute("ETag"),
                               FileHash = (string)x.Attribute("FileHash")
                           };

                foreach (var r in recs)
                {
                    // The key is Folder followed by Name, so "docs/" and "a.txt" give
                    // "docs/a.txt". A later duplicate replaces an earlier entry.
                    ScanState.Records[r.Folder + r.Name] = r;
                }
            }
            catch (System.Exception ex)
            {
            }
        }

        public static void Dispose()
        {
            ScanState.Records.Clear();
            _xmlPath = "";
        }
    }
}
