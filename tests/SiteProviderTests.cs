/*
 * Tests SiteProvider's HTTP calls against a local TestServer: the verbs, typed JSON, binary
 * bodies, how HTTP and network failures map to Result codes, and the per-Connect rules for request
 * spacing, lock waits, error counting and cookies. Each test starts its own server, whose handler
 * chooses the reply, and a Site that exposes the provider's protected calls. Requests that pass
 * the same Connect share its semaphore, timing and cookies, while the call without a Connect goes
 * through the factory's client. The last test checks that SettingsUpdate sends later calls to a
 * new Url.
 */
using System.Diagnostics;
using System.Net;
using Microsoft.Extensions.DependencyInjection;

namespace templates.Tests
{
    public class SiteProviderTests
    {
        /// <summary>
        /// One client factory for all tests, taken from a service collection with AddHttpClient.
        /// </summary>
        static readonly IHttpClientFactory factory = new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>();

        public class Item
        {
            public string Name { get; set; }
            public int Count { get; set; }
        }

        /// <summary>
        /// Opens the protected calls of SiteProvider to the tests.
        /// </summary>
        class Site : SiteProvider
        {
            public Site(string url, int? httpTimeout = null, TimeSpan lockTimeout = default, TimeSpan requestPeriod = default, bool useCookies = false)
                : base(new ProviderConnectSettings { Url = url, HttpTimeout = httpTimeout, LockTimeout = lockTimeout, RequestPeriod = requestPeriod, UseCookies = useCookies }, factory, new StepDebugger())
            {
            }

            public Task<Result<string>> Get(Connect connect, string method) => getAsync(connect, method);
            public Task<Result<string>> Get(string method) => getAsync(method);
            public Task<Result<T>> Get<T>(Connect connect, string method) => getAsync<T>(connect, method);
            public Task<Result<T>> Post<T>(Connect connect, string method, object data) => postAsync<T>(connect, method, data);
            public Task<Result<string>> Put(Connect connect, string method, string data) => putAsync(connect, method, data);
            public Task<Result<string>> Patch(Connect connect, string method, string data) => patchAsync(connect, method, data);
            public Task<Result<string>> Delete(Connect connect, string method) => deleteAsync(connect, method);
            public Task<Result<byte[]>> GetBin(Connect connect, string method) => getAsyncBin(connect, method);
        }

        /// <summary>
        /// Answers with the verb, the path and the request body.
        /// </summary>
        static async Task Echo(HttpListenerContext context)
        {
            // The whole request body is read before the reply, so empty and non-empty bodies are
            // echoed the same way.
            var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
            // TrimEnd removes the space left by an empty body, which is why a GET, a DELETE or a
            // PUT with null data echoes only the verb and path.
            await TestServer.Reply(context, $"{context.Request.HttpMethod} {context.Request.Url.AbsolutePath} {body}".TrimEnd());
        }

        [Fact]
        public async Task TypedGet_DeserializesTheServersJson()
        {
            using var server = new TestServer(c => TestServer.Reply(c, "{\"Name\":\"bolt\",\"Count\":3}"));
            var site = new Site(server.Url);

            var r = await site.Get<Item>(new Connect(), "/item");

            Assert.True(r.Success);
            Assert.Equal(("bolt", 3), (r.Value.Name, r.Value.Count));
        }

        [Fact]
        public async Task TypedPost_SendsTheObjectAsJsonBody()
        {
            // The server sends the raw body back, so the typed POST reads its own JSON and its
            // fields can be compared.
            using var server = new TestServer(async c => await TestServer.Reply(c, await new StreamReader(c.Request.InputStream).ReadToEndAsync()));
            var site = new Site(server.Url);

            var r = await site.Post<Item>(new Connect(), "/item", new Item { Name = "nut", Count = 7 });

            Assert.Equal(("nut", 7), (r.Value.Name, r.Value.Count));
        }

        [Fact]
        public async Task PutPatchDelete_ReachTheServerWithTheirOwnVerbs()
        {
            using var server = new TestServer(Echo);
            var site = new Site(server.Url);
            var connect = new Connect();

            Assert.Equal("PUT /a x", (await site.Put(connect, "/a", "x")).Value);
            // A null body still sends a PUT, and the server sees it with no body text.
            Assert.Equal("PUT /a", (await site.Put(connect, "/a", null)).Value);
            Assert.Equal("PATCH /a y", (await site.Patch(connect, "/a", "y")).Value);
            Assert.Equal("DELETE /a", (await site.Delete(connect, "/a")).Value);
        }

        [Fact]
        public async Task GetBin_ReturnsTheBytes()
        {
            using var server = new TestServer(Echo);
            var site = new Site(server.Url);

            var r = await site.GetBin(new Connect(), "/bin");

            // Echo's text comes back as raw UTF-8 bytes.
            Assert.Equal("GET /bin"u8.ToArray(), r.Value);
        }

        [Fact]
        public async Task CallWithoutConnect_GoesThroughTheFactorysClient()
        {
            using var server = new TestServer(Echo);
            var site = new Site(server.Url);

            var r = await site.Get("/plain");

            Assert.True(r.Success);
            Assert.Equal("GET /plain", r.Value);
        }

        [Fact]
        public async Task ErrorStatus_FailsWithStatusReasonAndBody_NonJsonFailsWithRaw()
        {
            // /missing answers 404 with a body; every other path answers 200 with text that is not
            // JSON.
            using var server = new TestServer(c => c.Request.Url.AbsolutePath == "/missing" ? TestServer.Reply(c, "no such item", 404) : TestServer.Reply(c, "not json"));
            var site = new Site(server.Url);
            var connect = new Connect();

            var missing = await site.Get(connect, "/missing");
            Assert.True(missing.Fail);
            // A failing status puts the status number in SubCode, the reason phrase in Message and
            // the body in Value.
            Assert.Equal((404, "Not Found", "no such item"), (missing.SubCode, missing.Message, missing.Value));

            var typedMissing = await site.Get<Item>(connect, "/missing");
            // A typed call keeps the body in Raw instead, because its Value is an Item.
            Assert.Equal((404, "no such item"), (typedMissing.SubCode, typedMissing.Raw));

            // A 200 whose body is not JSON still fails, and the text is kept in Raw.
            var notJson = await site.Get<Item>(connect, "/text");
            Assert.True(notJson.Fail);
            Assert.Equal("not json", notJson.Raw);
        }

        [Fact]
        public async Task RefusedPort_Gives503WithSubCode10061()
        {
            // Nothing listens on the free port, so the connection is refused and the call reports
            // 503 with SubCode 10061.
            var site = new Site($"http://127.0.0.1:{TestServer.FreePort()}");

            var r = await site.Get(new Connect(), "/");

            Assert.Equal(503, r.Code);
            Assert.Equal(10061, r.SubCode);
        }

        [Fact]
        public async Task ServerSlowerThanHttpTimeout_Gives503WithSubCode5000()
        {
            using var server = new TestServer(async c => { await Task.Delay(5000); await TestServer.Reply(c, "late"); });
            // The 300 ms timeout is far below the server's 5000 ms delay, so the call times out
            // and reports 503 with SubCode 5000.
            var site = new Site(server.Url, httpTimeout: 300);

            var r = await site.Get(new Connect(), "/slow");

            Assert.Equal((503, 5000), ((int)r.Code, (int)r.SubCode));
        }

        [Fact]
        public async Task OneConnect_SecondRequestWaitsForTheRequestPeriod()
        {
            using var server = new TestServer(Echo);
            var period = TimeSpan.FromSeconds(1);
            var site = new Site(server.Url, requestPeriod: period);
            var connect = new Connect();
            var clock = Stopwatch.StartNew();

            // Both requests share one Connect, so the second starts at least one second after the
            // first, however fast the server is.
            await site.Get(connect, "/1");
            await site.Get(connect, "/2");

            Assert.True(clock.Elapsed >= period, $"two requests took {clock.Elapsed}");
        }

        [Fact]
        public async Task OneConnect_HeldSemaphoreWithLockTimeout_Gives503()
        {
            using var server = new TestServer(Echo);
            var site = new Site(server.Url, lockTimeout: TimeSpan.FromMilliseconds(100));
            var connect = new Connect();
            // The test takes the Connect's only semaphore slot and never releases it, so the
            // request can only give up after 100 ms.
            await connect.Semaphore.WaitAsync();

            var r = await site.Get(connect, "/");

            Assert.Equal(503, r.Code);
            Assert.StartsWith("Request wait lock timeout", r.Message);
        }

        [Fact]
        public async Task OneConnect_ErrorsCountCountsFailuresInARow_ASuccessResetsIt()
        {
            using var server = new TestServer(c => TestServer.Reply(c, "", c.Request.Url.AbsolutePath == "/ok" ? 200 : 500));
            var site = new Site(server.Url);
            var connect = new Connect();

            // Two 500 replies in a row give an ErrorsCount of 2; the 200 that follows resets it to
            // 0.
            await site.Get(connect, "/fail");
            await site.Get(connect, "/fail");
            Assert.Equal(2, connect.ErrorsCount);

            await site.Get(connect, "/ok");
            Assert.Equal(0, connect.ErrorsCount);
        }

        [Fact]
        public async Task OneConnect_WithUseCookies_KeepsTheCookieTheServerSets()
        {
            // The server sets a cookie on every reply; with UseCookies the Connect's container
            // keeps it for the server's URL.
            using var server = new TestServer(c => { c.Response.AppendHeader("Set-Cookie", "session=abc; Path=/"); return TestServer.Reply(c, ""); });
            var site = new Site(server.Url, useCookies: true);
            var connect = new Connect();

            await site.Get(connect, "/login");

            Assert.Equal("abc", connect.Cookies.GetCookies(new Uri(server.Url))["session"]?.Value);
        }

        [Fact]
        public async Task SettingsUpdate_WithAnotherUrl_SendsTheNextCallToTheNewServer()
        {
            using var first = new TestServer(c => TestServer.Reply(c, "first"));
            using var second = new TestServer(c => TestServer.Reply(c, "second"));
            var site = new Site(first.Url);
            Assert.Equal("first", (await site.Get("/")).Value);

            // The new settings set only Url, and the next call without a Connect goes to the
            // second server.
            site.SettingsUpdate(new ProviderConnectSettings { Url = second.Url });

            Assert.Equal("second", (await site.Get("/")).Value);
        }
    }
}
