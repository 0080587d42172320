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
            long pageNum2 = Function.Intval(Global.GetSetting("CommentNum"));
            if (pageNum2 < 1)
            {
                pageNum2 = 1;
            }
            long getNum = (thisPage - 1) * pageNum2;

            strWhere += " WHERE [ArticleID] = " + articleID.ToString() + " AND [Verify] <> 0";

            DataSet CommentDataSet = Function.GetDS("SELECT * FROM [" + Global.TableName_Comment + "]" + strWhere + " ORDER BY [Publish] DESC", getNum, pageNum2, Global.TableName_Comment);
            string[] strCommentReplacedFrom = { "Comment.ID", "Comment.Author", "Comment.Mail", "Comment.URL", "Comment.Content", "Comment.Reply", "Comment.Publish", "Gravatar.ID" };
            string[] strCommentReplacedTo = { "", "", "", "", "", "", "", "" };
            foreach (DataRow CommentDataSet_Tables_Comment_Rows in CommentDataSet.Tables[Global.TableName_Comment].Rows)
            {
                strCommentReplacedFrom[0] = "Comment.ID";
                strCommentReplacedFrom[1] = "Comment.Author";
                strCommentReplacedFrom[2] = "Comment.Mail";
                strCommentReplacedFrom[3] = "Comment.URL";
                strCommentReplacedFrom[4] = "Comment.Content";
                strCommentReplacedFrom[5] = "Comment.Reply";
                strCommentReplacedFrom[6] = "Comment.Publish";
                strCommentReplacedFrom[7] = "Gravatar.ID";

                strCommentReplacedTo[0] = CommentDataSet_Tables_Comment_Rows["ID"].ToString();
                strCommentReplacedTo[1] = CommentDataSet_Tables_Comment_Rows["Author"].ToString();
                strCommentReplacedTo[2] = CommentDataSet_Tables_Comment_Rows["Mail"].ToString();
                strCommentReplacedTo[3] = CommentDataSet_Tables_Comment_Rows["URL"].ToString();
                strCommentReplacedTo[4] = CommentDataSet_Tables_Comment_Rows["Content"].ToString();
                strCommentReplacedTo[5] = CommentDataSet_Tables_Comment_Rows["Reply"].ToString();
                strCommentReplacedTo[6] = CommentDataSet_Tables_Comment_Rows["Publish"].ToString();
                strCommentReplacedTo[7] = Function.GetGravatarID(CommentDataSet_Tables_Comment_Rows["Mail"].ToString());

                strReturn += Function.LotReplace(strCommentTemplate, strCommentReplacedFrom, strCommentReplacedTo);
            }

            CommentDataSet.Dispose();

            string strTemplate = Function.GetFileContent("Theme/" + strThemeKey + "/Sub/Pages.config").Replace("{Pages}", Function.GetPages(Function.Intval(Function.ExecuteScalar("SELECT COUNT(*) FROM [" + Global.TableName_Comment + "]" + strWhere).ToString()), thisPage, pageNum2, "javascript:GetComment(" + articleID.ToString() + ", {P});"));

            strReturn = strTemplate + strReturn + strTemplate;

            return strReturn;
        }
    }
}
