/*
 * Stand-in for the message texts of the outside utility library Openlab.Utils, which cannot be had.
 */
namespace Openlab.Utils
{
    public static class StringResource
    {
        /// <summary>
        /// Shown when a site's reply is not understood.
        /// </summary>
        public const string FormError = "网站返回的页面无法识别，请稍后重试";
    }
}
