/*
 * Calls the sign-in code inside the test process instead of running the program. The constructor
 * routes all WebRequest traffic through the test server's port as the default proxy and moves the
 * working directory to Dir, so relative paths such as cache/userinfo.json land there. One test
 * forces a nickname clash by seeding the per-thread random generator; the other checks that
 * CookieAwareWebClient keeps and resends the cookies a host sets.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using ElementalKingdoms.server;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ElementalKingdoms.Tests
{
    /// <summary>Sign-in inside the test process, the stand-in set as the default proxy.</summary>
    public class SignInTests : Harness
    {
        public SignInTests()
        {
            // DefaultWebProxy is process-wide, so every request below, the account host's too,
            // reaches the test server.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + Server.Port);
            Directory.SetCurrentDirectory(Dir);
        }

        private static void SeedThisThreadsRandom(int seed)
        {
            // Reflection puts a seeded Random into the private static field Local, so names drawn
            // afterwards repeat for the same seed.
            typeof(ThreadSafeRandom).GetField("Local", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new Random(seed));
        }

        [Fact]
        public void A_new_player_whose_first_nickname_is_taken_still_gets_one()
        {
            ServerCommunicator.Create(false);
            SeedThisThreadsRandom(7);
            string first = Util.GenerateName();
            Server.TakenNames.Add(first);
            // The same seed 7 again makes the first name drawn equal to first, which is now taken,
            // so the player must end up with another name.
            SeedThisThreadsRandom(7);
            ServerCommunicator com = ServerCommunicator.Create(true);
            Assert.Equal(1, com.Server.Id);
            string nickName = (string)JObject.Parse(File.ReadAllText("cache/userinfo.json"))["data"]["NickName"];
            Assert.NotNull(nickName);
            Assert.NotEqual(first, nickName);
        }

        [Fact]
        public void Cookies_the_account_host_sets_come_back_and_are_listed()
        {
            CookieAwareWebClient wc = new CookieAwareWebClient();
            // A second call with the same parameter sends it once, not joined to the first.
            for (int i = 0; i < 2; i++)
            {
                Assert.Contains("id=\"captcha_login\"", wc.GetRequest("http://account.standin.test/user/login", new NameValueCollection() { { "gameid", "51" } }));
            }
            // The stand-in answers the login POST only for the session cookie its form set.
            string reply = wc.PostRequest("http://account.standin.test/user/login", new NameValueCollection() { { "gameid", "51" }, { "un", "a@b.c" }, { "pw", "x" }, { "captcha_login", "" } });
            // A loginstatus starting with 1: marks a successful login.
            Assert.StartsWith("1:", (string)JObject.Parse(reply)["loginstatus"]);
            Assert.Contains(wc.GetAllCookies().Cast<Cookie>(), c => c.Name == "arc_session");
            // A new client holds no session cookie, so the same POST fails and surfaces as a
            // WebException.
            Assert.Throws<WebException>(() => new CookieAwareWebClient().PostRequest("http://account.standin.test/user/login", new NameValueCollection() { { "gameid", "51" }, { "un", "a@b.c" }, { "pw", "x" } }));
        }
    }
}
