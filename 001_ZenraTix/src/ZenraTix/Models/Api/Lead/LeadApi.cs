/*
 * Reports a lead-tracking event. trackLead serializes the request, POSTs it through one lazily
 * created RestApi to a URL fixed at construction, and always returns a non-null response.
 */
using Newtonsoft.Json;

using ZenraTix.Models.Lead;

namespace ZenraTix.Models.Api.Lead
{
    internal class LeadApi
    {
        private readonly string _trackLeadUrl;
        private RestApi? _api;

        public LeadApi()
        {
            // Trimming trailing slashes and then adding one keeps exactly one separator, whether
            // or not the base ends in a slash.
            _trackLeadUrl = new CurrLine().getWebApiUrl().TrimEnd('/') + "/clientlead/track";
        }

        private RestApi getRestApi()
        {
            return _api ??= new RestApi();
        }

        public async Task<LeadTrackResponse> trackLead(LeadTrackRequest request)
        {
            var response = new LeadTrackResponse();
            try
            {
                var jsonString = JsonConvert.SerializeObject(request);
                var resultString = await getRestApi()
                    .getWebApiResponse(_trackLeadUrl, jsonString, true, "POST")
                    .ConfigureAwait(false);

                if (!string.IsNullOrWhiteSpace(resultString))
                {
                    // The ?? keeps the prepared default object when the body parses to null.
                    response = JsonConvert.DeserializeObject<LeadTrackResponse>(resultString) ?? response;
                }
                else
                {
                    response.success = false;
                    response.message = "请求异常!";
                }
            }
            catch (Exception ex)
            {
                QiLog.error(ex, "LeadApi.trackLead() is error!");
                response.success = false;
                response.message = "意外错误，请重试!";
            }

            return response;
        }
    }
}
