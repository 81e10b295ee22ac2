namespace ZenraTix.Models.FastMessage
{
    /// <summary>
    /// 快捷话术列表查询条件
    /// </summary>
    public class FastMessageGridRequest
    {
        public string message_uid { get; set; } = string.Empty;
        public string searchkey { get; set; } = string.Empty;
        public int pagesize { get; set; } = 30;
        public int pageno { get; set; } = 1;
        public bool sort_by_share_code { get; set; }
        public bool include_disabled { get; set; } = true;
    }
}
