/*
 * Keeps a WhatsApp Web page script that scans the chat rows under pane-side, dedupes them by a
 * normalized lowercase title, and sends one JSON event per new title to QuaretiaObject.trackLead.
 * Rows count as groups when they show a group or community icon, or their text contains " group",
 * "members", "participants" or Chinese group or member words. GetScript does not build this
 * script.
 */
namespace ZenraTix.Models.ChatViewUtil;

/// <summary>
/// Holds the page script that reports new WhatsApp chat list entries back
/// to <c>QuaretiaObject.trackLead</c>.
/// </summary>
internal static class LeadTrackerScriptProvider
{
    /// <summary>
    /// chatType is not read, and every call returns string.Empty.
    /// </summary>
    public static string GetScript(string chatType) => string.Empty;

    /// <summary>
    /// A second injection finds window.__QuaretiaWaLeadTracker and only rescans. The first scan
    /// that finds rows tags its items baseline; later scans tag them new_dialog. An empty pane
    /// returns early, so the baseline waits for rows. Keys enter seen before reporting, so if
    /// trackLead is absent they are never sent later. The seen set lives in page memory, so a
    /// reload re-reports everything as baseline. Overlapping scans are dropped, not queued.
    /// Mutations are debounced to one scan 500 ms after the last change. Bootstrap runs at 1.2 s,
    /// at 4 s, then every 5 s, attaching the observer once the pane exists.
    /// </summary>
    private static string GetWhatsAppScript() =>
        """
        (() => {
            if (window.__QuaretiaWaLeadTracker) {
                if (typeof window.__QuaretiaWaLeadTracker.scan === "function") {
                    window.__QuaretiaWaLeadTracker.scan();
                }
                return;
            }

            const state = {
                seen: new Set(),
                baselineDone: false,
                observer: null,
                pendingTimer: null,
                scanning: false
            };
            window.__QuaretiaWaLeadTracker = state;

            const ignoredTitles = new Set([
                "whatsapp",
                "facebook",
                "facebook business",
                "archived",
                "status",
                "communities",
                "channels"
            ]);

            const normalize = (value) => (value || "")
                .toString()
                .normalize("NFKC")
                .replace(/\s+/g, " ")
                .trim();

            const keyOf = (value) => normalize(value).toLowerCase();
            const pane = () => document.getElementById("pane-side");

            const isIgnoredTitle = (title) => {
                const key = keyOf(title);
                if (!key || ignoredTitles.has(key)) return true;
                if (key.startsWith("whatsapp ") || key.startsWith("facebook ")) return true;
                return false;
            };

            const findTitle = (row) => {
                const titleSpan = row.querySelector("span[title]:not([title=''])");
                if (titleSpan) {
                    const title = normalize(titleSpan.getAttribute("title"));
                    if (title) return title;
                }

                const textSpan = row.querySelector("span[dir='auto']");
                return textSpan ? normalize(textSpan.textContent) : "";
            };

            const isGroupRow = (row) => {
                if (row.querySelector("[data-icon*='group'], [data-icon*='community']")) return true;
                const text = keyOf(row.innerText);
                return text.includes(" group") ||
                    text.includes("members") ||
                    text.includes("participants") ||
                    text.includes("群组") ||
                    text.includes("群聊") ||
                    text.includes("成员");
            };

            const collectRows = () => {
                const side = pane();
                if (!side) return [];
                return Array.from(side.querySelectorAll("div[role='gridcell'], div[role='row'], div[role='listitem']"));
            };

            const report = async (item, isBaseline) => {
                if (!window.QuaretiaObject || typeof window.QuaretiaObject.trackLead !== "function") {
                    return;
                }

                const payload = {
                    eventId: `wa|${item.key}`,
                    platform: "whatsapp",
                    fanKey: item.key,
                    fanName: item.title,
                    fanPhone: "",
                    fanUsername: "",
                    eventType: isBaseline ? "baseline" : "new_dialog",
                    source: "wa_pane_side",
                    isGroup: item.isGroup,
                    isBaseline,
                    eventTime: new Date().toISOString()
                };

                try {
                    await window.QuaretiaObject.trackLead(JSON.stringify(payload));
                } catch (error) {
                    console.warn("[Quaretia] WA lead track failed", error);
                }
            };

            state.scan = async () => {
                if (state.scanning) return;
                state.scanning = true;
                try {
                    const rows = collectRows();
                    if (rows.length === 0) return;

                    const isBaseline = !state.baselineDone;
                    const items = [];
                    for (const row of rows) {
                        const title = findTitle(row);
                        if (isIgnoredTitle(title)) continue;

                        const key = keyOf(title);
                        if (!key || state.seen.has(key)) continue;

                        state.seen.add(key);
                        items.push({
                            key,
                            title,
                            isGroup: isGroupRow(row)
                        });
                    }

                    for (const item of items) {
                        await report(item, isBaseline);
                    }

                    if (!state.baselineDone) {
                        state.baselineDone = true;
                    }
                } finally {
                    state.scanning = false;
                }
            };

            const attachObserver = () => {
                const side = pane();
                if (!side || state.observer) return;
                state.observer = new MutationObserver(() => {
                    clearTimeout(state.pendingTimer);
                    state.pendingTimer = setTimeout(() => state.scan(), 500);
                });
                state.observer.observe(side, { childList: true, subtree: true });
            };

            const bootstrap = () => {
                attachObserver();
                state.scan();
            };

            setTimeout(bootstrap, 1200);
            setTimeout(bootstrap, 4000);
            setInterval(bootstrap, 5000);
        })();
        """;
}
