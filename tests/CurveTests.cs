/*
 * Tests the Curve web control by rendering it inside an ASP.NET application host rooted at a fresh
 * temp folder, then checking the HTML and the JPEG the control writes there. Host runs in that
 * host's app domain. Its Run processes a page file, and its Render builds a Curve from a Hashtable
 * of DataTable series plus property settings, returning the markup and the resulting Kddw.
 * CurveTests creates the folder before the host and builds series with Series and Items. It then
 * loads ChartLine<CreateTime>.jpg and checks its size and pixels, predicting each series' colour
 * from Hashtable order with ColorOf.
 */
using System;
using System.Collections;
using System.Data;
using System.Drawing;
using System.IO;
using System.Web;
using System.Web.Hosting;
using System.Web.UI;
using Xunit;

namespace CurveWebControl.Tests
{
    //在Mono的ASP.NET运行时中处理页面, 如同主机一样
    public class Host : System.MarshalByRefObject
    {
        //处理目录中的一个页面文件
        public string Run(string page)
        {
            StringWriter writer = new StringWriter();
            // SimpleWorkerRequest sends the response body into writer, so the returned string is
            // the page's full HTML output.
            HttpRuntime.ProcessRequest(new SimpleWorkerRequest(page, "", writer));
            return writer.ToString();
        }

        //处理含有一个Curve的Chart.aspx, settings为属性名和值
        public string Render(Hashtable items, Hashtable settings, out float kddw)
        {
            StringWriter writer = new StringWriter();
            Curve curve = new Curve();
            curve.Items = items;
            // Each key must exactly name a public property of Curve, and each value must suit that
            // property's type. Setters such as Kds, Cjj and Cxright throw for out-of-range values,
            // as SettingsRejectOutOfRangeValues shows.
            foreach (DictionaryEntry de in settings)
                typeof(Curve).GetProperty((string)de.Key).SetValue(curve, de.Value, null);
            // The Curve is the page's only control, and the page is driven directly as an
            // IHttpHandler rather than compiled from a file.
            Page page = new Page();
            page.Controls.Add(curve);
            HttpContext context = new HttpContext(new SimpleWorkerRequest("Chart.aspx", "", writer));
            ((IHttpHandler)page).ProcessRequest(context);
            // Flush pushes the buffered response into writer before it is read below.
            context.Response.Flush();
            // Kddw is read only after processing, so it holds the unit the render worked out,
            // which the scale tests compare.
            kddw = curve.Kddw;
            return writer.ToString();
        }
    }

    public class CurveTests
    {
        /// <summary>
        /// Static initializers run in text order, so folder exists before the host below is created
        /// on it.
        /// </summary>
        private static readonly string folder = CreateFolder();
        /// <summary>
        /// The host's physical root is folder with virtual path "/", which is why rendered images
        /// land in folder.
        /// </summary>
        private static readonly Host host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", folder);

        //临时网站目录: bin/中放测试程序集和控件, 另有示例页面
        private static string CreateFolder()
        {
            // The GUID gives each test run its own site folder.
            string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "CurveWebControl.Tests." + System.Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(dir, "bin"));
            // The test assembly, which holds Host, and the control's assembly both go into bin/ so
            // the hosted runtime can load them.
            foreach (string file in new string[] { typeof(Host).Assembly.Location, typeof(Curve).Assembly.Location })
                System.IO.File.Copy(file, System.IO.Path.Combine(dir, "bin", System.IO.Path.GetFileName(file)));
            // Default.aspx must sit beside the test binaries; ExamplePageWritesItsChart runs it.
            System.IO.File.Copy(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Default.aspx"), System.IO.Path.Combine(dir, "Default.aspx"));
            return dir;
        }

        //一个系列: 第0列x标签, 第1列数值, TableName为图例
        private static DataTable Series(string name, params object[] values)
        {
            DataTable dt = new DataTable(name);
            dt.Columns.Add("X", typeof(string));
            dt.Columns.Add("Value", typeof(double));
            for (int i = 0; i < values.Length; i++)
                dt.Rows.Add(System.Convert.ToString(i + 1), values[i]);
            return dt;
        }

        private static Hashtable Items(params DataTable[] series)
        {
            Hashtable items = new Hashtable();
            foreach (DataTable dt in series)
                items.Add(dt.TableName, dt);
            return items;
        }

        //渲染Chart.aspx, 返回它写出的图片; 没有图片时返回null
        private static Bitmap Render(Hashtable items, Hashtable settings, out string html, out float kddw)
        {
            html = host.Render(items, settings, out kddw);
            // The image name includes CreateTime, so each test passes a different CreateTime and
            // never reads another test's file.
            string file = System.IO.Path.Combine(folder, "ChartLine" + settings["CreateTime"] + ".jpg");
            return System.IO.File.Exists(file) ? new Bitmap(file) : null;
        }

        private static Hashtable Settings(string createTime)
        {
            Hashtable settings = new Hashtable();
            settings["CreateTime"] = createTime;
            return settings;
        }

        //JPEG有损, 颜色允许有偏差
        private static void AssertColor(Color expected, Color actual)
        {
            // Each of R, G and B may differ by at most 79.
            Assert.True(System.Math.Abs(expected.R - actual.R) < 80 && System.Math.Abs(expected.G - actual.G) < 80 && System.Math.Abs(expected.B - actual.B) < 80, expected + " expected, " + actual + " found");
        }

        //系列按Hashtable的顺序取色
        private static Color ColorOf(Hashtable items, string name)
        {
            int count = 0;
            // The index is the number of entries enumerated before name, so an absent name gives
            // the entry count.
            foreach (DictionaryEntry de in items)
            {
                if ((string)de.Key == name)
                    break;
                count++;
            }
            return Curve.GetChartItemColor(count);
        }

        [Fact]
        public void ExamplePageWritesItsChart()
        {
            // Runs the copied example page through the full hosted runtime, not through
            // Host.Render.
            string html = host.Run("Default.aspx");
            Assert.Contains("<img src=/DefaultLine1.jpg ></img>", html);
            Assert.True(System.IO.File.Exists(System.IO.Path.Combine(folder, "DefaultLine1.jpg")));
        }

        [Fact]
        public void PositiveSeriesAreDrawnToScale()
        {
            // Series a has six points and b has three, with a DBNull second value. The six points
            // of a set the width used below.
            Hashtable items = Items(Series("a", 10, 20, 37, 5, 8, 12), Series("b", 3, System.DBNull.Value, 15));
            string html;
            float kddw;
            using (Bitmap bp = Render(items, Settings("P"), out html, out kddw))
            {
                Assert.Contains("<img src=/ChartLineP.jpg ></img>", html);
                // 30 + 20 * 6 + 10 + 160
                Assert.Equal(new Size(320, 300), bp.Size);
                // 37 rounds up to 40, so the unit is 8 and 20 lies 20 * 250 / 40 pixels above the bottom
                Assert.Equal(8, kddw);
                // The pixel at x 50, y 155 is the second point of a, which has the value 20.
                AssertColor(ColorOf(items, "a"), bp.GetPixel(1 * 20 + 30, 30 + 250 - 125));
            }
        }

        [Fact]
        public void ScaleUnitRoundsUpByHalfAStep()
        {
            string html;
            float kddw;
            // 137 rounds up to 150, and 150 / 5 is 30
            using (Render(Items(Series("a", 100, 137)), Settings("H"), out html, out kddw))
            {
                Assert.Equal(30, kddw);
            }
            // 14 rounds up to 15, and 15 / 10 rounds up to 2, so ten steps reach 20 and 14 stays inside the plot
            Hashtable settings = Settings("K");
            settings["Kds"] = 10;
            using (Render(Items(Series("a", 10, 14)), settings, out html, out kddw))
            {
                Assert.Equal(2, kddw);
            }
        }

        [Fact]
        public void NegativeSeriesHangFromTheTopEdge()
        {
            // Every value is negative, and the expected height is still 300, as in the positive
            // case.
            Hashtable items = Items(Series("a", -10, -37, -20), Series("b", -5, -15));
            string html;
            float kddw;
            using (Bitmap bp = Render(items, Settings("N"), out html, out kddw))
            {
                Assert.Equal(300, bp.Height);
                // zero at the top edge, 40; -37 lies 37 * 250 / 40 pixels below it
                AssertColor(ColorOf(items, "a"), bp.GetPixel(1 * 20 + 30, 40 + 231));
            }
        }

        [Fact]
        public void BothSignsDoubleTheHeight()
        {
            string html;
            float kddw;
            // Series a mixes positive and negative values, which gives double the single-sign
            // height.
            using (Bitmap bp = Render(Items(Series("a", 10, -20, 30), Series("b", 5, 6)), Settings("B"), out html, out kddw))
            {
                Assert.Equal(600, bp.Height);
            }
            // A DBNull counts as 0, and 0 as positive
            using (Bitmap bp = Render(Items(Series("a", -10, System.DBNull.Value), Series("b", -5, -6)), Settings("D"), out html, out kddw))
            {
                Assert.Equal(600, bp.Height);
            }
        }

        [Fact]
        public void NoSeriesWriteNothing()
        {
            string html;
            float kddw;
            // An empty Hashtable writes no image file, so the helper returns null.
            Assert.Null(Render(new Hashtable(), Settings("E"), out html, out kddw));
            Assert.DoesNotContain("<img", html);
        }

        [Fact]
        public void SettingsChangeScaleWidthAndGridColour()
        {
            Hashtable settings = Settings("S");
            // The width arithmetic below uses Cjj as the per-point spacing and Cxright as the last
            // term, in place of 20 and 160 in the default case.
            settings["Kds"] = 4;
            settings["Cjj"] = 30;
            settings["Cxright"] = 100;
            settings["Lcolor"] = System.Drawing.Color.Red;
            string html;
            float kddw;
            using (Bitmap bp = Render(Items(Series("a", 10, 37, 20), Series("b", 1, 2)), settings, out html, out kddw))
            {
                // 40 / 4
                Assert.Equal(10, kddw);
                // 30 + 30 * 3 + 10 + 100
                Assert.Equal(230, bp.Width);
                // the first grid line, 10 * 250 / 40 pixels above the bottom, left of the plot
                AssertColor(System.Drawing.Color.Red, bp.GetPixel(28, 30 + 250 - 62));
            }
        }

        [Fact]
        public void SettingsRejectOutOfRangeValues()
        {
            Curve curve = new Curve();
            // Zero is rejected for Kds, and -1 is rejected for Cjj and Cxright.
            Assert.Throws<System.ArgumentOutOfRangeException>(() => curve.Kds = 0);
            Assert.Throws<System.ArgumentOutOfRangeException>(() => curve.Cjj = -1);
            Assert.Throws<System.ArgumentOutOfRangeException>(() => curve.Cxright = -1);
        }

        [Fact]
        public void PaletteWrapsAfterFourteen()
        {
            // These asserts pin index 14 to the same colour as 13, and index 15 to Red.
            Assert.Equal(System.Drawing.Color.Green, Curve.GetChartItemColor(0));
            Assert.Equal(System.Drawing.Color.Pink, Curve.GetChartItemColor(13));
            Assert.Equal(System.Drawing.Color.Pink, Curve.GetChartItemColor(14));
            Assert.Equal(System.Drawing.Color.Red, Curve.GetChartItemColor(15));
        }
    }
}
