// 归档会话策略（WhatsApp / Telegram Web A/K）：从客户端读取窗口的归档策略，
// 开启“归档会话提醒”时统计归档会话的未读数并报告给客户端（显示在标签上）。
(function () {
    'use strict';
    var version = 'archive-policy-20261023.3';
    var existing = window.__IQUARETIA_ARCHIVE_POLICY__;
    if (existing && typeof existing.dispose === 'function') {
        try { existing.dispose(); } catch (_) { }
    }

    var host = window.location.hostname.toLowerCase();
    var path = window.location.pathname.toLowerCase().replace(/\/+$/, '');
    var platform = host === 'web.whatsapp.com' ? 'whatsapp' : path === '/a' ? 'telegram-a' : 'telegram-k';
    var state = { disposed: false, policy: null, unread: -1, reported: -1, refreshes: 0, reports: 0, error: '' };

    function bridge() {
        try { return window.chrome.webview.hostObjects.QuaretiaObject; } catch (_) { return null; }
    }

    // 归档入口上的未读角标
    function archiveBadge() {
        if (platform === 'whatsapp') {
            var archived = Array.prototype.find.call(
                document.querySelectorAll("#pane-side button, [data-testid='archived'], [aria-label]"),
                function (element) { return /archived|已归档|封存/i.test(element.getAttribute('aria-label') || element.textContent || ''); });
            return archived && archived.querySelector("span[aria-label], [data-testid='icon-unread-count']");
        }
        if (platform === 'telegram-a') {
            return document.querySelector('.chat-list .Chat.chat-item-archive .ChatBadge, .chat-list .chat-item-archive .Badge');
        }
        return document.querySelector("#folders-container [data-peer-id='1'] .dialog-subtitle-badge, .chatlist-archive .badge");
    }

    function countArchivedUnread() {
        var badge = archiveBadge();
        var digits = badge ? String(badge.textContent || '').replace(/[^0-9]/g, '') : '';
        return digits ? parseInt(digits, 10) : 0;
    }

    function report() {
        if (state.disposed || !state.policy) return;
        state.unread = countArchivedUnread();
        var count = state.policy.hasGroup && state.policy.notifyWhenRead ? state.unread : 0;
        if (count === state.reported) return;
        var b = bridge();
        if (!b) return;
        state.reported = count;
        state.reports++;
        Promise.resolve(b.setArchiveUnreadCount(count, state.policy.revision || 1))
            .catch(function (error) { state.reported = -1; state.error = String(error && error.message || error); });
    }

    function refresh() {
        var b = bridge();
        if (state.disposed || !b) return Promise.resolve(false);
        state.refreshes++;
        return Promise.resolve(b.getArchivePolicy()).then(function (json) {
            if (state.disposed) return false;
            state.policy = typeof json === 'string' ? JSON.parse(json) : json;
            state.reported = -1;
            report();
            return true;
        }).catch(function (error) {
            state.error = String(error && error.message || error);
            return false;
        });
    }

    var timer = window.setInterval(report, 3000);

    var runtime = {
        version: version,
        refresh: refresh,
        health: function () { return !state.disposed; },
        diagnose: function () {
            return {
                version: version, platform: platform, policyLoaded: !!state.policy,
                notify: !!(state.policy && state.policy.notifyWhenRead), unread: state.unread,
                reported: state.reported, refreshes: state.refreshes, reports: state.reports, error: state.error
            };
        },
        dispose: function () {
            if (state.disposed) return true;
            state.disposed = true;
            window.clearInterval(timer);
            if (window.__IQUARETIA_ARCHIVE_POLICY__ === runtime) delete window.__IQUARETIA_ARCHIVE_POLICY__;
            return true;
        }
    };
    window.__IQUARETIA_ARCHIVE_POLICY__ = runtime;
    refresh();
})();
