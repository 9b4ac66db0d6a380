// Stand-in for the Windows COM class MSXML2.ServerXMLHTTP60 (Microsoft XML 6.0), which this machine lacks.
// Only what Income_statement.WebSearch calls: a synchronous request through HttpClient with the default
// proxy, so the http_proxy setting can point it at a server on this machine.
using System.Net.Http;

namespace MSXML2
{
    public class ServerXMLHTTP60
    {
        private HttpRequestMessage request;
        public byte[] responseBody { get; private set; }

        public void open(string bstrMethod, string bstrUrl, object varAsync, object bstrUser, object bstrPassword)
        {
            request = new HttpRequestMessage(new HttpMethod(bstrMethod), bstrUrl);
        }

        // The only caller sends an empty body; the response's bytes are kept whatever the status.
        public void send(object varBody)
        {
            using (HttpClient client = new HttpClient())
            using (HttpResponseMessage response = client.Send(request))
                responseBody = response.Content.ReadAsByteArrayAsync().Result;
        }
    }
}
