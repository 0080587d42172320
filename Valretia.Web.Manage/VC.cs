/*
 * Makes the login check image: a random four-digit code is stored in the session, then drawn onto
 * a 60×22 PNG with noise lines and written out as the whole response.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Web;
using Valretia.Base;

namespace Valretia.Web.Manage
{
    /// <summary>
    /// 登录验证码图片
    /// </summary>
    public class VC
    {
        public static void Display()
        {
            // Four digits, kept in the session for the login form to compare with.
            Random random = new Random(Guid.NewGuid().GetHashCode());
            // Padding keeps four digits: 7 becomes "0007", which the four-step loop below relies
            // on.
            string code = random.Next(10000).ToString("0000");
            Function.SessionSet("VerifyCode", code);

            using (Bitmap image = new Bitmap(60, 22))
            using (Graphics g = Graphics.FromImage(image))
            using (Font font = new Font(FontFamily.GenericSansSerif, 13, FontStyle.Bold, GraphicsUnit.Pixel))
            using (MemoryStream ms = new MemoryStream())
            {
                g.Clear(Color.White);
                for (int i = 0; i < 4; i++)
                {
                    g.DrawLine(Pens.Silver, random.Next(60), random.Next(22), random.Next(60), random.Next(22));
                    // Each digit sits 13 px right of the last and drops by 0–2 px at random.
                    g.DrawString(code[i].ToString(), font, Brushes.DarkBlue, 4 + i * 13, 2 + random.Next(3));
                }
                image.Save(ms, ImageFormat.Png);
                // ClearContent drops anything already buffered, so the body holds only the PNG
                // bytes.
                HttpContext.Current.Response.ClearContent();
                HttpContext.Current.Response.ContentType = "image/png";
                HttpContext.Current.Response.BinaryWrite(ms.ToArray());
            }
        }
    }
}
