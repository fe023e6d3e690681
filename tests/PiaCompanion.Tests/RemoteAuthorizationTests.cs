/*
 * Feeds RemoteAuthorization canned HTTP replies through a fake handler to pin down which answers
 * let the program run and when an earlier answer is reused.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace PiaNative.Tests
{
    public class RemoteAuthorizationTests
    {
        /// <summary>
        /// Counts every request and returns whatever Answer produces; an Answer that throws makes
        /// the send fail as a network error would.
        /// </summary>
        sealed class Handler : HttpMessageHandler
        {
            public Func<HttpResponseMessage> Answer;
            public int Requests;
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) { Requests++; return Task.FromResult(Answer()); }
        }

        static bool Check(Func<HttpResponseMessage> answer)
        {
            using (RemoteAuthorization authorization = new RemoteAuthorization(new Handler { Answer = answer }))
                return authorization.Check().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Returns a factory, so each request gets a fresh response whose stream has not yet been
        /// read.
        /// </summary>
        static Func<HttpResponseMessage> Reply(HttpStatusCode code, string body) { return () => new HttpResponseMessage(code) { Content = new StreamContent(new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(body))) }; }

        [Fact]
        public void OnlyAPlainOneWithStatusOkAllows()
        {
            Assert.True(Check(Reply(HttpStatusCode.OK, "1")));
            // Surrounding whitespace and a byte order mark are ignored.
            Assert.True(Check(Reply(HttpStatusCode.OK, " \uFEFF1 \r\n")));
            Assert.False(Check(Reply(HttpStatusCode.OK, "0")));
            Assert.False(Check(Reply(HttpStatusCode.InternalServerError, "1")));
            // A redirect counts as a refusal even with a body of 1.
            Assert.False(Check(Reply(HttpStatusCode.Found, "1")));
            // An over-long body is refused although it would trim to 1.
            Assert.False(Check(Reply(HttpStatusCode.OK, "1" + new string(' ', 200))));
            // A failed request gives a refusal instead of an exception.
            Assert.False(Check(() => { throw new HttpRequestException("unreachable"); }));
        }

        [Fact]
        public void AnswerIsKeptForTenSecondsUnlessForced()
        {
            Handler handler = new Handler { Answer = Reply(HttpStatusCode.OK, "1") };
            using (RemoteAuthorization authorization = new RemoteAuthorization(handler))
            {
                Assert.True(authorization.Check().GetAwaiter().GetResult());
                handler.Answer = Reply(HttpStatusCode.OK, "0");
                // The second unforced call reuses the first answer without a request; Check(true)
                // goes back to the server and sees the new 0.
                Assert.True(authorization.Check().GetAwaiter().GetResult());
                Assert.Equal(1, handler.Requests);
                Assert.False(authorization.Check(true).GetAwaiter().GetResult());
                Assert.Equal(2, handler.Requests);
            }
        }
    }
}
