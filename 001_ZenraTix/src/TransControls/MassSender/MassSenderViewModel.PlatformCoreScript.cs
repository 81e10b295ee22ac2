using ZenraTix.ViewModels;

namespace ZenraTix.TransControls.MassSender
{
    public partial class MassSenderViewModel : ViewModelBase
    {
        private string BuildPlatformCoreFunctionsJs()
        {
            return @"
                        var rootSelectors = platform === 'whatsapp'
                            ? ['#pane-side', '#side', '[data-testid=""chat-list""]']
                            : (platform === 'telegram_a'
                                ? ['#LeftColumn', '#LeftColumn-main', '.chatlist']
                                : ['#chatlist-container', '.chatlist', '#LeftColumn', '#LeftColumn-main']);

                        var rowSelectors = platform === 'whatsapp'
                            ? ['div[role=""row""]', '[role=""listitem""]', '[role=""row""]', '[data-testid=""cell-frame-container""]']
                            : ['.chatlist-chat', '.ListItem', 'a.Chat', '.Dialog', 'div[role=""listitem""]', '[data-peer-id]', '[data-dialog-id]'];

                        var nameSelectors = platform === 'whatsapp'
                            ? ['[data-testid*=""cell-frame-title""] span[title]', '[data-testid*=""cell-frame-title""] [title]', 'span[title]', 'span[dir=""auto""]', '[dir=""auto""] [title]', '[aria-label]']
                            : ['.peer-title', '.user-title', '.fullName', 'h3', 'span[dir=""auto""]', '[class*=""title""]'];

                        var findChatRoot = function() {
                            if (platform === 'whatsapp') {
                                var pane = document.querySelector('#pane-side');
                                if (pane) return pane;
                                var side = document.querySelector('#side');
                                if (side) return side;
                            }
                            for (var i = 0; i < rootSelectors.length; i++) {
                                var root = document.querySelector(rootSelectors[i]);
                                if (root) return root;
                            }
                            return document;
                        };

                        var getRows = function(root) {
                            var host = root || document;
                            if (platform === 'whatsapp' && (host === document || !host.querySelectorAll)) {
                                host = document.querySelector('#pane-side') || document.querySelector('#side') || document;
                            }
                            var rows = [];
                            var seen = new Set();
                            for (var i = 0; i < rowSelectors.length; i++) {
                                var list = platform === 'whatsapp'
                                    ? queryAllDeep(rowSelectors[i], host)
                                    : (host.querySelectorAll ? host.querySelectorAll(rowSelectors[i]) : []);
                                for (var j = 0; j < list.length; j++) {
                                    var node = list[j];
                                    if (!seen.has(node)) {
                                        seen.add(node);
                                        rows.push(node);
                                    }
                                }
                            }
                            return rows;
                        };

                        var getRowName = function(row) {
                            if (platform === 'whatsapp') {
                                var strictSel = [
                                    '[data-testid*=""cell-frame-title""] span[title]',
                                    '[data-testid*=""cell-frame-title""] [title]',
                                    'span[title]'
                                ];
                                for (var ws = 0; ws < strictSel.length; ws++) {
                                    var wn = row.querySelector(strictSel[ws]);
                                    if (!wn) continue;
                                    var wt = normalize(wn.getAttribute('title') || wn.textContent);
                                    if (wt && wt.length <= 120) return wt;
                                }
                            }

                            for (var i = 0; i < nameSelectors.length; i++) {
                                var el = row.querySelector(nameSelectors[i]);
                                if (!el) continue;
                                var val = normalize(el.getAttribute('title') || el.getAttribute('aria-label') || el.textContent);
                                if (val && val.length <= 120) return val;
                            }

                            var aria = normalize(row.getAttribute('aria-label'));
                            if (aria && aria.length <= 120) return aria;

                            if (platform === 'whatsapp') {
                                return '';
                            }

                            var txt = normalize(row.textContent || '');
                            if (!txt) return '';
                            if (txt.length > 120) txt = txt.substring(0, 120);
                            return txt;
                        };

                        var getRowHref = function(row) {
                            if (!row) return '';
                            var anchor = null;
                            if ((row.tagName || '').toLowerCase() === 'a') {
                                anchor = row;
                            } else {
                                anchor = row.querySelector('a[href]');
                            }
                            var href = normalize((anchor && anchor.getAttribute('href')) || row.getAttribute('href'));
                            if (!href) return '';
                            if (href.indexOf('http://') === 0 || href.indexOf('https://') === 0) {
                                try {
                                    var u = new URL(href, window.location.origin);
                                    href = (u.pathname || '') + (u.hash || '');
                                } catch (_) {}
                            }
                            var q = href.indexOf('?');
                            if (q >= 0) href = href.substring(0, q);
                            return normalize(href);
                        };

                        var getRowRef = function(row, rowName) {
                            if (!row) return '';
                            var peerId = normalize(row.getAttribute('data-peer-id'));
                            if (peerId) return 'peer:' + peerId;

                            var dialogId = normalize(row.getAttribute('data-dialog-id'));
                            if (dialogId) return 'dialog:' + dialogId;

                            var uname = normalize(row.getAttribute('data-peer-username') || row.getAttribute('data-username'));
                            if (uname) return 'user:' + normalizeKey(uname.replace(/^@+/, ''));

                            var href = getRowHref(row);
                            if (href) return 'href:' + normalizeKey(href);

                            var n = normalize(rowName || getRowName(row));
                            if (n) return 'name:' + normalizeKey(n);
                            return '';
                        };

                        var parseTargetRef = function(raw) {
                            var src = normalize(raw);
                            if (!src) return { kind: '', value: '' };

                            var idx = src.indexOf(':');
                            if (idx <= 0) {
                                return { kind: 'name', value: normalizeKey(src) };
                            }

                            var kind = normalizeKey(src.substring(0, idx));
                            var value = normalize(src.substring(idx + 1));
                            if (!kind || !value) return { kind: '', value: '' };

                            if (kind === 'name' || kind === 'user') {
                                value = normalizeKey(value.replace(/^@+/, ''));
                            } else if (kind === 'href') {
                                value = normalizeKey(value.split('?')[0]);
                            } else {
                                value = normalize(value);
                            }

                            return { kind: kind, value: value };
                        };

                        var rowMatchesTargetRef = function(row, rowName, parsedRef) {
                            if (!row || !parsedRef || !parsedRef.kind || !parsedRef.value) return false;

                            if (parsedRef.kind === 'peer') {
                                return normalize(row.getAttribute('data-peer-id')) === parsedRef.value;
                            }

                            if (parsedRef.kind === 'dialog') {
                                return normalize(row.getAttribute('data-dialog-id')) === parsedRef.value;
                            }

                            if (parsedRef.kind === 'user') {
                                var uname = normalize(row.getAttribute('data-peer-username') || row.getAttribute('data-username')).replace(/^@+/, '');
                                var unameKey = normalizeKey(uname);
                                if (unameKey && unameKey === parsedRef.value) return true;
                                var href = normalizeKey(getRowHref(row));
                                if (href && (href.indexOf('/' + parsedRef.value) >= 0 || href.indexOf('@' + parsedRef.value) >= 0)) return true;
                                return false;
                            }

                            if (parsedRef.kind === 'href') {
                                var rowHref = normalizeKey(getRowHref(row));
                                if (!rowHref) return false;
                                return rowHref === parsedRef.value
                                    || rowHref.indexOf(parsedRef.value) >= 0
                                    || parsedRef.value.indexOf(rowHref) >= 0;
                            }

                            var rowKey = normalizeKey(rowName || getRowName(row));
                            if (!rowKey) return false;
                            return rowKey === parsedRef.value
                                || rowKey.indexOf(parsedRef.value) >= 0
                                || parsedRef.value.indexOf(rowKey) >= 0;
                        };

                        var openFailReason = 'unknown';

                        var getRouteFingerprint = function() {
                            return normalizeKey((window.location.pathname || '') + '|' + (window.location.hash || ''));
                        };

                        var normalizeWhatsAppRow = function(node) {
                            if (!node) return null;
                            var row = node.closest('[role=""row""], [role=""listitem""], [data-testid=""cell-frame-container""]')
                                || node.closest('[data-testid*=""cell-frame-container""]')
                                || node;
                            return row || null;
                        };

                        var getClickableRowNode = function(row) {
                            if (!row) return null;
                            if (platform === 'whatsapp') {
                                var waRow = normalizeWhatsAppRow(row);
                                if (!waRow) return row;
                                var titleNode = waRow.querySelector('[data-testid*=""cell-frame-title""] span[title], [data-testid*=""cell-frame-title""] [title], span[title]');
                                if (titleNode && isVisible(titleNode)) return titleNode;
                                return waRow;
                            }
                            return row.querySelector('a[href], [role=""link""], button, [tabindex]') || row;
                        };

                        var isRowActive = function(row) {
                            if (!row) return false;
                            try {
                                var ariaSel = (row.getAttribute('aria-selected') || '').toLowerCase();
                                if (ariaSel === 'true') return true;

                                var dataSel = (row.getAttribute('data-selected') || '').toLowerCase();
                                if (dataSel === 'true') return true;

                                var cls = ((row.className || '') + '').toLowerCase();
                                if (cls.indexOf('active') >= 0 || cls.indexOf('selected') >= 0 || cls.indexOf('current') >= 0) return true;

                                if (row.querySelector('[aria-selected=""true""], .active, .selected, .is-active, .is-selected')) return true;
                                if (row.closest('[aria-selected=""true""], .active, .selected, .is-active, .is-selected')) return true;
                            } catch (_) {}
                            return false;
                        };

                        var hasActiveTargetRow = function(parsedRef, expectedName) {
                            var root = findChatRoot();
                            var rows = getRows(root);
                            if (!rows || rows.length === 0) return false;

                            for (var i = 0; i < rows.length; i++) {
                                if (!isVisible(rows[i])) continue;
                                var rowName = getRowName(rows[i]);
                                var refOk = !!(parsedRef && parsedRef.kind && rowMatchesTargetRef(rows[i], rowName, parsedRef));
                                var nameOk = !!(expectedName && isNameMatch(rowName, expectedName));
                                if ((refOk || nameOk) && isRowActive(rows[i])) return true;
                            }
                            return false;
                        };

                        var isWhatsAppSearchNode = function(el) {
                            if (!el) return true;
                            try {
                                var aria = (el.getAttribute('aria-label') || '').toLowerCase();
                                var place = (el.getAttribute('placeholder') || '').toLowerCase();
                                var testId = (el.getAttribute('data-testid') || '').toLowerCase();
                                if (aria.indexOf('search') >= 0 || aria.indexOf('搜索') >= 0) return true;
                                if (place.indexOf('search') >= 0 || place.indexOf('搜索') >= 0) return true;
                                if (testId.indexOf('search') >= 0) return true;
                                if (el.closest('#side, [data-testid=""chat-list-search""], [data-testid*=""search""]')) return true;
                            } catch (_) {}
                            return false;
                        };

                        var findWhatsAppEditor = function() {
                            if (platform !== 'whatsapp') return null;
                            var selectors = [
                                '#main [data-testid=""conversation-compose-box-input""] [contenteditable=""true""]',
                                '#main footer [contenteditable=""true""]',
                                '[data-testid=""conversation-panel-wrapper""] [data-testid=""conversation-compose-box-input""] [contenteditable=""true""]',
                                '[data-testid=""conversation-panel-wrapper""] footer [contenteditable=""true""]',
                                '[data-testid=""conversation-compose-box-input""] [contenteditable=""true""]',
                                'footer [contenteditable=""true""][data-tab]',
                                'footer [contenteditable=""true""]',
                                'footer textarea',
                                '[contenteditable=""true""][data-tab]'
                            ];

                            for (var si = 0; si < selectors.length; si++) {
                                var nodes = queryAllDeep(selectors[si]);
                                for (var ni = 0; ni < nodes.length; ni++) {
                                    var node = nodes[ni];
                                    if (!node || !node.isConnected) continue;
                                    if (isWhatsAppSearchNode(node)) continue;
                                    if (!isVisible(node)) continue;
                                    return node;
                                }
                            }
                            return null;
                        };

                        var getWhatsAppChatPanel = function() {
                            if (platform !== 'whatsapp') return null;
                            var directSelectors = [
                                '#main',
                                '[data-testid=""conversation-panel-wrapper""]',
                                '#app [data-testid=""conversation-panel-wrapper""]'
                            ];
                            for (var di = 0; di < directSelectors.length; di++) {
                                var direct = document.querySelector(directSelectors[di]);
                                if (direct) return direct;
                            }

                            var editor = findWhatsAppEditor();
                            if (editor) {
                                var fromEditor = editor.closest('#main, [data-testid=""conversation-panel-wrapper""], section, main, [role=""region""], [class*=""conversation""], div');
                                if (fromEditor) return fromEditor;
                            }

                            var compose = document.querySelector('[data-testid=""conversation-compose-box-input""]');
                            if (compose) {
                                var fromCompose = compose.closest('#main, [data-testid=""conversation-panel-wrapper""], section, main, [role=""region""], div');
                                if (fromCompose) return fromCompose;
                            }

                            var header = document.querySelector('[data-testid=""conversation-header""], [data-testid=""conversation-info-header""], #main header');
                            if (header) {
                                var fromHeader = header.closest('#main, [data-testid=""conversation-panel-wrapper""], section, main, [role=""region""], div');
                                if (fromHeader) return fromHeader;
                            }

                            return null;
                        };

                        var getWhatsAppFooter = function() {
                            if (platform !== 'whatsapp') return null;
                            var panel = getWhatsAppChatPanel();
                            if (panel && panel.querySelector) {
                                var inPanel = panel.querySelector('[data-testid=""conversation-compose-box-input""]')
                                    || panel.querySelector('footer');
                                if (inPanel) return inPanel;
                            }
                            var editor = findWhatsAppEditor();
                            if (editor) {
                                var editorHost = editor.closest('[data-testid=""conversation-compose-box-input""], footer');
                                if (editorHost) return editorHost;
                            }
                            return document.querySelector('#main [data-testid=""conversation-compose-box-input""]')
                                || document.querySelector('#main footer')
                                || document.querySelector('[data-testid=""conversation-compose-box-input""]');
                        };

                        var chatReadySelectors = platform === 'whatsapp'
                            ? [
                                '#main [data-testid=""conversation-compose-box-input""]',
                                '#main footer',
                                '[data-testid=""conversation-panel-wrapper""] [data-testid=""conversation-compose-box-input""]',
                                '[data-testid=""conversation-panel-wrapper""] footer'
                              ]
                            : (platform === 'telegram_a'
                                ? ['#editable-message-text', 'div.Composer [contenteditable=""true""]', 'div.Composer textarea', 'div.Composer']
                                : (platform === 'instagram'
                                    ? ['div[role=""textbox""][contenteditable=""true""]', '[contenteditable=""true""][aria-label]', '[contenteditable=""true""]']
                                    : ['#tr_tele_inputmessagediv-editor0', '#editable-message-text', '.input-message-input [contenteditable=""true""]', '.input-message-input textarea', '.input-message-container']));

                        var isChatReady = function() {
                            if (platform === 'whatsapp') {
                                var panel = getWhatsAppChatPanel();
                                var waEditor = findWhatsAppEditor();
                                if (waEditor && isVisible(waEditor)) return true;
                                if (!panel) return false;
                                var footer = getWhatsAppFooter();
                                if (footer && isVisible(footer)) return true;
                                var composeEditor = panel.querySelector('[data-testid=""conversation-compose-box-input""] [contenteditable=""true""]')
                                    || panel.querySelector('footer [contenteditable=""true""]');
                                if (composeEditor && isVisible(composeEditor)) return true;
                                var header = panel.querySelector('[data-testid=""conversation-header""], [data-testid=""conversation-info-header""], header');
                                if (header && isVisible(header)) return true;
                                var sendBtn = panel.querySelector('[data-testid=""compose-btn-send""], [data-testid=""send""], [data-icon=""send""]');
                                if (sendBtn && isVisible(sendBtn)) return true;
                                return false;
                            }
                            for (var i = 0; i < chatReadySelectors.length; i++) {
                                var el = document.querySelector(chatReadySelectors[i]);
                                if (!el) continue;
                                if (isVisible(el)) return true;
                                if (platform !== 'whatsapp') return true;
                            }
                            return false;
                        };

                        var activeTitleSelectors = platform === 'whatsapp'
                            ? [
                                '#main header span[title]',
                                '#main header h1',
                                '#main header [dir=""auto""]',
                                '[data-testid=""conversation-header""] [title]',
                                '[data-testid=""conversation-header""] [dir=""auto""]',
                                '[data-testid=""conversation-info-header-chat-title""]',
                                '[data-testid=""conversation-info-header""] [dir=""auto""]'
                              ]
                            : (platform === 'telegram_a'
                                ? ['#MiddleColumn div.chat-info-wrapper h3[class*=""fullName""]', '#MiddleColumn .chat-info-wrapper h3', '#MiddleColumn h3[class*=""fullName""]', '.chat-info-wrapper h3[class*=""fullName""]', '.chat-info-wrapper h3']
                                : ['#MiddleColumn .peer-title', '#MiddleColumn h3.peer-title', 'header .peer-title', '.chat-info .peer-title', '.middle-header h3', '.middle-header h4', 'h3.peer-title']);

                        var getActiveChatName = function() {
                            if (platform === 'whatsapp') {
                                var panel = getWhatsAppChatPanel();
                                var roots = [];
                                if (panel) roots.push(panel);
                                var wh = document.querySelector('[data-testid=""conversation-header""], [data-testid=""conversation-info-header""], #main header');
                                if (wh && roots.indexOf(wh) < 0) roots.push(wh);
                                roots.push(document);
                                for (var ri = 0; ri < roots.length; ri++) {
                                    var root = roots[ri];
                                    for (var wi = 0; wi < activeTitleSelectors.length; wi++) {
                                        var n = root.querySelector ? root.querySelector(activeTitleSelectors[wi]) : null;
                                        if (!n) continue;
                                        var t = normalize(n.getAttribute('title') || n.getAttribute('aria-label') || n.textContent);
                                        if (t) return t;
                                    }
                                }
                                return '';
                            }

                            for (var i = 0; i < activeTitleSelectors.length; i++) {
                                var node = document.querySelector(activeTitleSelectors[i]);
                                if (!node) continue;
                                var txt = normalize(node.getAttribute('title') || node.getAttribute('aria-label') || node.textContent);
                                if (txt) return txt;
                            }
                            return '';
                        };

                        var isNameMatch = function(actual, expected) {
                            var a = normalizeKey(actual);
                            var b = normalizeKey(expected);
                            if (!a || !b) return false;
                            if (a === b) return true;
                            return a.indexOf(b) >= 0;
                        };

                        var shortName = function(name) {
                            var n = normalize(name);
                            if (!n) return 'none';
                            if (n.length > 24) n = n.substring(0, 24);
                            return n.replace(/[:|]/g, '_');
                        };

                        var waitChatReady = async function(expectedName, maxMs, parsedRef, routeBefore, clickedRow) {
                            var rounds = Math.max(4, Math.floor((maxMs || 2800) / 140));
                            for (var i = 0; i < rounds; i++) {
                                var ready = isChatReady();
                                if (platform === 'telegram_a') {
                                    var activeName = getActiveChatName();
                                    if (isNameMatch(activeName, expectedName)) return true;
                                    if (ready && routeBefore) {
                                        var routeNow = getRouteFingerprint();
                                        if (routeNow && routeNow !== routeBefore) return true;
                                    }
                                    if (ready && hasActiveTargetRow(parsedRef, expectedName)) return true;
                                    if (ready && clickedRow && clickedRow.isConnected && isRowActive(clickedRow) && i >= 1) return true;
                                    if (ready && clickedRow && i >= Math.max(4, Math.floor(rounds * 0.4))) return true;
                                    if (ready && !expectedName) return true;
                                } else {
                                    var waActiveName = getActiveChatName();
                                    if (isNameMatch(waActiveName, expectedName)) return true;
                                    if (clickedRow && clickedRow.isConnected && isRowActive(clickedRow) && i >= 1) return true;
                                    if (ready && routeBefore) {
                                        var waRouteNow = getRouteFingerprint();
                                        if (waRouteNow && waRouteNow !== routeBefore) return true;
                                    }
                                    // 手动号码兜底：WhatsApp 标题可能显示联系人名而非号码
                                    if (expectedName && /^\d{5,}$/.test(expectedName) && ready && i >= 2) {
                                        if (routeBefore) {
                                            var waDigitRouteNow = getRouteFingerprint();
                                            if (waDigitRouteNow && waDigitRouteNow !== routeBefore) return true;
                                        }
                                        if (waActiveName && waActiveName.trim() && !isNameMatch(waActiveName, expectedName)) {
                                            // 聊天已打开但标题不是号码（显示为联系人姓名）→ 检查是否有 footer
                                            if (typeof getWhatsAppFooter === 'function' && getWhatsAppFooter()) return true;
                                        }
                                    }
                                    if (ready && hasActiveTargetRow(parsedRef, expectedName)) return true;
                                    if (ready && clickedRow && clickedRow.isConnected && isRowActive(clickedRow)) return true;
                                    // WhatsApp 某些版本拿不到标题文本，点击命中联系人后允许延迟兜底就绪
                                    if (ready && clickedRow && i >= Math.max(3, Math.floor(rounds * 0.35))) return true;
                                    if (ready && !expectedName) return true;
                                }
                                await sleep(140);
                            }
                            return false;
                        };

                        var openChatByRefCore = async function(refValue, fallbackName) {
                            if (platform !== 'telegram_a') return false;
                            await resetToNeutralState();

                            var parsedRef = parseTargetRef(refValue);
                            if (!parsedRef.kind || !parsedRef.value) {
                                openFailReason = 'ref_invalid';
                                return false;
                            }

                            var root = findChatRoot();
                            var openStartAt = Date.now();
                            var maxLookupMs = 8000;

                            var findScrollContainer = function() {
                                var sels = ['#LeftColumn .chatlist', '#chatlist-container', '#LeftColumn', '.chatlist', '[class*=""chat-list""]'];
                                for (var si = 0; si < sels.length; si++) {
                                    var el = document.querySelector(sels[si]);
                                    if (!el) continue;
                                    var scrollable = (el.scrollHeight || 0) > ((el.clientHeight || 0) + 8);
                                    if (scrollable) return el;
                                }
                                return null;
                            };

                            var scrollHost = findScrollContainer();
                            if (scrollHost) {
                                try {
                                    scrollHost.scrollTop = 0;
                                    scrollHost.dispatchEvent(new Event('scroll', { bubbles: true }));
                                    await sleep(120);
                                } catch (_) {}
                            }

                            for (var scan = 0; scan < 80; scan++) {
                                if ((Date.now() - openStartAt) > maxLookupMs) {
                                    openFailReason = 'ref_lookup_timeout';
                                    return false;
                                }

                                var rows = getRows(root);
                                if (rows && rows.length > 0) {
                                    var hit = null;
                                    for (var i = 0; i < rows.length; i++) {
                                        if (!isVisible(rows[i])) continue;
                                        var rowName = getRowName(rows[i]);
                                        if (rowMatchesTargetRef(rows[i], rowName, parsedRef)) {
                                            hit = rows[i];
                                            break;
                                        }
                                    }

                                    if (hit) {
                                        for (var openTry = 0; openTry < 2; openTry++) {
                                            var routeBefore = getRouteFingerprint();
                                            clickLikeUser(getClickableRowNode(hit));
                                            await sleep(240 + openTry * 180);
                                            var readyByRef = await waitChatReady(fallbackName, 3800, parsedRef, routeBefore, hit);
                                            if (readyByRef) {
                                                openFailReason = '';
                                                return true;
                                            }
                                        }
                                        openFailReason = 'ref_open_not_ready_' + shortName(getActiveChatName());
                                        return false;
                                    }
                                }

                                if (!scrollHost) break;
                                var prevTop = scrollHost.scrollTop || 0;
                                var step = Math.max(120, Math.floor((scrollHost.clientHeight || 300) * 0.72));
                                var nextTop = Math.min(prevTop + step, Math.max(0, (scrollHost.scrollHeight || 0) - (scrollHost.clientHeight || 0)));
                                if (nextTop <= prevTop + 1) break;
                                scrollHost.scrollTop = nextTop;
                                scrollHost.dispatchEvent(new Event('scroll', { bubbles: true }));
                                await sleep(120);
                            }

                            openFailReason = 'ref_no_match';
                            return false;
                        };

                        var openChatByNameCore = async function(name) {
                            await resetToNeutralState();
                            if (platform === 'whatsapp') {
                                var waListReady = await waitWhatsAppListReady(7000);
                                if (!waListReady) {
                                    openFailReason = 'wa_list_not_ready';
                                    return false;
                                }
                            }
                            var targetKey = normalizeKey(name);
                            var openStartAt = Date.now();
                            var maxLookupMs = platform === 'whatsapp' ? 12000 : 8000;
                            var findScrollContainer = function() {
                                if (platform === 'whatsapp') {
                                    var waSels = ['#pane-side [role=""grid""]', '#pane-side [role=""list""]', '#pane-side div[tabindex=""-1""]', '#pane-side', '#side'];
                                    var best = null;
                                    var bestOverflow = -1;
                                    for (var wi = 0; wi < waSels.length; wi++) {
                                        var nodes = queryAllDeep(waSels[wi]);
                                        for (var wj = 0; wj < nodes.length; wj++) {
                                            var el = nodes[wj];
                                            if (!el || !el.isConnected) continue;
                                            var overflow = Math.max(0, (el.scrollHeight || 0) - (el.clientHeight || 0));
                                            if (overflow > bestOverflow) {
                                                bestOverflow = overflow;
                                                best = el;
                                            }
                                        }
                                    }
                                    return best;
                                }
                                var sels = ['#LeftColumn .chatlist', '#chatlist-container', '#LeftColumn', '.chatlist', '[class*=""chat-list""]'];
                                for (var si = 0; si < sels.length; si++) {
                                    var host = document.querySelector(sels[si]);
                                    if (!host) continue;
                                    var scrollable = (host.scrollHeight || 0) > ((host.clientHeight || 0) + 8);
                                    if (scrollable) return host;
                                }
                                return null;
                            };

                            var scrollHost = findScrollContainer();
                            if (scrollHost) {
                                try {
                                    scrollHost.scrollTop = 0;
                                    scrollHost.dispatchEvent(new Event('scroll', { bubbles: true }));
                                    await sleep(140);
                                } catch (_) {}
                            }

                            var didResetToTop = false;
                            var attemptedRows = new Set();

                            for (var scan = 0; scan < 90; scan++) {
                                if ((Date.now() - openStartAt) > maxLookupMs) {
                                    openFailReason = 'lookup_timeout';
                                    return false;
                                }
                                var root = findChatRoot();
                                var rows = getRows(root);
                                if (!rows || rows.length === 0) {
                                    if (scan <= 2) {
                                        openFailReason = 'rows_empty';
                                    }
                                } else {
                                    var exact = null;
                                    var fuzzy = null;

                                    for (var i = 0; i < rows.length; i++) {
                                        var row = rows[i];
                                        if (!row) continue;
                                        var rowVisible = isVisible(row);
                                        if (!rowVisible) continue;
                                        var rowName = getRowName(row);
                                        if (!rowName) continue;
                                        var rowKey = normalizeKey(rowName);
                                        if (!rowKey) continue;

                                        if (rowKey === targetKey) {
                                            exact = row;
                                            break;
                                        }
                                        if (!fuzzy && (rowKey.indexOf(targetKey) >= 0 || targetKey.indexOf(rowKey) >= 0)) {
                                            fuzzy = row;
                                        }
                                    }

                                    var hit = exact || fuzzy;
                                    if (hit) {
                                        if (platform === 'whatsapp') {
                                            var waHit = normalizeWhatsAppRow(hit);
                                            if (waHit) hit = waHit;
                                            if (attemptedRows.has(hit)) {
                                                hit = null;
                                            } else {
                                                attemptedRows.add(hit);
                                            }
                                        }

                                        if (!hit) {
                                            // 当前命中的行已尝试过，继续扫描其它候选
                                        } else if (platform === 'whatsapp' && !isVisible(hit)) {
                                            try {
                                                hit.scrollIntoView({ block: 'center', inline: 'nearest' });
                                            } catch (_) {}
                                            await sleep(150);
                                        }

                                        if (hit) {
                                            var parsedNameRef = parseTargetRef('name:' + name);
                                            var openRounds = platform === 'whatsapp' ? 3 : 2;
                                            for (var openTry = 0; openTry < openRounds; openTry++) {
                                                var routeBefore = getRouteFingerprint();
                                                clickLikeUser(getClickableRowNode(hit));
                                                await sleep(240 + openTry * 180);
                                                if (platform === 'whatsapp' && hit.isConnected && isRowActive(hit)) {
                                                    openFailReason = '';
                                                    return true;
                                                }
                                                var readyByName = await waitChatReady(name, platform === 'whatsapp' ? 5200 : 3600, parsedNameRef, routeBefore, hit);
                                                if (readyByName) {
                                                    openFailReason = '';
                                                    return true;
                                                }
                                            }
                                            openFailReason = 'open_not_ready_' + shortName(getActiveChatName());
                                            if (platform !== 'whatsapp') {
                                                return false;
                                            }
                                        }
                                    }
                                }

                                if (!scrollHost) {
                                    if (platform === 'whatsapp') {
                                        await sleep(150);
                                        continue;
                                    }
                                    break;
                                }

                                var prevTop = scrollHost.scrollTop || 0;
                                var step = platform === 'whatsapp'
                                    ? Math.max(180, Math.floor((scrollHost.clientHeight || 340) * 0.82))
                                    : Math.max(120, Math.floor((scrollHost.clientHeight || 300) * 0.72));
                                var nextTop = Math.min(prevTop + step, Math.max(0, (scrollHost.scrollHeight || 0) - (scrollHost.clientHeight || 0)));
                                if (nextTop <= prevTop + 1) {
                                    if (platform === 'whatsapp' && !didResetToTop) {
                                        didResetToTop = true;
                                        try {
                                            scrollHost.scrollTop = 0;
                                            scrollHost.dispatchEvent(new Event('scroll', { bubbles: true }));
                                        } catch (_) {}
                                        await sleep(140);
                                        continue;
                                    }
                                    break;
                                }
                                scrollHost.scrollTop = nextTop;
                                scrollHost.dispatchEvent(new Event('scroll', { bubbles: true }));
                                await sleep(platform === 'whatsapp' ? 160 : 120);
                            }

                            openFailReason = 'name_no_match';
                            return false;
                        };

                        var setInputText = async function(el, text) {
                            if (!el) return false;
                            var val = text || '';
                            el.focus();
                            var tag = (el.tagName || '').toUpperCase();
                            if (tag === 'INPUT' || tag === 'TEXTAREA') {
                                try {
                                    var proto = tag === 'TEXTAREA'
                                        ? (window.HTMLTextAreaElement && window.HTMLTextAreaElement.prototype)
                                        : (window.HTMLInputElement && window.HTMLInputElement.prototype);
                                    var desc = proto ? Object.getOwnPropertyDescriptor(proto, 'value') : null;
                                    if (desc && typeof desc.set === 'function') {
                                        desc.set.call(el, val);
                                    } else {
                                        el.value = val;
                                    }
                                } catch (_) {
                                    try { el.value = val; } catch (_) {}
                                }
                                try {
                                    if (typeof el.setSelectionRange === 'function') {
                                        el.setSelectionRange(val.length, val.length);
                                    }
                                } catch (_) {}
                                try {
                                    el.dispatchEvent(new InputEvent('input', {
                                        bubbles: true,
                                        cancelable: true,
                                        data: val,
                                        inputType: 'insertText'
                                    }));
                                } catch (_) {
                                    el.dispatchEvent(new Event('input', { bubbles: true }));
                                }
                                el.dispatchEvent(new Event('change', { bubbles: true }));
                                try {
                                    el.dispatchEvent(new KeyboardEvent('keydown', {
                                        key: 'End',
                                        code: 'End',
                                        bubbles: true,
                                        cancelable: true
                                    }));
                                    el.dispatchEvent(new KeyboardEvent('keyup', {
                                        key: 'End',
                                        code: 'End',
                                        bubbles: true,
                                        cancelable: true
                                    }));
                                } catch (_) {}
                                return true;
                            }

                            // ---- contenteditable: 使用 paste 模拟 ----
                            // WhatsApp/Telegram 的 React 框架对 execCommand('insertText') 会重复处理，
                            // 导致文字翻倍。用 clipboard paste 模拟可以正确交互。
                            try { document.execCommand('selectAll', false, null); } catch (_) {}
                            try { document.execCommand('delete', false, null); } catch (_) {}

                            var pasted = false;
                            try {
                                var dt = new DataTransfer();
                                dt.setData('text/plain', val);
                                var pe = new ClipboardEvent('paste', {
                                    bubbles: true,
                                    cancelable: true,
                                    clipboardData: dt
                                });
                                el.dispatchEvent(pe);
                                await sleep(80);
                                var afterPaste = normalize(el.innerText || el.textContent || '');
                                if (afterPaste === normalize(val)) {
                                    pasted = true;
                                }
                            } catch (_) {}

                            if (!pasted) {
                                // 兜底1: execCommand('insertText')
                                try { document.execCommand('selectAll', false, null); } catch (_) {}
                                try { document.execCommand('delete', false, null); } catch (_) {}
                                try { document.execCommand('insertText', false, val); } catch (_) {}
                                await sleep(60);
                                var afterExec = normalize(el.innerText || el.textContent || '');
                                if (afterExec !== normalize(val)) {
                                    // 兜底2: textContent 直接赋值 + InputEvent
                                    el.textContent = val;
                                    try {
                                        el.dispatchEvent(new InputEvent('input', { bubbles: true, data: val, inputType: 'insertText' }));
                                    } catch (_) {
                                        el.dispatchEvent(new Event('input', { bubbles: true }));
                                    }
                                }
                            }
                            return true;
                        };

                        var typeSearchText = async function(el, text) {
                            if (!el) return false;
                            el.focus();
                            var tag = ((el.tagName || '') + '').toUpperCase();
                            var isTextInput = tag === 'INPUT' || tag === 'TEXTAREA';
                            if (isTextInput) {
                                try {
                                    var nativeSetter = Object.getOwnPropertyDescriptor(
                                        tag === 'TEXTAREA' ? HTMLTextAreaElement.prototype : HTMLInputElement.prototype,
                                        'value');
                                    if (nativeSetter && nativeSetter.set) {
                                        nativeSetter.set.call(el, '');
                                    } else {
                                        el.value = '';
                                    }
                                    el.dispatchEvent(new Event('input', { bubbles: true }));
                                } catch (_) { try { el.value = ''; } catch (_) {} }
                                await sleep(50);

                                var nSet = null;
                                try {
                                    nSet = Object.getOwnPropertyDescriptor(
                                        tag === 'TEXTAREA' ? HTMLTextAreaElement.prototype : HTMLInputElement.prototype,
                                        'value');
                                } catch (_) {}

                                for (var ci = 0; ci < text.length; ci++) {
                                    var ch = text[ci];
                                    el.dispatchEvent(new KeyboardEvent('keydown', {
                                        key: ch, code: 'Key' + ch.toUpperCase(),
                                        bubbles: true, cancelable: true
                                    }));
                                    var partial = text.substring(0, ci + 1);
                                    if (nSet && nSet.set) {
                                        nSet.set.call(el, partial);
                                    } else {
                                        el.value = partial;
                                    }
                                    el.dispatchEvent(new InputEvent('input', {
                                        bubbles: true, data: ch, inputType: 'insertText'
                                    }));
                                    el.dispatchEvent(new KeyboardEvent('keyup', {
                                        key: ch, code: 'Key' + ch.toUpperCase(),
                                        bubbles: true, cancelable: true
                                    }));
                                    if (ci % 3 === 2) await sleep(10);
                                }
                                return true;
                            }

                            try {
                                if (el.isContentEditable || normalizeKey(el.getAttribute('contenteditable') || '') !== 'false') {
                                    el.textContent = '';
                                    el.dispatchEvent(new Event('input', { bubbles: true }));
                                    await sleep(50);
                                    var typed = '';
                                    for (var cci = 0; cci < text.length; cci++) {
                                        var cch = text[cci];
                                        el.dispatchEvent(new KeyboardEvent('keydown', {
                                            key: cch, code: 'Key' + cch.toUpperCase(),
                                            bubbles: true, cancelable: true
                                        }));
                                        typed += cch;
                                        el.textContent = typed;
                                        try {
                                            el.dispatchEvent(new InputEvent('input', {
                                                bubbles: true, data: cch, inputType: 'insertText'
                                            }));
                                        } catch (_) {
                                            el.dispatchEvent(new Event('input', { bubbles: true }));
                                        }
                                        el.dispatchEvent(new KeyboardEvent('keyup', {
                                            key: cch, code: 'Key' + cch.toUpperCase(),
                                            bubbles: true, cancelable: true
                                        }));
                                        if (cci % 3 === 2) await sleep(10);
                                    }
                                    return true;
                                }
                            } catch (_) {}
                            return true;
                        };

                        var getEditorTextValue = function(el) {
                            if (!el) return '';
                            try {
                                var tag = (el.tagName || '').toUpperCase();
                                if (tag === 'INPUT' || tag === 'TEXTAREA') {
                                    return ((el.value || '') + '').trim();
                                }
                                return ((el.innerText || el.textContent || '') + '').trim();
                            } catch (_) {
                                return '';
                            }
                        };

                        var searchSelectors = platform === 'whatsapp'
                            ? [
                                '#side input[aria-label*=""姓名或电话号码""]',
                                '#side input[placeholder*=""姓名或电话号码""]',
                                '#pane-side input[aria-label*=""姓名或电话号码""]',
                                '#pane-side input[placeholder*=""姓名或电话号码""]',
                                '#side input[aria-label*=""name or phone number""]',
                                '#side input[placeholder*=""name or phone number""]',
                                '#pane-side input[aria-label*=""name or phone number""]',
                                '#pane-side input[placeholder*=""name or phone number""]',
                                '#side input[aria-label*=""phone number""]',
                                '#side input[placeholder*=""phone number""]',
                                '#pane-side input[aria-label*=""phone number""]',
                                '#pane-side input[placeholder*=""phone number""]',
                                '[data-testid=""chat-list-search""] input[type=""search""]',
                                '[data-testid=""chat-list-search""] input[type=""text""]',
                                '[data-testid=""chat-list-search""] input',
                                '[data-testid=""chat-list-search""] [contenteditable=""true""]',
                                '#side [data-testid*=""search""] input[type=""search""]',
                                '#side [data-testid*=""search""] input[type=""text""]',
                                '#side [data-testid*=""search""] [contenteditable=""true""]',
                                '#side input[type=""search""]',
                                '#side input[type=""text""]',
                                '#side input[role=""combobox""]',
                                '#side [role=""search""] input',
                                '[role=""textbox""][contenteditable=""true""]',
                                '#side [contenteditable=""true""]',
                                '#side [title*=""Search""]',
                                '#side [title*=""search""]',
                                '#side [title*=""搜索""]',
                                'input[type=""search""][aria-label*=""Search""]',
                                'input[type=""text""][aria-label*=""Search""]',
                                'input[type=""search""][aria-label*=""搜索""]',
                                'input[type=""text""][aria-label*=""搜索""]'
                              ]
                            : [
                                'input[type=""search""]',
                                'input[type=""text""][placeholder*=""earch""]',
                                'input[type=""text""][placeholder*=""索""]',
                                '#telegram-search-input',
                                '.input-search input',
                                '.SearchInput input',
                                '#LeftColumn input[type=""text""]',
                                '[contenteditable=""true""][aria-label*=""earch""]',
                                '[contenteditable=""true""][aria-label*=""索""]',
                                '[contenteditable=""true""][placeholder*=""earch""]',
                                '[contenteditable=""true""][placeholder*=""索""]'
                              ];

                        var findSearchBox = function() {
                            for (var i = 0; i < searchSelectors.length; i++) {
                                var list = queryAllDeep(searchSelectors[i]);
                                for (var j = 0; j < list.length; j++) {
                                    var el = list[j];
                                    if (!el || !isVisible(el)) continue;
                                    var tag = (el.tagName || '').toUpperCase();
                                    if (tag !== 'INPUT' && tag !== 'TEXTAREA' && !el.isContentEditable) continue;
                                    if (platform === 'whatsapp') {
                                        var inSide = !!el.closest('#side, #pane-side, [data-testid=""chat-list-search""], [data-testid*=""search""]');
                                        var inMain = !!el.closest('#main, [data-testid=""conversation-panel-wrapper""]');
                                        if (inSide && !inMain) {
                                            return el;
                                        }
                                    }
                                    if (tag !== 'INPUT' && tag !== 'TEXTAREA' && !isSearchEditor(el)) continue;
                                    return el;
                                }
                            }
                            return null;
                        };

                        var ensureTelegramSearchBox = async function() {
                            if (platform !== 'telegram_a') return findSearchBox();

                            var leftCol = document.querySelector('#LeftColumn') || document.querySelector('.LeftColumn') || document;
                            var tryFind = function() {
                                var box = findSearchBox();
                                if (!box) return null;
                                if (leftCol && leftCol !== document && !leftCol.contains(box)) return null;
                                return box;
                            };

                            var box = tryFind();
                            if (box) return box;

                            var triggerSelectors = [
                                '#LeftColumn .SearchInput',
                                '#LeftColumn .SearchInput input',
                                '#LeftColumn input[type=""text""]',
                                '#LeftColumn [class*=""search""] input',
                                '#LeftColumn [class*=""search""]',
                                '.LeftColumn .SearchInput',
                                '.LeftColumn input[type=""text""]'
                            ];

                            for (var ti = 0; ti < triggerSelectors.length; ti++) {
                                var trigger = document.querySelector(triggerSelectors[ti]);
                                if (!trigger || !isVisible(trigger)) continue;
                                clickLikeUser(trigger);
                                await sleep(180);
                                box = tryFind();
                                if (box) return box;
                            }

                            var backSelectors = [
                                '#LeftColumn button[aria-label*=""Back""]',
                                '#LeftColumn [role=""button""][aria-label*=""Back""]',
                                '#LeftColumn button[title*=""Back""]',
                                '#LeftColumn [class*=""back""]',
                                '.LeftColumn button[aria-label*=""Back""]'
                            ];

                            for (var bi = 0; bi < backSelectors.length; bi++) {
                                var backBtn = document.querySelector(backSelectors[bi]);
                                if (!backBtn || !isVisible(backBtn)) continue;
                                clickLikeUser(backBtn);
                                await sleep(220);
                                box = tryFind();
                                if (box) return box;
                            }

                            return tryFind();
                        };

                        var normalizeTelegramUsername = function(raw) {
                            var normalized = normalize(raw || '');
                            if (!normalized) return '';
                            normalized = normalized.replace(/^@+/, '');
                            return normalizeKey(normalized);
                        };

                        var rowHasExactTelegramUsername = function(row, username) {
                            if (!row || platform !== 'telegram_a') return false;
                            var wanted = normalizeTelegramUsername(username);
                            if (!wanted) return false;

                            var containsExactToken = function(source) {
                                var text = normalizeKey(source || '');
                                if (!text) return false;
                                var escaped = wanted.replace(/[.*+?^${}()|[\]\\]/g, '\\$&');
                                var re = new RegExp('(^|[^a-z0-9_])@?' + escaped + '([^a-z0-9_]|$)', 'i');
                                return re.test(text);
                            };

                            var matchUsernameToken = function(source) {
                                var text = source || '';
                                var re = /@([A-Za-z0-9_]{3,32})/g;
                                var match = null;
                                while ((match = re.exec(text)) !== null) {
                                    if (normalizeTelegramUsername(match[1]) === wanted) {
                                        return true;
                                    }
                                }
                                return false;
                            };

                            var directValues = [
                                row.getAttribute('data-peer-username'),
                                row.getAttribute('data-username'),
                                getRowName(row),
                                getRowRef(row, getRowName(row)),
                                getRowHref(row),
                                row.textContent || ''
                            ];

                            for (var di = 0; di < directValues.length; di++) {
                                var val = normalize(directValues[di] || '');
                                if (!val) continue;
                                var normalizedVal = normalizeTelegramUsername(val);
                                if (normalizedVal === wanted) return true;
                                if (normalizeKey(val) === '@' + wanted) return true;
                                if (matchUsernameToken(val)) return true;
                                if (containsExactToken(val)) return true;
                            }

                            try {
                                var childNodes = row.querySelectorAll('[data-peer-username], [data-username], [href]');
                                for (var ci = 0; ci < childNodes.length; ci++) {
                                    var child = childNodes[ci];
                                    if (!child) continue;
                                    var attrValues = [
                                        child.getAttribute('data-peer-username'),
                                        child.getAttribute('data-username'),
                                        child.getAttribute('href'),
                                        child.textContent || ''
                                    ];
                                    for (var ai = 0; ai < attrValues.length; ai++) {
                                        var attrVal = normalize(attrValues[ai] || '');
                                        if (!attrVal) continue;
                                        if (normalizeTelegramUsername(attrVal) === wanted) return true;
                                        if (matchUsernameToken(attrVal)) return true;
                                        if (containsExactToken(attrVal)) return true;
                                    }
                                }
                            } catch (_) {}

                            return false;
                        };

                        var clearInputElement = async function(el, blurAfter) {
                            if (!el) return false;
                            try { el.focus(); } catch (_) {}
                            await sleep(50);
                            var before = getEditorTextValue(el);
                            if (before) {
                                await setInputText(el, '');
                                await sleep(80);
                            }
                            if (blurAfter) {
                                try { el.blur(); } catch (_) {}
                            }
                            return true;
                        };

                        var resetToNeutralState = async function() {
                            try {
                                var searchBox = null;
                                if (platform === 'whatsapp' && typeof ensureWhatsAppSearchBox === 'function') {
                                    searchBox = await ensureWhatsAppSearchBox();
                                } else if (platform === 'telegram_a') {
                                    searchBox = await ensureTelegramSearchBox();
                                } else {
                                    searchBox = findSearchBox();
                                }
                                if (searchBox) {
                                    await clearInputElement(searchBox, true);
                                }
                            } catch (_) {}

                            try {
                                var editor = findEditor();
                                if (editor && !isSearchEditor(editor)) {
                                    await clearInputElement(editor, false);
                                }
                            } catch (_) {}

                            return true;
                        };

                        var findTelegramExactSearchResult = function(username) {
                            if (platform !== 'telegram_a') return null;
                            var wanted = normalizeTelegramUsername(username);
                            if (!wanted) return null;

                            var leftCol = document.querySelector('#LeftColumn') || document.querySelector('.LeftColumn') || document;
                            var pickTelegramSearchRow = function(node) {
                                if (!node || !node.isConnected) return null;
                                var current = node.nodeType === 1 ? node : node.parentElement;
                                for (var depth = 0; depth < 10 && current && current !== leftCol && current !== document.body; depth++) {
                                    if (isVisible(current)) {
                                        var bag = normalizeKey(
                                            ((current.className || '') + ' ')
                                            + (current.getAttribute('role') || '') + ' '
                                            + (current.getAttribute('href') || '') + ' '
                                            + (current.getAttribute('data-peer-id') || '') + ' '
                                            + (current.getAttribute('data-dialog-id') || '')
                                        );
                                        var rect = null;
                                        try { rect = current.getBoundingClientRect(); } catch (_) { rect = null; }
                                        var sizeable = !!(rect && rect.width >= 80 && rect.height >= 22);
                                        if (sizeable && (
                                            bag.indexOf('listitem') >= 0
                                            || bag.indexOf('button') >= 0
                                            || bag.indexOf('link') >= 0
                                            || bag.indexOf('/a/#') >= 0
                                            || current.hasAttribute('data-peer-id')
                                            || current.hasAttribute('data-dialog-id')
                                            || current.tagName === 'A'
                                        )) {
                                            return current;
                                        }
                                    }
                                    current = current.parentElement;
                                }
                                return node.nodeType === 1 && isVisible(node) ? node : null;
                            };

                            var resultRowSelectors = [
                                '#LeftColumn .ListItem',
                                '#LeftColumn [class*=""ListItem""]',
                                '#LeftColumn .Chat',
                                '#LeftColumn [class*=""chat-item""]',
                                '#LeftColumn [class*=""search-result""]',
                                '#LeftColumn [data-peer-id]',
                                '#LeftColumn [data-dialog-id]',
                                '#LeftColumn a[href]'
                            ];

                            var seen = new Set();
                            var candidates = [];
                            for (var si = 0; si < resultRowSelectors.length; si++) {
                                var nodes = queryAllDeep(resultRowSelectors[si], leftCol);
                                for (var ni = 0; ni < nodes.length; ni++) {
                                    var node = nodes[ni];
                                    if (!node || seen.has(node) || !isVisible(node)) continue;
                                    seen.add(node);
                                    candidates.push(node);
                                }
                            }

                            for (var ci = 0; ci < candidates.length; ci++) {
                                if (rowHasExactTelegramUsername(candidates[ci], wanted)) {
                                    return pickTelegramSearchRow(candidates[ci]) || candidates[ci];
                                }
                            }

                            try {
                                var exactNodes = queryAllDeep('#LeftColumn span, #LeftColumn div, #LeftColumn a', leftCol);
                                for (var ei = 0; ei < exactNodes.length; ei++) {
                                    var textNode = exactNodes[ei];
                                    if (!textNode || !isVisible(textNode)) continue;
                                    var txt = normalize(textNode.textContent || '');
                                    if (!txt) continue;
                                    if (normalizeTelegramUsername(txt) !== wanted && normalizeKey(txt) !== '@' + wanted) continue;
                                    var row = pickTelegramSearchRow(textNode)
                                        || textNode.closest('.ListItem, .Chat, .search-result, [class*=""ListItem""], [class*=""chat-item""], a[href], button, [role=""button""], [data-peer-id], [data-dialog-id]');
                                    if (row && isVisible(row)) {
                                        return row;
                                    }
                                }
                            } catch (_) {}

                            return null;
                        };

                        var findWhatsAppExactPhoneSearchResult = function(phoneDigits) {
                            if (platform !== 'whatsapp') return null;
                            var wanted = (phoneDigits || '').replace(/[^0-9]/g, '');
                            if (!wanted || wanted.length < 5) return null;

                            var sideRoot = document.querySelector('#side') || document.querySelector('#pane-side') || document;
                            var candidateSelectors = [
                                '#side [role=""button""]',
                                '#side button',
                                '#side [role=""listitem""]',
                                '#side [role=""row""]',
                                '#side [data-testid*=""cell""]',
                                '#side [data-testid*=""list""] > div',
                                '#pane-side [role=""button""]',
                                '#pane-side button',
                                '#pane-side [role=""listitem""]',
                                '#pane-side [role=""row""]',
                                '#pane-side [data-testid*=""cell""]',
                                '#pane-side [data-testid*=""list""] > div'
                            ];

                            var seen = new Set();
                            var best = null;
                            var bestScore = -1;
                            for (var si = 0; si < candidateSelectors.length; si++) {
                                var nodes = queryAllDeep(candidateSelectors[si], sideRoot);
                                for (var ni = 0; ni < nodes.length; ni++) {
                                    var node = nodes[ni];
                                    if (!node || seen.has(node) || !node.isConnected || !isVisible(node)) continue;
                                    seen.add(node);

                                    var text = normalize(node.textContent || '');
                                    if (!text) continue;
                                    var digits = text.replace(/[^0-9]/g, '');
                                    if (!digits) continue;

                                    var score = -1;
                                    if (digits === wanted) {
                                        score = 100;
                                    } else {
                                        var escapedWanted = wanted.replace(/[.*+?^${}()|[\]\\]/g, '\\$&');
                                        var textWithSpaces = ' ' + text.replace(/\s+/g, ' ') + ' ';
                                        var re = new RegExp('[^0-9]' + escapedWanted + '[^0-9]');
                                        if (re.test(textWithSpaces)) {
                                            score = 80;
                                        }
                                    }

                                    if (score > bestScore) {
                                        var clickable = node.closest('[role=""button""], button, [role=""listitem""], [role=""row""], [data-testid*=""cell-frame-container""]')
                                            || node;
                                        best = clickable;
                                        bestScore = score;
                                    }
                                }
                            }

                            return bestScore >= 80 ? best : null;
                        };

                        var findWhatsAppFirstSearchResult = function() {
                            if (platform !== 'whatsapp') return null;
                            var sideRoot = document.querySelector('#side') || document.querySelector('#pane-side') || document;
                            var candidateSelectors = [
                                '#side [role=""button""]',
                                '#side button',
                                '#side [role=""listitem""]',
                                '#side [role=""row""]',
                                '#side [data-testid*=""cell""]',
                                '#side [data-testid*=""list""] > div',
                                '#pane-side [role=""button""]',
                                '#pane-side button',
                                '#pane-side [role=""listitem""]',
                                '#pane-side [role=""row""]',
                                '#pane-side [data-testid*=""cell""]',
                                '#pane-side [data-testid*=""list""] > div'
                            ];

                            var skipTexts = [
                                '不在你的联系人中',
                                'not in your contacts',
                                'invite to whatsapp',
                                '邀请加入 whatsapp',
                                '没有结果',
                                'no results',
                                '新建群组',
                                'new group',
                                '添加联系人',
                                'add contact',
                                '新建社群',
                                'new community',
                                '开始创建',
                                '查看示例社群'
                            ];

                            var seen = new Set();
                            for (var si = 0; si < candidateSelectors.length; si++) {
                                var nodes = queryAllDeep(candidateSelectors[si], sideRoot);
                                for (var ni = 0; ni < nodes.length; ni++) {
                                    var node = nodes[ni];
                                    if (!node || seen.has(node) || !node.isConnected || !isVisible(node)) continue;
                                    seen.add(node);
                                    var text = normalize(node.textContent || '');
                                    if (!text) continue;

                                    var lowered = normalizeKey(text);
                                    var blocked = false;
                                    for (var bi = 0; bi < skipTexts.length; bi++) {
                                        if (lowered.indexOf(skipTexts[bi]) >= 0) {
                                            blocked = true;
                                            break;
                                        }
                                    }
                                    if (blocked) continue;

                                    var digits = text.replace(/[^0-9]/g, '');
                                    if (!digits) continue;

                                    var clickable = node.closest('[role=""button""], button, [role=""listitem""], [role=""row""], [data-testid*=""cell-frame-container""]')
                                        || node;
                                    if (clickable && isVisible(clickable)) {
                                        return clickable;
                                    }
                                }
                            }

                            return null;
                        };

                        var openChatBySearchCore = async function(name, exactMatch) {
                            await resetToNeutralState();
                            if (platform === 'whatsapp') {
                                await waitWhatsAppListReady(6000);
                            }
                            var exactWhatsAppPhoneDigits = exactMatch && platform === 'whatsapp'
                                ? (name || '').replace(/[^0-9]/g, '')
                                : '';
                            var box = platform === 'whatsapp'
                                ? (exactWhatsAppPhoneDigits
                                    ? (typeof ensureWhatsAppNewChatSearchBox === 'function'
                                        ? await ensureWhatsAppNewChatSearchBox()
                                        : null)
                                    : await ensureWhatsAppSearchBox())
                                : (platform === 'telegram_a' ? await ensureTelegramSearchBox() : findSearchBox());
                            if (!box && platform === 'whatsapp' && !exactWhatsAppPhoneDigits) {
                                var looseOpened = await openWhatsAppByLooseText(name);
                                if (looseOpened) {
                                    openFailReason = '';
                                    return true;
                                }
                                await sleep(220);
                                box = await ensureWhatsAppSearchBox();
                            }


                            if (!box) {
                                var missingRows = getRows(findChatRoot());
                                if (exactWhatsAppPhoneDigits) {
                                    if (!openFailReason || openFailReason === 'unknown') {
                                        openFailReason = 'wa_new_chat_missing_rows_' + (missingRows ? missingRows.length : 0) + '_debug_' + (typeof waNewChatDebug !== 'undefined' ? waNewChatDebug : 'none');
                                    }
                                } else {
                                    openFailReason = 'search_box_missing_rows_' + (missingRows ? missingRows.length : 0);
                                }
                                return false;
                            }
                            var targetKey = normalizeKey(name);
                            var targetDigits = (name || '').replace(/[^0-9]/g, '');
                            var searchValueMatches = function(el, expectedText, expectedDigits) {
                                if (!el) return false;
                                var current = normalize(getEditorTextValue(el) || '');
                                var currentKey = normalizeKey(current);
                                var currentDigits = (current || '').replace(/[^0-9]/g, '');
                                if (expectedDigits && currentDigits === expectedDigits) return true;
                                if (expectedText && currentKey === normalizeKey(expectedText)) return true;
                                return false;
                            };
                            var exactTelegramUsername = exactMatch && platform === 'telegram_a'
                                ? normalizeTelegramUsername(name)
                                : '';
                            if (platform === 'telegram_a') {
                                try { box.focus(); } catch (_) {}
                                await sleep(100);
                                await setInputText(box, '');
                                await sleep(140);
                            }
                            if (exactWhatsAppPhoneDigits) {
                                var inputApplied = false;
                                var waSearchText = exactWhatsAppPhoneDigits;
                                for (var inputTry = 0; inputTry < 3 && !inputApplied; inputTry++) {
                                    try { box.focus(); } catch (_) {}
                                    await sleep(60);
                                    try {
                                        if (typeof box.select === 'function') box.select();
                                    } catch (_) {}
                                    await typeSearchText(box, '');
                                    await sleep(90);
                                    try { clickLikeUser(box); } catch (_) {}
                                    await sleep(60);
                                    await typeSearchText(box, waSearchText);
                                    await sleep(240 + inputTry * 120);
                                    inputApplied = searchValueMatches(box, waSearchText, exactWhatsAppPhoneDigits);
                                    if (!inputApplied) {
                                        try {
                                            box.dispatchEvent(new Event('change', { bubbles: true }));
                                            box.dispatchEvent(new KeyboardEvent('keydown', {
                                                key: 'End',
                                                code: 'End',
                                                bubbles: true,
                                                cancelable: true
                                            }));
                                            box.dispatchEvent(new KeyboardEvent('keyup', {
                                                key: 'End',
                                                code: 'End',
                                                bubbles: true,
                                                cancelable: true
                                            }));
                                        } catch (_) {}
                                        await sleep(120);
                                    }
                                }
                                if (!inputApplied) {
                                    openFailReason = 'wa_new_chat_input_not_applied';
                                    return false;
                                }
                            } else if (platform === 'telegram_a') {
                                await typeSearchText(box, name);
                            } else {
                                await setInputText(box, name);
                            }

                            var hit = null;
                            var rows = [];
                            var maxSearchProbes = exactWhatsAppPhoneDigits
                                ? 10
                                : (platform === 'telegram_a' ? 14 : 6);
                            for (var searchProbe = 0; searchProbe < maxSearchProbes && !hit; searchProbe++) {
                                await sleep(exactWhatsAppPhoneDigits ? 200 : (platform === 'telegram_a' ? 220 : 140));

                                var root = findChatRoot();
                                rows = getRows(root);
                                if ((!rows || rows.length === 0) && searchProbe <= 1) {
                                    ['keydown', 'keypress', 'keyup'].forEach(function(tp) {
                                        box.dispatchEvent(new KeyboardEvent(tp, {
                                            key: 'Enter',
                                            code: 'Enter',
                                            which: 13,
                                            keyCode: 13,
                                            bubbles: true,
                                            cancelable: true
                                        }));
                                    });
                                    await sleep(platform === 'telegram_a' ? 260 : 180);
                                    rows = getRows(root);
                                }

                                if (!rows || rows.length === 0) {
                                    continue;
                                }

                                var exact = null;
                                var fuzzy = null;
                                if (exactTelegramUsername) {
                                    exact = findTelegramExactSearchResult(exactTelegramUsername);
                                    if (exact) {
                                        hit = exact;
                                        break;
                                    }
                                }
                                if (exactWhatsAppPhoneDigits) {
                                    exact = findWhatsAppExactPhoneSearchResult(exactWhatsAppPhoneDigits) || findWhatsAppFirstSearchResult();
                                    if (exact) {
                                        hit = exact;
                                        break;
                                    }
                                }
                                for (var i = 0; i < rows.length; i++) {
                                    if (!isVisible(rows[i])) continue;
                                    var rowKey = normalizeKey(getRowName(rows[i]));
                                    var rowDigits = (getRowName(rows[i]) || '').replace(/[^0-9]/g, '');
                                    if (exactTelegramUsername) {
                                        if (rowHasExactTelegramUsername(rows[i], exactTelegramUsername)) {
                                            exact = rows[i];
                                            break;
                                        }
                                        continue;
                                    }
                                    if (exactWhatsAppPhoneDigits) {
                                        if (rowDigits && rowDigits === exactWhatsAppPhoneDigits) {
                                            exact = rows[i];
                                            break;
                                        }

                                        var exactFullDigits = ((rows[i].textContent || '') + '').replace(/[^0-9]/g, '');
                                        if (exactFullDigits && exactFullDigits === exactWhatsAppPhoneDigits) {
                                            exact = rows[i];
                                            break;
                                        }

                                        var exactRowRef = getRowRef(rows[i], rowKey);
                                        var exactRefDigits = exactRowRef ? exactRowRef.replace(/[^0-9]/g, '') : '';
                                        if (exactRefDigits && exactRefDigits === exactWhatsAppPhoneDigits) {
                                            exact = rows[i];
                                            break;
                                        }

                                        continue;
                                    }
                                    if (rowKey && rowKey === targetKey) {
                                        exact = rows[i];
                                        break;
                                    }
                                    if (targetDigits && targetDigits.length >= 5 && rowDigits && rowDigits.length >= 5
                                        && (rowDigits.indexOf(targetDigits) >= 0 || targetDigits.indexOf(rowDigits) >= 0)) {
                                        exact = rows[i];
                                        break;
                                    }
                                    if (rowKey && !fuzzy && (rowKey.indexOf(targetKey) >= 0 || targetKey.indexOf(rowKey) >= 0)) {
                                        fuzzy = rows[i];
                                    }
                                    if (!fuzzy) {
                                        var fullText = normalizeKey((rows[i].textContent || ''));
                                        if (fullText.indexOf(targetKey) >= 0) {
                                            fuzzy = rows[i];
                                        }
                                        if (!fuzzy && targetDigits && targetDigits.length >= 5) {
                                            var fullDigits = ((rows[i].textContent || '') + '').replace(/[^0-9]/g, '');
                                            if (fullDigits && (fullDigits.indexOf(targetDigits) >= 0 || targetDigits.indexOf(fullDigits) >= 0)) {
                                                fuzzy = rows[i];
                                            }
                                        }
                                    }
                                    if (!fuzzy) {
                                        var rowRef = getRowRef(rows[i], rowKey);
                                        if (rowRef && normalizeKey(rowRef).indexOf(targetKey) >= 0) {
                                            fuzzy = rows[i];
                                        }
                                        if (!fuzzy && rowRef && targetDigits && targetDigits.length >= 5) {
                                            var refDigits = rowRef.replace(/[^0-9]/g, '');
                                            if (refDigits && (refDigits.indexOf(targetDigits) >= 0 || targetDigits.indexOf(refDigits) >= 0)) {
                                                fuzzy = rows[i];
                                            }
                                        }
                                    }
                                }

                                hit = exact || fuzzy;
                            }

                            if (!rows || rows.length === 0) {
                                openFailReason = 'search_rows_empty';
                                return false;
                            }
                            if (!hit) {
                                openFailReason = 'search_no_match';
                                return false;
                            }
                            if (platform === 'whatsapp') {
                                var waSearchHit = normalizeWhatsAppRow(hit);
                                if (waSearchHit) hit = waSearchHit;
                                if (!isVisible(hit)) {
                                    try {
                                        hit.scrollIntoView({ block: 'center', inline: 'nearest' });
                                    } catch (_) {}
                                    await sleep(140);
                                }
                            }
                            for (var openTry = 0; openTry < 3; openTry++) {
                                var routeBefore = getRouteFingerprint();
                                clickLikeUser(getClickableRowNode(hit));
                                await sleep(260 + openTry * 180);
                                if (platform === 'whatsapp' && hit.isConnected && isRowActive(hit)) {
                                    await setInputText(box, '');
                                    try { box.blur(); } catch (_) {}
                                    openFailReason = '';
                                    return true;
                                }
                                var readyBySearch = await waitChatReady(name, platform === 'whatsapp' ? 4600 : 9000, null, routeBefore, hit);
                                if (readyBySearch) {
                                    await setInputText(box, '');
                                    try { box.blur(); } catch (_) {}
                                    openFailReason = '';
                                    return true;
                                }
                            }
                            openFailReason = 'open_not_ready_' + shortName(getActiveChatName());
                            return false;
                        };

                        var isSearchEditor = function(el) {
                            var aria = (el.getAttribute('aria-label') || '').toLowerCase();
                            var testId = (el.getAttribute('data-testid') || '').toLowerCase();
                            var place = (el.getAttribute('placeholder') || '').toLowerCase();
                            var title = (el.getAttribute('title') || '').toLowerCase();
                            var id = (el.getAttribute('id') || '').toLowerCase();
                            var cls = ((el.className || '') + '').toLowerCase();
                            if (platform === 'whatsapp') {
                                var inSide = !!el.closest('#side, #pane-side, [data-testid=""chat-list-search""], [data-testid*=""search""]');
                                var inMain = !!el.closest('#main, [data-testid=""conversation-panel-wrapper""]');
                                if (inSide && !inMain) return true;
                            }
                            return aria.indexOf('search') >= 0
                                || aria.indexOf('搜索') >= 0
                                || testId.indexOf('search') >= 0
                                || place.indexOf('search') >= 0
                                || place.indexOf('搜索') >= 0
                                || title.indexOf('search') >= 0
                                || title.indexOf('搜索') >= 0
                                || id.indexOf('search') >= 0
                                || cls.indexOf('search') >= 0;
                        };

                        var editorSelectors = platform === 'whatsapp'
                            ? ['[data-testid=""conversation-compose-box-input""] [contenteditable=""true""]', 'footer [contenteditable=""true""]', '[contenteditable=""true""][data-tab]']
                            : (platform === 'telegram_a'
                                ? ['#editable-message-text', 'div.Composer [contenteditable=""true""]', '[contenteditable=""true""]']
                                : (platform === 'instagram'
                                    ? ['div[role=""textbox""][contenteditable=""true""]', '[contenteditable=""true""][aria-label]', '[contenteditable=""true""]']
                                    : ['#editable-message-text', '#tr_tele_inputmessagediv-editor0', '.input-message-input [contenteditable=""true""]', '[contenteditable=""true""]']));

                        var findEditor = function() {
                            if (platform === 'telegram_a') {
                                var midEditor = findTelegramEditorInMiddle();
                                if (midEditor) return midEditor;
                            }

                            for (var i = 0; i < editorSelectors.length; i++) {
                                var el = document.querySelector(editorSelectors[i]);
                                if (el && !isSearchEditor(el) && (isVisible(el) || platform !== 'whatsapp')) return el;
                            }

                            var all = Array.from(document.querySelectorAll('[contenteditable=""true""]'))
                                .filter(function(el) { return !isSearchEditor(el) && (isVisible(el) || platform !== 'whatsapp'); });

                            if (all.length === 0 && platform !== 'whatsapp') {
                                var idFallback = platform === 'telegram_a'
                                    ? document.getElementById('editable-message-text')
                                    : (document.getElementById('tr_tele_inputmessagediv-editor0') || document.getElementById('editable-message-text'));
                                if (idFallback && !isSearchEditor(idFallback)) return idFallback;
                            }
                            if (all.length === 0) return null;

                            all.sort(function(a, b) {
                                return b.getBoundingClientRect().top - a.getBoundingClientRect().top;
                            });
                            return all[0];
                        };

                        var waitEditor = async function() {
                            for (var i = 0; i < 44; i++) {
                                var editor = findEditor();
                                if (editor) return editor;
                                await sleep(200);
                            }
                            return null;
                        };

                        var isInMainArea = function(el) {
                            if (!el || !el.isConnected) return false;
                            if (platform === 'whatsapp') {
                                var panel = getWhatsAppChatPanel();
                                if (panel && panel.contains(el)) return true;
                                if (el.closest('[data-testid=""media-preview""], [data-testid=""media-viewer""], [data-animate-modal-body], div[role=""dialog""]')) return true;

                                var footer = getWhatsAppFooter();
                                if (footer && footer.contains(el)) return true;

                                if (!panel) {
                                    var waEditor = findWhatsAppEditor();
                                    if (waEditor) {
                                        var waHost = waEditor.closest('[data-testid=""conversation-compose-box-input""], footer, #main, [data-testid=""conversation-panel-wrapper""], section, main, [role=""region""], div') || waEditor;
                                        if (waHost && waHost.contains(el)) return true;
                                    }
                                    if (el.closest('[data-testid=""conversation-compose-box-input""]')) return true;
                                    var compose = document.querySelector('[data-testid=""conversation-compose-box-input""]');
                                    if (compose) {
                                        var composeHost = compose.closest('section, main, [role=""region""], div') || compose;
                                        if (composeHost && composeHost.contains(el)) return true;
                                    }
                                    return false;
                                }
                                return false;
                            }
                            if (platform === 'telegram_a') {
                                var mid = document.querySelector('#MiddleColumn');
                                if (!mid || mid.contains(el)) return true;
                                if (el.closest('[role=""menu""], [role=""menuitem""], .popup, .popper, .DropdownMenu, .Menu, .media-editor, .MediaEditor, .modal, .Dialog')) return true;
                                return false;
                            }
                            return true;
                        };

                        var normalizeAttachType = function(raw) {
                            var t = normalizeKey(raw || '');
                            return t === 'image' ? 'image' : 'file';
                        };

                        var findSendButton = function() {
                            if (platform === 'telegram_a') {
                                return findTelegramSendButton();
                            }
                            var sels = [
                                'button[data-testid=""compose-btn-send""]',
                                'button[data-testid=""send""]',
                                '[data-testid=""media-send""] button',
                                '[data-testid=""media-send""]',
                                'button[aria-label=""Send""]',
                                'button[aria-label=""发送""]',
                                'button[aria-label*=""Send""]',
                                'button[aria-label*=""发送""]',
                                'button[title*=""Send""]',
                                'button[title*=""发送""]',
                                '#new-message-send-button',
                                '#btn-send-old',
                                '#btn-send-new',
                                'button.send-button',
                                '.btn-send',
                                '.Button.send',
                                '.compose .Button',
                                'div[role=""button""][aria-label*=""Send""]',
                                'div[role=""button""][aria-label*=""发送""]',
                                '[data-icon=""send""]',
                                'button [data-icon=""send""]',
                                'div[role=""button""] [data-icon=""send""]',
                                'button.Button.send',
                                '.Button.send.main-button',
                                '#oldbtnsendcontainer button',
                                '#newbtnsendcontainer button'
                            ];

                            for (var i = 0; i < sels.length; i++) {
                                var nodes = queryAllDeep(sels[i]);
                                for (var ni = 0; ni < nodes.length; ni++) {
                                    var el = nodes[ni];
                                    if (!el) continue;
                                    var btn = el.closest('button, [role=""button""], div[role=""button""]') || el;
                                    if (!isInMainArea(btn)) continue;
                                    if (isVisible(btn)) return btn;
                                }
                            }
                            return null;
                        };

                        var waitSendButton = async function() {
                            if (platform === 'telegram_a') {
                                return await waitTelegramSendButton();
                            }
                            for (var i = 0; i < 16; i++) {
                                var btn = findSendButton();
                                if (btn) return btn;
                                await sleep(140);
                            }
                            return null;
                        };

                        var confirmTextSendCommitted = async function(target, telegramSnapshotBefore, timeoutMs) {
                            var confirmDeadline = Date.now() + timeoutMs;
                            while (Date.now() < confirmDeadline) {
                                await sleep(platform === 'telegram_a' ? 220 : 180);
                                var edAfterClick = findEditor() || target;
                                var remainAfterClick = getEditorTextValue(edAfterClick);
                                if (platform === 'telegram_a') {
                                    var telegramSnapshotAfter = getTelegramOutgoingSnapshot();
                                    if (telegramSnapshotAfter && telegramSnapshotAfter !== telegramSnapshotBefore) {
                                        return true;
                                    }
                                } else if (remainAfterClick.length === 0) {
                                    return true;
                                }
                            }
                            return false;
                        };

                        var confirmAttachmentSendCommitted = async function(attachType, timeoutMs) {
                            if (platform === 'whatsapp') {
                                var committed = await waitWhatsAppAttachmentCommit(timeoutMs, true);
                                return committed && isWhatsAppAttachmentCommitClear();
                            }
                            return await waitTelegramAttachmentCommit(timeoutMs);
                        };

                        var findAttachmentSendButton = function(attachType) {
                            var type = normalizeAttachType(attachType);
                            if (platform === 'telegram_a') {
                                return findTelegramAttachmentSendButton(attachType);
                            }
                            var sels = platform === 'whatsapp'
                                ? [
                                    '#app [data-testid=""media-send""] button',
                                    '#app [data-testid=""media-send""]',
                                    '[data-testid=""media-send""] button',
                                    '[data-testid=""media-send""]',
                                    'div[role=""dialog""] button[aria-label*=""Send""]',
                                    'div[role=""dialog""] button[aria-label*=""发送""]',
                                    'div[role=""dialog""] button[aria-label*=""傳送""]',
                                    'div[role=""dialog""] [role=""button""][aria-label*=""Send""]',
                                    'div[role=""dialog""] [role=""button""][aria-label*=""发送""]',
                                    'div[role=""dialog""] [role=""button""][aria-label*=""傳送""]',
                                    'div[role=""dialog""] [data-testid=""media-send""]',
                                    'div[role=""dialog""] [data-icon=""send""]',
                                    '[data-animate-modal-body] [data-icon=""send""]',
                                    '[data-testid=""media-viewer""] [data-icon=""send""]',
                                    '#app div[role=""button""][aria-label*=""Send""]',
                                    '#app div[role=""button""][aria-label*=""发送""]',
                                    '#app div[role=""button""][aria-label*=""傳送""]',
                                    '#app button[aria-label*=""Send""]',
                                    '#app button[aria-label*=""发送""]',
                                    '#app button[aria-label*=""傳送""]',
                                    '#app button[data-testid=""compose-btn-send""]',
                                    '#main button[data-testid=""compose-btn-send""]',
                                    'span[data-icon=""send""]',
                                    '#app [data-icon=""send""]',
                                    '#main [data-icon=""send""]',
                                    '#main button [data-icon=""send""]',
                                    '#main div[role=""button""] [data-icon=""send""]'
                                  ]
                                : [];

                            if (platform === 'whatsapp') {
                                var footer = getWhatsAppFooter();
                                // CRITICAL: search from document, NOT #main!
                                // WhatsApp preview dialog uses React Portal at #app root, outside #main
                                var panel = document;
                                var seenWa = new Set();
                                var bestBtn = null;
                                var bestScore = -10000;

                                var scoreWhatsAppSendButton = function(btn) {
                                    if (!btn || !btn.isConnected) return -10000;
                                    if (!isInMainArea(btn) || !isVisible(btn)) return -10000;
                                    var disabled = false;
                                    try {
                                        disabled = !!btn.disabled
                                            || (btn.getAttribute('aria-disabled') || '').toLowerCase() === 'true'
                                            || (window.getComputedStyle(btn).pointerEvents || '').toLowerCase() === 'none';
                                    } catch (_) {}
                                    if (disabled) return -10000;

                                    var label = normalizeKey(btn.getAttribute('aria-label') || btn.getAttribute('title') || '');
                                    var icon = normalizeKey(btn.getAttribute('data-icon') || '');
                                    var cls = normalizeKey((btn.className || '').toString());
                                    var txt = normalizeKey(btn.textContent || '');
                                    var childIcon = '';
                                    try {
                                        var iconNode = btn.querySelector('[data-icon]');
                                        if (iconNode) childIcon = normalizeKey(iconNode.getAttribute('data-icon') || '');
                                    } catch (_) {}

                                    var bag = label + '|' + icon + '|' + childIcon + '|' + cls + '|' + txt;
                                    var score = 0;

                                    if (bag.indexOf('send') >= 0 || bag.indexOf('发送') >= 0 || bag.indexOf('傳送') >= 0) score += 34;
                                    if (bag.indexOf('media') >= 0) score += 8;
                                    if (bag.indexOf('mic') >= 0 || bag.indexOf('voice') >= 0 || bag.indexOf('audio') >= 0 || bag.indexOf('语音') >= 0) score -= 30;
                                    if (bag.indexOf('search') >= 0 || bag.indexOf('attach') >= 0 || bag.indexOf('clip') >= 0 || bag.indexOf('plus') >= 0) score -= 12;
                                    if (footer && footer.contains(btn)) score -= 28;
                                    if (btn.closest('div[role=""dialog""], [data-testid*=""media""], [data-animate-modal-body]')) score += 8;

                                    try {
                                        var r = btn.getBoundingClientRect();
                                        if (r && isFinite(r.left) && isFinite(r.top)) {
                                            var cx = r.left + (r.width / 2);
                                            var cy = r.top + (r.height / 2);
                                            var rightRatio = cx / Math.max(1, window.innerWidth || 1);
                                            var bottomRatio = cy / Math.max(1, window.innerHeight || 1);
                                            score += rightRatio * 10;
                                            score += bottomRatio * 14;
                                            if (r.width >= 28 && r.height >= 28) score += 2;
                                            if (Math.abs(r.width - r.height) <= 12) score += 1;
                                        }
                                    } catch (_) {}

                                    return score;
                                };

                                for (var i = 0; i < sels.length; i++) {
                                    var nodes = queryAllDeep(sels[i], panel || document);
                                    for (var ni = 0; ni < nodes.length; ni++) {
                                        var el = nodes[ni];
                                        if (!el) continue;
                                        var btn = el.closest('button, [role=""button""], div[role=""button""]') || el;
                                        if (!btn || seenWa.has(btn)) continue;
                                        seenWa.add(btn);
                                        var score = scoreWhatsAppSendButton(btn);
                                        if (score > bestScore) {
                                            bestScore = score;
                                            bestBtn = btn;
                                        }
                                    }
                                }

                                if ((!bestBtn || bestScore < 8) && panel) {
                                    var generic = queryAllDeep('#main button, #main [role=""button""], #main div[role=""button""]', panel);
                                    for (var gi = 0; gi < generic.length; gi++) {
                                        var g = generic[gi];
                                        if (!g) continue;
                                        var gBtn = g.closest('button, [role=""button""], div[role=""button""]') || g;
                                        if (!gBtn || seenWa.has(gBtn)) continue;
                                        seenWa.add(gBtn);
                                        var gScore = scoreWhatsAppSendButton(gBtn);
                                        if (gScore > bestScore) {
                                            bestScore = gScore;
                                            bestBtn = gBtn;
                                        }
                                    }
                                }

                                if (bestBtn && bestScore >= 8) return bestBtn;
                                return null;
                            }
                            return null;
                        };

                        var waitAttachmentSendButton = async function(attachType, maxRounds) {
                            var rounds = Math.max(8, maxRounds || 42);
                            var lastBtn = null;
                            var stableRounds = 0;
                            for (var i = 0; i < rounds; i++) {
                                if (platform === 'whatsapp') {
                                    var previewReadyNow = countVisibleAttachmentPreviewNodes() > 0
                                        || isWhatsAppAttachmentEditorVisible()
                                        || isWhatsAppAttachmentDraftLikely() || !!getWhatsAppPreviewSendBubblePoint();
                                    if (!previewReadyNow) {
                                        stableRounds = 0;
                                        lastBtn = null;
                                        await sleep(170);
                                        continue;
                                    }
                                }
                                var btn = findAttachmentSendButton(attachType);
                                if (btn) {
                                    if (btn === lastBtn) {
                                        stableRounds++;
                                    } else {
                                        lastBtn = btn;
                                        stableRounds = 1;
                                    }
                                    if (stableRounds >= 3) return btn;
                                } else {
                                    stableRounds = 0;
                                    lastBtn = null;
                                }
                                await sleep(150);
                            }
                            return null;
                        };



                        var requestNativeClickOnElement = async function(element) {
                            if (!element || !element.isConnected) return false;
                            var rect = null;
                            try { rect = element.getBoundingClientRect(); } catch (_) { return false; }
                            if (!rect || !isFinite(rect.left) || !isFinite(rect.top) || rect.width < 5 || rect.height < 5) return false;
                            var x = Math.round(rect.left + rect.width / 2);
                            var y = Math.round(rect.top + rect.height / 2);
                            x = Math.max(2, Math.min((window.innerWidth || 3) - 2, x));
                            y = Math.max(2, Math.min((window.innerHeight || 3) - 2, y));
                            console.warn('[TR_MASS_DEBUG] requestNativeClickOnElement at (' + x + ',' + y + ') size=' + Math.round(rect.width) + 'x' + Math.round(rect.height));
                            nativeClickSeq++;
                            var reqId = String(Date.now()) + '_' + String(nativeClickSeq);
                            window[nativeAckVar] = '';
                            window[__resultVarKey] = 'running:native_click:req=' + reqId + ':x=' + x + ':y=' + y + ':score=100';
                            var deadline = Date.now() + 7000;
                            while (Date.now() < deadline) {
                                if (window[nativeAckVar] === reqId) {
                                    await sleep(140);
                                    window[__resultVarKey] = 'running:post_native_click';
                                    return true;
                                }
                                await sleep(90);
                            }
                            return false;
                        };

                        var sendTextCore = async function(text) {
                            if (!text || !text.trim()) return 'ok';
                            var telegramSnapshotBefore = platform === 'telegram_a'
                                ? getTelegramOutgoingSnapshot()
                                : '';

                            var editor = await waitEditor();
                            var target = editor;
                            if (!target) {
                                var fallbackSelectors = platform === 'telegram_a'
                                    ? ['div.Composer textarea', '#MiddleColumn textarea', 'textarea', 'input[type=""text""]']
                                    : ['.input-message-input textarea', '#MiddleColumn textarea', 'textarea', 'input[type=""text""]'];
                                for (var fi = 0; fi < fallbackSelectors.length; fi++) {
                                    var node = document.querySelector(fallbackSelectors[fi]);
                                    if (node && !isSearchEditor(node) && (isVisible(node) || platform !== 'whatsapp')) {
                                        target = node;
                                        break;
                                    }
                                }
                            }
                            if (!target && platform === 'telegram_a') {
                                target = document.getElementById('editable-message-text') || document.getElementById('tr_tele_inputmessagediv-editor0');
                                if (!target) {
                                    target = findTelegramEditorInMiddle();
                                }
                            }
                            if (!target) return 'no_editor:' + platform + ':' + shortName(getActiveChatName());

                            target.focus();
                            await sleep(60);
                            await setInputText(target, text);

                            await sleep(200);

                            // Telegram: Enter key as primary send
                            if (platform === 'telegram_a') {
                                target.dispatchEvent(new KeyboardEvent('keydown', {
                                    key: 'Enter', code: 'Enter', which: 13, keyCode: 13,
                                    bubbles: true, cancelable: true
                                }));
                                target.dispatchEvent(new KeyboardEvent('keyup', {
                                    key: 'Enter', code: 'Enter', which: 13, keyCode: 13,
                                    bubbles: true, cancelable: true
                                }));
                                var enterTextOk = await confirmTextSendCommitted(target, telegramSnapshotBefore, 3200);
                                if (enterTextOk) return SEND_RESULT.ok;
                                var apiOk = await tryTelegramSendTextViaApi(text, telegramSnapshotBefore);
                                if (apiOk) return SEND_RESULT.ok;
                                var tgFallbackBtn = findSendButton();
                                if (tgFallbackBtn) {
                                    clickSendOnce(tgFallbackBtn);
                                    var tgBtnOk = await confirmTextSendCommitted(target, telegramSnapshotBefore, 2400);
                                    if (tgBtnOk) return SEND_RESULT.ok;
                                }
                                return getTextSendFailureCode();
                            }

                            // WhatsApp: button click
                            var sendBtn = await waitSendButton();
                            if (sendBtn) {
                                clickSendOnce(sendBtn);
                                var textCommitted = await confirmTextSendCommitted(
                                    target,
                                    telegramSnapshotBefore,
                                    1600
                                );
                                if (textCommitted) {
                                    return SEND_RESULT.ok;
                                }
                                var finalRemain = getEditorTextValue(findEditor() || target);
                                console.warn('[TR_MASS_DEBUG] sendText: single-send not confirmed, remain=' + finalRemain.substring(0, 30));
                                return getTextSendFailureCode();
                            }

                            console.warn('[TR_MASS_DEBUG] sendText: no send button found');
                            return SEND_RESULT.sendButtonMissing;
                        };

                        var sendAttachmentCore = async function(captionText) {
                            if (!needAttachment) return 'ok';
                            console.warn('[TR_MASS_DEBUG] sendAttachment start, captionText=' + (captionText ? captionText.length : 0) + ' chars');

                            if (!window.__trMassAttachment || !window.__trMassAttachment.file) {
                                console.warn('[TR_MASS_DEBUG] sendAttachment FAIL: no attachment payload in window.__trMassAttachment');
                                return 'no_attachment_payload';
                            }

                            var attachType = normalizeAttachType(window.__trMassAttachment.type);
                            var isImageAttachment = attachType === 'image';

                            var isImageAcceptInput = function(input) {
                                var accept = normalizeKey((input && input.getAttribute('accept')) || '');
                                if (!accept) return false;
                                return accept.indexOf('image') >= 0
                                    || accept.indexOf('.jpg') >= 0
                                    || accept.indexOf('.jpeg') >= 0
                                    || accept.indexOf('.png') >= 0
                                    || accept.indexOf('.webp') >= 0
                                    || accept.indexOf('.gif') >= 0
                                    || accept.indexOf('photo') >= 0;
                            };

                            var scoreFileInput = function(input) {
                                if (!input || input.disabled) return -10000;
                                var score = 0;
                                if (isVisible(input)) score += 8;
                                if (isInMainArea(input)) score += 6;

                                var accept = normalizeKey((input.getAttribute('accept') || '').replace(/\s+/g, ''));
                                if (isImageAttachment) {
                                    if (isImageAcceptInput(input)) score += 12;
                                    if (accept.indexOf('*/*') >= 0) score += 2;
                                } else {
                                    if (accept.indexOf('application') >= 0 || accept.indexOf('text') >= 0 || accept.indexOf('audio') >= 0 || accept.indexOf('video') >= 0) score += 8;
                                    if (accept.indexOf('image') < 0) score += 4;
                                    if (!accept || accept.indexOf('*/*') >= 0) score += 4;
                                }

                                var cls = ((input.className || '') + '').toLowerCase();
                                if (cls.indexOf('attach') >= 0 || cls.indexOf('upload') >= 0 || cls.indexOf('media') >= 0) score += 3;
                                return score;
                            };

                            var pickBestFileInput = function() {
                                var all = Array.from(queryAllDeep('input[type=""file""]'))
                                    .filter(function(input) { return input && !input.disabled; });
                                if (all.length === 0) return null;

                                var best = null;
                                var bestScore = -10001;
                                for (var i = 0; i < all.length; i++) {
                                    var sc = scoreFileInput(all[i]);
                                    if (sc > bestScore) {
                                        bestScore = sc;
                                        best = all[i];
                                    }
                                }
                                return best;
                            };

                            var setFileToInput = function(fileInput, file) {
                                if (!fileInput || !file) return false;
                                try {
                                    var dt = null;
                                    if (typeof DataTransfer !== 'undefined') {
                                        dt = new DataTransfer();
                                    }
                                    if (!dt || !dt.items || typeof dt.items.add !== 'function') {
                                        return false;
                                    }

                                    dt.items.add(file);
                                    var list = dt.files;
                                    if (!list || list.length === 0) return false;

                                    var assigned = false;
                                    try {
                                        fileInput.files = list;
                                        assigned = !!(fileInput.files && fileInput.files.length > 0);
                                    } catch (_) {}

                                    if (!assigned) {
                                        try {
                                            var desc = Object.getOwnPropertyDescriptor(window.HTMLInputElement && window.HTMLInputElement.prototype, 'files');
                                            if (desc && typeof desc.set === 'function') {
                                                desc.set.call(fileInput, list);
                                                assigned = !!(fileInput.files && fileInput.files.length > 0);
                                            }
                                        } catch (_) {}
                                    }

                                    if (!assigned) return false;

                                    try {
                                        fileInput.dispatchEvent(new Event('input', { bubbles: true, cancelable: true }));
                                    } catch (_) {}
                                    try {
                                        fileInput.dispatchEvent(new Event('change', { bubbles: true, cancelable: true }));
                                    } catch (_) {}
                                    return true;
                                } catch (_) {
                                    return false;
                                }
                            };

                            var attachSelectors = platform === 'whatsapp'
                                ? [
                                    'button[data-testid=""attach-menu-plus""]',
                                    'button[data-testid=""attach-menu""]',
                                    'button[data-testid*=""attach""]',
                                    '[role=""button""][data-testid*=""attach""]',
                                    'button[aria-label*=""Attach""]',
                                    'button[aria-label*=""attach""]',
                                    'button[aria-label*=""附""]',
                                    'button[aria-label*=""添加""]',
                                    'button[title*=""Attach""]',
                                    'button[title*=""attach""]',
                                    'button[title*=""附""]',
                                    'button[title*=""添加""]',
                                    'div[role=""button""][aria-label*=""Attach""]',
                                    'div[role=""button""][aria-label*=""attach""]',
                                    'div[role=""button""][aria-label*=""附""]',
                                    'div[role=""button""][aria-label*=""添加""]',
                                    '#main footer button[aria-haspopup=""menu""]',
                                    '#main footer [role=""button""][aria-haspopup=""menu""]',
                                    '#main footer [data-testid*=""attach""]',
                                    '[data-testid=""conversation-compose-box-input""] button[aria-haspopup=""menu""]',
                                    '[data-testid=""conversation-compose-box-input""] [role=""button""][aria-haspopup=""menu""]',
                                    '[data-testid=""conversation-compose-box-input""] [data-testid*=""attach""]',
                                    '[data-icon=""clip""]',
                                    '[data-icon=""plus""]',
                                    '[data-icon=""plus-rounded""]',
                                    '[data-icon*=""clip""]',
                                    '[data-icon*=""plus""]',
                                    'span[data-icon=""clip""]',
                                    'span[data-icon=""plus""]',
                                    'span[data-icon=""plus-rounded""]'
                                  ]
                                : (platform === 'telegram_a'
                                    ? ['button#attach-menu-button', 'button[aria-label=""Add an attachment""]', '.btn-icon.tgico-attach', '[class*=""tgico-attach""]', 'button[aria-label*=""Attach""]', 'button[title*=""Attach""]', 'button[class*=""attach""]', '.icon-attach', '[data-testid*=""attach""]', '#MiddleColumn [class*=""attach""]', '#MiddleColumn button[aria-label*=""Photo""]', '#MiddleColumn button[aria-label*=""File""]']
                                    : ['.btn-icon.tgico-attach', '[class*=""tgico-attach""]', 'button[aria-label*=""Attach""]', 'button[title*=""Attach""]', 'button[class*=""attach""]', '#MiddleColumn [class*=""attach""]', '#MiddleColumn button[aria-label*=""File""]']);

                            var scoreWhatsAppAttachButton = function(rawNode, footer, editorLeftX) {
                                if (!rawNode) return -10000;
                                var btn = rawNode.closest('button, [role=""button""], div[role=""button""]') || rawNode;
                                if (!btn || !btn.isConnected) return -10000;
                                if (btn.disabled || (btn.getAttribute('aria-disabled') || '').toLowerCase() === 'true') return -10000;
                                if (!isVisible(btn)) return -10000;
                                if (!isInMainArea(btn)) return -10000;
                                if (footer && !footer.contains(btn)) return -10000;

                                var aria = normalizeKey(btn.getAttribute('aria-label') || '');
                                var title = normalizeKey(btn.getAttribute('title') || '');
                                var cls = normalizeKey((btn.className || '').toString());
                                var icon = normalizeKey(btn.getAttribute('data-icon') || '');
                                var text = normalizeKey(btn.textContent || '');
                                var iconChild = '';
                                try {
                                    var iconNode = btn.querySelector('[data-icon]');
                                    if (iconNode) {
                                        iconChild = normalizeKey(iconNode.getAttribute('data-icon') || '');
                                    }
                                } catch (_) {}

                                var allTxt = aria + '|' + title + '|' + cls + '|' + icon + '|' + iconChild + '|' + text;
                                var score = 0;

                                if (allTxt.indexOf('attach') >= 0 || allTxt.indexOf('clip') >= 0 || allTxt.indexOf('paperclip') >= 0) score += 24;
                                if (allTxt.indexOf('media') >= 0 || allTxt.indexOf('upload') >= 0 || allTxt.indexOf('file') >= 0 || allTxt.indexOf('document') >= 0) score += 8;
                                if (allTxt.indexOf('plus') >= 0) score += 14;
                                if (allTxt.indexOf('附') >= 0 || allTxt.indexOf('添加') >= 0 || allTxt.indexOf('文件') >= 0 || allTxt.indexOf('照片') >= 0 || allTxt.indexOf('图片') >= 0) score += 22;

                                if (allTxt.indexOf('send') >= 0 || allTxt.indexOf('发送') >= 0) score -= 28;
                                if (allTxt.indexOf('emoji') >= 0 || allTxt.indexOf('sticker') >= 0 || allTxt.indexOf('gif') >= 0 || allTxt.indexOf('表情') >= 0) score -= 22;
                                if (allTxt.indexOf('voice') >= 0 || allTxt.indexOf('mic') >= 0 || allTxt.indexOf('audio') >= 0 || allTxt.indexOf('语音') >= 0 || allTxt.indexOf('麦') >= 0) score -= 20;
                                if (allTxt.indexOf('search') >= 0 || allTxt.indexOf('搜索') >= 0) score -= 16;

                                if (btn.hasAttribute('aria-haspopup')) score += 7;

                                if (editorLeftX !== null) {
                                    try {
                                        var rect = btn.getBoundingClientRect();
                                        if (rect && isFinite(rect.right) && rect.right <= editorLeftX + 14) {
                                            score += 5;
                                        }
                                    } catch (_) {}
                                }
                                return score;
                            };

                            var pickWhatsAppAttachButton = function() {
                                var panel = getWhatsAppChatPanel();
                                var footer = getWhatsAppFooter() || document.querySelector('footer');

                                var editor = (panel && panel.querySelector
                                        ? (panel.querySelector('[data-testid=""conversation-compose-box-input""] [contenteditable=""true""]')
                                            || panel.querySelector('footer [contenteditable=""true""]')
                                            || panel.querySelector('[contenteditable=""true""][data-tab]'))
                                        : null)
                                    || document.querySelector('[data-testid=""conversation-compose-box-input""] [contenteditable=""true""]')
                                    || document.querySelector('#main footer [contenteditable=""true""]')
                                    || document.querySelector('#main [contenteditable=""true""][data-tab]');

                                var editorLeftX = null;
                                try {
                                    if (editor) {
                                        var er = editor.getBoundingClientRect();
                                        if (er && isFinite(er.left)) editorLeftX = er.left;
                                    }
                                } catch (_) {}

                                var bestBtn = null;
                                var bestScore = -10000;
                                var seen = new Set();

                                for (var si = 0; si < attachSelectors.length; si++) {
                                    var nodes = queryAllDeep(attachSelectors[si], footer || document);
                                    for (var ni = 0; ni < nodes.length; ni++) {
                                        var node = nodes[ni];
                                        if (!node) continue;
                                        var btn = node.closest('button, [role=""button""], div[role=""button""]') || node;
                                        if (!btn || seen.has(btn)) continue;
                                        seen.add(btn);
                                        var score = scoreWhatsAppAttachButton(btn, footer, editorLeftX);
                                        if (score > bestScore) {
                                            bestScore = score;
                                            bestBtn = btn;
                                        }
                                    }
                                }

                                if (!bestBtn || bestScore < 8) {
                                    var candidates = queryAllDeep('button, [role=""button""], div[role=""button""]', footer || panel || document);
                                    for (var ci = 0; ci < candidates.length; ci++) {
                                        var raw = candidates[ci];
                                        if (!raw) continue;
                                        var cbtn = raw.closest('button, [role=""button""], div[role=""button""]') || raw;
                                        if (!cbtn || seen.has(cbtn)) continue;
                                        seen.add(cbtn);
                                        var cScore = scoreWhatsAppAttachButton(cbtn, footer, editorLeftX);
                                        if (cScore > bestScore) {
                                            bestScore = cScore;
                                            bestBtn = cbtn;
                                        }
                                    }
                                }

                                if (bestBtn && bestScore >= 6) return bestBtn;
                                return null;
                            };

                            var pickAttachButtonOnce = function() {
                                if (platform === 'whatsapp') {
                                    return pickWhatsAppAttachButton();
                                }
                                for (var i = 0; i < attachSelectors.length; i++) {
                                    var btns = queryAllDeep(attachSelectors[i]);
                                    for (var bi = 0; bi < btns.length; bi++) {
                                        var btn = btns[bi];
                                        if (!btn) continue;
                                        var real = btn.closest('button, [role=""button""], div[role=""button""]') || btn;
                                        if (!isInMainArea(real)) continue;
                                        if (isVisible(real)) {
                                            return real;
                                        }
                                    }
                                }
                                return null;
                            };

                            var attachBtn = null;
                            if (platform === 'whatsapp') {
                                for (var waitRound = 0; waitRound < 26 && !attachBtn; waitRound++) {
                                    attachBtn = pickAttachButtonOnce();
                                    if (attachBtn) break;
                                    await sleep(110);
                                }
                            } else {
                                attachBtn = pickAttachButtonOnce();
                            }

                            var tryOpenWhatsAppAttachmentMenuFallback = async function() {
                                if (platform !== 'whatsapp') return false;
                                var panel = getWhatsAppChatPanel();
                                var footer = getWhatsAppFooter() || document.querySelector('footer');
                                var fallbackSelectors = [
                                    '#main footer button[aria-haspopup=""menu""]',
                                    '#main footer [role=""button""][aria-haspopup=""menu""]',
                                    '#main footer [data-icon*=""plus""]',
                                    '#main footer [data-icon*=""clip""]',
                                    '#main footer button',
                                    '#main footer [role=""button""]',
                                    '#main footer div[role=""button""]',
                                    '[data-testid=""conversation-compose-box-input""] button[aria-haspopup=""menu""]',
                                    '[data-testid=""conversation-compose-box-input""] [role=""button""][aria-haspopup=""menu""]',
                                    '[data-testid=""conversation-compose-box-input""] [data-icon*=""plus""]',
                                    '[data-testid=""conversation-compose-box-input""] [data-icon*=""clip""]',
                                    '[data-testid=""conversation-compose-box-input""] button',
                                    '[data-testid=""conversation-compose-box-input""] [role=""button""]'
                                ];
                                var visited = new Set();
                                for (var si = 0; si < fallbackSelectors.length; si++) {
                                    var nodes = queryAllDeep(fallbackSelectors[si], footer || panel || document);
                                    for (var ni = 0; ni < nodes.length; ni++) {
                                        var node = nodes[ni];
                                        if (!node) continue;
                                        var btn = node.closest('button, [role=""button""], div[role=""button""]') || node;
                                        if (!btn || visited.has(btn)) continue;
                                        visited.add(btn);
                                        var score = scoreWhatsAppAttachButton(btn, footer, null);
                                        if (score < 2) continue;
                                        clickLikeUser(btn);
                                        await sleep(180);
                                        for (var probeTry = 0; probeTry < 8; probeTry++) {
                                            await sleep(120);
                                            var fi = pickBestFileInput();
                                            if (fi) return true;
                                        }
                                    }
                                }
                                return false;
                            };

                            // Telegram WebA: monkey-patch showOpenFilePicker to intercept file selection
                            var tryTelegramFilePickerHijack = async function(file, attachKind) {
                                if (platform !== 'telegram_a' || !file || !attachBtn) return false;
                                if (typeof window.showOpenFilePicker !== 'function') return false;
                                console.warn('[TR_MASS_DEBUG] tryTelegramFilePickerHijack: start, kind=' + attachKind);
                                var origPicker = window.showOpenFilePicker;
                                var pickerCalled = false;
                                window.showOpenFilePicker = async function(opts) {
                                    pickerCalled = true;
                                    console.warn('[TR_MASS_DEBUG] showOpenFilePicker intercepted! file=' + file.name);
                                    return [{
                                        kind: 'file',
                                        name: file.name,
                                        getFile: async function() { return file; }
                                    }];
                                };
                                try {
                                    clickLikeUser(attachBtn);
                                    await sleep(350);
                                    await clickTelegramAttachmentMenuItem(attachKind);
                                    for (var w = 0; w < 30 && !pickerCalled; w++) {
                                        await sleep(150);
                                    }
                                    console.warn('[TR_MASS_DEBUG] pickerCalled=' + pickerCalled);
                                    if (!pickerCalled) return false;
                                    await sleep(600);
                                    var sendBtn = findTelegramAttachmentSendButton(attachKind);
                                    if (sendBtn) { console.warn('[TR_MASS_DEBUG] file picker hijack: send button found'); return true; }
                                    var dialogs = queryAllDeep('div[role=""dialog""], .modal, .Modal, .popup, .Popup');
                                    for (var d = 0; d < dialogs.length; d++) {
                                        if (isVisible(dialogs[d])) { console.warn('[TR_MASS_DEBUG] file picker hijack: dialog found'); return true; }
                                    }
                                    for (var retry = 0; retry < 15; retry++) {
                                        await sleep(250);
                                        sendBtn = findTelegramAttachmentSendButton(attachKind);
                                        if (sendBtn) { console.warn('[TR_MASS_DEBUG] file picker hijack: send button found (retry)'); return true; }
                                        dialogs = queryAllDeep('div[role=""dialog""], .modal, .Modal, .popup, .Popup');
                                        for (var d2 = 0; d2 < dialogs.length; d2++) {
                                            if (isVisible(dialogs[d2])) { console.warn('[TR_MASS_DEBUG] file picker hijack: dialog found (retry)'); return true; }
                                        }
                                    }
                                    console.warn('[TR_MASS_DEBUG] file picker hijack: no preview UI found');
                                    return false;
                                } finally {
                                    if (origPicker) { window.showOpenFilePicker = origPicker; }
                                    else { delete window.showOpenFilePicker; }
                                }
                            };
                            var sawAttachButton = !!attachBtn;
                            if (!sawAttachButton && platform === 'whatsapp') {
                                attachBtn = pickAttachButtonOnce();
                                sawAttachButton = true;
                            }
                            var fileInput = pickBestFileInput();
                            var menuTypeForClick = attachType;
                            // Telegram: try showOpenFilePicker hijack BEFORE clicking menus
                            var __filePickerHijackOk = false;
                            if (platform === 'telegram_a' && !fileInput && attachBtn && window.__trMassAttachment && window.__trMassAttachment.file) {
                                __filePickerHijackOk = await tryTelegramFilePickerHijack(window.__trMassAttachment.file, attachType);
                                console.warn('[TR_MASS_DEBUG] showOpenFilePicker hijack result: ' + __filePickerHijackOk);
                                if (__filePickerHijackOk) {
                                    fileInput = 'hijacked';
                                }
                            }
                            if (!fileInput && attachBtn) {
                                for (var openTry = 0; openTry < 3 && !fileInput; openTry++) {
                                    if (platform === 'whatsapp') {
                                        var liveAttach = pickAttachButtonOnce();
                                        if (liveAttach) {
                                            attachBtn = liveAttach;
                                            sawAttachButton = true;
                                        }
                                    }
                                    clickLikeUser(attachBtn);
                                    await sleep(200 + openTry * 90);
                                    if (platform === 'telegram_a') {
                                        await clickTelegramAttachmentMenuItem(menuTypeForClick);
                                    } else {
                                        await clickAttachmentMenuItem(menuTypeForClick);
                                    }
                                    for (var probeTry = 0; probeTry < 10 && !fileInput; probeTry++) {
                                        await sleep(120);
                                        fileInput = pickBestFileInput();
                                    }
                                }
                            }

                            if (!fileInput && platform === 'whatsapp') {
                                var fallbackOpened = await tryOpenWhatsAppAttachmentMenuFallback();
                                if (fallbackOpened) {
                                    fileInput = pickBestFileInput();
                                }
                            }

                            for (var probe = 0; probe < 16 && !fileInput; probe++) {
                                await sleep(130);
                                fileInput = pickBestFileInput();
                            }

                            var injected = __filePickerHijackOk || false;

                            console.warn('[TR_MASS_DEBUG] injection phase: attachType=' + attachType + ', menuTypeForClick=' + menuTypeForClick + ', fileInput=' + (fileInput ? 'found' : 'null') + ', attachBtn=' + (sawAttachButton ? 'found' : 'null'));

                            // 粘贴注入（主要注入方式）
                            if (!injected) {
                                injected = platform === 'telegram_a'
                                    ? await tryTelegramInjectByPaste(window.__trMassAttachment.file, attachType)
                                    : await tryInjectByPaste(window.__trMassAttachment.file, attachType);
                                console.warn('[TR_MASS_DEBUG] tryInjectByPaste result: ' + injected);
                            }

                            // 次选：通过 file input 注入（WhatsApp 会创建 input，Telegram 不会）
                            if (!injected && fileInput) {
                                injected = setFileToInput(fileInput, window.__trMassAttachment.file);
                                console.warn('[TR_MASS_DEBUG] setFileToInput result: ' + injected);
                            }

                            if (!injected) {
                                var deepInputCount = queryAllDeep('input[type=""file""]').length;
                                var waPanel = getWhatsAppChatPanel();
                                var waFooter = getWhatsAppFooter();
                                var waPanelTag = '';
                                try {
                                    if (waPanel) {
                                        waPanelTag = waPanel.getAttribute('id')
                                            || waPanel.getAttribute('data-testid')
                                            || waPanel.getAttribute('role')
                                            || (waPanel.tagName || '');
                                    }
                                } catch (_) {}
                                console.warn('[TR_MASS_DEBUG] ALL injection methods failed!');
                                return 'no_file_input:' + attachType + ':attach_btn=' + (sawAttachButton ? '1' : '0') + ':inputs=' + deepInputCount + ':picker=' + (typeof window.showOpenFilePicker) + ':hijack=' + __filePickerHijackOk
                                    + ':main=' + (waPanel ? '1' : '0')
                                    + ':footer=' + (waFooter ? '1' : '0')
                                    + ':chat=' + shortName(getActiveChatName())
                                    + ':panel=' + shortName(waPanelTag)
                                    + ':url=' + shortName((window.location.host || '') + (window.location.pathname || ''));
                            }
                            if (!injected) {
                                return 'file_set_failed:' + attachType;
                            }
                            console.warn('[TR_MASS_DEBUG] injection succeeded, waiting for preview...');

                            await sleep(platform === 'whatsapp' ? 1000 : 760);
                            if (platform === 'whatsapp') {
                                var previewStable = 0;
                                var previewReady = false;
                                for (var waitPreview = 0; waitPreview < 44; waitPreview++) {
                                    var previewNow = countVisibleAttachmentPreviewNodes() > 0
                                        || isWhatsAppAttachmentEditorVisible()
                                        || isWhatsAppAttachmentDraftLikely() || !!getWhatsAppPreviewSendBubblePoint();
                                    if (previewNow) {
                                        previewStable++;
                                        if (previewStable >= 3) {
                                            previewReady = true;
                                            break;
                                        }
                                    } else {
                                        previewStable = 0;
                                    }
                                    await sleep(160);
                                }
                                if (!previewReady) {
                                    return 'send_not_ready:' + attachType
                                        + ':preview=' + countVisibleAttachmentPreviewNodes()
                                        + ':bubble=' + (getWhatsAppPreviewSendBubblePoint() ? '1' : '0');
                                }
                            }

                            // 在预览对话框中输入 caption 文字（WhatsApp 和 Telegram 通用）
                            var captionTypedOk = false;
                            if (captionText && captionText.length > 0) {
                                console.warn('[TR_MASS_DEBUG] typing caption text in preview dialog, platform=' + platform);
                                var captionInput = null;
                                var captionSelectors = platform === 'whatsapp'
                                    ? [
                                        '[data-testid=""media-caption-input-container""] [contenteditable=""true""]',
                                        '[data-testid=""media-caption-input""] [contenteditable=""true""]',
                                        'div[role=""dialog""] [contenteditable=""true""]',
                                        '[data-animate-modal-body] [contenteditable=""true""]',
                                        '#app div[tabindex] [contenteditable=""true""][data-tab]'
                                      ]
                                    : [
                                        // Telegram Send Photo 弹窗内的 caption 输入框
                                        '.modal [contenteditable=""true""]',
                                        '.Modal [contenteditable=""true""]',
                                        '.popup [contenteditable=""true""]',
                                        '.Popup [contenteditable=""true""]',
                                        'div[role=""dialog""] [contenteditable=""true""]',
                                        '#portals-root [contenteditable=""true""]',
                                        '.message-input-editable',
                                        '.input-message-input[contenteditable=""true""]'
                                      ];
                                for (var cWait = 0; cWait < 20 && !captionInput; cWait++) {
                                    for (var csi = 0; csi < captionSelectors.length && !captionInput; csi++) {
                                        var cNodes = queryAllDeep(captionSelectors[csi]);
                                        for (var cn = 0; cn < cNodes.length; cn++) {
                                            var cNode = cNodes[cn];
                                            if (!cNode || !cNode.isConnected) continue;
                                            if (!isVisible(cNode)) continue;
                                            // 排除已有很多文字的编辑器（可能是主聊天输入框）
                                            var existingText = (cNode.textContent || '').trim();
                                            if (existingText.length > 200) continue;
                                            // Telegram: 必须在弹窗/模态框内，不能是主聊天输入框
                                            if (platform !== 'whatsapp') {
                                                if (!isInsideOverlay(cNode)) continue;
                                            }
                                            captionInput = cNode;
                                            break;
                                        }
                                    }
                                    if (!captionInput) await sleep(120);
                                }
                                if (captionInput) {
                                    try {
                                        // 先点击 caption 输入框，触发 Teact 的 focus 管理
                                        clickLikeUser(captionInput);
                                        await sleep(200);
                                        captionInput.focus();
                                        await sleep(100);
                                        // 验证焦点确实在 caption 输入框上
                                        var activeEl = document.activeElement;
                                        var focusOk = (activeEl === captionInput)
                                            || (captionInput.contains(activeEl))
                                            || (activeEl && captionInput.contains(activeEl));
                                        console.warn('[TR_MASS_DEBUG] caption focus check: focusOk=' + focusOk + ', activeTag=' + (activeEl ? activeEl.tagName : 'null'));
                                        if (!focusOk) {
                                            // 再试一次
                                            captionInput.focus();
                                            await sleep(150);
                                        }
                                        // 使用 setInputText 输入文本（与 sendText 通用方式相同）
                                        var inputResult = await setInputText(captionInput, captionText);
                                        captionTypedOk = !!inputResult;
                                        window.__trCaptionTypedOk = captionTypedOk;
                                        console.warn('[TR_MASS_DEBUG] caption setInputText called, result=' + inputResult + ', typedOk=' + captionTypedOk);
                                        await sleep(400);
                                        // 验证（仅用于调试日志，不影响 __trCaptionTypedOk 标志）
                                        var typed = (captionInput.textContent || captionInput.innerText || '').trim();
                                        if (typed.length > 0) {
                                            console.warn('[TR_MASS_DEBUG] caption verification: text retained, typed=' + typed.substring(0, 30));
                                        } else {
                                            console.warn('[TR_MASS_DEBUG] caption verification: textContent empty (React re-rendered), but caption already committed');
                                        }
                                    } catch (capErr) {
                                        console.warn('[TR_MASS_DEBUG] caption typing error: ' + (capErr && capErr.message ? capErr.message : capErr));
                                    }
                                } else {
                                    console.warn('[TR_MASS_DEBUG] caption input not found in preview dialog, will send text separately');
                                }
                            }

                            // WhatsApp: dismiss blocking notification dialogs before sending
                            if (platform === 'whatsapp') {
                                try {
                                    var overlayDismissed = false;
                                    var dismissKeywords = ['好的', 'OK', 'Got it', '明白', 'Dismiss', '关闭', 'Close', '知道了'];
                                    var allBtns = document.querySelectorAll('div[role=""button""], button, span[role=""button""]');
                                    for (var ob = 0; ob < allBtns.length && !overlayDismissed; ob++) {
                                        var oBtn = allBtns[ob];
                                        if (!oBtn || !oBtn.isConnected || !isVisible(oBtn)) continue;
                                        var btnText = (oBtn.textContent || '').trim();
                                        if (btnText.length > 30 || btnText.length < 1) continue;
                                        var isDismiss = false;
                                        for (var dk = 0; dk < dismissKeywords.length; dk++) {
                                            if (btnText.indexOf(dismissKeywords[dk]) >= 0) { isDismiss = true; break; }
                                        }
                                        if (!isDismiss) continue;
                                        // 排除附件预览中的按钮
                                        if (oBtn.closest('[data-testid=""media-caption-input-container""], [data-testid=""media-editor""]')) continue;
                                        // 检查是否在通知弹窗内
                                        var parentOverlay = oBtn.closest('[data-animate-modal-popup], [role=""dialog""], [data-testid=""popup""], [class*=""overlay""], [class*=""modal""]');
                                        if (!parentOverlay) continue;
                                        // 排除附件预览弹窗
                                        if (parentOverlay.querySelector('[data-testid=""media-canvas""], canvas, video')) continue;
                                        console.warn('[TR_MASS_DEBUG] dismissing blocking dialog, button text: ' + btnText);
                                        try { oBtn.click(); overlayDismissed = true; } catch (_) {}
                                    }
                                    if (overlayDismissed) {
                                        console.warn('[TR_MASS_DEBUG] blocking dialog dismissed');
                                        await sleep(500);
                                    }
                                } catch (dismissErr) {
                                    console.warn('[TR_MASS_DEBUG] dismiss dialog error: ' + (dismissErr && dismissErr.message ? dismissErr.message : dismissErr));
                                }
                            }

                            var sendBtn = await waitAttachmentSendButton(attachType, platform === 'whatsapp' ? 120 : 70);
                            console.warn('[TR_MASS_DEBUG] sendBtn found: ' + (sendBtn ? 'yes' : 'no'));
                            if (sendBtn) {
                                try {
                                    var sr = sendBtn.getBoundingClientRect();
                                    console.warn('[TR_MASS_DEBUG] sendBtn rect: (' + Math.round(sr.left) + ',' + Math.round(sr.top) + ') ' + Math.round(sr.width) + 'x' + Math.round(sr.height));
                                    console.warn('[TR_MASS_DEBUG] sendBtn tagName=' + sendBtn.tagName + ' role=' + (sendBtn.getAttribute('role')||'') + ' testid=' + (sendBtn.getAttribute('data-testid')||'') + ' icon=' + (sendBtn.getAttribute('data-icon')||''));
                                    var parentD = sendBtn.closest('div[role=""dialog""], [data-animate-modal-body]');
                                    console.warn('[TR_MASS_DEBUG] sendBtn inDialog=' + (parentD ? 'yes' : 'no'));
                                } catch (_) {}
                            }

                            // Comprehensive diagnostic: scan ALL interactive elements
                            if (platform === 'whatsapp') {
                                try {
                                    // Log ALL data-icon values in the page
                                    var allDataIcons = document.querySelectorAll('[data-icon]');
                                    var iconValues = [];
                                    for (var adi = 0; adi < allDataIcons.length; adi++) {
                                        iconValues.push(allDataIcons[adi].getAttribute('data-icon'));
                                    }
                                    console.warn('[TR_MASS_DEBUG] ALL data-icon values: ' + iconValues.join(', '));

                                    // Find ALL large interactive elements (>25x25) NOT in left sidebar
                                    var allBtns = document.querySelectorAll('button, [role=""button""], div[role=""button""]');
                                    var leftPanelEnd = 0;
                                    try {
                                        var sidePanel = document.querySelector('#side, [data-testid=""chat-list""], nav');
                                        if (sidePanel) { var sRect = sidePanel.getBoundingClientRect(); leftPanelEnd = sRect.right; }
                                    } catch(_){}
                                    console.warn('[TR_MASS_DEBUG] total buttons: ' + allBtns.length + ' leftPanelEnd=' + leftPanelEnd);
                                    var bigBtns = [];
                                    for (var bi = 0; bi < allBtns.length; bi++) {
                                        var b = allBtns[bi];
                                        if (!b || !b.isConnected) continue;
                                        var br = b.getBoundingClientRect();
                                        if (br.width < 25 || br.height < 25) continue;
                                        if (br.left < leftPanelEnd) continue;
                                        var bIcon = b.getAttribute('data-icon') || '';
                                        var bChild = b.querySelector('[data-icon]');
                                        var bChildIcon = bChild ? bChild.getAttribute('data-icon') : '';
                                        var bTestId = b.getAttribute('data-testid') || '';
                                        var bLabel = b.getAttribute('aria-label') || '';
                                        var bTitle = b.title || '';
                                        bigBtns.push({el: b, r: br, icon: bIcon, childIcon: bChildIcon, testid: bTestId, label: bLabel, title: bTitle});
                                        console.warn('[TR_MASS_DEBUG]   btn[' + bigBtns.length + '] at (' + Math.round(br.left+br.width/2) + ',' + Math.round(br.top+br.height/2) + ') ' + Math.round(br.width) + 'x' + Math.round(br.height) + ' icon=' + (bIcon||bChildIcon||'none') + ' testid=' + bTestId + ' label=' + bLabel.substring(0,20));
                                    }
                                } catch (diagErr) {
                                    console.warn('[TR_MASS_DEBUG] diag error: ' + diagErr);
                                }
                            }

                            var waAttachmentCommitted = false;
                            var attachmentSubmitAttempted = false;
                            // WhatsApp: find preview send button by multiple strategies
                            if (platform === 'whatsapp') {
                                var previewSendBtn = null;

                                // Strategy 1: data-icon containing 'send' (case-insensitive) inside dialog
                                try {
                                    var allIcons = document.querySelectorAll('[data-icon]');
                                    for (var si1 = 0; si1 < allIcons.length && !previewSendBtn; si1++) {
                                        var iconVal = (allIcons[si1].getAttribute('data-icon') || '').toLowerCase();
                                        if (iconVal.indexOf('send') < 0) continue;
                                        var footer1 = getWhatsAppFooter();
                                        var sBtn1 = allIcons[si1].closest('button, [role=""button""], div[role=""button""]') || allIcons[si1];
                                        if (footer1 && footer1.contains(sBtn1)) continue;
                                        if (!sBtn1.isConnected) continue;
                                        var sr1 = sBtn1.getBoundingClientRect();
                                        if (sr1.width < 5 || sr1.height < 5) continue;
                                        previewSendBtn = sBtn1;
                                    }
                                } catch (_) {}

                                // Strategy 2: data-testid containing 'send' (not in footer)
                                if (!previewSendBtn) {
                                    try {
                                        var testIds = document.querySelectorAll('[data-testid*=""send""]');
                                        var footer2 = getWhatsAppFooter();
                                        for (var si2 = 0; si2 < testIds.length && !previewSendBtn; si2++) {
                                            var sBtn2 = testIds[si2].closest('button, [role=""button""], div[role=""button""]') || testIds[si2];
                                            if (footer2 && footer2.contains(sBtn2)) continue;
                                            if (!sBtn2.isConnected) continue;
                                            var sr2 = sBtn2.getBoundingClientRect();
                                            if (sr2.width < 5 || sr2.height < 5) continue;
                                            previewSendBtn = sBtn2;
                                        }
                                    } catch (_) {}
                                }

                                // Strategy 3: aria-label containing send keywords (not in footer)
                                if (!previewSendBtn) {
                                    try {
                                        var ariaEls = document.querySelectorAll('[aria-label]');
                                        var footer3 = getWhatsAppFooter();
                                        for (var si3 = 0; si3 < ariaEls.length && !previewSendBtn; si3++) {
                                            var ariaVal = (ariaEls[si3].getAttribute('aria-label') || '').toLowerCase();
                                            if (ariaVal.indexOf('send') < 0 && ariaVal.indexOf('发送') < 0 && ariaVal.indexOf('傳送') < 0 && ariaVal.indexOf('送出') < 0) continue;
                                            var sBtn3 = ariaEls[si3].closest('button, [role=""button""], div[role=""button""]') || ariaEls[si3];
                                            if (footer3 && footer3.contains(sBtn3)) continue;
                                            if (!sBtn3.isConnected) continue;
                                            var sr3 = sBtn3.getBoundingClientRect();
                                            if (sr3.width < 10 || sr3.height < 10) continue;
                                            previewSendBtn = sBtn3;
                                        }
                                    } catch (_) {}
                                }

                                // Strategy 4: POSITION-BASED - find largest circular button in bottom-right
                                if (!previewSendBtn) {
                                    try {
                                        var allB4 = document.querySelectorAll('button, [role=""button""], div[role=""button""]');
                                        var footer4 = getWhatsAppFooter();
                                        var vw = window.innerWidth || 1;
                                        var vh = window.innerHeight || 1;
                                        var bestPos = null;
                                        var bestPosScore = -1;
                                        for (var si4 = 0; si4 < allB4.length; si4++) {
                                            var b4 = allB4[si4];
                                            if (!b4 || !b4.isConnected) continue;
                                            if (footer4 && footer4.contains(b4)) continue;
                                            var r4 = b4.getBoundingClientRect();
                                            if (r4.width < 30 || r4.height < 30) continue;
                                            var cx4 = r4.left + r4.width / 2;
                                            var cy4 = r4.top + r4.height / 2;
                                            // Must be in bottom-right quadrant (right 60%, bottom 60%)
                                            if (cx4 < vw * 0.4 || cy4 < vh * 0.4) continue;
                                            // Score: prefer large, circular, bottom-right
                                            var circularity = 1 - Math.abs(r4.width - r4.height) / Math.max(r4.width, r4.height);
                                            var posScore = (cx4 / vw) * 10 + (cy4 / vh) * 15 + circularity * 8 + Math.min(r4.width, r4.height) / 5;
                                            if (posScore > bestPosScore) {
                                                bestPosScore = posScore;
                                                bestPos = b4;
                                            }
                                        }
                                        if (bestPos) {
                                            previewSendBtn = bestPos;
                                            var bp = bestPos.getBoundingClientRect();
                                            console.warn('[TR_MASS_DEBUG] position-based send btn at (' + Math.round(bp.left+bp.width/2) + ',' + Math.round(bp.top+bp.height/2) + ') ' + Math.round(bp.width) + 'x' + Math.round(bp.height));
                                        }
                                    } catch (_) {}
                                }

                                if (previewSendBtn) {
                                    attachmentSubmitAttempted = true;
                                    var psr = previewSendBtn.getBoundingClientRect();
                                    var cachedX = Math.round(psr.left + psr.width/2);
                                    var cachedY = Math.round(psr.top + psr.height/2);
                                    console.warn('[TR_MASS_DEBUG] PREVIEW send btn FOUND at (' + cachedX + ',' + cachedY + ') ' + Math.round(psr.width) + 'x' + Math.round(psr.height));

                                    // Click the button
                                    console.warn('[TR_MASS_DEBUG] clicking send button...');
                                    previewSendBtn.click();

                                    // Wait and check: is the send button gone from DOM?
                                    // This is the most direct success indicator.
                                    for (var waitR = 0; waitR < 15; waitR++) {
                                        await sleep(400);
                                        // Check 1: is the element we clicked still in DOM?
                                        var stillConnected = previewSendBtn.isConnected;
                                        // Check 2: is any send icon still visible in DOM?
                                        var sendIconAlive = false;
                                        try {
                                            var allIcNow = document.querySelectorAll('[data-icon]');
                                            for (var ic = 0; ic < allIcNow.length; ic++) {
                                                var icv = (allIcNow[ic].getAttribute('data-icon') || '').toLowerCase();
                                                if (icv.indexOf('send') >= 0) {
                                                    var icEl = allIcNow[ic].closest('button, [role=""button""], div[role=""button""]') || allIcNow[ic];
                                                    var footer99 = getWhatsAppFooter();
                                                    if (footer99 && footer99.contains(icEl)) continue;
                                                    var icR = icEl.getBoundingClientRect();
                                                    if (icR.width > 20 && icR.height > 20) {
                                                        sendIconAlive = true;
                                                        break;
                                                    }
                                                }
                                            }
                                        } catch (_) {}

                                        console.warn('[TR_MASS_DEBUG] wait ' + waitR + ': connected=' + stillConnected + ' sendIconAlive=' + sendIconAlive);

                                        if (!stillConnected || !sendIconAlive) {
                                            console.warn('[TR_MASS_DEBUG] send button gone from DOM - candidate success, waiting commit clear...');
                                            waAttachmentCommitted = await confirmAttachmentSendCommitted(attachType, 5200);
                                            if (waAttachmentCommitted) {
                                                return 'ok';
                                            }
                                            waAttachmentCommitted = false;
                                            break;
                                        }
                                    }
                                } else {
                                    console.warn('[TR_MASS_DEBUG] NO preview send btn found by any strategy');
                                }
                            }
                            if (!attachmentSubmitAttempted && !sendBtn && platform === 'telegram_a') {
                                var enterTarget = document.activeElement || document.body;
                                enterTarget.dispatchEvent(new KeyboardEvent('keydown', {
                                    key: 'Enter', code: 'Enter', which: 13, keyCode: 13,
                                    bubbles: true, cancelable: true
                                }));
                                enterTarget.dispatchEvent(new KeyboardEvent('keyup', {
                                    key: 'Enter', code: 'Enter', which: 13, keyCode: 13,
                                    bubbles: true, cancelable: true
                                }));
                                attachmentSubmitAttempted = true;
                                await sleep(240);
                                var enterCommitted = await confirmAttachmentSendCommitted(attachType, 6200);
                                if (enterCommitted) {
                                    return 'ok';
                                }
                            }

                            if (!attachmentSubmitAttempted && sendBtn) {
                                attachmentSubmitAttempted = true;
                                clickSendOnce(sendBtn);
                                await sleep(platform === 'whatsapp' ? 320 : 240);
                                var attachmentCommitted = await confirmAttachmentSendCommitted(
                                    attachType,
                                    platform === 'whatsapp' ? 7200 : 6200
                                );
                                if (attachmentCommitted) {
                                    return 'ok';
                                }
                                return buildAttachmentCommitError(attachType);
                            }

                            if (platform === 'whatsapp') {
                                if (waAttachmentCommitted) {
                                    return 'ok';
                                }
                                return buildAttachmentCommitError(attachType);
                            }

                            return SEND_RESULT.sendButtonMissing + ':' + attachType;
                        };

";
        }
    }
}
