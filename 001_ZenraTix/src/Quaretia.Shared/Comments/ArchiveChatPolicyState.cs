namespace Quaretia.Shared.Comments;

/// <summary>
/// 一次归档会话翻译请求捕获的上下文；设置或会话变化后该上下文失效。
/// </summary>
public sealed class ArchiveTranslationContext
{
    public string UserId { get; init; } = string.Empty;
    public string WindowId { get; init; } = string.Empty;
    public string PageId { get; init; } = string.Empty;
    public string PeerKey { get; init; } = string.Empty;
    public int Revision { get; init; }
    internal long Generation { get; init; }
}

/// <summary>
/// 归档策略快照。
/// </summary>
public sealed record ArchiveChatPolicySnapshot(bool IsGroup, bool TranslateArchived, bool NotifyArchived, int Revision);

/// <summary>
/// 单个聊天窗口(WhatsApp、Telegram)的归档会话策略：归档会话是否翻译、是否通知，
/// 以及页面上报的归档会话与当前会话的绑定。
/// </summary>
public sealed class ArchiveChatPolicyState
{
    private readonly object _sync = new();
    private readonly string _userId;
    private readonly string _windowId;
    private readonly bool _supports;
    private readonly Dictionary<string, bool> _archivedPeers = new(StringComparer.Ordinal);
    private bool _translateArchived;
    private bool _notifyArchived;
    private int _revision = 1;
    private long _generation;
    private string _boundPeerKey = string.Empty;
    private string _boundPageId = string.Empty;

    public ArchiveChatPolicyState(string userId, string windowId, string chatType, bool supports, bool translateArchived, bool notifyArchived)
    {
        _userId = userId ?? string.Empty;
        _windowId = windowId ?? string.Empty;
        _supports = supports;
        _translateArchived = translateArchived;
        _notifyArchived = notifyArchived;
    }

    public ArchiveChatPolicySnapshot Snapshot()
    {
        lock (_sync) return new(_supports, _supports && _translateArchived, _supports && _notifyArchived, _revision);
    }

    /// <summary>保存新的归档设置，之前捕获的请求全部失效。</summary>
    public void UpdateSettings(bool translateArchived, bool notifyArchived)
    {
        lock (_sync)
        {
            _translateArchived = translateArchived;
            _notifyArchived = notifyArchived;
            _revision++;
            _generation++;
        }
    }

    /// <summary>翻译语言或开关变化后，进行中的翻译结果不再回填。</summary>
    public void InvalidateTranslationRequests()
    {
        lock (_sync) _generation++;
    }

    /// <summary>页面上报会话的归档状态("archived" 为归档，其它为普通会话)。</summary>
    public void RegisterState(string peerKey, string state)
    {
        if (!_supports || string.IsNullOrWhiteSpace(peerKey) || peerKey.Length > 512) return;
        lock (_sync)
        {
            var archived = string.Equals(state, "archived", StringComparison.OrdinalIgnoreCase);
            if (_archivedPeers.TryGetValue(peerKey, out var old) && old == archived) return;
            if (_archivedPeers.Count >= 2048 && !_archivedPeers.ContainsKey(peerKey)) _archivedPeers.Clear();
            _archivedPeers[peerKey] = archived;
            if (peerKey == _boundPeerKey) _generation++;
        }
    }

    /// <summary>把当前打开的会话页面与页面上报的会话对应起来；页面已切换时拒绝绑定。</summary>
    public bool BindPeer(string peerKey, string pageId, string currentPageId)
    {
        if (!_supports || string.IsNullOrWhiteSpace(peerKey) || peerKey.Length > 512 || pageId != currentPageId) return false;
        lock (_sync)
        {
            if (_boundPeerKey == peerKey && _boundPageId == pageId) return true;
            _boundPeerKey = peerKey;
            _boundPageId = pageId;
            _generation++;
            return true;
        }
    }

    private bool IsArchivedPage(string pageId) =>
        _boundPageId == pageId && _boundPeerKey.Length > 0 &&
        _archivedPeers.TryGetValue(_boundPeerKey, out var archived) && archived;

    /// <summary>旧版逐条翻译接口：当前打开的是归档会话且未开启归档翻译时不翻译。</summary>
    public bool AllowsLegacyTranslation(string pageId)
    {
        if (!_supports) return true;
        lock (_sync) return _translateArchived || !IsArchivedPage(pageId);
    }

    public ArchiveTranslationContext? CaptureLegacy(string userId, string pageId)
    {
        if (!_supports || userId != _userId) return null;
        lock (_sync)
        {
            return new ArchiveTranslationContext
            {
                UserId = userId,
                WindowId = _windowId,
                PageId = pageId,
                Revision = _revision,
                Generation = _generation
            };
        }
    }

    public ArchiveTranslationContext? Capture(string userId, string pageId, string peerKey, int revision)
    {
        if (!_supports || userId != _userId || string.IsNullOrWhiteSpace(peerKey)) return null;
        lock (_sync)
        {
            if (revision != _revision || !_translateArchived) return null;
            return new ArchiveTranslationContext
            {
                UserId = userId,
                WindowId = _windowId,
                PageId = _boundPeerKey == peerKey ? _boundPageId : pageId,
                PeerKey = peerKey,
                Revision = revision,
                Generation = _generation
            };
        }
    }

    public bool IsCurrent(ArchiveTranslationContext? context, string userId, string pageId)
    {
        if (context is null || !_supports || context.UserId != userId || context.UserId != _userId || context.WindowId != _windowId) return false;
        lock (_sync)
        {
            if (context.Revision != _revision || context.Generation != _generation) return false;
            return context.PeerKey.Length > 0 ? _translateArchived : context.PageId == pageId;
        }
    }
}

/// <summary>
/// 归档策略上报的未读数在短时间内优先于页面旧脚本上报的标签提示数。
/// </summary>
public sealed class ArchiveUnreadCountCache
{
    private static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(30);
    private readonly object _sync = new();
    private int? _count;
    private DateTimeOffset _storedAt;

    public void Store(int count, DateTimeOffset now)
    {
        lock (_sync)
        {
            _count = count;
            _storedAt = now;
        }
    }

    public void Clear()
    {
        lock (_sync) _count = null;
    }

    public string GetOrDefault(string original, DateTimeOffset now)
    {
        lock (_sync)
        {
            if (_count is not int count || now - _storedAt > Lifetime) return original;
            return count > 0 ? count.ToString() : string.Empty;
        }
    }
}
