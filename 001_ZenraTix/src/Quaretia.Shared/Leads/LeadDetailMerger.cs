/*
 * Merges unconfirmed local lead rows with remote pages, fetched through the caller's fetch
 * delegate, into one page with combined totals. A JSON copy of the query becomes the cloud query:
 * no sync filter, page 1, 200 rows. Its first response sets the snapshot id that later probes and
 * page fetches carry. Local candidates the remote already holds at a newer version, or at the same
 * version with the same payload hash, are dropped. The remaining rows overlay their remote
 * counterparts. The result is served either as a straight slice or fetch of remote rows, or as a
 * sorted merge of local and remote rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Quaretia.Shared.Leads;

public static class LeadDetailMerger
{
    /// <summary>
    /// Ordinal composite key used for grouping, the remote dictionary and the overlay set.
    /// </summary>
    private static string Key(LeadDetail row) => row.UserId + ":" + row.EventId;

    /// <summary>
    /// JSON round trip with LeadWire.Json gives a separate object, so changing the cloud query or
    /// probes leaves the caller's query unchanged.
    /// </summary>
    private static LeadQuery Copy(LeadQuery query) =>
        JsonSerializer.Deserialize<LeadQuery>(
            JsonSerializer.Serialize(query, LeadWire.Json), LeadWire.Json)!;

    public static async Task<LeadDetailPage> QueryAsync(
        LeadQuery query,
        IReadOnlyList<LeadDetail> local,
        Func<LeadQuery, Task<LeadDetailPage>> fetch,
        CancellationToken cancellation = default)
    {
        LeadQuery cloudQuery = Copy(query);
        cloudQuery.UsePaging = true;
        cloudQuery.Cursor = string.Empty;
        cloudQuery.SyncState = string.Empty;
        cloudQuery.Page = 1;
        cloudQuery.PageSize = 200;
        // Normalised filter; any value outside the list throws before anything is fetched.
        string state = (query.SyncState ?? string.Empty).Trim().ToLowerInvariant();
        if (state is not ("" or "all" or "confirmed" or "pending" or "queued"
            or "issues" or "rejected" or "conflict"))
            throw new ArgumentException("Invalid synchronization filter.");
        // Keeps only unconfirmed rows that pass the caller's filters; for duplicate keys the
        // highest Event.Version wins.
        List<LeadDetail> candidates = local.Where(row =>
                row.SyncState is "pending" or "queued" or "rejected" or "conflict")
            .Where(row => LeadDetailFilters.Matches(row, query))
            .GroupBy(Key, StringComparer.Ordinal)
            .Select(group => group.OrderByDescending(row => row.Event.Version).First())
            .ToList();
        cancellation.ThrowIfCancellationRequested();
        LeadDetailPage head = await fetch(cloudQuery).ConfigureAwait(false);
        cancellation.ThrowIfCancellationRequested();
        // Set before the probe copies are made, so every later fetch is pinned to the head's
        // snapshot.
        cloudQuery.SnapshotId = head.SnapshotId;
        Dictionary<string, LeadDetail> remote = head.Items.ToDictionary(Key, StringComparer.Ordinal);
        // Probes run only when the snapshot id is positive, for candidates missing from the head
        // page, 200 distinct event ids per request.
        foreach (string[] chunk in candidates.Where(row => head.SnapshotId > 0 &&
                !remote.ContainsKey(Key(row))).Select(row => row.EventId)
            .Distinct(StringComparer.Ordinal).Chunk(200))
        {
            LeadQuery probe = Copy(cloudQuery);
            probe.EventIds = [.. chunk];
            // Pages until the total is covered or a page is empty; with PageSize 200 and
            // TotalCount 450 it fetches pages 1, 2 and 3.
            for (int page = 1; ; page++)
            {
                cancellation.ThrowIfCancellationRequested();
                probe.Page = page;
                LeadDetailPage got = await fetch(probe).ConfigureAwait(false);
                foreach (LeadDetail item in got.Items)
                    remote[Key(item)] = item;
                if ((long)page * probe.PageSize >= got.TotalCount || got.Items.Count == 0)
                    break;
            }
        }
        // Local v3 with hash A is removed when the remote holds v3 with hash A or any v4; remote
        // v3 with hash B keeps it.
        candidates.RemoveAll(row => remote.TryGetValue(Key(row), out LeadDetail? seen) &&
            (seen.Event.Version > row.Event.Version || (seen.Event.Version == row.Event.Version &&
             seen.Event.PayloadHash == row.Event.PayloadHash)));
        // Counted before the state filter, so both counters cover every surviving candidate.
        long pending = candidates.LongCount(row => row.SyncState is "pending" or "queued");
        long issues = candidates.Count - pending;
        List<LeadDetail> locals = candidates.Where(row => state switch
        {
            "confirmed" => false,
            "pending" => row.SyncState is "pending" or "queued",
            "issues" => row.SyncState is "rejected" or "conflict",
            "queued" or "rejected" or "conflict" => row.SyncState == state,
            _ => true
        }).ToList();
        // A local row that overlays a remote one replaces it rather than adding to it: remote
        // total 50 plus 4 locals, 1 overlaying, gives 53.
        bool includesConfirmed = state is "" or "all" or "confirmed";
        HashSet<string> overlays = [.. locals.Where(row => remote.ContainsKey(Key(row))).Select(Key)];
        long total = includesConfirmed
            ? head.TotalCount + locals.Count - overlays.Count
            : locals.Count;
        int size = Math.Clamp(query.PageSize, 1, 200);
        // The page is clamped to the last page: total 53 and size 20 give 3 pages, so a request
        // for page 5 returns page 3; a total of 0 still gives page 1.
        int pageNumber = (int)Math.Min(Math.Max(1, query.Page), Math.Max(1, (total + size - 1) / size));
        if (includesConfirmed && locals.Count == 0)
        {
            long cloudOffset = (long)(pageNumber - 1) * size;
            List<LeadDetail> cloudRows;
            // Slices the head page when it already covers the window or the whole remote set;
            // otherwise fetches that page at the caller's size.
            if (cloudOffset + size <= head.Items.Count ||
                cloudOffset >= total || head.TotalCount <= head.Items.Count)
                cloudRows = head.Items.Skip((int)Math.Min(cloudOffset, int.MaxValue)).Take(size).ToList();
            else
            {
                cloudQuery.Page = pageNumber;
                cloudQuery.PageSize = size;
                cancellation.ThrowIfCancellationRequested();
                cloudRows = (await fetch(cloudQuery).ConfigureAwait(false)).Items;
            }
            cancellation.ThrowIfCancellationRequested();
            return new LeadDetailPage
            {
                Items = cloudRows, Page = pageNumber, PageSize = size,
                TotalCount = total,
                NewContacts = head.NewContacts, ActivityContacts = head.ActivityContacts,
                NewFans = head.NewFans, DefaultNewFans = head.DefaultNewFans, DefaultNewContacts = head.DefaultNewContacts,
                ExistingFans = head.ExistingFans, PendingFans = head.PendingFans,
                PendingSync = pending, SyncIssues = issues,
                SnapshotId = head.SnapshotId
            };
        }
        // Страница de-dup строится после вычитания локальных overlay-строк.
        long required = (long)pageNumber * size;
        // Remote rows are gathered until non-overlaid rows reach page × size; page 3 of size 100
        // needs 300, so page 2 is fetched after the 200-row head.
        var rows = new List<LeadDetail>(locals);
        if (includesConfirmed)
        {
            rows.AddRange(head.Items.Where(row => !overlays.Contains(Key(row))));
            long availableCloud = head.Items.LongCount(row => !overlays.Contains(Key(row)));
            for (int page = 2; availableCloud < required &&
                (long)(page - 1) * cloudQuery.PageSize < head.TotalCount; page++)
            {
                cancellation.ThrowIfCancellationRequested();
                cloudQuery.Page = page;
                LeadDetailPage got = await fetch(cloudQuery).ConfigureAwait(false);
                rows.AddRange(got.Items.Where(row => !overlays.Contains(Key(row))));
                availableCloud += got.Items.LongCount(row => !overlays.Contains(Key(row)));
                if (got.Items.Count == 0)
                    break;
            }
        }
        cancellation.ThrowIfCancellationRequested();
        // The sort ends on UserId and EventId, so equal timestamps and orders keep a stable order
        // across calls; the counters come from the head, the sync counts from local rows.
        return new LeadDetailPage
        {
            Items = rows
                .OrderByDescending(row => row.Event.OccurredUtc)
                .ThenByDescending(row => row.OrderId)
                .ThenBy(row => row.UserId, StringComparer.Ordinal)
                .ThenBy(row => row.EventId, StringComparer.Ordinal)
                .Skip((pageNumber - 1) * size).Take(size).ToList(),
            Page = pageNumber, PageSize = size, TotalCount = total,
            NewContacts = head.NewContacts, ActivityContacts = head.ActivityContacts,
            NewFans = head.NewFans, DefaultNewFans = head.DefaultNewFans, DefaultNewContacts = head.DefaultNewContacts,
            ExistingFans = head.ExistingFans, PendingFans = head.PendingFans,
            PendingSync = pending, SyncIssues = issues,
            SnapshotId = head.SnapshotId
        };
    }
}
