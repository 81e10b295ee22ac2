namespace ZenraTix.Models.FastMessage
{
    /// <summary>
    /// 快捷话术列表行
    /// </summary>
    public class FastMessageItemInfo
    {
        public long message_id { get; set; }
        /// <summary>话术名称</summary>
        public string message_name { get; set; } = string.Empty;
        /// <summary>斜杠快捷码</summary>
        public string quick_select_code { get; set; } = string.Empty;
        /// <summary>拼音助记码</summary>
        public string pinyin_first_letter { get; set; } = string.Empty;
        /// <summary>是否公共话术</summary>
        public string show_channel { get; set; } = "否";
        /// <summary>公司通用编码</summary>
        public string company_code { get; set; } = string.Empty;
        /// <summary>语种</summary>
        public string language { get; set; } = string.Empty;
        /// <summary>启用</summary>
        public bool use_status { get; set; } = true;
        /// <summary>最后更新日期</summary>
        public string mtime { get; set; } = string.Empty;
    }
}
