/*
 * Process-wide concurrent record map, keyed by folder plus name, that FileInfoStore loads, saves
 * and clears.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Windows.Forms;

namespace NordaFen.asyncModels
{
    public static class ScanState
    {
        public static ConcurrentDictionary<string, FileRecord> Records { get; }
          = new ConcurrentDictionary<string, FileRecord>();
    }
}
