/*
 * Does per-request bookkeeping: it slows down rapid reloads through a session timestamp and counts
 * a visit once per TheVisit cookie. InitHandle returns markup for the page, which is empty unless
 * the previous request came less than two seconds earlier.
 */
using Valretia.Base;
using System;

namespace Valretia.Web.Usual
{
    /// <summary>
    /// 全局处理类
    /// </summary>
    public class Global : Valretia.Base.Global
    {
        /// <summary>
        /// 初始化 Handle
        /// </summary>
        public static string InitHandle()
        {
            string strResult = string.Empty;
            long lngFastMaxSec = 2; //允许刷新的最小时间间隔（秒）
            if (Function.Intval(Function.SessionGet("visit")) > 0)
            {
                // The session value holds DateTime.Ticks. A reload 1.5 s later differs by
                // 15,000,000 ticks, below 2 × TicksPerSecond = 20,000,000, so a refresh meta tag
                // and notice are returned.
                if (DateTime.Now.Ticks - Function.Intval(Function.SessionGet("visit")) < lngFastMaxSec * TimeSpan.TicksPerSecond)
                {
                    Function.SessionSet("visit", DateTime.Now.Ticks.ToString());
                    strResult += "<meta http-equiv=\"refresh\" content=\"" + lngFastMaxSec + "\" />";
                    strResult += "您的刷新过快！系统正在准备为您重新载入……";
                }
            }
            Function.SessionSet("visit", DateTime.Now.Ticks.ToString());
            // When the Closure setting is 0, the visit counter is left untouched.
            if (Function.Intval(Valretia.Base.Global.GetSetting("Closure")) == 0)
            {
                return strResult;
            }
            // The TheVisit cookie, set with argument 1, blocks further VisitCount increments while
            // it is present.
            if (Function.CookieGet("TheVisit") == "")
            {
                Function.ExecuteNonQuery("UPDATE [" + Valretia.Base.Global.TableName_Statistics + "] SET [VisitCount] = [VisitCount] + 1");
                Function.CookieSet("TheVisit", "Yes", 1);
            }
            return strResult;
        }
    }
}
