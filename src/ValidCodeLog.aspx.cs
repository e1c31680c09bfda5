/*
 * Draws a four-digit numeric verification picture, writes its JPEG bytes straight into the
 * response, and stores the same digits in session under "adminvalidatecode". Page_Load first turns
 * off caching. GenerateVerifyImage then paints a tinted background, five noise lines and the
 * digits, and returns the image bytes while handing the digit string back through its ref
 * argument.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Drawing;
using System.IO;
using System.Drawing.Imaging;
using System.Web.SessionState;

public partial class siteadmin_ValidCodeLog : System.Web.UI.Page, IRequiresSessionState
{
    /// <summary>
    /// The cache headers are set before the body is written so the browser does not show an older
    /// picture whose digits no longer match the session value.
    /// </summary>
    protected void Page_Load(object sender, System.EventArgs e)
    {
        noCache();
        string vcode = "";
        byte[] image = GenerateVerifyImage(4, ref vcode);
        Response.OutputStream.Write(image, 0, image.Length);
        Session["adminvalidatecode"] = vcode;
    }
    public void noCache()
    {
        Response.Cache.SetNoStore();
        Response.Cache.SetCacheability(HttpCacheability.NoCache);
        Response.AddHeader("Pragma", "no-cache");
        Response.Cache.SetExpires(System.DateTime.Now.AddSeconds(-1));
    }

    /// <summary>
    /// Each digit gets a 13-pixel slot and the image adds 5 pixels of margin, so nLen 4 gives a 57
    /// by 22 bitmap.
    /// </summary>
    public byte[] GenerateVerifyImage(int nLen, ref string strKey)
    {
        int width = nLen * 13 + 5;                                           //图片的宽度
        int height = 22;                                                      //图片的高度
        Bitmap vimg = new Bitmap(width, height);                              //定义新的位图
        DateTime time = DateTime.Now;
        Random random = new Random((int)time.Ticks);                            //随机函数
        System.Security.Cryptography.RNGCryptoServiceProvider rng = new System.Security.Cryptography.RNGCryptoServiceProvider();
        byte[] rnd = new byte[1];
        int bgRed = random.Next(175, 223);
        int bgGreen = random.Next(175, 223);
        int bgBlue = random.Next(175, 223);                                      //背景的颜色
        Graphics g = Graphics.FromImage(vimg);
        g.Clear(Color.White);
        using (SolidBrush bgBrush = new SolidBrush(Color.FromArgb(150, bgRed, bgGreen, bgBlue)))
        {
            g.FillRectangle(bgBrush, 0, 0, width, height);      //填充背景色
        }
        int p = random.Next(10, 20);
        int lineCount = 5;
        // The lines are 10 to 19 levels darker than the background, so the darkest case is 175
        // minus 19, which is 156, and a channel never goes negative.
        Pen pen = new Pen(Color.FromArgb(bgRed - p, bgGreen - p, bgBlue - p), 2);
        for (int i = 0; i < lineCount; i++)
        {
            int x1 = random.Next() % width;
            int y1 = random.Next() % height;
            int x2 = random.Next() % width;
            int y2 = random.Next() % height;
            g.DrawLine(pen, x1, y1, x2, y2);
        }
        pen.Dispose();
        string sChars = "1234567890";
        string vcode = "";
        for (int i = 0; i < nLen; i++)
        {
            int xpos = i * 13 + random.Next(3);
            int ypos = random.Next(4) + 1;
            Font font = new Font("Lucida Console", 12 + random.Next() % 4, FontStyle.Bold);
            rng.GetBytes(rnd);
            // Position, size and colour come from the time-seeded Random, but each digit itself
            // comes from a cryptographic byte taken modulo 10.
            char chNext = sChars[rnd[0] % sChars.Length];
            vcode += chNext;
            int x = random.Next(60, 80);
            // Each channel is the background minus 60 to 79, plus twice the vertical offset of 1
            // to 4. That ranges from 98 (175-79+2) to 170 (222-60+8), so the digit is always
            // darker than the background.
            SolidBrush brush = new SolidBrush(Color.FromArgb(bgRed - x + ypos * 2, bgGreen - x + ypos * 2, bgBlue - x + ypos * 2));
            g.DrawString(chNext.ToString(), font, brush, xpos, ypos);
            brush.Dispose();
            font.Dispose();
        }
        MemoryStream ms = new System.IO.MemoryStream();
        vimg.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
        vimg.Dispose();
        g.Dispose();
        strKey = vcode;

        byte[] resByte = ms.ToArray();
        ms.Close();
        return resByte;
    }
}
