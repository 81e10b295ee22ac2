/*
 * Builds the text of a self-invoking JavaScript function that, when evaluated in a Telegram web
 * page, scrapes the chat list and returns it as a JSON string. The script finds chat-list
 * containers and gathers row elements under each. For every row it picks a display name,
 * classifies the row as a group or a contact, and derives a reference id. Rows are deduplicated by
 * reference and type, and service entries such as saved messages and archives are dropped. The
 * result is a JSON array of objects with name, id and type fields, or an empty array when nothing
 * matches.
 */
using System;
using System.CodeDom.Compiler;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using Serilog;
using ZenraTix.Models;

namespace ZenraTix.TransControls.MassSender
{
    public partial class MassSenderViewModel
    {
        /// <summary>
        /// The only C# logic is choosing a root selector list by chat type and splicing it into the
        /// script as a JavaScript array literal; the rest is fixed text. Doubled quotes in the
        /// verbatim string become single double quotes in the emitted JavaScript, so attribute
        /// selectors such as [class*="title"] stay valid. Within each root, a row matched by
        /// several row selectors is processed once, because a Set of visited nodes guards the
        /// merged list. No instance state is read, so the same chatType always yields identical
        /// text.
        /// </summary>
        private string BuildTelegramFetchContactsScript(string chatType)
        {
            // Both lists hold the same five selectors in a different order. The script runs
            // querySelector for each, so only the first match per selector is scanned, and rows
            // are emitted in root order. The comparison ignores case, so "Telegram_A" picks the
            // first list. Any other value picks the second, including null, which string.Equals
            // treats as unequal. Nested roots can contain the same rows, and the script's shared
            // seen map keeps such duplicates out of the results.
            var rootSelectors = string.Equals(chatType, "telegram_a", StringComparison.OrdinalIgnoreCase)
                ? "['#LeftColumn','#LeftColumn-main','.chatlist','#chatlist-container','[class*=\"chat-list\"]']"
                : "['#chatlist-container','.chatlist','[class*=\"chat-list\"]','#LeftColumn','#LeftColumn-main']";

            // pickName takes the first title element whose title, aria-label or text is 1 to 120
            // characters long, and otherwise falls back to the row's aria-label. detectType
            // returns 'group' at the first hit in a cascade: negative or -100 ids, type
            // attributes, keywords, icons, href patterns, then member-count text. If nothing hits,
            // it returns 'contact'. pickRef reads only the row's own attributes, in this order:
            // peer id, dialog id, @-stripped username, href without query, then name. For example,
            // peer id -1001234 named Dev Chat gives key peer:-1001234|group. The whole document is
            // scanned only when no root produced results.
            return @"
                (function() {
                    var results = [];
                    var seen = {};

                    var normalize = function(s) {
                        return (s || '').replace(/\s+/g, ' ').trim();
                    };

                    var rootSelectors = " + rootSelectors + @";
                    var rowSelectors = ['.chatlist-chat', '.ListItem', 'a.Chat', '.Dialog', 'div[role=""listitem""]', '[data-peer-id]', '[data-dialog-id]'];
                    var titleSelectors = ['.peer-title', '.user-title', '.fullName', 'h3', '[class*=""title""]', '[dir=""auto""]'];
                    var subtitleSelectors = ['.last-message', '.peer-subtitle', '.subtitle', '.status', '.user-status', '[class*=""subtitle""]'];

                    var pickName = function(row) {
                        for (var i = 0; i < titleSelectors.length; i++) {
                            var el = row.querySelector(titleSelectors[i]);
                            if (!el) continue;
                            var n = normalize(el.getAttribute('title') || el.getAttribute('aria-label') || el.textContent);
                            if (n && n.length <= 120) return n;
                        }

                        var aria = normalize(row.getAttribute('aria-label'));
                        if (aria && aria.length <= 120) return aria;
                        return '';
                    };

                    var detectType = function(row) {
                        var readAttrDeep = function(attr) {
                            var val = normalize(row.getAttribute(attr));
                            if (val) return val;
                            var child = row.querySelector('[' + attr + ']');
                            if (child) {
                                return normalize(child.getAttribute(attr));
                            }
                            return '';
                        };

                        var peerId = readAttrDeep('data-peer-id');
                        if (peerId && (peerId.charAt(0) === '-' || peerId.indexOf('-100') >= 0)) return 'group';

                        var dialogId = readAttrDeep('data-dialog-id');
                        if (dialogId && (dialogId.charAt(0) === '-' || dialogId.indexOf('-100') >= 0)) return 'group';

                        var dataPeer = readAttrDeep('data-peer');
                        if (dataPeer && (dataPeer.charAt(0) === '-' || dataPeer.indexOf('-100') >= 0)) return 'group';

                        var dataType = (row.getAttribute('data-type') || '').toLowerCase();
                        if (dataType.indexOf('group') >= 0 || dataType.indexOf('channel') >= 0 || dataType.indexOf('supergroup') >= 0) {
                            return 'group';
                        }

                        var aria = normalize((row.getAttribute('aria-label') || '').toLowerCase());
                        if (aria.indexOf('group') >= 0
                            || aria.indexOf('channel') >= 0
                            || aria.indexOf('supergroup') >= 0
                            || aria.indexOf('讨论组') >= 0
                            || aria.indexOf('频道') >= 0
                            || aria.indexOf('群') >= 0) {
                            return 'group';
                        }

                        var cls = (row.className || '').toLowerCase();
                        if (/(^|\s)(group|channel|supergroup)(\s|$)/.test(cls)) {
                            return 'group';
                        }

                        var typeIcon = row.querySelector('[class*=""group""], [class*=""channel""], [class*=""supergroup""], [class*=""broadcast""], [class*=""tgico-group""], [class*=""tgico-channel""], [data-icon*=""group""], [data-icon*=""channel""]');
                        if (typeIcon) {
                            return 'group';
                        }

                        var anchor = null;
                        if ((row.tagName || '').toLowerCase() === 'a') {
                            anchor = row;
                        } else {
                            anchor = row.querySelector('a[href]');
                        }
                        var href = normalize((anchor && anchor.getAttribute('href')) || row.getAttribute('href')).toLowerCase();
                        if (href) {
                            if (href.indexOf('-100') >= 0
                                || href.indexOf('/c/') >= 0
                                || href.indexOf('peer=-') >= 0
                                || href.indexOf('dialog=-') >= 0
                                || href.indexOf('#-') >= 0) {
                                return 'group';
                            }
                        }

                        var secondary = '';
                        for (var i = 0; i < subtitleSelectors.length; i++) {
                            var el = row.querySelector(subtitleSelectors[i]);
                            if (!el) continue;
                            secondary = normalize(el.textContent).toLowerCase();
                            if (secondary) break;
                        }

                        var whole = normalize((secondary + ' ' + (row.textContent || '')).toLowerCase());
                        if (/\b(members?|participants?|subscribers?)\b/.test(whole)
                            || whole.indexOf('成员') >= 0
                            || whole.indexOf('参与者') >= 0
                            || whole.indexOf('订阅') >= 0
                            || whole.indexOf('频道') >= 0) {
                            return 'group';
                        }

                        return 'contact';
                    };

                    var pickRef = function(row, name) {
                        var peerId = normalize(row.getAttribute('data-peer-id'));
                        if (peerId) return 'peer:' + peerId;

                        var dialogId = normalize(row.getAttribute('data-dialog-id'));
                        if (dialogId) return 'dialog:' + dialogId;

                        var userName = normalize(row.getAttribute('data-peer-username') || row.getAttribute('data-username')).replace(/^@+/, '');
                        if (userName) return 'user:' + userName.toLowerCase();

                        var anchor = null;
                        if ((row.tagName || '').toLowerCase() === 'a') {
                            anchor = row;
                        } else {
                            anchor = row.querySelector('a[href]');
                        }

                        var href = normalize((anchor && anchor.getAttribute('href')) || row.getAttribute('href'));
                        if (href) {
                            if (href.indexOf('http://') === 0 || href.indexOf('https://') === 0) {
                                try {
                                    var u = new URL(href, window.location.origin);
                                    href = (u.pathname || '') + (u.hash || '');
                                } catch (_) {}
                            }
                            var q = href.indexOf('?');
                            if (q >= 0) href = href.substring(0, q);
                            href = normalize(href);
                            if (href) return 'href:' + href.toLowerCase();
                        }

                        var n = normalize(name).toLowerCase();
                        if (n) return 'name:' + n;
                        return '';
                    };

                    var pushItem = function(name, type, ref) {
                        var n = normalize(name);
                        if (!n || n.length > 120) return;

                        var low = n.toLowerCase();
                        if (low === 'saved messages' || low === 'archived chats' || low === 'archive'
                            || low === '已保存的消息' || low === '存档') {
                            return;
                        }

                        var t = type === 'group' ? 'group' : 'contact';
                        var safeRef = normalize(ref);
                        var key = (safeRef ? safeRef.toLowerCase() : (low + '|' + t)) + '|' + t;
                        if (seen[key]) return;
                        seen[key] = true;

                        results.push({ name: n, id: (safeRef || ('name:' + low)), type: t });
                    };

                    var collectFromRoot = function(root) {
                        if (!root) return;
                        var merged = [];
                        var mark = new Set();

                        for (var i = 0; i < rowSelectors.length; i++) {
                            var nodes = root.querySelectorAll(rowSelectors[i]);
                            for (var j = 0; j < nodes.length; j++) {
                                var row = nodes[j];
                                if (!mark.has(row)) {
                                    mark.add(row);
                                    merged.push(row);
                                }
                            }
                        }

                        for (var k = 0; k < merged.length; k++) {
                            var row = merged[k];
                            var name = pickName(row);
                            if (!name) continue;
                            var type = detectType(row);
                            var ref = pickRef(row, name);
                            pushItem(name, type, ref);
                        }
                    };

                    for (var r = 0; r < rootSelectors.length; r++) {
                        var root = document.querySelector(rootSelectors[r]);
                        if (root) collectFromRoot(root);
                    }

                    if (results.length === 0) {
                        collectFromRoot(document);
                    }

                    return JSON.stringify(results);
                })();
            ";
        }

	}
}
