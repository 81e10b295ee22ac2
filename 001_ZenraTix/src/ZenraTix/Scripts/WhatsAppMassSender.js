// WhatsApp 群发模块（内置）：MassSenderViewModel 通过 window['__IQUARETIA_WHATSAPP_MASS_SENDER__'] 调用，接口版本 1。
(function () {
    'use strict';
    var GLOBAL = '__IQUARETIA_WHATSAPP_MASS_SENDER__';
    if (window[GLOBAL] && window[GLOBAL].apiVersion === 1) {
        return;
    }

    var config = {
        "chatList": [
            "#pane-side"
        ],
        "chatItem": [
            "#pane-side [role=\"listitem\"]",
            "#pane-side [role=\"row\"]"
        ],
        "itemTitle": [
            "span[title]"
        ],
        "itemIdAttributes": [
            "data-id"
        ],
        "groupMarkers": [
            "[data-icon=\"default-group\"]",
            "[data-icon=\"default-group-refreshed\"]"
        ],
        "searchBox": [
            "#side div[contenteditable=\"true\"]",
            "div[contenteditable=\"true\"][data-tab=\"3\"]"
        ],
        "composer": [
            "footer div[contenteditable=\"true\"]",
            "#main div[contenteditable=\"true\"][data-tab=\"10\"]"
        ],
        "sendButton": [
            "footer button[aria-label=\"Send\"]",
            "footer [data-icon=\"send\"]",
            "footer [data-icon=\"wds-ic-send-filled\"]"
        ],
        "attachmentSend": [
            "div[role=\"button\"][aria-label=\"Send\"]",
            "[data-icon=\"send\"]",
            "[data-icon=\"wds-ic-send-filled\"]"
        ],
        "captionBox": [
            "div[contenteditable=\"true\"][aria-label*=\"caption\" i]",
            "div[contenteditable=\"true\"][data-tab=\"undefined\"]"
        ],
        "invalidTexts": [
            "invalid",
            "无效"
        ]
    };
    var documentId = 'doc_' + Date.now().toString(36) + '_' + Math.random().toString(36).slice(2);
    var tasks = {};
    var attachments = {};
    var pendingAttachment = null;

    var sleep = function (ms) { return new Promise(function (resolve) { setTimeout(resolve, ms); }); };
    var normalize = function (s) { return (s || '').replace(/\s+/g, ' ').trim(); };
    var first = function (selectors, root) {
        for (var i = 0; i < selectors.length; i++) {
            var el = (root || document).querySelector(selectors[i]);
            if (el) return el;
        }
        return null;
    };
    var all = function (selectors, root) {
        var result = [];
        selectors.forEach(function (selector) {
            Array.prototype.forEach.call((root || document).querySelectorAll(selector), function (el) {
                if (result.indexOf(el) < 0) result.push(el);
            });
        });
        return result;
    };
    var itemName = function (item) {
        var titled = first(config.itemTitle, item);
        return normalize(titled ? (titled.getAttribute('title') || titled.textContent) : item.textContent);
    };
    var itemId = function (item) {
        for (var i = 0; i < config.itemIdAttributes.length; i++) {
            var holder = item.closest('[' + config.itemIdAttributes[i] + ']') || item.querySelector('[' + config.itemIdAttributes[i] + ']');
            if (holder) return holder.getAttribute(config.itemIdAttributes[i]) || '';
        }
        var link = item.querySelector('a[href]') || item.closest('a[href]');
        return link ? link.getAttribute('href') : '';
    };
    var isGroup = function (item) {
        return all(config.groupMarkers, item).length > 0;
    };
    var isLoggedIn = function () { return !!first(config.chatList); };

    var setStatus = function (task, value, stage) {
        task.value = value;
        task.stage = stage || task.stage;
        task.ts = Date.now();
    };

    var typeText = function (editor, text) {
        editor.focus();
        if (document.execCommand && document.execCommand('insertText', false, text)) return;
        if ('value' in editor) {
            editor.value = text;
        } else {
            editor.textContent = text;
        }
        editor.dispatchEvent(new InputEvent('input', { bubbles: true, data: text, inputType: 'insertText' }));
    };

    var pressEnter = function (editor) {
        ['keydown', 'keypress', 'keyup'].forEach(function (type) {
            editor.dispatchEvent(new KeyboardEvent(type, { key: 'Enter', code: 'Enter', keyCode: 13, which: 13, bubbles: true }));
        });
    };

    var waitFor = async function (check, timeoutMs, task) {
        var start = Date.now();
        while (Date.now() - start < timeoutMs) {
            if (task && task.canceled) return null;
            var value = check();
            if (value) return value;
            await sleep(200);
        }
        return null;
    };

    var openChat = async function (task, request) {
        var target = normalize(request.targetName).toLowerCase();
        var ref = request.targetRef || '';
        var findItem = function () {
            return all(config.chatItem).filter(function (item) {
                return (ref && itemId(item) === ref) || itemName(item).toLowerCase() === target;
            })[0] || null;
        };
        var item = findItem();
        if (!item) {
            var search = first(config.searchBox);
            if (!search) return false;
            typeText(search, request.targetName);
            item = await waitFor(findItem, 8000, task);
        }
        if (!item) return false;
        (item.querySelector('[role="button"], a') || item).click();
        return !!(await waitFor(function () { return first(config.composer); }, 10000, task));
    };

    var attachFile = async function (task, attachment, caption) {
        var isImage = attachment.attachType === 'image';
        var input = all(['input[type="file"]']).filter(function (el) {
            var accept = el.getAttribute('accept') || '';
            return isImage ? (accept === '' || accept.indexOf('image') >= 0) : accept.indexOf('image') < 0;
        })[0] || first(['input[type="file"]']);
        if (!input) return 'error:attachment_input_missing';
        var transfer = new DataTransfer();
        transfer.items.add(attachment.file);
        input.files = transfer.files;
        input.dispatchEvent(new Event('change', { bubbles: true }));
        setStatus(task, 'running', 'attachment_preview');
        var sendButton = await waitFor(function () { return first(config.attachmentSend); }, 20000, task);
        if (!sendButton) return 'error:attachment_preview_timeout';
        if (caption) {
            var captionBox = first(config.captionBox);
            if (captionBox) typeText(captionBox, caption);
            await sleep(300);
        }
        sendButton.click();
        return null;
    };

    var runSend = async function (task, request) {
        try {
            setStatus(task, 'running', 'open_chat');
            if (!request.chatPreOpened && !(await openChat(task, request))) {
                setStatus(task, 'error:target_not_found', 'open_chat');
                return;
            }
            if (task.canceled) { setStatus(task, 'error:canceled', 'canceled'); return; }
            var mode = request.sendMode || 'text_only';
            var text = request.messageText || '';
            if (mode === 'text_only') {
                var editor = await waitFor(function () { return first(config.composer); }, 10000, task);
                if (!editor) { setStatus(task, 'error:composer_missing', 'compose'); return; }
                setStatus(task, 'running', 'compose');
                typeText(editor, text);
                await sleep(300);
                var button = first(config.sendButton);
                if (button) button.click(); else pressEnter(editor);
            } else {
                var attachment = pendingAttachment && pendingAttachment.file ? pendingAttachment : null;
                if (!attachment) { setStatus(task, 'error:attachment_missing', 'attachment'); return; }
                var caption = mode === 'image_with_text' || mode === 'file_with_text' ? text : '';
                var error = await attachFile(task, attachment, caption);
                if (error) { setStatus(task, error, 'attachment'); return; }
            }
            await sleep(800);
            setStatus(task, task.canceled ? 'error:canceled' : 'sent:' + mode, 'done');
        } catch (e) {
            setStatus(task, 'error:' + ((e && e.message) || e), 'exception');
        }
    };

    window[GLOBAL] = {
        apiVersion: 1,

        getContacts: function () {
            try {
                if (!isLoggedIn()) {
                    return { apiVersion: 1, status: 'not_logged_in', error: '', contacts: [], diagnostics: { url: location.href } };
                }
                var contacts = [];
                var seen = {};
                all(config.chatItem).forEach(function (item) {
                    var name = itemName(item);
                    if (!name) return;
                    var id = itemId(item) || name;
                    if (seen[id]) return;
                    seen[id] = true;
                    contacts.push({ name: name, id: id, type: isGroup(item) ? 'group' : 'contact' });
                });
                return {
                    apiVersion: 1,
                    status: contacts.length ? 'ready' : 'empty',
                    error: '',
                    contacts: contacts,
                    diagnostics: { url: location.href, items: contacts.length }
                };
            } catch (e) {
                return { apiVersion: 1, status: 'error', error: String((e && e.message) || e), contacts: [], diagnostics: null };
            }
        },

        hasAttachment: function (token) {
            var committed = !!attachments[token];
            if (committed) pendingAttachment = attachments[token];
            return committed;
        },

        beginAttachment: function (meta) {
            pendingAttachment = { token: meta.token, fileName: meta.fileName, mimeType: meta.mimeType, attachType: meta.attachType, chunks: [], file: null };
            return 'ok';
        },

        appendAttachmentChunk: function (chunk) {
            if (!pendingAttachment) return 'no_attachment';
            pendingAttachment.chunks.push(chunk);
            return 'ok';
        },

        completeAttachment: function () {
            if (!pendingAttachment) return 'no_attachment';
            try {
                var binary = atob(pendingAttachment.chunks.join(''));
                var bytes = new Uint8Array(binary.length);
                for (var i = 0; i < binary.length; i++) bytes[i] = binary.charCodeAt(i);
                pendingAttachment.file = new File([bytes], pendingAttachment.fileName, { type: pendingAttachment.mimeType });
                pendingAttachment.chunks = [];
                attachments = {};
                attachments[pendingAttachment.token] = pendingAttachment;
                return 'ok';
            } catch (e) {
                return 'decode_failed';
            }
        },

        getNavigationTarget: function (request) {
            var target = normalize(request.targetRef || request.targetName);
            var phone = target.replace(/[^0-9]/g, '');
            return { url: phone ? 'https://web.whatsapp.com/send?phone=' + phone : '', phone: phone };
        },

        getConversationStatus: function (request) {
            var text = normalize((first(['[role="dialog"]', '[data-animate-modal-popup="true"]']) || {}).textContent || '').toLowerCase();
            if (config.invalidTexts.some(function (t) { return text.indexOf(t) >= 0; })) {
                return { apiVersion: 1, status: 'invalid', taskId: request.taskId, error: 'invalid_phone_number' };
            }
            return { apiVersion: 1, status: first(config.composer) ? 'ready' : 'pending', taskId: request.taskId, error: '' };
        },

        startSend: function (request) {
            var task = { value: 'pending', stage: 'init', ts: Date.now(), canceled: false };
            tasks[request.taskId] = task;
            runSend(task, request);
            return { apiVersion: 1, status: 'started', taskId: request.taskId, error: '' };
        },

        getSendStatus: function (taskId) {
            var task = tasks[taskId] || { value: 'error:unknown_task', stage: 'unknown', ts: Date.now() };
            return {
                apiVersion: 1,
                documentId: documentId,
                value: task.value,
                stage: task.stage,
                url: location.href,
                ready: document.readyState,
                title: document.title,
                ts: task.ts
            };
        },

        ackNativeClick: function (taskId, reqId) {
            return tasks[taskId] ? 'ok' : 'unknown_task';
        },

        cancelSend: function (taskId) {
            if (tasks[taskId]) tasks[taskId].canceled = true;
            return 'ok';
        },

        releaseSend: function (taskId) {
            delete tasks[taskId];
            return 'ok';
        }
    };
})();
