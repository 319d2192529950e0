/*
 * Posts JSON to the web portal and turns the outcome into an ApiResult. Each call makes its own
 * HttpClient with the given base address and timeout. Failures come back as Success false rather
 * than as exceptions, and SendClientResults puts Error in the form 'code|text'.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using WebPortal.Services;
using WebPortal.Types.Crypto;

namespace LORVOLIX
{
    /// <summary>
    /// Callers also use Error to carry text on success, such as a saved directory, so only Success
    /// tells the outcome.
    /// </summary>
    public class ApiResult
    {
        public bool Success { get; set; }
        public string Error { get; set; }
    }

    public class WebApiClient
    {
        public static async Task<ApiResult> SendClientResults(object data_, string baseAddress, string requestUri, TimeSpan timeout)
        {
            try
            {        
                using (var http = new HttpClient() { BaseAddress = new Uri(baseAddress), Timeout = timeout })
                {
                    var content = new StringContent(JsonConvert.SerializeObject(data_), Encoding.UTF8, "application/json");
                    // Rijndael.Encrypt produces the token header value from the current local time
                    // text, which is read once for each argument.
                    content.Headers.Add("X-LORVOLIX-TOKEN", Rijndael.Encrypt(DateTime.Now.ToString(), DateTime.Now.ToString()));

                    using (var response = await http.PostAsync(requestUri, content))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            return new ApiResult() { Success = true };
                        }
                        else
                        {
                            using (var sr = new StreamReader(await response.Content.ReadAsStreamAsync()))
                            using (var reader = new JsonTextReader(sr))
                            {
                                var serializer = new JsonSerializer();
                                var obj = serializer.Deserialize<Newtonsoft.Json.Linq.JToken>(reader);

                                return new ApiResult() { Success = false, Error = string.Format("{0}|{1}", 0, obj.Value<string>("title") + " " + obj.Value<string>("detail")) };
                            }
                        }
                    }
                }
            }
            catch (HttpRequestException)
            {
                return new ApiResult() { Success = false, Error = string.Format("{0}|Failed to connect to the Web Portal Server Client.", 1) };
            }
            catch (ArgumentNullException)
            {
                return new ApiResult() { Success = false, Error = string.Format("{0}|Something in content was Null.", 2) };
            }
            catch (Exception ex)
            {
                return new ApiResult() { Success = false, Error = string.Format("{0}|Failed to connect to the Web Poral Client. Exception: {1}\\nTrace: {2}", 0, ex.Message, ex.StackTrace) };
            }
        }

        /// <summary>
        /// Posts {"Version":"Version"} to the version endpoint with a five second timeout and reads
        /// the body as JSON whatever the HTTP status. Success comes from its success field and
        /// Error from its message field. Any exception, including a non-JSON body, returns Success
        /// false with the exception message and without the code prefix that SendClientResults
        /// uses.
        /// </summary>
        public static async Task<ApiResult> IsServerOnLine(string baseAddress)
        {
            var data = new
            {
                Version = "Version"
            };

            try
            {
                using (var http = new HttpClient() { BaseAddress = new Uri(baseAddress), Timeout = TimeSpan.FromSeconds(5) })
                using (var response = await http.PostAsync("version", new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json")))
                using (var sr = new StreamReader(await response.Content.ReadAsStreamAsync()))
                using (var reader = new JsonTextReader(sr))
                {
                    var serializer = new JsonSerializer();
                    var obj = serializer.Deserialize<Newtonsoft.Json.Linq.JToken>(reader);
                    return new ApiResult() { Success = obj.Value<bool>("success"), Error = obj.Value<string>("message") };
                }
            }
            catch (Exception ex)
            {
                return new ApiResult() { Success = false, Error = "Failed to connect to the Web Poral Client. Exception: " + ex.Message };
            }
        }
    }
}
