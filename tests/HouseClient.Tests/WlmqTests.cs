/*
 * Tests WlmqPost against the shared server: login that accepts only verified accounts, and
 * CheckLogin before and after login. It also covers posting a rent listing with its image and
 * contact text, the form chosen for each mix of type, subtype and rent type, and a missing image
 * file ending in FormError. WrongPasswordTests runs the same wrong-password login through all
 * three posters and expects one shared refusal message.
 */
using System;
using HouseCommon;
using Openlab.Utils;
using SiteStandIn;
using Xunit;

namespace HouseClient.Tests
{
    public class WlmqTests
    {
        [Fact]
        public void LogsInOnlyVerifiedAccounts()
        {
            Assert.Equal(Tuple.Create(true, ""), Sites.Login(new WlmqPost()));
            // newbie has the right password but is created unverified in Sites, so the refusal
            // comes from verification.
            Assert.Equal(Tuple.Create(false, "您的用户未通过乌鲁木齐网验证，验证后获得更高的发帖量"), Sites.Login(new WlmqPost(), "newbie", "pw"));
        }

        [Fact]
        public void ChecksLogin()
        {
            // A fresh poster that never logged in must report false.
            Assert.False(new WlmqPost().CheckLogin());
            Assert.True(Sites.LoggedIn<WlmqPost>().CheckLogin());
        }

        [Fact]
        public void PostsListingWithImage()
        {
            HousePostStatus status = Sites.Post(Sites.LoggedIn<WlmqPost>(), Sites.House(HouseDataType.Rent));
            Assert.True(status.Success, status.UrlOrMessage);
            Assert.Equal("http://www.wlmq.com/" + status.Id + ".htm", status.UrlOrMessage);
            Listing listing = Sites.Listing(status);
            Assert.Equal("阳光两室", listing.Fields["title"]);
            // Combines the DisplayName and MobileNo that Sites.Login set on the poster, joined by
            // CRLF.
            Assert.Equal("联系人：王先生\r\n电话：13800000000", listing.Fields["lianxi"]);
            Assert.Contains(listing.Images[0], Sites.Server.Images.Keys);
        }

        [Theory]
        [InlineData(HouseDataType.Rent, HouseDataSubType.Residence, RentType.WholeRent, "3/19", "louxing", "小高层")]
        [InlineData(HouseDataType.Rent, HouseDataSubType.Residence, RentType.ShareRent, "3/65", "huxing", "两室一厅")]
        [InlineData(HouseDataType.SecondHandHouse, HouseDataSubType.Residence, RentType.WholeRent, "house", "huxing", "两室一厅")]
        [InlineData(HouseDataType.SecondHandHouse, HouseDataSubType.Shop, RentType.WholeRent, "69/70", "huxing", "两室一厅")]
        [InlineData(HouseDataType.Rent, HouseDataSubType.Office, RentType.WholeRent, "69/71", "huxing", "两室一厅")]
        [InlineData(HouseDataType.Rent, HouseDataSubType.Villa, RentType.WholeRent, "69/72", "louxing", "别墅")]
        [InlineData(HouseDataType.Rent, HouseDataSubType.Other, RentType.WholeRent, "69/72", "huxing", "三室两厅")]
        public void ChoosesFormByTypeAndSubtype(HouseDataType type, HouseDataSubType subType, RentType rentType, string kind, string field, string value)
        {
            HouseData house = Sites.House(type, subType);
            house.RentData.RentType = rentType;
            // Only the Villa row gets that subtype name; every other row uses the House default.
            house.SubTypeName = subType == HouseDataSubType.Villa ? "别墅" : "两室一厅";
            // The Other row sets 4 rooms and 2 living rooms, yet expects huxing 三室两厅, which is
            // neither the SubTypeName nor the raw counts.
            house.HouseType.RoomCount = subType == HouseDataSubType.Other ? 4 : 2;
            house.HouseType.OfficeCount = subType == HouseDataSubType.Other ? 2 : 1;
            // Villa and Other both land in kind 69/72; they differ only in which field the test
            // reads.
            Listing listing = Sites.Listing(Sites.Post(Sites.LoggedIn<WlmqPost>(), house));
            Assert.Equal(kind, listing.Kind);
            Assert.Equal(value, listing.Fields[field]);
        }

        [Fact]
        public void MissingImageFileEndsInFormError()
        {
            HouseData house = Sites.House(HouseDataType.Rent);
            // Swaps the image for a relative path that does not exist, while the rest of the
            // listing stays valid.
            house.AllImages[0] = new HouseImage("missing.png");
            HousePostStatus status = Sites.Post(Sites.LoggedIn<WlmqPost>(), house);
            // Comparing one tuple means a failure shows both the success flag and the message.
            Assert.Equal(Tuple.Create(false, StringResource.FormError), Tuple.Create(status.Success, status.UrlOrMessage));
        }
    }

    public class WrongPasswordTests
    {
        [Theory]
        [InlineData(typeof(LiebiaoPost))]
        [InlineData(typeof(DongguanTaofw))]
        [InlineData(typeof(WlmqPost))]
        public void EachSiteRefusesWrongPassword(Type posterType)
        {
            // Activator.CreateInstance needs each poster type to have a public parameterless
            // constructor.
            Tuple<bool, string> result = Sites.Login((HousePostBase)Activator.CreateInstance(posterType), "demo", "wrong");
            Assert.Equal(Tuple.Create(false, "用户名或密码错误"), result);
        }
    }
}
