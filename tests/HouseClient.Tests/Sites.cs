/*
 * Shared helpers for all the test classes. The static constructor finds a free loopback port and
 * starts one SiteServer there with three accounts. It then makes that server the default web proxy
 * and sets HouseGlobal.CurrentUser before any poster runs. Login, LoggedIn and Post turn the
 * posters' callback methods into plain return values, and House builds the sample listing that
 * tests adjust. Listing finds the server's stored listing for a post status, under a lock on
 * Server.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using HouseClient;
using HouseCommon;
using SiteStandIn;

namespace HouseClient.Tests
{
    /// <summary>
    /// One site stand-in on a free port for the whole run; the posters reach it as their proxy.
    /// </summary>
    static class Sites
    {
        public static readonly int Port;

        public static readonly SiteServer Server;

        static Sites()
        {
            // Binding to port 0 lets the OS choose a free port. The listener is stopped so the
            // server can bind that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // newbie is the only unverified account; the Wlmq tests use it to check that such
            // accounts are refused.
            Server = new SiteServer(Port, new[]
            {
                new Account { Name = "demo", Password = "demo123", Verified = true },
                new Account { Name = "lbuser", Password = "lbpass", Verified = true },
                new Account { Name = "newbie", Password = "pw", Verified = false }
            });
            Server.Start();
            // Every WebRequest that sets no proxy of its own goes to the local server.
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", Port);
            HouseGlobal.CurrentUser = new HouseUser { City = "北京", DisplayName = "王先生", Email = "demo@example.com" };
        }

        public static Tuple<bool, string> Login(HousePostBase poster, string user = "demo", string password = "demo123")
        {
            // Stays null unless the poster invokes the callback before Login returns.
            Tuple<bool, string> result = null;
            poster.CurrentSiteUser = new SiteUser { UserName = user, Password = password };
            // These contact values reappear in the Wlmq contact field check.
            poster.MobileNo = "13800000000";
            poster.DisplayName = "王先生";
            poster.Login((success, message) => result = Tuple.Create(success, message));
            return result;
        }

        public static T LoggedIn<T>() where T : HousePostBase, new()
        {
            T poster = new T();
            // The login result is discarded, so a failed login only shows later as a failed post.
            Login(poster);
            return poster;
        }

        public static HousePostStatus Post(HousePostBase poster, HouseData house)
        {
            HousePostStatus status = null;
            // As with Login, status stays null if the callback has not run by the time Post
            // returns.
            poster.Post(house, s => status = s);
            return status;
        }

        public static HouseData House(HouseDataType type, HouseDataSubType subType = HouseDataSubType.Residence)
        {
            HouseData house = new HouseData
            {
                DataType = type, SubType = subType, SubTypeName = "两室一厅", Title = "阳光两室", ContentText = "家电齐全，拎包入住",
                Wymc = "南城", AreaName = "幸福小区", CommName = "国贸", Address = "解放路88号", Price = 1500.8, BuildArea = 86.5,
                HouseAge = 2008, BuildType = "公寓", Jzjg = "框架", HouseOri = "南北", ShortFitmentType = "精装", ShortGanjiFitmentType = "豪"
            };
            house.HouseType.RoomCount = 2;
            house.HouseType.OfficeCount = 1;
            house.HouseType.ToiletCount = 1;
            house.HouseFloor.ProFloor = 10;
            house.HouseFloor.FloorNum = 18;
            house.RentData.Payment = Payment.Y2F3;
            house.RentData.HouseHave.AddRange(new[] { "床", "空调" });
            // Resolved against the current directory, so house.png must sit beside the test
            // binaries.
            house.AllImages.Add(new HouseImage(System.IO.Path.GetFullPath("house.png")));
            return house;
        }

        public static Listing Listing(HousePostStatus status)
        {
            lock (Server)
            {
                // The Id is compared as text. Single throws when no listing, or more than one,
                // matches.
                return Server.Listings.Single(l => l.Id.ToString() == status.Id);
            }
        }
    }
}
