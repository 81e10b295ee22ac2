/*
 * Holds deferred observations in arrival order under one lock, each set to expire two minutes
 * after it was queued. Enqueue and Requeue drop expired entries from the front and, past 256
 * entries, discard the oldest. TakeReady removes and returns unexpired entries whose account
 * fields match and whose contact fingerprint the caller's predicate accepts. Requeue puts an entry
 * back with its original expiry.
 */
using Quaretia.Shared.Browser;

namespace Quaretia.Shared.Leads;

/// <summary>
/// Bounded in-memory queue for observations whose exact conversation is
/// not open yet. Entries are scoped to one account, tenant and conversation
/// peer, and expire quickly so a stale customer bubble cannot be uploaded
/// under a later different peer.
/// </summary>
public sealed class LeadFriendObservationQueue
{
    public sealed record DeferredObservation(
        string Main,
        string User,
        string Platform,
        string SelfFingerprint,
        string ContactFingerprint,
        CustomerMessageObservation Observation,
        LeadUploadItem Item,
        string Receipt,
        string ProtectedSource,
        DateTime ExpiresUtc);

    public const int Capacity=256;
    public static readonly TimeSpan Lifetime=TimeSpan.FromMinutes(2);

    private readonly object _sync=new();
    private readonly Queue<DeferredObservation> _items=new();

    public void Enqueue(
        string main,
        string user,
        string platform,
        string selfFingerprint,
        string contactFingerprint,
        CustomerMessageObservation observation,
        LeadUploadItem item,
        string receipt,
        string protectedSource,
        DateTime nowUtc)
    {
        DeferredObservation entry=new(
            main,user,platform,selfFingerprint,contactFingerprint,
            observation,item,receipt,protectedSource,nowUtc.Add(Lifetime));
        lock(_sync)
        {
            Prune(nowUtc);
            _items.Enqueue(entry);
            // Overflow evicts from the head, so adding entry 257 drops the oldest.
            while(_items.Count>Capacity)
                _items.Dequeue();
        }
    }

    public IReadOnlyList<DeferredObservation> TakeReady(
        string main,
        string user,
        string platform,
        string selfFingerprint,
        Func<string,bool> isReady,
        DateTime nowUtc)
    {
        List<DeferredObservation> ready=[];
        lock(_sync)
        {
            Queue<DeferredObservation> retained=
                new(_items.Count);
            while(_items.Count>0)
            {
                DeferredObservation entry=_items.Dequeue();
                // Expired entries anywhere in the queue are discarded here, not just at the front.
                if(entry.ExpiresUtc<=nowUtc)
                    continue;
                bool isReadyNow=false;
                // Only entries with the same main, user, platform and self fingerprint are offered
                // to isReady, compared ordinally.
                if(string.Equals(entry.Main,main,StringComparison.Ordinal)
                    &&string.Equals(entry.User,user,StringComparison.Ordinal)
                    &&string.Equals(entry.Platform,platform,StringComparison.Ordinal)
                    &&string.Equals(
                        entry.SelfFingerprint,
                        selfFingerprint,
                        StringComparison.Ordinal))
                {
                    // isReady runs while the lock is held, and a throw counts as not ready, so the
                    // entry stays queued.
                    try
                    {
                        isReadyNow=isReady(entry.ContactFingerprint);
                    }
                    catch
                    {
                    }
                }
                if(!isReadyNow)
                {
                    retained.Enqueue(entry);
                    continue;
                }
                ready.Add(entry);
            }
            // Refilling from retained keeps the kept entries in their original order.
            while(retained.Count>0)
                _items.Enqueue(retained.Dequeue());
        }
        return ready;
    }

    public void Requeue(DeferredObservation item,DateTime nowUtc)
    {
        // An expired item is dropped instead of requeued.
        if(item.ExpiresUtc<=nowUtc)
            return;
        lock(_sync)
        {
            Prune(nowUtc);
            _items.Enqueue(item);
            while(_items.Count>Capacity)
                _items.Dequeue();
        }
    }

    private void Prune(DateTime nowUtc)
    {
        // Removes only leading expired entries. Requeued items keep earlier expiries at the tail,
        // so expired ones can remain behind an unexpired head until TakeReady scans them.
        while(_items.Count>0&&_items.Peek().ExpiresUtc<=nowUtc)
            _items.Dequeue();
    }
}
