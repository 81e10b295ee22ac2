// 归档会话状态(WhatsApp、Telegram Web A/K)：识别当前打开的会话及它是否在“已归档”列表中，
// 把会话的归档状态(setArchivedChatState)和会话与客户端页面的对应(setArchivePeerContext)报告给客户端，
// 客户端据此决定归档会话是否翻译。与归档策略脚本一同注入，放在它之前。
(function () {
    'use strict';
    var version = 'archive-platform-state-20261115.1';
    var existing = window.__IQUARETIA_ARCHIVE_PLATFORM_STATE__;
    if (existing && typeof existing.dispose === 'function') {
        try { existing.dispose(); } catch (_) { }
    }

    var host = window.location.hostname.toLowerCase();
    var path = window.location.pathname.toLowerCase().replace(/\/+$/, '');
    var platform = host === 'web.whatsapp.com' ? 'whatsapp' : path === '/a' ? 'telegram-a' : 'telegram-k';
    var state = { disposed: false, peerKey: '', archived: null, bound: '', reports: 0, error: '' };

    function bridge() {
        try { return window.chrome.webview.hostObjects.QuaretiaObject; } catch (_) { return null; }
    }

    function text(node) { return node ? String(node.getAttribute('title') || node.textContent || '').trim() : ''; }

    // 当前会话：WhatsApp 用联系人 JID，Telegram 用地址栏中的会话标识
    function currentPeer() {
        if (platform === 'whatsapp') {
            var identity = window.__IQUARETIA_WHATSAPP_CONTACT_IDENTITY__;
            var chat = identity && typeof identity.currentChat === 'function' ? identity.currentChat() : null;
            return chat && chat.jid ? { key: 'wa:jid:' + chat.jid, title: chat.title } : null;
        }
        var hash = decodeURIComponent(window.location.hash || '').replace(/^#/, '');
        var title = text(document.querySelector('.ChatInfo .title, .chat-info .peer-title, .top .peer-title'));
        return hash ? { key: 'tg:peer:' + hash, title: title } : null;
    }

    // 左侧是否正显示“已归档”列表，且其中有当前会话
    function isArchived(peer) {
        var list;
        if (platform === 'whatsapp') {
            var heading = Array.prototype.find.call(document.querySelectorAll('header h1, header [title], header span'),
                function (node) { return /^(archived|已归档|封存)$/i.test(text(node)); });
            list = heading ? (heading.closest('span > div, section, [tabindex]') || document) : null;
        } else if (platform === 'telegram-a') {
            list = document.querySelector('.chat-list.archived, .ArchivedChats, #LeftColumn .archived');
        } else {
            list = document.querySelector('.chatlist-archive, #chatlist-container .archive, .sidebar-slider-item.archived-chats');
        }
        if (!list || !peer || !peer.title) return false;
        return Array.prototype.some.call(list.querySelectorAll('[title], .fullName, .peer-title'),
            function (node) { return text(node) === peer.title; });
    }

    function check() {
        var b = bridge();
        if (state.disposed || !b) return;
        var peer = currentPeer();
        if (!peer) return;
        var archived = isArchived(peer);
        if (peer.key !== state.peerKey || archived !== state.archived) {
            state.peerKey = peer.key;
            state.archived = archived;
            state.reports++;
            Promise.resolve(b.setArchivedChatState(peer.key, archived ? 'archived' : 'normal'))
                .catch(function (error) { state.archived = null; state.error = String(error && error.message || error); });
        }
        if (state.bound === peer.key) return;
        Promise.resolve(b.getArchivePageId()).then(function (pageId) {
            return b.setArchivePeerContext(peer.key, String(pageId || ''));
        }).then(function (bound) {
            if (bound === true) state.bound = peer.key;
        }).catch(function (error) { state.error = String(error && error.message || error); });
    }

    var timer = window.setInterval(check, 2000);

    var api = {
        version: version,
        currentPeer: currentPeer,
        check: check,
        diagnose: function () {
            return { version: version, platform: platform, peer: !!state.peerKey, archived: state.archived === true,
                bound: state.bound === state.peerKey && !!state.peerKey, reports: state.reports, error: state.error };
        },
        dispose: function () {
            state.disposed = true;
            window.clearInterval(timer);
            if (window.__IQUARETIA_ARCHIVE_PLATFORM_STATE__ === api) delete window.__IQUARETIA_ARCHIVE_PLATFORM_STATE__;
            return true;
        }
    };
    window.__IQUARETIA_ARCHIVE_PLATFORM_STATE__ = api;
})();
