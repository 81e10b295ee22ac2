using System;

namespace ZenraTix.TransControls.Browser
{
    /// <summary>
    /// js字符串
    /// </summary>
    class ShimJs
    {
        /// <summary>
        /// 返回需要运行的js
        /// </summary>
        public static string JSSCRIPT = @"
(function () {
  var w = window;

  // 添加启动日志
  console.log(""[WebView2 Shim] 开始初始化 WebView2 Shim..."");

  function noop() {}
  function mkEvent() {
    return {
      addListener: noop,
      removeListener: noop,
      hasListener: function () { return false; },
      hasListeners: function () { return false; }
    };
  }
  function ensure(obj, key, val) {
    if (obj[key] === undefined || obj[key] === null) obj[key] = val;
    return obj[key];
  }
  function ok(v) { return Promise.resolve(v); }

  if (!w.crypto) w.crypto = {};
  if (typeof w.crypto.randomUUID !== ""function"") {
    w.crypto.randomUUID = function () {
      var t = Date.now().toString(16);
      var r = Math.floor(Math.random() * 0xffffffff).toString(16).padStart(8, ""0"");
      return t + ""-"" + r + ""-"" + Math.random().toString(16).slice(2, 10);
    };
  }

  // IndexedDB.databases() 模拟（某些环境不支持）
  if (w.indexedDB && typeof w.indexedDB.databases !== ""function"") {
    console.log(""[WebView2 Shim] 添加 indexedDB.databases() 模拟"");
    w.indexedDB.databases = function () {
      console.log(""[WebView2 Shim] indexedDB.databases() 被调用，返回空数组"");
      return Promise.resolve([]);
    };
  }

  console.log(""[WebView2 Shim] 初始化 Chrome API..."");
  ensure(w, ""chrome"", {});
  var c = w.chrome;

  var runtime = ensure(c, ""runtime"", {});
  ensure(runtime, ""id"", ""line-webview2-extension"");
  ensure(runtime, ""lastError"", null);
  ensure(runtime, ""onMessage"", mkEvent());
  ensure(runtime, ""onConnect"", mkEvent());
  ensure(runtime, ""onInstalled"", mkEvent());
  ensure(runtime, ""sendMessage"", function (_msg, cb) { if (typeof cb === ""function"") cb(); return ok(); });
  ensure(runtime, ""getManifest"", function () { return { version: ""3.7.0"", name: ""LINE"" }; });
  ensure(runtime, ""getURL"", function (path) {
    path = (path || """").replace(/^\//, """");
    return ""chrome-extension://"" + runtime.id + ""/"" + path;
  });
  ensure(runtime, ""onMessageExternal"", mkEvent());
  ensure(runtime, ""onConnectExternal"", mkEvent());

  var i18n = ensure(c, ""i18n"", {});
  ensure(i18n, ""getMessage"", function (name, substitutions) {
    if (Array.isArray(substitutions) && substitutions.length > 0) {
      return String(name || """") + "" "" + substitutions.join("" "");
    }
    return String(name || """");
  });

  var management = ensure(c, ""management"", {});
  ensure(management, ""getSelf"", function (cb) {
    var ext = { id: runtime.id, name: ""LINE"", enabled: true, type: ""extension"", installType: ""development"" };
    if (typeof cb === ""function"") cb(ext);
    return ok(ext);
  });
  ensure(management, ""get"", function (id, cb) {
    var ext = { id: id || runtime.id, name: ""LINE"", enabled: true, type: ""extension"", installType: ""development"" };
    if (typeof cb === ""function"") cb(ext);
    return ok(ext);
  });

  var tabs = ensure(c, ""tabs"", {});
  ensure(tabs, ""onUpdated"", mkEvent());
  ensure(tabs, ""onRemoved"", mkEvent());
  ensure(tabs, ""onActivated"", mkEvent());
  ensure(tabs, ""onCreated"", mkEvent());
  ensure(tabs, ""query"", function (_q, cb) { var v = []; if (typeof cb === ""function"") cb(v); return ok(v); });
  ensure(tabs, ""get"", function (id, cb) { var v = { id: id || 1, url: w.location.href, active: true }; if (typeof cb === ""function"") cb(v); return ok(v); });
  var nativeGetZoom = typeof tabs.getZoom === ""function"" ? tabs.getZoom.bind(tabs) : null;
  tabs.getZoom = function (_tabId, cb) {
    function done(v) {
      if (typeof _tabId === ""function"") _tabId(v);
      if (typeof cb === ""function"") cb(v);
      return ok(v);
    }
    if (!nativeGetZoom) return done(1);
    try {
      if (typeof _tabId === ""function"") {
        nativeGetZoom(_tabId);
        return ok(1);
      }
      if (typeof cb === ""function"") {
        if (typeof _tabId === ""number"") nativeGetZoom(_tabId, cb);
        else nativeGetZoom(cb);
        return ok(1);
      }
      // Promise-style fallback for code like chrome.tabs.getZoom().then(...)
      return new Promise(function (resolve) {
        try {
          nativeGetZoom(function (z) { resolve(typeof z === ""number"" ? z : 1); });
        } catch (_e1) {
          try {
            nativeGetZoom(undefined, function (z) { resolve(typeof z === ""number"" ? z : 1); });
          } catch (_e2) {
            resolve(1);
          }
        }
      });
    } catch (_e) {
      return done(1);
    }
  };
  ensure(tabs, ""setZoom"", function (_tabId, _zoom, cb) { if (typeof cb === ""function"") cb(); return ok(); });
  ensure(tabs, ""sendMessage"", function (_id, _msg, _opts, cb) {
    if (typeof _opts === ""function"") _opts();
    if (typeof cb === ""function"") cb();
    return ok();
  });

  var action = ensure(c, ""action"", {});
  ensure(action, ""onClicked"", mkEvent());
  ensure(action, ""setIcon"", function () { return ok(); });
  ensure(action, ""setTitle"", function () { return ok(); });
  ensure(action, ""setBadgeText"", function () { return ok(); });
  ensure(action, ""setBadgeBackgroundColor"", function () { return ok(); });
  ensure(c, ""browserAction"", action);

  // Storage API (使用 localStorage 作为后端)
  var storage = ensure(c, ""storage"", {});
  var storageLocal = ensure(storage, ""local"", {});
  ensure(storageLocal, ""get"", function (keys, cb) {
    var result = {};
    if (typeof keys === ""string"") keys = [keys];
    if (Array.isArray(keys)) {
      keys.forEach(function (k) {
        try {
          var v = localStorage.getItem(""webview2_storage_"" + k);
          if (v !== null) result[k] = JSON.parse(v);
        } catch (e) {}
      });
    } else if (keys && typeof keys === ""object"") {
      Object.keys(keys).forEach(function (k) {
        var d = keys[k];
        try {
          var v = localStorage.getItem(""webview2_storage_"" + k);
          result[k] = v !== null ? JSON.parse(v) : d;
        } catch (e) { result[k] = d; }
      });
    } else if (keys === null || keys === undefined) {
      for (var i = 0; i < localStorage.length; i++) {
        var key = localStorage.key(i);
        if (key && key.indexOf(""webview2_storage_"") === 0) {
          var realKey = key.substring(17);
          try {
            result[realKey] = JSON.parse(localStorage.getItem(key));
          } catch (e) {}
        }
      }
    }
    if (typeof cb === ""function"") cb(result);
    return ok(result);
  });
  ensure(storageLocal, ""set"", function (items, cb) {
    Object.keys(items).forEach(function (k) {
      try {
        localStorage.setItem(""webview2_storage_"" + k, JSON.stringify(items[k]));
      } catch (e) {}
    });
    if (typeof cb === ""function"") cb();
    return ok();
  });
  ensure(storageLocal, ""remove"", function (keys, cb) {
    if (typeof keys === ""string"") keys = [keys];
    keys.forEach(function (k) {
      localStorage.removeItem(""webview2_storage_"" + k);
    });
    if (typeof cb === ""function"") cb();
    return ok();
  });
  ensure(storageLocal, ""clear"", function (cb) {
    var toRemove = [];
    for (var i = 0; i < localStorage.length; i++) {
      var key = localStorage.key(i);
      if (key && key.indexOf(""webview2_storage_"") === 0) toRemove.push(key);
    }
    toRemove.forEach(function (k) { localStorage.removeItem(k); });
    if (typeof cb === ""function"") cb();
    return ok();
  });

  // System Display API
  var system = ensure(c, ""system"", {});
  var display = ensure(system, ""display"", {});
  ensure(display, ""getInfo"", function (cb) {
    var info = [{
      id: ""default"",
      bounds: {
        left: 0,
        top: 0,
        width: w.screen.width || 1920,
        height: w.screen.height || 1080
      }
    }];
    if (typeof cb === ""function"") cb(info);
    return ok(info);
  });

  // Windows API
  var windows = ensure(c, ""windows"", {});
  ensure(windows, ""onRemoved"", mkEvent());
  ensure(windows, ""getCurrent"", function (cb) {
    var win = { id: 1, focused: true, type: ""normal"", state: ""normal"" };
    if (typeof cb === ""function"") cb(win);
    return ok(win);
  });
  ensure(windows, ""getAll"", function (_opts, cb) {
    if (typeof _opts === ""function"") { cb = _opts; _opts = {}; }
    var list = [{ id: 1, focused: true, type: ""normal"", state: ""normal"" }];
    if (typeof cb === ""function"") cb(list);
    return ok(list);
  });
  ensure(windows, ""create"", function (options, cb) {
    console.log(""[WebView2 Shim] chrome.windows.create - 在 WebView2 环境中跳过"");
    var win = { id: 1, focused: true };
    if (typeof cb === ""function"") cb(win);
    return ok(win);
  });
  ensure(windows, ""update"", function (windowId, updateInfo, cb) {
    var win = { id: windowId, focused: updateInfo.focused };
    if (typeof cb === ""function"") cb(win);
    return ok(win);
  });
  ensure(windows, ""remove"", function (_windowId, cb) {
    if (typeof cb === ""function"") cb();
    return ok();
  });

  var extension = ensure(c, ""extension"", {});
  ensure(extension, ""getViews"", function () { return [w]; });

  var cookies = ensure(c, ""cookies"", {});
  ensure(cookies, ""remove"", function (_details, cb) {
    var result = { name: """", storeId: ""0"", url: """" };
    if (typeof cb === ""function"") cb(result);
    return ok(result);
  });
  ensure(cookies, ""getAll"", function (_details, cb) {
    var result = [];
    if (typeof cb === ""function"") cb(result);
    return ok(result);
  });

  var sidePanel = ensure(c, ""sidePanel"", {});
  ensure(sidePanel, ""onClicked"", mkEvent());

  var contextMenus = ensure(c, ""contextMenus"", {});
  ensure(contextMenus, ""onClicked"", mkEvent());
  ensure(contextMenus, ""create"", function () { return 1; });
  ensure(contextMenus, ""update"", function () { return ok(); });
  ensure(contextMenus, ""remove"", function (_id, cb) { if (typeof cb === ""function"") cb(); return ok(); });
  ensure(contextMenus, ""removeAll"", function (cb) { if (typeof cb === ""function"") cb(); return ok(); });

  var notifications = ensure(c, ""notifications"", {});
  ensure(notifications, ""onClicked"", mkEvent());
  ensure(notifications, ""onClosed"", mkEvent());
  ensure(notifications, ""create"", function (id, _opts, cb) {
    if (typeof id === ""object"") { cb = _opts; id = ""notif_"" + Date.now(); }
    if (typeof cb === ""function"") cb(id || ""notif_"" + Date.now());
    return ok(id || ""notif_"" + Date.now());
  });
  ensure(notifications, ""clear"", function (_id, cb) { if (typeof cb === ""function"") cb(true); return ok(true); });

  var storage = ensure(c, ""storage"", {});
  var localStore = {};
  function getStore() {
    try {
      var s = localStorage.getItem(""__line_webview2_store__"");
      if (s) localStore = JSON.parse(s);
    } catch (_e) {}
    return localStore;
  }
  function saveStore() {
    try { localStorage.setItem(""__line_webview2_store__"", JSON.stringify(localStore)); } catch (_e) {}
  }
  function makeArea() {
    return {
      get: function (keys, cb) {
        var store = getStore();
        var out = {};
        if (keys == null) out = Object.assign({}, store);
        else if (typeof keys === ""string"") { if (store[keys] !== undefined) out[keys] = store[keys]; }
        else if (Array.isArray(keys)) keys.forEach(function (k) { if (store[k] !== undefined) out[k] = store[k]; });
        else Object.keys(keys).forEach(function (k) { out[k] = store[k] !== undefined ? store[k] : keys[k]; });
        if (typeof cb === ""function"") cb(out);
        return ok(out);
      },
      set: function (items, cb) { Object.assign(localStore, items || {}); saveStore(); if (typeof cb === ""function"") cb(); return ok(); },
      remove: function (keys, cb) {
        if (typeof keys === ""string"") keys = [keys];
        (keys || []).forEach(function (k) { delete localStore[k]; });
        saveStore();
        if (typeof cb === ""function"") cb();
        return ok();
      },
      clear: function (cb) { localStore = {}; saveStore(); if (typeof cb === ""function"") cb(); return ok(); }
    };
  }
  ensure(storage, ""local"", makeArea());
  ensure(storage, ""sync"", storage.local);
  ensure(storage, ""session"", storage.local);
  ensure(storage, ""onChanged"", mkEvent());

  // Final fallback: auto-stub any missing chrome.* namespace/event chain.
  function makeNodeProxy() {
    return new Proxy({}, {
      get: function (obj, prop) {
        if (prop in obj) return obj[prop];
        if (typeof prop === ""string"" && prop.indexOf(""on"") === 0) {
          var ev = mkEvent();
          obj[prop] = ev;
          return ev;
        }
        var child = makeNodeProxy();
        obj[prop] = child;
        return child;
      },
      set: function (obj, prop, value) {
        obj[prop] = value;
        return true;
      }
    });
  }

  w.chrome = new Proxy(c, {
    get: function (obj, prop) {
      var val = obj[prop];
      if (val !== undefined && val !== null) return val;
      if (typeof prop === ""string"" && prop.indexOf(""on"") === 0) return mkEvent();
      var child = makeNodeProxy();
      obj[prop] = child;
      return child;
    },
    set: function (obj, prop, value) {
      obj[prop] = value;
      return true;
    }
  });

  // Capture runtime failures to browser console for fast diagnosis.
  try {
    w.addEventListener(""error"", function (ev) {
      var msg = ev && ev.message ? ev.message : ""unknown_error"";
      var src = ev && ev.filename ? ev.filename : ""unknown_source"";
      var line = ev && ev.lineno ? ev.lineno : 0;
      console.error(""[WebView2 Shim][window.error]"", msg, ""@"", src + "":"" + line);
    });
    w.addEventListener(""unhandledrejection"", function (ev) {
      var reason = ev && ev.reason ? ev.reason : ""unknown_rejection"";
      console.error(""[WebView2 Shim][unhandledrejection]"", reason);
    });
  } catch (_e) {}

  console.log(""[WebView2 Shim] ✅ WebView2 Shim 初始化完成"");
  console.log(""[WebView2 Shim] Chrome API 已就绪:"", Object.keys(c));
})();
";
    }
}
