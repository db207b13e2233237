/*
 * Stand-in for www.tao0769.com and user.tao0769.com (GB2312): the quick login form and the
 * member frameset, the rent (zf) and sale forms, the flash image upload, the manage lists and the
 * view page of a listing.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace SiteStandIn
{
    public partial class SiteServer
    {
        private void Tao0769(Call call)
        {
            Session session = SessionOf(call, ".tao0769.com");
            Match view = Regex.Match(call.Path, @"^/html/house/(\d+)\.html$");
            string page = call.Path.TrimStart('/');
            if (view.Success)
            {
                View(call, "tao0769", view.Groups[1].Value);
            }
            else if (page == "user_login.asp")
            {
                call.Reply("<html><body><form id=\"quickLoginForm\" name=\"quickLoginForm\" action=\"http://user.tao0769.com/chklogin.asp\" method=\"post\">"
                    + "用户名<input name=\"username\"> 密码<input type=\"password\" name=\"pass\"><input type=\"submit\" value=\"登录\"></form></body></html>");
            }
            else if (page == "chklogin.asp" && call.IsPost)
            {
                session.User = FindAccount(call.Form["username"], call.Form["pass"]);
                if (session.User == null)
                    call.Reply("<script>alert('登录失败：\\n·用户名或密码错误');history.back();</script>");
                else
                    call.Redirect("http://user.tao0769.com/index.asp");
            }
            else if (session.User == null)
            {
                call.Reply("<script>alert('请先登录');location='http://www.tao0769.com/user_login.asp';</script>");
            }
            else if (page == "index.asp")
            {
                call.Reply("<html><head><title>会员管理[后台]</title></head><frameset cols=\"180,*\"><frame src=\"left.asp\"><frame src=\"main.asp\"></frameset></html>");
            }
            else if (page == "left.asp" || page == "main.asp")
            {
                call.Reply("<html><body>" + session.User.Name + " <a href=\"zf_add.asp\">发布出租</a> <a href=\"sale_add.asp\">发布出售</a></body></html>");
            }
            else if (page == "zf_add.asp" || page == "sale_add.asp")
            {
                call.Reply(Tao0769Form(page.Substring(0, page.IndexOf('_'))));
            }
            else if (page == "upfile_flash.asp" && call.IsPost)
            {
                string name = "uploadpic/" + StoreImage(call.Files["file1"]);
                call.Reply("<script>parent.document." + call.Form["FormName"] + "." + call.Form["EditName"] + ".value='" + name + "';</script>");
            }
            else if ((page == "zf_save.asp" || page == "sale_save.asp") && call.IsPost)
            {
                if (string.IsNullOrEmpty(call.Form["title"]) || string.IsNullOrEmpty(call.Form["content"]))
                {
                    call.Reply("<script>alert('发布失败：\\n·标题和内容不能为空');history.back();</script>");
                    return;
                }
                Listing listing = Store("tao0769", page.Substring(0, page.IndexOf('_')), session.User, call.Form);
                listing.Images.AddRange(new[] { "pic5", "pic", "pic1", "pic2", "pic3", "pic4" }
                    .Select(p => call.Form[p]).Where(p => !string.IsNullOrEmpty(p)).Select(p => p.Substring(p.IndexOf('/') + 1)));
                call.Redirect("http://user.tao0769.com/ok.asp");
            }
            else if (page == "ok.asp")
            {
                call.Reply("<html><body>操作成功！</body></html>");
            }
            else if (page == "zf.asp" || page == "sale.asp")
            {
                string kind = page.Substring(0, page.IndexOf('.'));
                call.Reply("<html><body><table>" + string.Concat(Listings.Where(l => l.Site == "tao0769" && l.Kind == kind && l.User == session.User).Reverse()
                    .Select(l => "<tr><td>" + l.Fields["title"] + "</td><td><a href=\"" + kind + "_add.asp?id=" + l.Id + "\">修改</a> <a href=\"" + kind + "_del.asp?id=" + l.Id + "\">删除</a></td></tr>"))
                    + "</table></body></html>");
            }
            else
            {
                NotFound(call);
            }
        }

        /// <summary>
        /// The rent (zf) or sale form, one label a row.
        /// </summary>
        private static string Tao0769Form(string kind)
        {
            bool rent = kind == "zf";
            string fitmentAndOri = Select("zhuangxiu", "毛坯", "简装", "中等装修", "精装修", "豪华装修") + Select("chaoxiang", "南北", "东西", "朝南", "朝北");
            return "<html><body><form name=\"addform\" action=\"" + kind + "_save.asp\" method=\"post\"><table>"
                + "<tr><td>所属区域：</td><td>" + Select("quyu", "莞城", "南城", "东城", "虎门") + "</td></tr>"
                + "<tr><td>标题：</td><td><input name=\"title\"></td></tr>"
                + "<tr><td>小区地址：</td><td><input name=\"address\"></td></tr>"
                + "<tr><td>户型：</td><td><input name=\"shi\">室<input name=\"ting\">厅<input name=\"wei\">卫</td></tr>"
                + (rent ? "<tr><td>租金：</td><td><input name=\"zujin\">" + Select("danwei", "元/月") + Select("fukuan", "押一付一", "押一付三", "押二付一", "押二付三") + "</td></tr>"
                    : "<tr><td>售价：</td><td><input name=\"shoujia\"><select name=\"danwei\"><option value=\"元/平米\">元/平米</option><option value=\"万元/套\">万元/套</option></select></td></tr>")
                + "<tr><td>楼层：</td><td>第<input name=\"louceng\">层 共<input name=\"zonglouceng\">层</td></tr>"
                + "<tr><td>面积：</td><td><input name=\"mianji\">平米" + (rent ? Select("leixing", "普通住宅", "公寓", "别墅") + fitmentAndOri : "") + "</td></tr>"
                + "<tr><td>建筑年代：</td><td><input name=\"niandai\">" + (rent ? "" : fitmentAndOri) + "</td></tr>"
                + "<tr><td>房屋配置：</td><td>" + Checkboxes("peizhi", true, "床", "空调", "热水器", "宽带") + "</td></tr>"
                + "<tr><td>内容：</td><td><textarea name=\"content\"></textarea></td></tr>"
                + "<tr><td></td><td>" + string.Concat(new[] { "pic5", "pic", "pic1", "pic2", "pic3", "pic4" }.Select(p => "<input type=\"hidden\" name=\"" + p + "\">"))
                + "<input type=\"submit\" value=\"提交\"></td></tr></table></form></body></html>";
        }
    }
}
