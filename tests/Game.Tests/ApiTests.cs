using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>The HTTP batch API every server call goes through (001 API.cs), against the server's stand-in.</summary>
    public class ApiTests
    {
        /// <summary>
        /// Runs once per test class, before its first test; the hooks come first and the managers
        /// second, and every test relies on both.
        /// </summary>
        static ApiTests()
        {
            // the program's own service registrations, and the managers the API reads
            TestServer.RunHooksBeforeScene();
            var go = new GameObject("Managers");
            go.AddComponent<CoroutinesMng>();
            go.AddComponent<ServerMng>();
            go.AddComponent<TranslationMng>();
            go.AddComponent<SettingsMng>();
        }

        [Fact]
        public void EachCallOfABatchGetsItsOwnReplyAndItsErrors()
        {
            TestServer.Start();
            Data login = null, refreshed = null;
            ErrorsData loginErrors = null, refreshErrors = null;
            bool completed = false;
            // The completion action belongs to the whole request, while each APICall carries its
            // own reply callback, so the data and errors of the two calls land in separate
            // variables.
            API.DoApiRequest(new APIRequest(() => completed = true)
                .AddAPICall(new APICall("auth.checkLogin", new Dictionary<string, object> { { "state", "s1" } }, (d, e) => { login = d; loginErrors = e; }))
                .AddAPICall(new APICall("auth.refresh", new Dictionary<string, object> { { "refreshToken", "forged" } }, (d, e) => { refreshed = d; refreshErrors = e; })));

            // Asserting on Pump's result makes a batch that never completes fail here, not later
            // at a null reply.
            Assert.True(TestServer.Pump(() => completed));
            Assert.Equal("pending", login.Get<string>("status"));
            Assert.True(loginErrors == null || !loginErrors.HasErrors());
            // The forged refresh token gives error id 4 on that call alone, while checkLogin's
            // errors stay empty in the same batch.
            Assert.True(refreshErrors.HasErrors());
            Assert.Equal(4, refreshErrors.Errors[0].ID);
            Assert.False(refreshed.Exist("status"));
        }

        [Fact]
        public void AReplysClientErrorLeavesTheSessionWhateverItsId()
        {
            // ids 1, 4 and 5 with a client error's code: no logout (it renews the OAuth signer) and no blocked screen
            var oauth = ServerMng.Instance.GetClassicOAuth();
            foreach (var id in new[] { 1, 4, 5 })
                ErrorsHandler.HandleAPIErrors(new Error(id, Error.ERROR_CLIENT, "Not enough credits"));
            // Assert.Same checks identity: if any of the three errors had renewed the signer, a
            // new object would be returned here.
            Assert.Same(oauth, ServerMng.Instance.GetClassicOAuth());
        }

        [Fact]
        public void ARefusedOrUnreachableServerReachesTheFailureCallbacks()
        {
            TestServer.Start();
            string refused = null;
            API.DoSingleApiCall(new APICall("players.profile", null, (d, e) => refused = "success", error => refused = error));
            Assert.True(TestServer.Pump(() => refused != null));
            // The failure text ends with the HTTP status of the refusal, 401 for an
            // unauthenticated profile call.
            Assert.EndsWith("#401", refused);

            // With the server stopped there is no HTTP status, so the failure text ends in "#0"
            // and the success callback must never run.
            TestServer.Stop();
            try
            {
                string failed = null;
                bool succeeded = false;
                API.DoSingleApiCall(new APICall("auth.checkLogin", null, (d, e) => succeeded = true, error => failed = error));
                Assert.True(TestServer.Pump(() => failed != null || succeeded));
                Assert.False(succeeded);
                Assert.EndsWith("#0", failed);
            }
            finally { TestServer.Start(); }
        }
    }
}
