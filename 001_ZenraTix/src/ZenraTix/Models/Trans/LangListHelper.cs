using System;
using System.Collections.Generic;
using System.Linq;
using ZenraTix.Models.Api.Platform;

namespace ZenraTix.Models.Trans
{
    /// <summary>
    /// 语言代码、名称与语言标记(zh-CN, en ...)对照
    /// </summary>
    internal class LangListHelper
    {
        private static readonly (string code, string text, string tcode)[] _langList =
        {
            ("1000", "自动检测", "auto"),
            ("1011", "中文(简体)", "zh-CN"),
            ("1012", "中文(繁体)", "zh-TW"),
            ("1021", "英语", "en"),
            ("1022", "英语(英国)", "en-GB"),
            ("1023", "英语(美国)", "en-US"),
            ("1024", "日语", "ja"),
            ("1026", "法语", "fr"),
            ("1027", "西班牙语", "es"),
            ("1029", "德语", "de"),
            ("1031", "俄语", "ru"),
            ("1032", "葡萄牙语", "pt"),
            ("1033", "葡萄牙语(巴西)", "pt-BR"),
            ("1034", "葡萄牙语(葡萄牙)", "pt-PT"),
            ("1035", "印尼语", "id"),
            ("1050", "越南语", "vi"),
            ("1051", "泰语", "th"),
            ("1053", "阿拉伯语", "ar"),
        };

        private static readonly object _sync = new();
        //翻译接口返回的语言名称
        private static readonly Dictionary<string, string> _memberLangNames = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// 按会员语言列表更新语言名称
        /// </summary>
        public static void updateLangNames(GetMemberPlatformLangResponse response)
        {
            if (response?.items == null) return;
            lock (_sync)
            {
                foreach (var item in response.items)
                {
                    if (item != null && !string.IsNullOrWhiteSpace(item.code) && !string.IsNullOrWhiteSpace(item.text))
                    {
                        _memberLangNames[item.code] = item.text;
                    }
                }
            }
        }

        public static void resetLangNames()
        {
            lock (_sync)
            {
                _memberLangNames.Clear();
            }
        }

        /// <summary>
        /// 根据语言代码获取语言名称
        /// </summary>
        public string getLangTxt(string code)
        {
            if (string.IsNullOrEmpty(code)) return string.Empty;
            lock (_sync)
            {
                if (_memberLangNames.TryGetValue(code, out var text)) return text;
            }
            foreach (var lang in _langList)
            {
                if (lang.code == code) return lang.text;
            }
            return code;
        }

        /// <summary>
        /// 根据语言标记(zh, en, pt-BR ...)获取语言代码
        /// </summary>
        public string getLangCode(string tcode)
        {
            if (string.IsNullOrWhiteSpace(tcode)) return string.Empty;
            var value = tcode.Trim().Replace('_', '-');
            foreach (var lang in _langList)
            {
                if (lang.code == value || lang.tcode.Equals(value, StringComparison.OrdinalIgnoreCase)) return lang.code;
            }
            var primary = value.Split('-')[0];
            foreach (var lang in _langList)
            {
                if (lang.code != "1000" && lang.tcode.Split('-')[0].Equals(primary, StringComparison.OrdinalIgnoreCase)) return lang.code;
            }
            return string.Empty;
        }

        /// <summary>
        /// 根据语言代码获取语言标记
        /// </summary>
        public string getLangTCode(string code)
        {
            foreach (var lang in _langList)
            {
                if (lang.code == code) return lang.tcode;
            }
            return string.Empty;
        }

        /// <summary>
        /// 语言下拉列表(不含自动检测)
        /// </summary>
        public List<ComboOption> getLangComboList()
        {
            var list = _langList.Where(lang => lang.code != "1000")
                .Select(lang => new ComboOption { Value = lang.code, Text = getLangTxt(lang.code) })
                .ToList();
            lock (_sync)
            {
                foreach (var item in _memberLangNames)
                {
                    if (item.Key != "1000" && !list.Any(option => option.Value == item.Key))
                    {
                        list.Add(new ComboOption { Value = item.Key, Text = item.Value });
                    }
                }
            }
            return list;
        }
    }
}
