/*
 * Fetches a Steam Community workshop browse page using a caller-supplied query string and returns
 * the body as text.
 */
using System.Net.Http;
using System.Threading.Tasks;

namespace steamcmdplugin
{
    class WorkshopBrowserProxy
    {

        private readonly HttpClient client = new HttpClient();

        public async Task<string> Browse(string QueryString)
        {
            string url = @"https://steamcommunity.com/workshop/browse/?" + QueryString;

            HttpResponseMessage response = await client.GetAsync(url);

            // The body is returned whatever the status code; only transport errors throw.
            return await response.Content.ReadAsStringAsync();
        }
    }
}
