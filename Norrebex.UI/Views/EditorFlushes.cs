using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Norrebex.UI.Views
{
    // Every flush has its own token, so its one answer is about this flush only.
    internal sealed class EditorFlushes
    {
        private readonly Dictionary<string, TaskCompletionSource> _waiting = new();

        internal (string Token, Task Done) Begin()
        {
            var token = Guid.NewGuid().ToString("N");
            // Continuations run off the Complete caller's thread instead of inline.
            var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _waiting[token] = done;
            return (token, done.Task);
        }

        internal void Complete(string? token)
        {
            // Unknown, repeated or abandoned tokens are ignored, so only the first answer
            // completes a flush.
            if (token != null && _waiting.Remove(token, out var done))
            {
                done.TrySetResult();
            }
        }

        // Abandon a flush whose answer will never arrive.
        internal void Abandon(string? token)
        {
            if (token != null)
            {
                // Removed without completing, so its Done task never finishes.
                _waiting.Remove(token);
            }
        }

        internal int Pending => _waiting.Count;
    }
}
