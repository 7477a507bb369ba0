/*
 * Bundles a server with its worker thread and its cancel and exit signals; RaiseCompletedEvent
 * sets ExitEvent before notifying any ThreadCompleted subscribers.
 */
namespace DMCStack.MediaServerAggregation
{
    using System;
    using System.Threading;
    using DMCStack.MediaServer;

    internal class ThreadInfo
    {
        public Server MyServer;
        public Thread MyThread;
        public ManualResetEvent CancelEvent;
        public AutoResetEvent ExitEvent;

        public event EventHandler ThreadCompleted;

        public void RaiseCompletedEvent()
        {
            ExitEvent.Set();
            if (ThreadCompleted != null)
                ThreadCompleted(this, new EventArgs());
        }
    }
}
