// Stand-in for MaterialDesignThemes.Wpf: SnackbarMessageQueue collects messages for a Snackbar to show one after another.
using System;
using System.Collections.Generic;

namespace MaterialDesignThemes.Wpf
{
    public class SnackbarMessageQueue
    {
        private readonly Queue<object> _messages = new Queue<object>();

        internal event EventHandler MessageEnqueued;

        internal TimeSpan MessageDuration { get; } = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Accepts null, unlike the library, which throws; TryDequeue then reports an empty queue.
        /// </summary>
        public void Enqueue(object content)
        {
            lock (_messages)
            {
                _messages.Enqueue(content);
            }

            MessageEnqueued?.Invoke(this, EventArgs.Empty);
        }

        internal bool TryDequeue(out object content)
        {
            lock (_messages)
            {
                content = _messages.Count > 0 ? _messages.Dequeue() : null;
                return content != null;
            }
        }
    }
}
