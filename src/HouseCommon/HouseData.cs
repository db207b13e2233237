/*
 * The listing model that the posters fill their forms from: one rent or sale listing with its
 * layout, floor, rent terms and local image files.
 */
using System.Collections.Generic;

namespace HouseCommon
{
    public enum HouseDataType
    {
        Rent,
        SecondHandHouse
    }

    /// <summary>
    /// The plain home comes first, then Shop and Office; WlmqPost sends every later subtype to its
    /// "other" form.
    /// </summary>
    public enum HouseDataSubType
    {
        Residence,
        Shop,
        Office,
        CF,//厂房仓库
        Villa,
        Other
    }

    public enum RentType
    {
        WholeRent,
        ShareRent
    }

    /// <summary>
    /// 押几付几: the months of deposit and the months paid at a time.
    /// </summary>
    public enum Payment
    {
        Y1F1,
        Y1F3,
        Y2F1,
        Y2F3
    }

    public static class PaymentExtensions
    {
        private static readonly string[] upperTexts = { "押一付一", "押一付三", "押二付一", "押二付三" };

        private static readonly string[] texts58 = { "押1付1", "押1付3", "押2付1", "押2付3" };

        public static string ToUpperString(this Payment payment)
        {
            return upperTexts[(int)payment];
        }

        public static string To58String(this Payment payment)
        {
            return texts58[(int)payment];
        }
    }

    public class HouseType
    {
        public int RoomCount { get; set; }

        /// <summary>
        /// 厅
        /// </summary>
        public int OfficeCount { get; set; }

        public int ToiletCount { get; set; }
    }

    public class HouseFloor
    {
        /// <summary>
        /// The floor the home is on.
        /// </summary>
        public int ProFloor { get; set; }

        /// <summary>
        /// The floors of the whole building.
        /// </summary>
        public int FloorNum { get; set; }
    }

    public class RentData
    {
        public RentType RentType { get; set; }

        public Payment Payment { get; set; }

        /// <summary>
        /// Facilities, such as 床 or 空调, matched against the form's checkboxes.
        /// </summary>
        public List<string> HouseHave { get; set; } = new List<string>();

        public string Room { get; set; }

        public string Orientation { get; set; }

        public string Restrict { get; set; }
    }

    public class HouseImage
    {
        public HouseImage(string localImage)
        {
            LocalImage = localImage;
        }

        public string LocalImage { get; set; }
    }

    public class HouseData
    {
        public HouseDataType DataType { get; set; }

        public HouseDataSubType SubType { get; set; }

        public string SubTypeName { get; set; }

        public string Title { get; set; }

        public string ContentText { get; set; }

        /// <summary>
        /// 区域
        /// </summary>
        public string Wymc { get; set; }

        public string AreaName { get; set; }

        public string CommName { get; set; }

        public string Address { get; set; }

        public double Price { get; set; }

        public double BuildArea { get; set; }

        public int HouseAge { get; set; }

        public string BuildType { get; set; }

        /// <summary>
        /// 结构
        /// </summary>
        public string Jzjg { get; set; }

        public string HouseOri { get; set; }

        public string ShortFitmentType { get; set; }

        public string ShortGanjiFitmentType { get; set; }

        public HouseType HouseType { get; set; } = new HouseType();

        public HouseFloor HouseFloor { get; set; } = new HouseFloor();

        public RentData RentData { get; set; } = new RentData();

        public List<HouseImage> AllImages { get; set; } = new List<HouseImage>();
    }
}
