/*
 * Renders the guest book page as one page of approved entries with its pager, followed by the
 * posting form. Display calls List and then getPost and joins their output with a newline. List
 * pages through entries with nonzero Verify, newest first, using the GuestBookNum setting as the
 * page size. It appends a single pager after the entries. getPost fills the form's author, mail
 * and URL fields from cookies.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Valretia.Base;
namespace Valretia.Web.Usual
{
    public class GuestBook
    {
        public static string Display(long pageNum)
        {
            string strReturn = string.Empty;

            strReturn += List(pageNum) + "\n";

            strReturn += getPost();

            return strReturn;
        }

        private static string List(long thisPage)
        {
            string strThemeKey = Global.GetSetting("Theme");

            string strReturn = string.Empty;

            string strGuestBookTemplate = Function.GetFileContent("Theme/" + strThemeKey + "/Sub/List_GuestBook.config");

            if (thisPage < 1)
            {
                thisPage = 1;
            }
            // pageNum here holds the page size read from GuestBookNum; any value below one becomes
            // one.
            long pageNum = Function.Intval(Global.GetSetting("GuestBookNum"));
            if (pageNum < 1)
            {
                pageNum = 1;
            }
            // This is the number of entries before the requested page, e.g. page 2 with 15 per
            // page gives 15.
            long getNum = (thisPage - 1) * pageNum;

            // Both the page query and the COUNT use this clause, so the pager total counts only
            // approved entries.
            string strWhere = " WHERE [Verify] <> 0";

            DataSet GuestBookDataSet = Function.GetDS("SELECT * FROM [" + Global.TableName_GuestBook + "]" + strWhere + " ORDER BY [Publish] DESC", getNum, pageNum, Global.TableName_GuestBook);
            string[] strGuestBookReplacedFrom = { "GuestBook.ID", "GuestBook.Author", "GuestBook.Mail", "GuestBook.URL", "GuestBook.Content", "GuestBook.Reply", "GuestBook.Publish", "Gravatar.ID" };
            string[] strGuestBookReplacedTo = { "", "", "", "", "", "", "", "" };
            foreach (DataRow dr in GuestBookDataSet.Tables[Global.TableName_GuestBook].Rows)
            {
                strGuestBookReplacedFrom[0] = "GuestBook.ID";
                strGuestBookReplacedFrom[1] = "GuestBook.Author";
                strGuestBookReplacedFrom[2] = "GuestBook.Mail";
                strGuestBookReplacedFrom[3] = "GuestBook.URL";
                strGuestBookReplacedFrom[4] = "GuestBook.Content";
                strGuestBookReplacedFrom[5] = "GuestBook.Reply";
                strGuestBookReplacedFrom[6] = "GuestBook.Publish";
                strGuestBookReplacedFrom[7] = "Gravatar.ID";

                strGuestBookReplacedTo[0] = dr["ID"].ToString();
                strGuestBookReplacedTo[1] = dr["Author"].ToString();
                strGuestBookReplacedTo[2] = dr["Mail"].ToString();
                strGuestBookReplacedTo[3] = dr["URL"].ToString();
                // Stored CRLF pairs become <br /> so multi-line entries keep their breaks in HTML;
                // lone LF characters are left unchanged.
                strGuestBookReplacedTo[4] = dr["Content"].ToString().Replace("\r\n", "<br />");
                strGuestBookReplacedTo[5] = dr["Reply"].ToString();
                strGuestBookReplacedTo[6] = dr["Publish"].ToString();
                strGuestBookReplacedTo[7] = Function.GetGravatarID(dr["Mail"].ToString());

                strReturn += Function.LotReplace(strGuestBookTemplate, strGuestBookReplacedFrom, strGuestBookReplacedTo);
            }
            GuestBookDataSet.Dispose();

            // The link pattern calls the client-side GetGuestBook function, and the pager is added
            // only once, after the entries.
            strReturn += Function.GetFileContent("Theme/" + strThemeKey + "/Sub/Pages.config").Replace("{Pages}", Function.GetPages(Function.Intval(Function.ExecuteScalar("SELECT COUNT(*) FROM [" + Global.TableName_GuestBook + "]" + strWhere).ToString()), thisPage, pageNum, "javascript:GetGuestBook({P});"));

            return strReturn;
        }

        private static string getPost()
        {
            string strThemeKey = Global.GetSetting("Theme");

            string strReturn = string.Empty;

            string strPostTemplate = Function.GetFileContent("Theme/" + strThemeKey + "/Sub/Post_GuestBook.config");
            string[] strPostReplacedFrom = { "Post.Author", "Post.Mail", "Post.URL" };
            // The cookies GuestAuthor, GuestMail and GuestURL prefill the three form fields in
            // that order.
            string[] strPostReplacedTo = { Function.CookieGet("GuestAuthor"), Function.CookieGet("GuestMail"), Function.CookieGet("GuestURL") };
            strReturn += Function.LotReplace(strPostTemplate, strPostReplacedFrom, strPostReplacedTo);

            return strReturn;
        }
    }
}
