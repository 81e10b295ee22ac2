// 客户消息采集方式说明(WhatsApp、Telegram)：不读取平台内部数据，只从当前打开会话的页面消息采集，
// diagnose() 向客户端说明采集方式(mode)与原因(reason)，并统计页面上可见的消息。
(function () {
    'use strict';
    var version = 'customer-native-messages-20261115.1';
    var existing = window.__IQUARETIA_CUSTOMER_NATIVE_MESSAGES__;
    if (existing && existing.version === version) return;
    if (existing && typeof existing.dispose === 'function') {
        try { existing.dispose(); } catch (_) { }
    }

    function identity() {
        if (window.location.hostname.toLowerCase() === 'web.whatsapp.com') return window.__IQUARETIA_WHATSAPP_CONTACT_IDENTITY__;
        return window.location.pathname.toLowerCase().indexOf('/a') === 0
            ? window.__IQUARETIA_TELEGRAM_A_LEAD_IDENTITY__ : window.__IQUARETIA_TELEGRAM_K_LEAD_IDENTITY__;
    }

    var api = {
        version: version,
        diagnose: function () {
            var id = identity(), loaded = 0, withText = 0;
            try {
                var list = id && typeof id.messages === 'function' ? id.messages() : [];
                loaded = list.length;
                withText = list.filter(function (item) { return !!item.text; }).length;
            } catch (_) { }
            return {
                version: version, mode: 'open-chat-dom', source: 'dom', reason: 'native_store_unavailable',
                textAvailable: withText > 0, observed: loaded, reported: 0, pending: 0, baselined: 0,
                getGlobalAvailable: false, messagesAvailable: loaded > 0, chatsAvailable: false
            };
        },
        dispose: function () {
            if (window.__IQUARETIA_CUSTOMER_NATIVE_MESSAGES__ === api) delete window.__IQUARETIA_CUSTOMER_NATIVE_MESSAGES__;
            return true;
        }
    };
    window.__IQUARETIA_CUSTOMER_NATIVE_MESSAGES__ = api;
})();
