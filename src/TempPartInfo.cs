/*
 * Collects the data for one row in three string-keyed dictionaries: properties, titles, and a list
 * of string pairs under each key.
 */
using System.Collections.Generic;

namespace Jalnovik.EDS.ValtaNix
{
    public class TempPartInfo
    {
        /// <summary>
        /// All three dictionaries start empty, so callers can add entries at once; the row number
        /// is stored as given.
        /// </summary>
        public TempPartInfo(int row)
        {
            Row = row;
            PartProps = new Dictionary<string, string>();
            CADTitles = new Dictionary<string, string>();
            // Only the outer dictionary is created here, so a caller must add a new list before
            // storing pairs under a new key.
            CADCommands = new Dictionary<string, List<KeyValuePair<string, string>>>();
        }
        public int Row { get; set; }
        public IDictionary<string, string> PartProps { get; set; }
        public IDictionary<string, string> CADTitles { get; set; }
        public IDictionary<string, List<KeyValuePair<string, string>>> CADCommands { get; set; }
    }
}
