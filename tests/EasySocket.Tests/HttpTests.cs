/*
 * Runs the HTTP helpers and a ThirdChannel subclass against a local HTTP server. Its endpoints
 * return text, a 404, a dropped connection, a JSON echo of the method, query and body, and an
 * "accepted" reply that the helpers treat as a failure.
 */
using System.Collections.Generic;
using System.Net;
using Alvotia.EasySocket.Common;
using Alvotia.EasySocket.Server.ThirdPartyChannel;
using Xunit;
using static Alvotia.EasySocket.Tests.TestSupport;

namespace Alvotia.EasySocket.Tests
{
    public class HttpTests
    {
        [Fact]
        public void HttpHelpersGetAndPost()
        {
            using var http = new LocalHttp();
            HTTP.Response res = null;
            // GetAsync reports through the callback, so the test polls until the response arrives.
            HTTP.GetAsync(r => res = r, http.Url + "text", null);
            WaitFor(() => res != null);
            Assert.Equal((HttpStatusCode.OK, "hello"), (res.Status, res.Text));

            res = null;
            HTTP.GetAsync(r => res = r, http.Url + "missing", null);
            WaitFor(() => res != null);
            Assert.Equal((HttpStatusCode.NotFound, "no"), (res.Status, res.Text));

            // A refused connection and a connection the server drops are both reported as
            // BadGateway with null text.
            foreach (var failing in new[] { $"http://127.0.0.1:{FreePort()}/", http.Url + "dropped" })
            {
                res = null;
                HTTP.GetAsync(r => res = r, failing, null);
                WaitFor(() => res != null);
                Assert.Equal(HttpStatusCode.BadGateway, res.Status);
                Assert.Null(res.Text);
            }

            HTTP.RestResponse rest = null;
            HTTP.RestGetAsync(r => rest = r, http.Url + "json", new Dictionary<string, object> { { "q", "a b" } });
            WaitFor(() => rest != null);
            // The query dictionary is URL-encoded, and the echo shows it decoded back to "a b".
            Assert.Equal("{\"method\":\"GET\",\"q\":\"a b\",\"body\":\"\"}", rest.Data.Print(false));

            Assert.Equal("hello", HTTP.Request(http.Url + "text", out var error));
            Assert.Null(error);
            // The "accepted" reply yields null and the channel-down error code rather than a body.
            Assert.Null(HTTP.Request(http.Url + "accepted", out error));
            Assert.Equal("E_ORDER_MARKET_CHANNEL_DOWN", error);

            var posted = HTTP.Post(http.Url + "json", "{\"x\":1}", out error);
            Assert.Null(error);
            Assert.Equal("{\"method\":\"POST\",\"q\":\"\",\"body\":\"{'x':1}\"}", posted.Print(false));
        }

        private class TestChannel : ThirdChannel
        {
            public TestChannel(string url)
            {
                Url = url;
            }

            /// <summary>
            /// Chains a POST of the authentication JSON, a GET and a POST of the parameters, and
            /// returns at the first error; the last echo's third value, the body, is appended to
            /// userName.
            /// </summary>
            public override Error Validate(JSONObject authentication, JSONObject parameters, ref string userName,
                out string userId)
            {
                userId = Request(Url, authentication.Print(false), out var error);
                if (error != Error.None) return error;
                userName = Request(Url, out error);
                if (error != Error.None) return error;
                var json = Post(Url, parameters.Print(false), out error);
                if (error == Error.None) userName += json.list[2].Print(false);
                return error;
            }
        }

        [Fact]
        public void ThirdChannelValidatesThroughPostAndGet()
        {
            using var http = new LocalHttp();
            var name = "player";
            var ok = new TestChannel(http.Url + "json").Validate(new JSONObject("{\"token\":\"t\"}"),
                new JSONObject("[2]"), ref name, out var userId);
            Assert.Equal(ThirdChannel.Error.None, ok);
            Assert.Equal("{\"method\":\"POST\",\"q\":\"\",\"body\":\"{'token':'t'}\"}", userId);
            // json.list[2] is the echoed body "[2]", printed as a JSON string and appended after
            // the GET echo.
            Assert.Equal("{\"method\":\"GET\",\"q\":\"\",\"body\":\"\"}\"[2]\"", name);

            var down = new TestChannel(http.Url + "accepted").Validate(new JSONObject("{}"), new JSONObject("{}"),
                ref name, out userId);
            // The first POST fails, so Validate returns early and userId keeps the null it was
            // given.
            Assert.Equal(ThirdChannel.Error.ErrLoginChannelDown, down);
            Assert.Null(userId);
        }
    }
}
