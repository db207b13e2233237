/*
 * Checks DongguanTaofw against the one server that Sites starts. It covers login, posting rent and
 * second-hand listings and reading back what the server stored, and two failures. In one, the
 * status message is the site's own alert text. In the other, it is StringResource.FormError.
 */
using HouseCommon;
using Openlab.Utils;
using SiteStandIn;
using Xunit;

namespace HouseClient.Tests
{
    public class DongguanTests
    {
        [Fact]
        public void LogsIn()
        {
            // Uses the default demo account. Success comes back with an empty message.
            Assert.Equal(System.Tuple.Create(true, ""), Sites.Login(new DongguanTaofw()));
        }

        [Theory]
        [InlineData(HouseDataType.Rent, "zf", "fukuan", "押二付三")]
        [InlineData(HouseDataType.SecondHandHouse, "sale", "danwei", "万元/套")]
        public void PostsListingAndReadsIdFromManageList(HouseDataType type, string kind, string field, string value)
        {
            // Each case gets its own freshly logged-in poster, so cases share no session.
            HousePostStatus status = Sites.Post(Sites.LoggedIn<DongguanTaofw>(), Sites.House(type));
            Assert.True(status.Success, status.UrlOrMessage);
            Listing listing = Sites.Listing(status);
            // The expected link is built from the Id the server gave the stored listing. It only
            // matches if the poster read that Id back correctly.
            Assert.Equal("http://www.tao0769.com/html/house/" + listing.Id + ".html", status.UrlOrMessage);
            Assert.Equal(kind, listing.Kind);
            Assert.Equal("阳光两室", listing.Fields["title"]);
            Assert.Equal(value, listing.Fields[field]);
            // The first stored image must be one the server actually received as an upload.
            Assert.Contains(listing.Images[0], Sites.Server.Images.Keys);
        }

        [Fact]
        public void ReportsSiteAlert()
        {
            HouseData house = Sites.House(HouseDataType.Rent);
            // Only the content is emptied while the title stays, yet the site's alert text below
            // is what the status must carry.
            house.ContentText = "";
            HousePostStatus status = Sites.Post(Sites.LoggedIn<DongguanTaofw>(), house);
            Assert.False(status.Success);
            Assert.Equal("标题和内容不能为空", status.UrlOrMessage);
        }

        [Fact]
        public void UnknownReplyEndsInFormError()
        {
            // This poster never logged in. The test expects a failed status with
            // StringResource.FormError, not a site message.
            HousePostStatus status = Sites.Post(new DongguanTaofw(), Sites.House(HouseDataType.Rent));
            Assert.False(status.Success);
            Assert.Equal(StringResource.FormError, status.UrlOrMessage);
        }
    }
}
