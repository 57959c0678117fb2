/*
 * Records each notification in Sent instead of showing it, locking the list so concurrent Notify
 * calls append one at a time.
 */
using System.Collections.Generic;

namespace CyleTix.Engine.Abstractions.Protection;

public sealed class NullNotifier : INotifier
{
    public List<(string Title, string Body, bool Critical)> Sent { get; } = [];
    public void Notify(string title, string body, bool critical)
    {
        lock (Sent) Sent.Add((title, body, critical));
    }
}
