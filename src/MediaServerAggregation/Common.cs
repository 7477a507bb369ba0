/*
 * Declares the callback that receives a Server whose aggregation has completed.
 */
using UPNPAVTOOLKITlib;

using DMCStack.MediaServer;

namespace DMCStack.MediaServerAggregation
{
        public delegate void AggregationCompleted(DMCStack.MediaServer.Server server);
}
