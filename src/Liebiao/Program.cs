/*
 * The start: reads Liebiao.ini from the current folder, logs the chosen poster in and posts each
 * listing section, printing every result. A captcha is saved to a file and its code read from the
 * console.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Openlab.Utils.Ini;
using HouseCommon;
using HouseClient;

namespace Liebiao
{
    static class Program
    {
        private const string Settings = "Liebiao";

        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main()
        {
            IniFile ini = new IniFile("Liebiao.ini");
            HouseGlobal.CurrentUser.City = ini[Settings, "City"];
            HouseGlobal.CurrentUser.DisplayName = ini[Settings, "DisplayName"];
            HouseGlobal.CurrentUser.Email = ini[Settings, "Email"];
            HousePostBase poster = (HousePostBase)Activator.CreateInstance(
                typeof(HousePostBase).Assembly.GetType("HouseClient." + ini[Settings, "Poster"], true));
            poster.CurrentSiteUser = new SiteUser { UserName = ini[Settings, "UserName"], Password = ini[Settings, "Password"] };
            poster.CityId = ini[Settings, "CityId"];
            poster.MobileNo = ini[Settings, "MobileNo"];
            poster.DisplayName = HouseGlobal.CurrentUser.DisplayName;
            poster.UserInputImageCode = InputImageCode;

            bool loggedIn = false;
            Action<bool, string> loginCallback = (success, message) =>
            {
                loggedIn = success;
                Console.WriteLine("登录" + (success ? "成功" : "失败：" + message));
            };
            poster.Login(loginCallback);
            if (!loggedIn)
            {
                return;
            }
            foreach (string section in ini.SectionNames.Where(s => s != Settings))
            {
                if (!poster.CheckLogin())
                {
                    poster.Login(loginCallback);
                }
                poster.Post(ReadHouse(ini, section), status => Console.WriteLine(
                    section + (status.Success ? " 发布成功：" : " 发布失败：") + status.UrlOrMessage + " " + status.Id));
            }
        }

        private static HouseData ReadHouse(IniFile ini, string section)
        {
            Func<string, string> get = key => ini[section, key];
            HouseData house = new HouseData
            {
                DataType = (HouseDataType)Enum.Parse(typeof(HouseDataType), get("DataType")),
                SubType = (HouseDataSubType)Enum.Parse(typeof(HouseDataSubType), get("SubType")),
                SubTypeName = get("SubTypeName"),
                Title = get("Title"),
                ContentText = get("ContentText"),
                Wymc = get("Wymc"),
                AreaName = get("AreaName"),
                CommName = get("CommName"),
                Address = get("Address"),
                Price = Convert.ToDouble(get("Price")),
                BuildArea = Convert.ToDouble(get("BuildArea")),
                HouseAge = Convert.ToInt32(get("HouseAge")),
                BuildType = get("BuildType"),
                Jzjg = get("Jzjg"),
                HouseOri = get("HouseOri"),
                ShortFitmentType = get("ShortFitmentType"),
                ShortGanjiFitmentType = get("ShortGanjiFitmentType")
            };
            house.HouseType.RoomCount = Convert.ToInt32(get("RoomCount"));
            house.HouseType.OfficeCount = Convert.ToInt32(get("OfficeCount"));
            house.HouseType.ToiletCount = Convert.ToInt32(get("ToiletCount"));
            house.HouseFloor.ProFloor = Convert.ToInt32(get("ProFloor"));
            house.HouseFloor.FloorNum = Convert.ToInt32(get("FloorNum"));
            house.RentData.RentType = (RentType)Enum.Parse(typeof(RentType), get("RentType") ?? "WholeRent");
            house.RentData.Payment = (Payment)Enum.Parse(typeof(Payment), get("Payment") ?? "Y1F3");
            house.RentData.Room = get("Room");
            house.RentData.Orientation = get("Orientation");
            house.RentData.Restrict = get("Restrict");
            house.RentData.HouseHave = (get("HouseHave") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            foreach (string image in (get("Images") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                house.AllImages.Add(new HouseImage(Path.GetFullPath(image.Trim())));
            }
            return house;
        }

        /// <summary>
        /// Saves the captcha to a file and hands the code typed on the console to the poster;
        /// "refresh" gets a new image.
        /// </summary>
        private static void InputImageCode(InputImageCodeArgs args)
        {
            Image image = args.Image;
            bool accepted = false;
            while (!accepted)
            {
                string file = Path.GetFullPath("captcha.png");
                image.Save(file, ImageFormat.Png);
                Console.WriteLine(args.Message + "（" + file + "，输入 refresh 换一张）：");
                string code = Console.ReadLine();
                if (code == null)
                {
                    return;
                }
                if (code.Trim() == "refresh")
                {
                    args.Poster.ReGetImageCode(newImage => image = newImage);
                }
                else
                {
                    args.Poster.InputImageCodeCallback(code.Trim(), (success, message) =>
                    {
                        accepted = success;
                        if (!success) Console.WriteLine(message);
                    });
                }
            }
        }
    }
}
