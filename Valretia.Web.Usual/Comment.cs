/*
 * Renders one page of approved comments for an article as HTML from the active theme's templates.
 * List reads the theme and the per-page setting, then fetches that page of rows newest first. It
 * fills List_Comment.config once per row through Function.LotReplace and wraps the result in a
 * pager from Pages.config. The pager's total comes from a COUNT over the same filter, so its page
 * links match the rows shown.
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
    public class Comment
    {
        public static string List(long articleID, long pageNum)
        {
            // The Theme setting picks the folder under Theme/ from which both templates are read.
            string strThemeKey = Global.GetSetting("Theme");

            string strReturn = string.Empty;

            string strWhere = string.Empty;

            string strCommentTemplate = Function.GetFileContent("Theme/" + strThemeKey + "/Sub/List_Comment.config");

            long thisPage = 0;
            try
            {
                thisPage = pageNum;
            }
            catch
            {
                thisPage = 1;
            }

            if (thisPage < 1)
            {
                thisPage = 1;
            }
            // A missing or non-positive CommentNum setting falls back to one comment per page, so
            // the size handed to GetDS and GetPages is always at least one.
            long pageSize = Function.Intval(Global.GetSetting("CommentNum"));
            if (pageSize < 1)
            {
                pageSize = 1;
            }
            // This is the number of rows before the requested page: page 3 with 10 per page gives
            // 20.
            long getNum = (thisPage - 1) * pageSize;

            // Only this article's rows with nonzero Verify are listed, and the same clause feeds
            // the COUNT below.
            strWhere += " WHERE [ArticleID] = " + articleID.ToString() + " AND [Verify] <> 0";

            DataSet CommentDataSet = Function.GetDS("SELECT * FROM [" + Global.TableName_Comment + "]" + strWhere + " ORDER BY [Publish] DESC", getNum, pageSize, Global.TableName_Comment);
            string[] strCommentReplacedFrom = { "Comment.ID", "Comment.Author", "Comment.Mail", "Comment.URL", "Comment.Content", "Comment.Reply", "Comment.Publish", "Gravatar.ID" };
            string[] strCommentReplacedTo = { "", "", "", "", "", "", "", "" };
            foreach (DataRow dr in CommentDataSet.Tables[Global.TableName_Comment].Rows)
            {
                strCommentReplacedFrom[0] = "Comment.ID";
                strCommentReplacedFrom[1] = "Comment.Author";
                strCommentReplacedFrom[2] = "Comment.Mail";
                strCommentReplacedFrom[3] = "Comment.URL";
                strCommentReplacedFrom[4] = "Comment.Content";
                strCommentReplacedFrom[5] = "Comment.Reply";
                strCommentReplacedFrom[6] = "Comment.Publish";
                strCommentReplacedFrom[7] = "Gravatar.ID";

                strCommentReplacedTo[0] = dr["ID"].ToString();
                strCommentReplacedTo[1] = dr["Author"].ToString();
                strCommentReplacedTo[2] = dr["Mail"].ToString();
                strCommentReplacedTo[3] = dr["URL"].ToString();
                strCommentReplacedTo[4] = dr["Content"].ToString();
                strCommentReplacedTo[5] = dr["Reply"].ToString();
                strCommentReplacedTo[6] = dr["Publish"].ToString();
                // Gravatar.ID is computed from the row's Mail column.
                strCommentReplacedTo[7] = Function.GetGravatarID(dr["Mail"].ToString());

                strReturn += Function.LotReplace(strCommentTemplate, strCommentReplacedFrom, strCommentReplacedTo);
            }

            CommentDataSet.Dispose();

            // The link pattern calls the client-side GetComment function with the article ID and
            // carries the {P} placeholder handed to GetPages.
            string strTemplate = Function.GetFileContent("Theme/" + strThemeKey + "/Sub/Pages.config").Replace("{Pages}", Function.GetPages(Function.Intval(Function.ExecuteScalar("SELECT COUNT(*) FROM [" + Global.TableName_Comment + "]" + strWhere).ToString()), thisPage, pageSize, "javascript:GetComment(" + articleID.ToString() + ", {P});"));

            // The same pager block goes both above and below the comments.
            strReturn = strTemplate + strReturn + strTemplate;

            return strReturn;
        }
    }
}
