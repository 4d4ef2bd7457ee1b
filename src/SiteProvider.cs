/*
 * Builds HTTP calls for GET, POST, PUT, PATCH and DELETE on top of ServiceProviderBase, each in a
 * string form and a typed form, plus a byte form for GET. Every verb has two routes. One sends
 * through a given Connect, which also stands in for the parameters when none are passed. The other
 * opens a fresh HttpClient from createClient(null) and disposes it after the response. Typed forms
 * run any body object through Serialize, call the matching string form and turn the response into
 * T with Deserialize. Every request method catches exceptions and returns them inside a Result, so
 * callers check Fail rather than catch.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using System.Text.Json.Serialization;

namespace templates
{
    public class SiteProvider : ServiceProviderBase
    {
        /// <summary>
        /// Passes settings, client factory and debugger straight to the base; this class adds no
        /// fields of its own.
        /// </summary>
        public SiteProvider(ProviderConnectSettings settings, IHttpClientFactory httpClientFactory, IStepDebugger debugger)  : base(settings, httpClientFactory, debugger)
        {
        }

        /// <summary>
        /// POST through a given connect; when parameters is null the connect object itself is
        /// handed to createRequest in its place, so a caller needs to pass parameters only to
        /// override it.
        /// </summary>
        protected virtual async Task<Result<string>> postAsync(Connect connect, string method, string data, object parameters = null)
        {
            try
            {
                if (parameters == null)
                {
                    parameters = connect;
                }

                HttpRequestMessage request = createRequest(HttpMethod.Post, method, data, parameters);
                return await sendLoad(connect, request);
            }
            catch (Exception ex)
            {
                // Any exception thrown while building or sending the request comes back as a
                // Result built from it instead of escaping to the caller.
                return new Result<string>(ex);
            }
        }

        /// <summary>
        /// Connectionless POST: parameters stays null when not given, because unlike the Connect
        /// overload there is nothing to stand in for it.
        /// </summary>
        protected virtual async Task<Result<string>> postAsync(string method, string data, object parameters = null)
        {
            try
            {
                HttpRequestMessage request = createRequest(HttpMethod.Post, method, data, parameters);
                // The await sits inside the using block, so the client is disposed only after
                // sendLoad finishes; returning the task without awaiting it would dispose the
                // client while the request is still running.
                using (HttpClient http = createClient(null))
                {
                    return await sendLoad(http, request);
                }
            }
            catch (Exception ex)
            {
                return new Result<string>(ex);
            }
        }

        /// <summary>
        /// Typed POST through a connect: serialize data, post the string, and on success
        /// deserialize the response text into T.
        /// </summary>
        protected virtual async Task<Result<T>> postAsync<T>(Connect connect, string method, object data, object parameters = null)
        {
            var raw = "";
            try
            {
                string json = Serialize(data);
                var r = await postAsync(connect, method, json, parameters);
                // A failed send is rewrapped as Result<T> built from the string result, with
                // r.Value copied into Raw so the caller still sees what came back.
                if (r.Fail)
                {
                    return new Result<T>(r) { Raw = r.Value };
                }
                // Raw is filled before deserializing so that, if Deserialize throws, the catch
                // still reports the response text; on success this overload does not assign Raw.
                raw = r.Value;

                return new Result<T>(Deserialize<T>(r.Value));
            }
            catch (Exception ex)
            {
                return new Result<T>(ex) { Raw = raw };
            }
        }

        /// <summary>
        /// Typed POST on a fresh client; unlike the Connect overload it assigns Raw on success too.
        /// </summary>
        protected virtual async Task<Result<T>> postAsync<T>(string method, object data, object parameters = null)
        {
            var raw = "";
            try
            {
                string json = Serialize(data);
                // Raw collects method, body and response, each of the first two followed by a
                // space: for method orders, body {"id":1} and reply {"ok":true} it ends as orders
                // {"id":1} {"ok":true}.
                raw = method + " " + json + " ";
                var r = await postAsync(method, json, parameters);
                if (r.Fail)
                {
                    // On failure Raw is replaced by r.Value alone, so the method and body prefix
                    // is not kept.
                    return new Result<T>(r) { Raw = r.Value };
                }

                raw += r.Value;
                return new Result<T>(Deserialize<T>(r.Value)) { Raw = raw };
            }
            catch (Exception ex)
            {
                // If Deserialize throws, Raw already holds the request prefix with the response
                // appended, since the append runs first.
                return new Result<T>(ex) { Raw = raw };
            }
        }

        /// <summary>
        /// GET through a given connect; there is no body, and the connect again stands in for
        /// missing parameters.
        /// </summary>
        protected virtual async Task<Result<string>> getAsync(Connect connect, string method, object parameters = null)
        {
            try
            {
                if (parameters == null)
                {
                    parameters = connect;
                }

                HttpRequestMessage request = createRequest(HttpMethod.Get, method, null, parameters);
                return await sendLoad(connect, request);
            }
            catch (Exception ex)
            {
                return new Result<string>(ex);
            }
        }

        /// <summary>
        /// Connectionless GET on a client created and disposed around this single request.
        /// </summary>
        protected virtual async Task<Result<string>> getAsync(string method, object parameters = null)
        {
            try
            {
                HttpRequestMessage request = createRequest(HttpMethod.Get, method, null, parameters);
                using (HttpClient http = createClient(null))
                {
                    return await sendLoad(http, request);
                }
            }
            catch (Exception ex)
            {
                return new Result<string>(ex);
            }
        }

        /// <summary>
        /// Typed GET through a connect; raw is taken from the response before the Fail check, so
        /// both the failed branch and the catch carry the response text.
        /// </summary>
        protected virtual async Task<Result<T>> getAsync<T>(Connect connect, string method, object parameters = null)
        {
            var raw = "";
            try
            {
                var l = await getAsync(connect, method, parameters);
                raw = l.Value;
                if (l.Fail)
                {
                    return new Result<T>(l) { Raw = l.Value };
                }
                // On success this overload leaves Raw unassigned; only the deserialized value is
                // returned.
                return new Result<T>(Deserialize<T>(l.Value));
            }
            catch (Exception ex)
            {
                return new Result<T>(ex) { Raw = raw };
            }
        }

        /// <summary>
        /// Typed GET on a fresh client; the same response text is kept in Raw on success, failure
        /// and exception.
        /// </summary>
        protected virtual async Task<Result<T>> getAsync<T>(string method, object parameters = null)
        {
            var raw = "";
            try
            {
                var l = await getAsync(method, parameters);
                raw = l.Value;
                if (l.Fail)
                {
                    return new Result<T>(l) { Raw = l.Value };
                }
                return new Result<T>(Deserialize<T>(l.Value)) { Raw = raw };
            }
            catch (Exception ex)
            {
                return new Result<T>(ex) { Raw = raw };
            }
        }

        /// <summary>
        /// PUT through a given connect, with the connect standing in for missing parameters as in
        /// postAsync.
        /// </summary>
        protected virtual async Task<Result<string>> putAsync(Connect connect, string method, string data, object parameters = null)
        {
            try
            {
                if (parameters == null)
                {
                    parameters = connect;
                }

                HttpRequestMessage request = createRequest(HttpMethod.Put, method, data, parameters);
                return await sendLoad(connect, request);
            }
            catch (Exception ex)
            {
                return new Result<string>(ex);
            }
        }

        /// <summary>
        /// Connectionless PUT; the client lives only for this request.
        /// </summary>
        protected virtual async Task<Result<string>> putAsync(string method, string data, object parameters = null)
        {
            try
            {
                HttpRequestMessage request = createRequest(HttpMethod.Put, method, data, parameters);
                using (HttpClient http = createClient(null))
                {
                    return await sendLoad(http, request);
                }
            }
            catch (Exception ex)
            {
                return new Result<string>(ex);
            }
        }

        /// <summary>
        /// Typed PUT through a connect, following the same serialize, send, deserialize steps as
        /// the typed POST.
        /// </summary>
        protected virtual async Task<Result<T>> putAsync<T>(Connect connect, string method, object data, object parameters = null)
        {
            var raw = "";
            try
            {
                string json = Serialize(data);
                var r = await putAsync(connect, method, json, parameters);
                if (r.Fail)
                {
                    return new Result<T>(r) { Raw = r.Value };
                }

                // Set before Deserialize so a parse exception still reports the response in Raw.
                raw = r.Value;
                return new Result<T>(Deserialize<T>(r.Value));
            }
            catch (Exception ex)
            {
                return new Result<T>(ex) { Raw = raw };
            }
        }

        /// <summary>
        /// Typed PUT on a fresh client; unlike postAsync&lt;T&gt; Raw holds only the response text,
        /// with no method or body prefix.
        /// </summary>
        protected virtual async Task<Result<T>> putAsync<T>(string method, object data, object parameters = null)
        {
            var raw = "";
            try
            {
                string json = Serialize(data);
                var r = await putAsync(method, json, parameters);
                if (r.Fail)
                {
                    return new Result<T>(r) { Raw = r.Value };
                }
                raw = r.Value;
                return new Result<T>(Deserialize<T>(r.Value)) { Raw = raw };
            }
            catch (Exception ex)
            {
                return new Result<T>(ex) { Raw = raw };
            }
        }

        /// <summary>
        /// Binary GET through a connect: the response comes back as bytes from sendLoadBin and is
        /// not decoded or deserialized.
        /// </summary>
        protected virtual async Task<Result<byte[]>> getAsyncBin(Connect connect, string method, object parameters = null)
        {
            try
            {
                if (parameters == null)
                {
                    parameters = connect;
                }

                HttpRequestMessage request = createRequest(HttpMethod.Get, method, null, parameters);
                return await sendLoadBin(connect, request);
            }
            catch (Exception ex)
            {
                return new Result<byte[]>(ex);
            }
        }

        /// <summary>
        /// Binary GET on a fresh client, disposed only after sendLoadBin completes because the
        /// await sits inside the using block.
        /// </summary>
        protected virtual async Task<Result<byte[]>> getAsyncBin(string method, object parameters = null)
        {
            try
            {
                HttpRequestMessage request = createRequest(HttpMethod.Get, method, null, parameters);
                using (HttpClient http = createClient(null))
                {
                    return await sendLoadBin(http, request);
                }
            }
            catch (Exception ex)
            {
                return new Result<byte[]>(ex);
            }
        }

        /// <summary>
        /// DELETE through a given connect, with no body; the connect stands in for missing
        /// parameters.
        /// </summary>
        protected virtual async Task<Result<string>> deleteAsync(Connect connect, string method, object parameters = null)
        {
            try
            {
                if (parameters == null)
                {
                    parameters = connect;
                }

                HttpRequestMessage request = createRequest(HttpMethod.Delete, method, null, parameters);
                return await sendLoad(connect, request);
            }
            catch (Exception ex)
            {
                return new Result<string>(ex);
            }
        }

        /// <summary>
        /// Connectionless DELETE on a per-call client.
        /// </summary>
        protected virtual async Task<Result<string>> deleteAsync(string method, object parameters = null)
        {
            try
            {
                HttpRequestMessage request = createRequest(HttpMethod.Delete, method, null, parameters);
                using (HttpClient http = createClient(null))
                {
                    return await sendLoad(http, request);
                }
            }
            catch (Exception ex)
            {
                return new Result<string>(ex);
            }
        }

        /// <summary>
        /// Typed DELETE through a connect; Raw follows the typed GET rules, carried on failure and
        /// exception but not assigned on success.
        /// </summary>
        protected virtual async Task<Result<T>> deleteAsync<T>(Connect connect, string method, object parameters = null)
        {
            var raw = "";
            try
            {
                var l = await deleteAsync(connect, method, parameters);
                raw = l.Value;
                if (l.Fail)
                {
                    return new Result<T>(l) { Raw = l.Value };
                }
                return new Result<T>(Deserialize<T>(l.Value));
            }
            catch (Exception ex)
            {
                return new Result<T>(ex) { Raw = raw };
            }
        }

        /// <summary>
        /// Typed DELETE on a fresh client; Raw carries the response text in every outcome.
        /// </summary>
        protected virtual async Task<Result<T>> deleteAsync<T>(string method, object parameters = null)
        {
            var raw = "";
            try
            {
                var l = await deleteAsync(method, parameters);
                raw = l.Value;
                if (l.Fail)
                {
                    return new Result<T>(l) { Raw = l.Value };
                }
                return new Result<T>(Deserialize<T>(l.Value)) { Raw = raw };
            }
            catch (Exception ex)
            {
                return new Result<T>(ex) { Raw = raw };
            }
        }

        /// <summary>
        /// PATCH through a given connect; the body string goes to createRequest as given, and the
        /// connect stands in for missing parameters.
        /// </summary>
        protected virtual async Task<Result<string>> patchAsync(Connect connect, string method, string data, object parameters = null)
        {
            try
            {
                if (parameters == null)
                {
                    parameters = connect;
                }

                HttpRequestMessage request = createRequest(HttpMethod.Patch, method, data, parameters);
                return await sendLoad(connect, request);
            }
            catch (Exception ex)
            {
                return new Result<string>(ex);
            }
        }

        /// <summary>
        /// Connectionless PATCH; the using block keeps the client alive until the response is read.
        /// </summary>
        protected virtual async Task<Result<string>> patchAsync(string method, string data, object parameters = null)
        {
            try
            {
                HttpRequestMessage request = createRequest(HttpMethod.Patch, method, data, parameters);
                using (HttpClient http = createClient(null))
                {
                    return await sendLoad(http, request);
                }
            }
            catch (Exception ex)
            {
                return new Result<string>(ex);
            }
        }

        /// <summary>
        /// Typed PATCH through a connect: serialize, send, and deserialize on success, with Raw set
        /// only on the failure and exception paths.
        /// </summary>
        protected virtual async Task<Result<T>> patchAsync<T>(Connect connect, string method, object data, object parameters = null)
        {
            var raw = "";
            try
            {
                string json = Serialize(data);
                var r = await patchAsync(connect, method, json, parameters);

                if (r.Fail)
                {
                    return new Result<T>(r) { Raw = r.Value };
                }
                raw = r.Value;
                return new Result<T>(Deserialize<T>(r.Value));
            }
            catch (Exception ex)
            {
                return new Result<T>(ex) { Raw = raw };
            }
        }

        /// <summary>
        /// Typed PATCH on a fresh client, keeping the response text in Raw on success as well.
        /// </summary>
        protected virtual async Task<Result<T>> patchAsync<T>(string method, object data, object parameters = null)
        {
            var raw = "";
            try
            {
                string json = Serialize(data);
                var r = await patchAsync(method, json, parameters);
                if (r.Fail)
                {
                    return new Result<T>(r) { Raw = r.Value };
                }
                raw = r.Value;
                return new Result<T>(Deserialize<T>(r.Value)) { Raw = raw };
            }
            catch (Exception ex)
            {
                return new Result<T>(ex) { Raw = raw };
            }
        }

    }//SiteProvider
}
