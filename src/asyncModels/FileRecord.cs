/*
 * One cached file entry with its name, folder, size, ETag and hash, stored in ScanState.Records
 * and written to XML by FileInfoStore.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Windows.Forms;

namespace NordaFen.asyncModels
{
    public class FileRecord
    {
        public string Name { get; set; }
        public string Folder { get; set; }
        public long Size { get; set; }
        public string ETag { get; set; }
        public string FileHash { get; set; }
    }
}
