/*
 * Stand-in for vip.wlmq.com and www.wlmq.com (UTF-8): the member login, the account state page
 * (?action=captcha), the sale form (?action=house) and the info forms chosen by classA and classB,
 * the reply with the new 信息编号 and the view page www.wlmq.com/ID.htm.
 */
using System.Text.RegularExpressions;

namespace SiteStandIn
{
    public partial class SiteServer
    {
        private void Wlmq(Call call)
        {
            Session session = SessionOf(call, ".wlmq.com");
            Match view = Regex.Match(call.Path, @"^/(\d+)\.htm$");
            string action = call.Query["action"], todo = call.Query["do"];
            if (call.Host == "www.wlmq.com" && view.Success)
            {
                View(call, "wlmq", view.Groups[1].Value);
            }
            else if (action == "login" && call.IsPost)
            {
                session.User = FindAccount(call.Form["passport"], call.Form["password"]);
                if (session.User == null)
                    WlmqLoginPage(call, "用户名或密码错误");
                else
                    call.Reply("<html><body>欢迎 " + session.User.Name + " <a href=\"?action=logout\">退出帐户</a></body></html>");
            }
            else if (session.User == null)
            {
                WlmqLoginPage(call, action == "login" ? null : "请先登录");
            }
            else if (action == "captcha")
            {
                call.Reply("<html><body>帐户状态：" + (session.User.Verified ? "已认证" : "未认证") + " <a href=\"?action=logout\">退出帐户</a></body></html>");
            }
            else if (action == "house" || (action == "info" && todo == "pstB"))
            {
                string kind = action == "house" ? "house" : call.Query["classA"] + "/" + call.Query["classB"];
                call.Reply(WlmqForm(kind));
            }
            else if (action == "info" && todo == "save" && call.IsPost)
            {
                if (string.IsNullOrEmpty(call.Form["title"]))
                {
                    call.Reply("<html><body><div class=\"infobox\">请填写标题</div></body></html>");
                    return;
                }
                Listing listing = Store("wlmq", call.Query["kind"], session.User, call.Form);
                if (call.Files.ContainsKey("productimg"))
                {
                    listing.Images.Add(StoreImage(call.Files["productimg"]));
                }
                call.Reply("<html><body>发布成功！信息编号:" + listing.Id + "<br/><a href='?action=info&do=edit&id=" + listing.Id
                    + "'>编辑</a> <a href='?action=info&do=del&id=" + listing.Id + "'>删除</a></body></html>");
            }
            else
            {
                NotFound(call);
            }
        }

        private static void WlmqLoginPage(Call call, string message)
        {
            call.Reply("<html><body>" + (message == null ? "" : "<div class=\"infobox\">" + message + "</div>")
                + "<form action=\"?action=login\" method=\"post\"><input name=\"passport\"><input type=\"password\" name=\"password\">"
                + "<input type=\"submit\" value=\"登录\"></form></body></html>");
        }

        /// <summary>
        /// The sale form (house) or the info form of a classA/classB, one label in each row's first cell.
        /// </summary>
        private static string WlmqForm(string kind)
        {
            return "<html><body><form action=\"index.php?action=info&do=save&kind=" + kind + "\" method=\"post\" enctype=\"multipart/form-data\"><table>"
                + "<tr><td>标 题：</td><td><input name=\"title\"></td></tr>"
                + "<tr><td>小区名称：</td><td><input name=\"xiaoqu\"> 地址<input name=\"address\"></td></tr>"
                + "<tr><td>建筑年代：</td><td><input name=\"niandai\"> 楼层<input name=\"louceng\"> 共<input name=\"zonglouceng\"></td></tr>"
                + "<tr><td>面积：</td><td><input name=\"mianji\"> 价格<input name=\"jiage\"></td></tr>"
                + "<tr><td>朝向：</td><td>" + Select("chaoxiang", "南北通透", "朝南", "朝东", "朝西")
                + Select("huxing", "单间", "一室一厅", "两室一厅", "两室两厅", "三室一厅", "三室两厅", "三室三厅", "别墅", "商铺", "写字楼") + "</td></tr>"
                + "<tr><td>区域：</td><td>" + Select("quyu", "天山区", "沙依巴克区", "新市区", "水磨沟区") + Select("zhuangxiu", "未装修", "简装", "精装") + "</td></tr>"
                + "<tr><td>设施：</td><td>" + Checkboxes("sheshi[]", false, "床", "空调", "热水器", "宽带") + "</td></tr>"
                + "<tr><td>房屋结构：</td><td>" + Select("jiegou", "砖混", "钢混", "框架") + Select("louxing", "多层", "小高层", "高层", "别墅") + "</td></tr>"
                + "<tr><td>联系方式：</td><td><textarea name=\"lianxi\"></textarea></td></tr>"
                + "<tr><td>内容：</td><td><textarea name=\"content\"></textarea></td></tr>"
                + "<tr><td>图片：</td><td><input type=\"file\" name=\"productimg\"><input type=\"submit\" value=\"发布\"></td></tr>"
                + "</table></form></body></html>";
        }
    }
}
