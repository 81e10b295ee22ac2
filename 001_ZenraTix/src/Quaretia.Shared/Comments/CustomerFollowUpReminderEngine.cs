/*
 * Tracks one-to-one customer conversations that are waiting for a reply and raises a follow-up
 * reminder once one has waited too long. ReportMessage drops repeated messages by id. An incoming
 * message from an eligible customer opens or extends a pending cycle keyed by user, window and
 * contact, and a later outgoing message clears the incoming times it answers. CheckDue, called
 * with the current time, marks cycles older than TimeoutSeconds as reminded and visible, and
 * GetVisibleItems turns those cycles into items. Eligibility goes through the injected lookup and
 * the configured status values, and it is checked again on every settings update and every due
 * check.
 */
namespace Quaretia.Shared.Comments;

public sealed class CustomerFollowUpReminderEngine
{
    /// <summary>
    /// Limits how many receipts are kept for duplicate detection; past this count the oldest are
    /// evicted, so a message replayed after 20000 newer ones is accepted again.
    /// </summary>
    private const int MaximumRememberedMessages = 20000;

    private readonly Func<string, long, string, CustomerFollowUpCustomer?> _findCustomer;
    /// <summary>
    /// Holds one cycle per conversation that has unanswered incoming times; the engine removes a
    /// cycle as soon as its set of times empties.
    /// </summary>
    private readonly Dictionary<ConversationKey, PendingCycle> _pending = [];
    /// <summary>
    /// Stores the newest outgoing time per conversation; an incoming message at or before it counts
    /// as already answered.
    /// </summary>
    private readonly Dictionary<ConversationKey, DateTimeOffset> _lastOutgoing = [];
    /// <summary>
    /// Works with _seenOrder: the set gives fast duplicate checks and the queue gives eviction
    /// order, so both must hold the same receipts.
    /// </summary>
    private readonly HashSet<MessageKey> _seen = [];
    private readonly Queue<MessageKey> _seenOrder = [];
    private CustomerFollowUpReminderSettings _settings = new();

    public CustomerFollowUpReminderEngine(Func<string, long, string, CustomerFollowUpCustomer?> findCustomer)
    {
        _findCustomer = findCustomer ?? throw new ArgumentNullException(nameof(findCustomer));
    }

    public CustomerFollowUpReminderSettings Settings => _settings.Copy();

    public void UpdateSettings(CustomerFollowUpReminderSettings settings)
    {
        if (settings is null)
        {
            throw new ArgumentNullException(nameof(settings));
        }

        settings.Validate();
        // Changing the user drops all state, because every stored key belongs to the old user and
        // ReportMessage rejects that user's messages from now on.
        if (!string.Equals(_settings.UserId, settings.UserId, StringComparison.Ordinal))
        {
            Reset();
        }

        _settings = settings.Copy();
        // Removes repeated status values and sorts the rest, e.g. [3, 1, 3] becomes [1, 3].
        _settings.StatusValues = [.. _settings.StatusValues.Distinct().OrderBy(value => value)];
        // Disabling clears only pending cycles; reply times and seen receipts stay, so enabling
        // again does not reopen messages that were already answered or seen.
        if (!_settings.Enabled)
        {
            _pending.Clear();
            return;
        }

        // Copies the keys with ToArray because entries are removed inside the loop.
        foreach (var key in _pending.Keys.ToArray())
        {
            var customer = FindEligibleCustomer(key);
            if (customer is null)
            {
                _ = _pending.Remove(key);
            }
            else
            {
                _pending[key].Customer = customer;
            }
        }
    }

    public bool ReportMessage(CustomerFollowUpMessageEvent message, DateTimeOffset now)
    {
        // Accepts only non-group, non-baseline messages for the current user that have a positive
        // window, non-blank ids and a time no later than now; anything else returns false and
        // changes nothing.
        if (message is null ||
            message.IsGroup ||
            message.IsBaseline ||
            message.WindowId <= 0 ||
            string.IsNullOrWhiteSpace(message.ContactId) ||
            string.IsNullOrWhiteSpace(message.MessageId) ||
            !string.Equals(message.UserId, _settings.UserId, StringComparison.Ordinal) ||
            message.MessageTimeUtc == default ||
            now == default ||
            message.MessageTimeUtc > now ||
            !(message.Direction is "incoming" or "outgoing"))
        {
            return false;
        }

        var conversation = Key(message.UserId, message.WindowId, message.ContactId);
        var receipt = new MessageKey(conversation, message.Direction, message.MessageId);
        // The receipt includes the direction, so an incoming and an outgoing message with the same
        // id are tracked separately; a duplicate returns false and cannot reopen a cycle.
        if (!_seen.Add(receipt))
        {
            return false;
        }

        _seenOrder.Enqueue(receipt);
        while (_seenOrder.Count > MaximumRememberedMessages)
        {
            _ = _seen.Remove(_seenOrder.Dequeue());
        }

        if (message.Direction == "outgoing")
        {
            // Keeps the latest outgoing time even when messages arrive out of order.
            if (!_lastOutgoing.TryGetValue(conversation, out var lastOutgoing) || message.MessageTimeUtc > lastOutgoing)
            {
                _lastOutgoing[conversation] = message.MessageTimeUtc;
            }

            // A reply older than every pending incoming time leaves the cycle alone. For example,
            // with incoming times t=0 and t=300 and a reply at t=180, only t=0 is removed, and the
            // cycle restarts from t=300.
            if (_pending.TryGetValue(conversation, out var outgoingPending) &&
                message.MessageTimeUtc >= outgoingPending.FirstMessageAtUtc)
            {
                _ = outgoingPending.IncomingAtUtc.RemoveWhere(time => time <= message.MessageTimeUtc);
                if (outgoingPending.IncomingAtUtc.Count == 0)
                {
                    _ = _pending.Remove(conversation);
                }
                else
                {
                    // Resets the reminder state so the next CheckDue measures the timeout from the
                    // new earliest time.
                    outgoingPending.HasReminded = false;
                    outgoingPending.IsVisible = false;
                    outgoingPending.RemindedAtUtc = default;
                }
            }

            return true;
        }

        // Even when the engine is disabled or the message is already answered, its receipt is kept
        // and the call returns true.
        if (!_settings.Enabled ||
            (_lastOutgoing.TryGetValue(conversation, out var resolvedAt) &&
             message.MessageTimeUtc <= resolvedAt))
        {
            return true;
        }

        var customer = FindEligibleCustomer(conversation);
        if (customer is null)
        {
            return true;
        }

        if (_pending.TryGetValue(conversation, out var pending))
        {
            // The SortedSet ignores a repeated time; an earlier time moves FirstMessageAtUtc back.
            _ = pending.IncomingAtUtc.Add(message.MessageTimeUtc);
            pending.Customer = customer;
        }
        else
        {
            _pending.Add(conversation, new PendingCycle(customer, message.MessageTimeUtc));
        }

        return true;
    }

    public IReadOnlyList<CustomerFollowUpReminderItem> CheckDue(DateTimeOffset now)
    {
        if (!_settings.Enabled)
        {
            return [];
        }

        // Looks up eligibility each time, so a customer whose status leaves the configured values
        // loses their cycle.
        foreach (var key in _pending.Keys.ToArray())
        {
            var cycle = _pending[key];
            var customer = FindEligibleCustomer(key);
            if (customer is null)
            {
                _ = _pending.Remove(key);
                continue;
            }

            cycle.Customer = customer;
            // Each cycle is reminded only once. With TimeoutSeconds 600 and the first message at
            // t=0, the cycle is not due at t=599.9 and is due at t=600.
            if (!cycle.HasReminded && (now - cycle.FirstMessageAtUtc).TotalSeconds >= _settings.TimeoutSeconds)
            {
                cycle.HasReminded = true;
                cycle.IsVisible = true;
                cycle.RemindedAtUtc = now;
            }
        }

        return GetVisibleItems();
    }

    /// <summary>
    /// Lists the oldest waiting cycles first, breaking ties by window and then by ordinal contact;
    /// TimeoutSeconds comes from the current settings.
    /// </summary>
    public IReadOnlyList<CustomerFollowUpReminderItem> GetVisibleItems() =>
        _pending.Values
            .Where(cycle => cycle.IsVisible)
            .OrderBy(cycle => cycle.FirstMessageAtUtc)
            .ThenBy(cycle => cycle.Customer.WindowId)
            .ThenBy(cycle => cycle.Customer.ContactId, StringComparer.Ordinal)
            .Select(cycle => new CustomerFollowUpReminderItem
            {
                UserId = cycle.Customer.UserId,
                WindowId = cycle.Customer.WindowId,
                ContactId = cycle.Customer.ContactId,
                CommentRecordId = cycle.Customer.CommentRecordId,
                LegacyTitle = cycle.Customer.LegacyTitle,
                WindowTitle = cycle.Customer.WindowTitle,
                DisplayName = cycle.Customer.DisplayName,
                RemarkName = cycle.Customer.RemarkName,
                StatusValue = cycle.Customer.StatusValue,
                FirstMessageAtUtc = cycle.FirstMessageAtUtc,
                RemindedAtUtc = cycle.RemindedAtUtc,
                TimeoutSeconds = _settings.TimeoutSeconds
            })
            .ToArray();

    /// <summary>
    /// Hides every item but keeps HasReminded, so CheckDue does not show them again until a reply
    /// resets the cycle.
    /// </summary>
    public void DismissVisible()
    {
        foreach (var cycle in _pending.Values)
        {
            cycle.IsVisible = false;
        }
    }

    public void ClearWindow(long windowId)
    {
        foreach (var key in _pending.Keys.Where(key => key.WindowId == windowId).ToArray())
        {
            _ = _pending.Remove(key);
        }

        foreach (var key in _lastOutgoing.Keys.Where(key => key.WindowId == windowId).ToArray())
        {
            _ = _lastOutgoing.Remove(key);
        }

        foreach (var receipt in _seen.Where(receipt => receipt.Conversation.WindowId == windowId).ToArray())
        {
            _ = _seen.Remove(receipt);
        }

        // Rebuilds the queue because Queue cannot remove items from the middle; the receipts that
        // stay keep their eviction order.
        var retained = _seenOrder.Where(receipt => receipt.Conversation.WindowId != windowId).ToArray();
        _seenOrder.Clear();
        foreach (var receipt in retained)
        {
            _seenOrder.Enqueue(receipt);
        }
    }

    public void Reset()
    {
        _pending.Clear();
        _lastOutgoing.Clear();
        _seen.Clear();
        _seenOrder.Clear();
    }

    /// <summary>
    /// Accepts a lookup result only if its key matches after case folding, it has the same user and
    /// window, and its status is one of the configured values.
    /// </summary>
    private CustomerFollowUpCustomer? FindEligibleCustomer(ConversationKey key)
    {
        if (!_settings.Enabled)
        {
            return null;
        }

        var customer = _findCustomer(key.UserId, key.WindowId, key.ContactId);
        return customer is null ||
               customer.UserId != key.UserId ||
               customer.WindowId != key.WindowId ||
               Key(customer.UserId, customer.WindowId, customer.ContactId) != key ||
               !_settings.StatusValues.Contains(customer.StatusValue)
            ? null
            : customer;
    }

    /// <summary>
    /// Contact ids that start with "line:" in any case are kept exactly as given; other ids are
    /// folded, so "ABC" and "abc" name the same conversation.
    /// </summary>
    private static ConversationKey Key(string userId, long windowId, string contactId) =>
        new(userId, windowId, contactId.StartsWith("line:", StringComparison.OrdinalIgnoreCase)
            ? contactId
            : FoldAsciiCase(contactId));

    /// <summary>
    /// Folds only A to Z to lower case, e.g. "Ab1" becomes "ab1"; it allocates an array only at the
    /// first capital letter and otherwise returns the input instance.
    /// </summary>
    private static string FoldAsciiCase(string contactId)
    {
        char[]? characters = null;
        for (var index = 0; index < contactId.Length; index++)
        {
            var character = contactId[index];
            if (character is < 'A' or > 'Z')
            {
                continue;
            }

            characters ??= contactId.ToCharArray();
            characters[index] = (char)(character + 32);
        }

        return characters is null ? contactId : new string(characters);
    }

    private readonly record struct ConversationKey(string UserId, long WindowId, string ContactId);
    private readonly record struct MessageKey(ConversationKey Conversation, string Direction, string MessageId);

    /// <summary>
    /// FirstMessageAtUtc is the minimum of IncomingAtUtc, so the set must never be empty while the
    /// cycle is stored.
    /// </summary>
    private sealed class PendingCycle(CustomerFollowUpCustomer customer, DateTimeOffset firstMessageAtUtc)
    {
        public CustomerFollowUpCustomer Customer { get; set; } = customer;
        public SortedSet<DateTimeOffset> IncomingAtUtc { get; } = [firstMessageAtUtc];
        public DateTimeOffset FirstMessageAtUtc => IncomingAtUtc.Min;
        public DateTimeOffset RemindedAtUtc { get; set; }
        public bool HasReminded { get; set; }
        public bool IsVisible { get; set; }
    }
}
