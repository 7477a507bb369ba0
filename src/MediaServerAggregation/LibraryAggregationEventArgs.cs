/*
 * Event data pairing the new and old LibraryContainer of an aggregation change; the parameterless
 * constructor leaves both null.
 */
namespace DMCStack.MediaServerAggregation
{
    using System;
    using DMCStack.Common;

    public class LibraryAggregationEventArgs : EventArgs
    {
        public LibraryAggregationEventArgs()
        {
        }

        public LibraryAggregationEventArgs(LibraryContainer newItem, LibraryContainer oldItem)
        {
            this.NewItem = newItem;
            this.OldItem = oldItem;
        }

        public LibraryContainer NewItem { get; set; }

        public LibraryContainer OldItem { get; set; }
    }
}
