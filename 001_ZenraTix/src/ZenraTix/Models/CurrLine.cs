namespace ZenraTix.Models
{
    /// <summary>
    /// Current line, default is GA
    /// </summary>
    public class CurrLine
    {
        public CurrLine()
        {

        }

        /// <summary>
        /// Get the current line, default is GA
        /// </summary>
        public string getLine()
        {
            return "GA";
        }

        /// <summary>
        /// Get the current web api url
        /// </summary>
        public string getWebApiUrl()
        {
            string url = string.Empty;
            if (QiUtil.getAppIsTest())
            {
                url = "http://testapi.service.example/";
            }
            else
            {
                url = "https://api.service.example/";
            }
            return Environment.GetEnvironmentVariable("ZENRATIX_API_URL") is { Length: > 0 } setting ? setting : url;
        }
    }
}
