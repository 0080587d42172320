/*
 * Renders one page. The label is HTML-encoded with quotes doubled and matched among pages with
 * Switch = 1 to get an ID, and that ID's row is loaded. Its ID, Label, Caption and Content then
 * fill the View_Page theme template. If no row comes back, the result is empty.
 */
using System.Data;

using Valretia.Base;

namespace Valretia.Web.Usual
{
	public class Page
	{
		public static string View(string pageLabel)
		{
			#region 获取配置
			string Theme = Global.GetSetting("Theme");

			string DataStr = "";

			long PageID = Function.Intval(Function.GetField
			(
				Global.TableName_Page,
				"ID",
				"[Label] = '" + Function.HTMLEncode(pageLabel).Replace("'", "''") + "' AND [Switch] = 1"
			));
			#endregion
			
			#region 获取配置
			string TempStr = Function.GetFileContent("Theme/" + Theme + "/Sub/View_Page.config");
			#endregion

			#region 获取数据集
			DataSet DS = Function.GetDS
			(
				"SELECT * FROM [" + Global.TableName_Page + "] WHERE [ID] = " + PageID,
				0,
				1,
				Global.TableName_Page
			);
			#endregion

			#region 输出数据集
			foreach (DataRow Item in DS.Tables[Global.TableName_Page].Rows)
			{	
				string[] ItemKeys =
				{
					"Page.ID",
					"Page.Label",
					"Page.Caption",
					"Page.Content",
				};

				string[] ItemVals =
				{
					Item["ID"].ToString(),
					Item["Label"].ToString(),
					Item["Caption"].ToString(),
					Item["Content"].ToString(),
				};

				DataStr += Function.LotReplace(TempStr, ItemKeys, ItemVals);
			}

			DS.Dispose();
			#endregion
			
			return DataStr;
		}
	}
}
