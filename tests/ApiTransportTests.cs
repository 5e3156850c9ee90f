/*
 * Tests ApiTransport's failover and retry rules by injecting a sender that records each address it
 * is asked to call and returns a chosen reply or throws. The number of recorded calls shows
 * whether a request was sent again, and OrderedAddresses shows how earlier failures and
 * last-resort addresses reorder the list. The same injection shows that cancellation passes
 * straight through, and that reply checks and downloads reject content that does not match what
 * the operation expects.
 */
using RestSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace OpenVPNManager.Tests
{
    /// <summary>ApiTransport's retry, ordering, cancellation and validation rules, with an injected sender.</summary>
    public class ApiTransportTests
    {
        /// <summary>
        /// Three addresses, so one full pass over them makes three calls.
        /// </summary>
        private static readonly string[] All = { "https://api1.example/", "https://api2.example/", "https://api3.example/" };

        private static ApiTransport Transport(List<string> calls, Func<string, RestRequest, Task<RestResponse>> answer, Func<string, bool> lastResort = null)
        {
            // Every client here reads this fixed list, ignores address selection and records each
            // address before asking the answer function for its reply.
            return new ApiTransport(() => All, a => { }, "user", "secret", (address, request, token) => { calls.Add(address); return answer(address, request); }, lastResort: lastResort);
        }

        [Theory]
        [InlineData(500, 1)]
        [InlineData(401, 3)]
        [InlineData(0, 3)]
        public async Task AnOperationThatChangesStateIsSentAgainOnlyWhenTheServerNeverProcessedIt(int code, int expectedCalls)
        {
            var calls = new List<string>();
            // A code of 0 throws a connection error wrapping SocketException 10061, so no server
            // ever saw the request; any other code becomes an HTTP reply with that status.
            using (var client = Transport(calls, (a, r) => code == 0 ? throw new HttpRequestException("bağlanamadı", new SocketException(10061)) : TestSupport.Reply(r, (HttpStatusCode)code, "{}")))
            {
                // For login the test expects 500 to stop after one call, because the server may
                // have acted on it, while 401 and a refused connection try all three addresses.
                var error = await Assert.ThrowsAsync<ApiConnectionException>(() => client.PostAsync(TestSupport.Request("login"), CancellationToken.None));
                Assert.Equal(expectedCalls, calls.Count);
                // Only the 500 case is expected to carry the message saying the operation was not
                // repeated automatically.
                Assert.Equal(code == 500, error.Message.Contains("aynı işlem otomatik tekrarlanmadı"));
            }
        }

        /// <summary>
        /// Traced counts: 503 on getsv gives 6 calls, two passes over three addresses; 404 gives
        /// one pass of 3; 429 stops after 1; logwrite, a write, gets a single pass even for 403.
        /// </summary>
        [Theory]
        [InlineData("getsv", 503, 6)]
        [InlineData("getsv", 404, 3)]
        [InlineData("getsv", 429, 1)]
        [InlineData("logwrite", 403, 3)]
        public async Task OnlyReadOperationsGetASecondPassAndOnlyAfterAnOutage(string operation, int code, int expectedCalls)
        {
            var calls = new List<string>();
            using (var client = Transport(calls, (a, r) => TestSupport.Reply(r, (HttpStatusCode)code, "{}")))
            {
                await Assert.ThrowsAsync<ApiConnectionException>(() => client.PostAsync(TestSupport.Request(operation), CancellationToken.None));
                Assert.Equal(expectedCalls, calls.Count);
            }
        }

        [Fact]
        public async Task FailedAddressesWaitBehindHealthyOnesUntilTheySucceedAndLastResortsComeLast()
        {
            var calls = new List<string>();
            string healthy = All[1];
            // Only the address held in healthy answers 200; every other address gets 404.
            using (var client = Transport(calls, (a, r) => TestSupport.Reply(r, a == healthy ? HttpStatusCode.OK : HttpStatusCode.NotFound, TestSupport.ServerList)))
            {
                await client.PostAsync(TestSupport.Request("getsv"), CancellationToken.None);
                // First call: All[0] fails and All[1] succeeds, so the failed All[0] moves behind
                // the two that have not failed.
                Assert.Equal(new[] { All[1], All[2], All[0] }, client.OrderedAddresses());
                healthy = All[0];
                await client.PostAsync(TestSupport.Request("getsv"), CancellationToken.None);
                // The first call made two calls, so Skip(2) leaves the second call's order: All[1]
                // and All[2] now fail and All[0] answers last.
                Assert.Equal(new[] { All[1], All[2], All[0] }, calls.Skip(2));
                // All[0] succeeded again, so it returns to the front ahead of the two that just
                // failed.
                Assert.Equal(All, client.OrderedAddresses());
            }
            // With no calls made, marking All[0] as a last resort is enough to put it at the end;
            // the null answer is never used.
            using (var client = Transport(new List<string>(), null, a => a == All[0]))
                Assert.Equal(new[] { All[1], All[2], All[0] }, client.OrderedAddresses());
        }

        [Fact]
        public async Task CallerCancellationIsNotReportedAsAConnectionFailure()
        {
            // The sender waits until its token is cancelled, and the caller's token fires after
            // 200 ms, so the test expects cancellation rather than ApiConnectionException.
            using (var cancel = new CancellationTokenSource(200))
            using (var client = new ApiTransport(() => All, a => { }, "user", "secret", async (address, request, token) => { await Task.Delay(Timeout.Infinite, token); return null; }))
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.PostAsync(TestSupport.Request("getsv"), cancel.Token));
        }

        [Theory]
        [InlineData("getsv", TestSupport.ServerList, true)]
        [InlineData("getsv", "[{\"svname\":\"TR1\",\"ipadr\":\"198.51.100.11\"}]", false)]
        [InlineData("getupdate2", "[]", false)]
        [InlineData("getupdate2", "[{\"appv\":\"1\",\"fileurl\":\"u\",\"changelog\":\"c\",\"md5\":\"m\"}]", true)]
        [InlineData("login", "<html><body>Giriş</body></html>", false)]
        [InlineData("login", "{\"response\":\"ok\"}", true)]
        public void RepliesMustMatchTheOperationsSchema(string operation, string content, bool usable)
        {
            string reason;
            // A reply counts as usable only when its content fits the operation: the single-server
            // list for getsv, the empty update list and the HTML login page are rejected.
            Assert.Equal(usable, ApiTransport.IsUsable(new RestResponse(new RestRequest()) { StatusCode = HttpStatusCode.OK, ResponseStatus = ResponseStatus.Completed, Content = content }, operation, out reason));
            // reason is null exactly when the reply is usable.
            Assert.Equal(usable, reason == null);
        }

        /// <summary>
        /// Returns the same body with status 200 for every request, so the download sees exactly
        /// the bytes under test.
        /// </summary>
        private sealed class FixedHandler : HttpMessageHandler
        {
            private readonly byte[] body;
            internal FixedHandler(byte[] body) { this.body = body; }
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body), RequestMessage = request });
            }
        }

        [Fact]
        public async Task DownloadsAreWrittenOnlyWhenTheyAreAZipWithTheExpectedMd5()
        {
            var buffer = new MemoryStream();
            using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true)) zip.CreateEntry("a.ovpn");
            byte[] archive = buffer.ToArray(), html = System.Text.Encoding.UTF8.GetBytes("<html>engellendi</html>");
            string md5;
            // The expected hash is the archive's MD5 as lowercase hex without dashes.
            using (var hash = MD5.Create()) md5 = BitConverter.ToString(hash.ComputeHash(archive)).Replace("-", "").ToLowerInvariant();
            string destination = Path.Combine(TestSupport.NewFolder(), "configs2.zip");
            // Each attempt pairs a body, an expected hash and the error text it should raise, with
            // null meaning success; the HTML body is given the archive's hash, so the ZIP error is
            // the one expected for it.
            foreach (var attempt in new[] { Tuple.Create(archive, "0000", "MD5 özeti eşleşmiyor"), Tuple.Create(html, md5, "ZIP yanıtı geçersiz"), Tuple.Create(archive, md5, (string)null) })
            {
                using (var client = new ApiTransport(() => new[] { All[0] }, a => { }, "user", "secret", configureHandler: h => new FixedHandler(attempt.Item1)))
                {
                    if (attempt.Item3 == null) await client.DownloadAsync("configs2.zip", destination, attempt.Item2, CancellationToken.None);
                    else Assert.Contains(attempt.Item3, (await Assert.ThrowsAsync<IOException>(() => client.DownloadAsync("configs2.zip", destination, attempt.Item2, CancellationToken.None))).Message);
                    // The two failing attempts run first and must leave no file behind; only the
                    // valid archive with its matching hash is written.
                    Assert.Equal(attempt.Item3 == null, File.Exists(destination));
                }
            }
        }
    }
}
