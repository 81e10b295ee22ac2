using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ZenraTix.Models.Trans
{
    /// <summary>
    /// 按文字的书写系统(Unicode 区段)识别文本语言
    /// </summary>
    internal class LangIdHelper
    {
        private LangListHelper? _langListHelper = null;
        private LangListHelper getLangListHelper()
        {
            _langListHelper ??= new LangListHelper();
            return _langListHelper;
        }

        /// <summary>
        /// 识别文本语言，返回语言标记(zh, ja, ko, th, ar, ru, el, he, hi, vi, en)，无法识别返回空
        /// </summary>
        public string detect(string text)
        {
            var counts = new Dictionary<string, int>();
            string last = string.Empty;
            bool isVietnamese = false;
            foreach (Rune rune in (text ?? string.Empty).EnumerateRunes())
            {
                string script = getScript(rune);
                if (script.Length == 0)
                {
                    last = string.Empty;
                    continue;
                }
                if (script == "Latn" && isVietnameseLetter(rune))
                {
                    isVietnamese = true;
                }
                //拼音文字按单词计数，表意/音节文字按字计数
                if (!isWordScript(script) || script != last)
                {
                    counts[script] = counts.GetValueOrDefault(script) + 1;
                }
                last = script;
            }
            if (counts.Count == 0)
            {
                return string.Empty;
            }
            if (counts.TryGetValue("Kana", out int kana))
            {
                counts["Kana"] = kana + counts.GetValueOrDefault("Hani");
                counts.Remove("Hani");
            }
            string top = counts.OrderByDescending(item => item.Value).First().Key;
            return top switch
            {
                "Hani" => "zh",
                "Kana" => "ja",
                "Hang" => "ko",
                "Thai" => "th",
                "Arab" => "ar",
                "Cyrl" => "ru",
                "Grek" => "el",
                "Hebr" => "he",
                "Deva" => "hi",
                _ => isVietnamese ? "vi" : "en",
            };
        }

        /// <summary>
        /// 检查文本是否符合指定语言
        /// result: 1 符合, 0 不符合(langcode 为识别出的语言代码), 2 无法判断
        /// </summary>
        public Hashtable validLang(string langCode, string text)
        {
            Hashtable result = new Hashtable();
            string detected = detect(text);
            result["langcode"] = string.IsNullOrEmpty(detected) ? string.Empty : getLangListHelper().getLangCode(detected);
            string expected = getLangListHelper().getLangTCode(langCode);
            if (string.IsNullOrEmpty(detected) || string.IsNullOrEmpty(expected) || expected == "auto")
            {
                result["result"] = 2;
            }
            else if (getScriptGroup(expected) == getScriptGroup(detected))
            {
                result["result"] = 1;
            }
            else if (getScriptGroup(expected) == "Jpan" && getScriptGroup(detected) == "Hani")
            {
                //只有汉字时无法区分中文和日文
                result["result"] = 2;
            }
            else
            {
                result["result"] = 0;
            }
            return result;
        }

        private static string getScriptGroup(string tcode)
        {
            return tcode.Split('-')[0].ToLowerInvariant() switch
            {
                "zh" => "Hani",
                "ja" => "Jpan",
                "ko" => "Hang",
                "th" => "Thai",
                "ar" or "fa" or "ur" => "Arab",
                "ru" or "uk" or "be" or "bg" or "sr" or "mk" or "kk" or "mn" => "Cyrl",
                "el" => "Grek",
                "he" or "yi" => "Hebr",
                "hi" or "mr" or "ne" => "Deva",
                "vi" => "Viet",
                _ => "Latn",
            };
        }

        private static bool isWordScript(string script)
        {
            return script is "Latn" or "Cyrl" or "Grek" or "Arab" or "Hebr" or "Deva";
        }

        private static string getScript(Rune rune)
        {
            int c = rune.Value;
            if ((c >= 0x3400 && c <= 0x4DBF) || (c >= 0x4E00 && c <= 0x9FFF) || (c >= 0xF900 && c <= 0xFAFF) || (c >= 0x20000 && c <= 0x2FA1F)) return "Hani";
            if ((c >= 0x3040 && c <= 0x30FF && c != 0x30FB) || (c >= 0x31F0 && c <= 0x31FF) || (c >= 0xFF66 && c <= 0xFF9D)) return "Kana";
            if ((c >= 0xAC00 && c <= 0xD7AF) || (c >= 0x1100 && c <= 0x11FF) || (c >= 0x3130 && c <= 0x318F)) return "Hang";
            if (!Rune.IsLetter(rune)) return string.Empty;
            if (c >= 0x0E00 && c <= 0x0E7F) return "Thai";
            if ((c >= 0x0600 && c <= 0x06FF) || (c >= 0x0750 && c <= 0x077F) || (c >= 0x08A0 && c <= 0x08FF) || (c >= 0xFB50 && c <= 0xFDFF) || (c >= 0xFE70 && c <= 0xFEFF)) return "Arab";
            if (c >= 0x0400 && c <= 0x052F) return "Cyrl";
            if (c >= 0x0370 && c <= 0x03FF) return "Grek";
            if (c >= 0x0590 && c <= 0x05FF) return "Hebr";
            if (c >= 0x0900 && c <= 0x097F) return "Deva";
            if (c <= 0x024F || (c >= 0x1E00 && c <= 0x1EFF) || (c >= 0xFF21 && c <= 0xFF5A)) return "Latn";
            return string.Empty;
        }

        //越南语特有字母
        private static bool isVietnameseLetter(Rune rune)
        {
            int c = rune.Value;
            return (c >= 0x1EA0 && c <= 0x1EF9) || c is 0x0102 or 0x0103 or 0x0110 or 0x0111 or 0x01A0 or 0x01A1 or 0x01AF or 0x01B0;
        }
    }
}
