// Stands in for UnityWebRequest: a real HTTP request through HttpClient, finished on the engine's main thread.
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest
    {
        static readonly HttpClient client = new HttpClient();
        HttpRequestMessage request;
        HttpResponseMessage response;

        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        public Result result { get; private set; }

        public string error { get; private set; }

        public static UnityWebRequest Post(string uri, string postData)
        {
            return new UnityWebRequest { request = new HttpRequestMessage(HttpMethod.Post, uri) { Content = new StringContent(postData) } };
        }

        public void SetRequestHeader(string name, string value)
        {
            // Content headers such as Content-Type are dropped here, since
            // HttpRequestMessage.Headers refuses them and TryAddWithoutValidation just returns
            // false; Unity sends them.
            this.request.Headers.TryAddWithoutValidation(name, value);
        }

        public AsyncOperation SendWebRequest()
        {
            var operation = new AsyncOperation();
            Task.Run(() => client.SendAsync(this.request)).ContinueWith(task => Engine.Post(() => {
                if (task.IsFaulted)
                {
                    this.result = Result.ConnectionError;
                    this.error = task.Exception.InnerException.Message;
                }
                else
                {
                    this.response = task.Result;
                    this.result = this.response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
                    this.error = this.response.IsSuccessStatusCode ? null : "HTTP/1.1 " + (int)this.response.StatusCode + " " + this.response.ReasonPhrase;
                }
                operation.Done();
            }));
            return operation;
        }

        public string GetResponseHeader(string name)
        {
            // Content headers also give null here, as HttpResponseMessage.Headers lacks them.
            return this.response.Headers.TryGetValues(name, out var values) ? values.First() : null;
        }
    }
}
