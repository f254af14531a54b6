/*
 * Checks how the client turns raw server replies into its objects: error lists, loosely keyed data
 * bags, the PKCE values and the classic OAuth header. Each test builds the input by hand and
 * asserts only on the public results, so none needs the server or the running program.
 */
using System.Collections.Generic;
using Xunit;

namespace Game.Tests
{
    /// <summary>Server replies turned into the client's objects (Data, ServerObject, Error, ErrorsData).</summary>
    public class ServerReplyTests
    {
        [Fact]
        public void AnErrorIsBuiltFromItsReplyWhateverTheKeysCase()
        {
            var reply = new Dictionary<string, object>
            {
                { "ID", 5L }, { "errorCode", "1" }, { "message", "Blocked" }, { "reason", null }, { "until", 1700000000L },
            };
            // The second entry is not a dictionary, yet the test expects it to produce an error
            // too, with the default ReasonCode of -1.
            var errors = new ErrorsData(new List<object> { reply, "not an object" });

            Assert.True(errors.HasErrors());
            var blocked = errors.Errors[0];
            // The reply holds its ID under an upper-case key and as a long; the test expects the
            // int 5 back.
            Assert.Equal(5, blocked.ID);
            Assert.Equal(Error.ERROR_OAUTH, blocked.ErrorCode);
            Assert.Equal("Blocked", blocked.Message);
            // A null reason is expected to come back as an empty string, not null.
            Assert.Equal("", blocked.Reason);
            Assert.Equal(1700000000L, blocked.Until);
            Assert.Equal(-1, errors.Errors[1].ReasonCode);
            // An ErrorsData built with no list reports no errors.
            Assert.False(new ErrorsData().HasErrors());
        }

        [Fact]
        public void DataLooksKeysUpLooselyAndReplacesCaseVariants()
        {
            var data = new Data(new Dictionary<string, object> { { "ELO", 1200L } });
            Assert.Equal(1200, data.Get<int>("elo"));
            // A missing key is expected to give the type's default, 0 here, rather than throw.
            Assert.Equal(0, data.Get<int>("missing"));
            Assert.True(data.Exist("Elo"));

            // Adding "elo" while "ELO" is stored replaces that entry instead of adding a second
            // one, so the count stays at one.
            data.AddSingleData("elo", 1300L);
            Assert.Single(data.GetData());
            Assert.Equal(1300L, data.Get("ELO"));

            data.ChangeKey("elo", "rating");
            Assert.False(data.Exist("elo"));
            Assert.Equal(1300, data.Get<int>("rating"));
            // A non-dictionary argument is expected to give an empty bag.
            Assert.Empty(new Data((object)new List<object> { 1 }).GetData());
        }

        [Fact]
        public void PkceChallengeIsTheBase64UrlSha256OfTheVerifier()
        {
            Assert.Equal("PfjE94JF3W1vU9V5-ciCFJWOMxqocIlyUPoPkyaTht8", PKCE.GenerateChallenge("dBjftJeZ4CVP-mJ92K9p4mKm4tX7pYLLWHKXJWvP0JE"));
            var verifier = PKCE.GenerateVerifier();
            // 43 characters and no '=' mean the verifier is base64url text with no padding.
            Assert.Equal(43, verifier.Length);
            Assert.DoesNotContain('=', verifier + PKCE.GenerateState());
        }

        [Fact]
        public void AnOAuthTokensSecretOnlyKeysTheSignatureAndIsNotSent()
        {
            var oauth = new ClassicOAuth("consumer", "consumer-secret");
            oauth.AddRequestToken("token", "token-secret");
            var header = oauth.BuildOAuthParams();
            // The token itself is sent in the header, while its secret is only used to key the
            // signature.
            Assert.Contains("oauth_token=\"token\",", header);
            Assert.DoesNotContain("token-secret", header);
        }
    }
}
