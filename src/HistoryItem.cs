/*
 * Plain settable record for one history entry: type, content, title, sender and time.
 */
using System;

namespace BriveVio
{
    public class HistoryItem
    {
        public string Type { get; set; }
        public string Content { get; set; }
        public string Title { get; set; }
        public string Sender { get; set; }
        public DateTime Time { get; set; }
    }
}
