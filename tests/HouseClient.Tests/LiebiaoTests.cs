/*
 * Runs LiebiaoPost through login, captcha handling and posting. LiebiaoRun performs the slow post
 * once as an xunit class fixture. Every test in LiebiaoTests then reads the same recorded login
 * result, captcha images, answers and status instead of posting again. The captcha handler takes
 * the expected code straight from the server's session list, under the same lock on Sites.Server
 * that Sites.Listing uses. ProbeLiebiao exposes CurUrl so the category form can be checked without
 * answering the captcha.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using HouseCommon;
using SiteStandIn;
using Xunit;

namespace HouseClient.Tests
{
    /// <summary>
    /// The one listing posted through LiebiaoPost (it waits over two minutes): the captcha is
    /// refreshed, refused once for its length and once with the code of the first image, then
    /// answered with the code the site drew.
    /// </summary>
    public class LiebiaoRun
    {
        public readonly Tuple<bool, string> Login;
        /// <summary>
        /// Filled in call order by the captcha callbacks. Index 0 is the "AB" answer, 1 is the
        /// stale first code and 2 is the code after the refresh; the tests index it that way.
        /// </summary>
        public readonly List<Tuple<bool, string>> Answers = new List<Tuple<bool, string>>();
        public readonly HousePostStatus Status;
        /// <summary>
        /// First is the image handed to the handler, and Refreshed is the one returned by
        /// ReGetImageCode.
        /// </summary>
        public Image First, Refreshed;

        public LiebiaoRun()
        {
            LiebiaoPost poster = new LiebiaoPost();
            Login = Sites.Login(poster, "lbuser", "lbpass");
            // Must be set before Post, because the poster raises it while posting.
            poster.UserInputImageCode = args =>
            {
                First = args.Image;
                // Read before the refresh, so by the time it is sent it no longer matches the
                // server's current code. Answers[1] expects that refusal.
                string firstCode = Captcha();
                Refreshed = args.Poster.ReGetImageCode();
                // Order matters. The two-letter "AB" is refused for its length first, then the
                // stale code is refused, and only then is the fresh code read and accepted.
                foreach (string code in new[] { "AB", firstCode, Captcha() })
                {
                    args.Poster.InputImageCodeCallback(code, (success, message) => Answers.Add(Tuple.Create(success, message)));
                }
            };
            // The post happens only here, in the fixture constructor, so a failure surfaces in
            // every test of LiebiaoTests.
            Status = Sites.Post(poster, Sites.House(HouseDataType.Rent));
        }

        private static string Captcha()
        {
            lock (Sites.Server)
            {
                // Single throws unless exactly one lbuser session holds a captcha. Only this
                // fixture logs in as lbuser, which keeps other tests' sessions out of the query.
                return Sites.Server.Sessions.Single(s => s.User?.Name == "lbuser" && s.Captcha != null).Captcha;
            }
        }
    }

    /// <summary>
    /// xunit builds one LiebiaoRun and passes that same instance to every test in this class.
    /// </summary>
    public class LiebiaoTests : IClassFixture<LiebiaoRun>
    {
        private readonly LiebiaoRun run;

        public LiebiaoTests(LiebiaoRun run)
        {
            this.run = run;
        }

        [Fact]
        public void LogsIn()
        {
            Assert.True(run.Login.Item1, run.Login.Item2);
        }

        [Fact]
        public void PostsListingWithImagesAndLink()
        {
            Assert.True(run.Status.Success, run.Status.UrlOrMessage);
            Assert.Equal("http://beijing.liebiao.com/fang/" + run.Status.Id + ".html", run.Status.UrlOrMessage);
            Listing listing = Sites.Listing(run.Status);
            Assert.Equal("beijing/1001", listing.Kind);
            // The stored title is expected to carry four underscores after the submitted title.
            Assert.Equal("阳光两室____", listing.Fields["title"]);
            Assert.Equal("王先生", listing.Fields["contact"]);
            Assert.NotEmpty(listing.Images);
            Assert.All(listing.Images, image => Assert.Contains(image, Sites.Server.Images.Keys));
        }

        [Fact]
        public void ChecksCaptchaAndRefreshesIt()
        {
            Assert.Equal(80, run.First.Width);
            Assert.Equal(80, run.Refreshed.Width);
            // Only the third answer, the code read after the refresh, succeeds with an empty
            // message.
            Assert.Equal(Tuple.Create(true, ""), run.Answers[2]);
        }

        [Fact]
        public void RefusesWrongCaptcha()
        {
            Assert.Equal(Tuple.Create(false, "验证码的长度不正确"), run.Answers[0]);
            Assert.Equal(Tuple.Create(false, "验证码错误,请重新输入."), run.Answers[1]);
        }

        /// <summary>Shows which category form the poster opened; the captcha is left unanswered.</summary>
        private class ProbeLiebiao : LiebiaoPost
        {
            /// <summary>
            /// Makes CurUrl readable from the test through this subclass.
            /// </summary>
            public string Url => CurUrl;
        }

        [Theory]
        [InlineData(HouseDataType.Rent, HouseDataSubType.Residence, "1001")]
        [InlineData(HouseDataType.SecondHandHouse, HouseDataSubType.Residence, "1002")]
        [InlineData(HouseDataType.Rent, HouseDataSubType.Office, "1005")]
        [InlineData(HouseDataType.SecondHandHouse, HouseDataSubType.CF, "1009")]
        public void ChoosesCategoryByTypeAndSubtype(HouseDataType type, HouseDataSubType subType, string subcatid)
        {
            // Logs in as demo, not lbuser, so the fixture's Captcha() query never sees these
            // sessions.
            ProbeLiebiao poster = Sites.LoggedIn<ProbeLiebiao>();
            Image captcha = null;
            // The handler only keeps the image and never answers, so the post stops at the
            // captcha. The returned status is ignored.
            poster.UserInputImageCode = args => captcha = args.Image;
            Sites.Post(poster, Sites.House(type, subType));
            // Only subcatid changes with type and subtype; cid and catid are the same in every
            // row.
            Assert.Equal("http://post.liebiao.com/?cid=beijing&catid=10&subcatid=" + subcatid, poster.Url);
            Assert.NotNull(captcha);
        }
    }
}
