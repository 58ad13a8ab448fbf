/*
 * Draws one or more data series as a line chart into a JPEG file beside the requesting page and
 * writes an img tag pointing to that file. Render passes the Items hashtable to Printcurve.
 * Printcurve first calls GetMaxValue, which records the longest series length and whether positive
 * and negative values occur. It then calls Getkddw to pick the grid unit. Those shared fields set
 * the canvas width and choose one of three layouts: mixed signs, non-negative only or negative
 * only. Getkd turns a value into pixels from height, kds and kddw, and the point, axis and legend
 * helpers read the same fields, so GetMaxValue must run first.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
namespace CurveWebControl
{
    /// <summary>
    /// ToolboxData gives the tag markup inserted when the control is placed from the designer
    /// toolbox.
    /// </summary>
    [DefaultProperty("Text"),

    ToolboxData("<{0}:Curve runat=server></{0}:Curve>")]
    public class Curve : System.Web.UI.WebControls.WebControl
    {
        //变量定义
        private string text = "××公司销售情况表";
        /// <summary>
        /// Keys are not used for drawing; each value is cast to DataTable, with column 0 as the
        /// x-axis label, column 1 as the numeric value and TableName as the legend text.
        /// </summary>
        private Hashtable items = new Hashtable();
        /// <summary>
        /// Largest row count over all series, only ever raised by GetMaxValue, and used to size the
        /// plot width.
        /// </summary>
        private int Rows = 0;
        private int kds = 5;//刻度数量
        private float kddw = 100; //计算每个刻度有多大
        /// <summary>
        /// Bitmap size in pixels; the width is recomputed from the series length, and the height is
        /// doubled when values of both signs occur.
        /// </summary>
        private int zmheight = 300;
        private int zmwidth = 640;
        private DataTable dt;
        private int height = 250;// 表格高度
        private int width = 530; //表格宽度
        private int cxtop = 30; //距离上边的距离
        private int cxleft = 30; //表格的左边距离图片边上的距离
        private int cxright = 160; //距离右边的距离
        private int cjj = 20;//每个刻度间距
        /// <summary>
        /// GetMaxValue sets Pflag when any value is zero or above and Nflag when any is below zero;
        /// together they pick the layout.
        /// </summary>
        private bool Pflag = false;
        private bool Nflag = false;
        /// <summary>
        /// Grid line colour; ccolor is reassigned for each series from GetChartItemColor while
        /// points are drawn.
        /// </summary>
        private System.Drawing.Color lcolor = Color.Black;
        private System.Drawing.Color ccolor = Color.CornflowerBlue;
        /// <summary>
        /// Inserted into the image file name, so different values give different files for the same
        /// page.
        /// </summary>
        private System.String createtime = String.Empty;

        [
        DefaultValue(""),
        Bindable(true),
        Category("Appearance"),
        ]

        public string Text
        {
            get
            {

                return text;
            }

            set
            {
                text = value;
            }
        }

        /// <summary>
        /// Write-only; assigning replaces the whole collection of series.
        /// </summary>
        public Hashtable Items
        {
            set
            {
                items = value;
            }
        }

        /// <summary>
        /// Number of grid steps above zero; zero or less is rejected because Getkd divides by kds
        /// times the unit.
        /// </summary>
        public int Kds
        {
            set
            {
                if (value <= 0)
                {
                    throw new System.ArgumentOutOfRangeException("The integer number cannot be less than 0.");
                }
                kds = value;
            }
        }

        /// <summary>
        /// Read-only; Printcurve stores the unit from Getkddw here during a render.
        /// </summary>
        public float Kddw
        {
            get
            {
                return kddw;
            }
        }

        /// <summary>
        /// Horizontal pixel distance between consecutive points; it also sets the plot width
        /// through width = cjj * Rows + 10.
        /// </summary>
        public int Cjj
        {
            get
            {
                return cjj;
            }
            set
            {
                if (value < 0)
                {
                    throw new System.ArgumentOutOfRangeException("The integer number cannot be less than 0.");
                }
                cjj = value;
            }
        }

        /// <summary>
        /// Right margin, which holds the legend.
        /// </summary>
        public int Cxright
        {
            set
            {
                if (value < 0)
                {
                    throw new System.ArgumentOutOfRangeException("The integer number cannot be less than 0.");
                }
                cxright = value;
            }
        }

        public Color Lcolor
        {
            set
            {
                lcolor = value;
            }
        }

        public Color Ccolor
        {
            set
            {
                ccolor = value;
            }
        }

        public string CreateTime
        {
            get
            {
                return createtime;
            }
            set
            {
                createtime = value;
            }
        }

        protected override void Render(HtmlTextWriter output)
        {

            // Nothing is written and no image file is created when Items is empty.
            if (items.Count > 0)
                output.Write(Printcurve(items)); //输出数据
        }

        //画曲线图
        private string Printcurve(Hashtable table)
        {

            // GetMaxValue must run before anything else here, because it sets Rows, Pflag and
            // Nflag, which the following steps read.
            float MaxValue = GetMaxValue(table); //最大值

            kddw = Getkddw(MaxValue);
            //产生一张位图
            Bitmap bp = new Bitmap(zmwidth, zmheight);
            //画图对象
            Graphics dc = Graphics.FromImage(bp);
            // With cjj 20 and 12 rows, width is 250 and zmwidth becomes 250 + 30 + 160 = 440.
            width = cjj * Rows + 10; //根据点数计算图线长度
            zmwidth = width + cxleft + cxright;
            //画坐标系统
            if (Pflag && Nflag)
            {
                // The first bitmap was made before zmwidth was recomputed, so it is replaced at
                // the final width, here twice as tall so that zero can sit in the middle.
                dc.Dispose();
                bp.Dispose();
                bp = new Bitmap(zmwidth, zmheight * 2);
                dc = Graphics.FromImage(bp);
                dc.Clear(Color.AliceBlue);
                dc.FillRectangle(new SolidBrush(Color.WhiteSmoke), cxleft, cxtop, width, height * 2);

                dc.DrawRectangle(Pens.Black, cxleft, cxtop, width, height * 2);
                dc.DrawString(text, new Font("宋体", 12, FontStyle.Bold), Brushes.Black, new PointF(cxleft, 10));
                // Steps run from -kds to kds; zero lies at cxtop + height, the middle of the
                // doubled box, positive steps go up and negative ones down. The break can only
                // stop positive steps that would pass the top.
                for (int i = -kds; i <= kds; i++)
                {

                    if (i * Getkd(kddw) > height)
                    {

                        break;
                    }

                    dc.DrawString(System.Convert.ToString(i * kddw), new Font("宋体", 9), new SolidBrush(Color.Black), new PointF(2, cxtop + height - Getkd(i * kddw) - 10));
                    int y = cxtop + height - (int)Getkd(i * kddw);
                    dc.DrawLine(new Pen(lcolor), new Point(cxleft - 4, y), new Point(cxleft + width, y));

                }
                Printpoint(dc, table);
            }
            else
            { //判断是否存在正数
                // Only non-negative values: a single box with zero on its bottom edge.
                if (Pflag)
                {
                    dc.Dispose();
                    bp.Dispose();
                    bp = new Bitmap(zmwidth, zmheight);
                    dc = Graphics.FromImage(bp);
                    dc.Clear(Color.AliceBlue);
                    dc.FillRectangle(new SolidBrush(Color.WhiteSmoke), cxleft, cxtop, width, height);
                    dc.DrawRectangle(Pens.Black, cxleft, cxtop, width, height);
                    dc.DrawString(text, new Font("宋体", 12, FontStyle.Bold), new SolidBrush(Color.Black), new PointF(cxleft, 10));
                    for (int i = 0; i <= kds; i++)
                    {
                        if (i * Getkd(kddw) > height)
                        {
                            break;
                        }
                        // The label's y simplifies to cxtop + height - kd - 4, since zmheight
                        // cancels, which places it 4 pixels above its grid line.
                        dc.DrawString(System.Convert.ToString(i * kddw), new Font("宋体", 9), new SolidBrush(Color.Black), new PointF(2, zmheight - (Getkd(i * kddw) + (zmheight - cxtop - height) + 4)));
                        int y = cxtop + height - (int)Getkd(i * kddw);
                        dc.DrawLine(new Pen(lcolor), new Point(cxleft - 4, y), new Point(cxleft + width, y));

                    }
                    Printpoint(dc, table); //画点
                }

                //负数
                if (Nflag)
                {
                    // Only negative values: zero is drawn on the top edge of the box and values
                    // grow downward, with the top margin widened to 40 and a smaller title font.
                    cxtop = 40;
                    dc.Dispose();
                    bp.Dispose();
                    bp = new Bitmap(zmwidth, zmheight);
                    dc = Graphics.FromImage(bp);
                    dc.Clear(Color.AliceBlue);
                    dc.FillRectangle(new SolidBrush(Color.WhiteSmoke), cxleft, cxtop, width, height);
                    dc.DrawRectangle(Pens.Black, cxleft, cxtop, width, height);
                    dc.DrawString(text, new Font("宋体", 9), new SolidBrush(Color.Black), new PointF(cxleft, 5));
                    for (int i = 0; i <= kds; i++)
                    {

                        if (i * Getkd(kddw) > height)
                        {

                            break;
                        }
                        // Labels show -i * kddw, so the steps read 0, minus one unit, minus two
                        // units and so on going down.
                        dc.DrawString(System.Convert.ToString(-i * kddw), new Font("宋体", 9), new SolidBrush(Color.Black), new PointF(2, cxtop + Getkd(i * kddw) - 10));
                        int y = cxtop + (int)Getkd(i * kddw);
                        dc.DrawLine(new Pen(lcolor), new Point(cxleft - 4, y), new Point(cxleft + width, y));

                    }
                    NPrintpoint(dc, table); //画负数点

                }
            }
            // Runs for every layout; labels go just under cxtop + height, which in the mixed
            // layout is the zero line in the middle of the box.
            PrintXaxis(dc, table);
            //画图形表示
            dc.DrawString("图线说明", new Font("宋体", 9), new SolidBrush(Color.Black), new Point(width + cxleft + 20, cxtop));
            //保存起来
            FileStream fs = new FileStream(this.Page.Server.MapPath(this.Page.Request.Url.AbsolutePath.Replace(".aspx", "Line" + createtime + ".jpg")), FileMode.Create);
            bp.Save(fs, System.Drawing.Imaging.ImageFormat.Jpeg);
            bp.Dispose();
            dc.Dispose();
            fs.Close();
            // The same relative path goes into the img tag, so the browser loads the file just
            // written.
            return "<img src=" + this.Page.Request.Url.AbsolutePath.Replace(".aspx", "Line" + createtime + ".jpg") + " ></img>";

        }

        //画点
        private void Printpoint(System.Drawing.Graphics dc, Hashtable table)
        {
            // count picks the series colour and, after the increment, the legend row; the first
            // series gets its legend at cxtop + 20.
            int count = 0;
            foreach (DictionaryEntry de in table)
            {
                //该点的颜色
                ccolor = GetChartItemColor(count);
                count++;
                dt = (DataTable)de.Value;
                // -1 marks that there is no previous point yet, so the first point of a series
                // draws no connecting line.
                int ox = -1, oy = -1;
                for (int j = 0; j < dt.Rows.Count; j++)
                {
                    //如果为null则转化为0
                    if (dt.Rows[j].ItemArray[1].GetType().Name == "DBNull")
                        dt.Rows[j].ItemArray[1] = 0;

                    float t = Getkd(System.Convert.ToSingle(dt.Rows[j].ItemArray[1]));
                    // y is measured up from the zero line at cxtop + height; a negative value
                    // gives a negative t and so lands below that line, as needed in the mixed
                    // layout.
                    int y = cxtop + height - (int)t;
                    //数据点的描述
                    dc.FillRectangle(new SolidBrush(ccolor), new Rectangle(j * cjj + cxleft, y, 2, 2));
                    dc.DrawString(dt.Rows[j].ItemArray[1].ToString(), new Font("宋体", 9), new SolidBrush(Color.Black), new PointF(j * cjj + cxleft + 5, y - 10));
                    if (ox != -1)
                        dc.DrawLine(new Pen(ccolor, 1.6f), new Point(ox + 1, oy), new Point(j * cjj + cxleft, y));

                    ox = j * cjj + cxleft;
                    oy = y;


                }
                //每组点的介绍
                dc.DrawLine(new Pen(ccolor, 1.6f), new Point(width + 20 + cxleft, cxtop + count * 15 + 5), new Point(width + cxleft + 70, cxtop + count * 15 + 5));
                // Legend rows are 15 pixels apart, to the right of the plot, with a 50-pixel
                // colour sample followed by the table name.
                dc.DrawString(dt.TableName, new Font("宋体", 9), new SolidBrush(Color.Black), new Point(width + cxleft + 80, cxtop + count * 15 + 5));
            }

        }
        /// <summary>
        /// Counterpart of Printpoint for the negative-only layout: zero is at cxtop, so y = cxtop -
        /// t, and a negative value, whose t is negative, moves down by its magnitude.
        /// </summary>
        private void NPrintpoint(System.Drawing.Graphics dc, Hashtable table)
        {
            int count = 0;
            foreach (DictionaryEntry de in table)
            {
                //该点的颜色
                ccolor = GetChartItemColor(count);
                count++;
                dt = (DataTable)de.Value;
                int ox = -1, oy = -1;
                for (int j = 0; j < dt.Rows.Count; j++)
                {
                    //如果为null则转化为0
                    if (dt.Rows[j].ItemArray[1].GetType().Name == "DBNull")
                        dt.Rows[j].ItemArray[1] = 0;

                    float t = Getkd(System.Convert.ToSingle(dt.Rows[j].ItemArray[1]));
                    int y = cxtop - (int)t;
                    //数据点的描述
                    dc.FillRectangle(new SolidBrush(ccolor), new Rectangle(j * cjj + cxleft, y, 2, 2));
                    dc.DrawString(dt.Rows[j].ItemArray[1].ToString(), new Font("宋体", 9), new SolidBrush(Color.Black), new PointF(j * cjj + cxleft + 5, y - 10));
                    if (ox != -1)
                        dc.DrawLine(new Pen(ccolor, 1.6f), new Point(ox + 1, oy), new Point(j * cjj + cxleft, y));

                    ox = j * cjj + cxleft;
                    oy = y;


                }
                //每组点的介绍
                dc.DrawLine(new Pen(ccolor, 1.6f), new Point(width + cxleft + 20, cxtop + count * 15 + 5), new Point(width + cxleft + 70, cxtop + count * 15 + 5));
                dc.DrawString(dt.TableName, new Font("宋体", 9), new SolidBrush(Color.Black), new Point(width + cxleft + 80, cxtop + count * 15 + 5));
            }

        }


        //画坐标底部点
        private void PrintXaxis(System.Drawing.Graphics dc, Hashtable table)
        {
            //记录个数最大的
            DataTable dtphyxs = new DataTable();
            DataTable dt = new DataTable();
            foreach (DictionaryEntry de in table)
            {
                dt = (DataTable)de.Value;
                // Keeps the series with the most rows, the first one met on a tie; its column 0
                // labels the axis, and shorter series line up with its first labels.
                if (dt.Rows.Count > dtphyxs.Rows.Count)
                    dtphyxs = dt;
            }

            for (int j = 0; j < dtphyxs.Rows.Count; j++)
            {
                // A 4x4 marker centred on each point's x position, on the bottom line of the box.
                dc.FillRectangle(new SolidBrush(Color.Black), new Rectangle(j * cjj + cxleft - 2, cxtop + height - 2, 4, 4));
                dc.DrawString(dtphyxs.Rows[j].ItemArray[0].ToString(), new Font("宋体", 9), new SolidBrush(Color.Black), new PointF(j * cjj + cxleft, cxtop + height + 5));

            }
        }
        //取得刻度
        private float Getkd(float Tsize)
        {
            float bi = 1;


            // Pixels per unit, chosen so that kds steps of kddw span height. With height 250, kds
            // 5 and kddw 70, bi is 250/350 ≈ 0.714, so a value of 347 maps to about 248 pixels.
            bi = height / (kds * kddw);
            return Tsize * bi;
        }
        //找出最大值
        private float GetMaxValue(Hashtable table)
        {
            float num = float.MaxValue;
            float MaxValue = float.MinValue; //是一个没啥大用的最小值
            foreach (DictionaryEntry de in table)
            {
                // dt is the shared field, overwritten for each series in turn.
                dt = (DataTable)de.Value;
                if (dt.Rows.Count > Rows)
                    Rows = dt.Rows.Count;
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    //插入的时候可能数据库中有空的情况
                    if (dt.Rows[i][1].GetType().Name == "DBNull")
                        dt.Rows[i][1] = 0;
                    float tmp = System.Convert.ToSingle(dt.Rows[i][1]);
                    if (tmp >= 0)
                    {    //存在正数
                        Pflag = true;
                    }
                    if (tmp < 0)
                    { //存在负数
                        // Negatives are flipped before the comparison, so the result is the
                        // largest absolute value across all series, and zero counts as positive.
                        tmp = -tmp;
                        Nflag = true;
                    }

                    if (tmp < num)
                    {
                        num = tmp;
                    }

                    if (tmp > MaxValue)
                    {
                        MaxValue = tmp;
                    }

                }
            }
            return MaxValue;
        }
        //取得刻度单位
        private int Getkddw(float MaxNumber)
        {
            // The fraction is dropped. For 347 the second digit is 4 and count is 2, so dw = (3 +
            // 0.5) * 100 = 350 and with kds 5 the unit is 70. For 3600 the second digit is 6,
            // giving (3 + 1) * 1000 = 4000 and a unit of 800.
            int maxnumber = (int)MaxNumber;
            double dw;
            int jw;
            int count;
            if (maxnumber > 9)
            {
                jw = System.Int32.Parse(maxnumber.ToString().Substring(1, 1));
                count = maxnumber.ToString().Length - 1;
                if (jw > 4)
                {
                    dw = (maxnumber / (int)System.Math.Pow(10, count) + 1) * System.Math.Pow(10, count);
                }
                else
                    dw = (maxnumber / (int)System.Math.Pow(10, count) + 0.5) * System.Math.Pow(10, count);
            }
            else if (maxnumber > 4)
                dw = 10;
            else
                dw = 5;



            // The unit is rounded up, so kds units reach dw and the largest value stays inside the
            // plot; as dw is at least 5 the unit is at least 1, and Getkd never divides by zero.
            int kddw1 = (int)System.Math.Ceiling(dw / kds);

            return kddw1;

        }
        //颜色处理
        public static Color GetChartItemColor(int itemIndex)
        {
            Color result;
            // Indices above 14 wrap modulo 14, so 15 gives Red and 28 gives Green; 13 and 14 match
            // no case and fall to the default Pink.
            if (itemIndex > 14)
            {
                itemIndex %= 14;
            }
            switch (itemIndex)
            {
                case 0:
                    result = System.Drawing.Color.Green;
                    break;
                case 1:
                    result = System.Drawing.Color.Red;
                    break;
                case 2:
                    result = System.Drawing.Color.Yellow;
                    break;
                case 3:
                    result = System.Drawing.Color.Blue;
                    break;
                case 4:
                    result = System.Drawing.Color.Orange;
                    break;
                case 5:
                    result = System.Drawing.Color.Aqua;
                    break;
                case 6:
                    result = System.Drawing.Color.SkyBlue;
                    break;
                case 7:
                    result = System.Drawing.Color.DeepPink;
                    break;
                case 8:
                    result = System.Drawing.Color.Azure;
                    break;
                case 9:
                    result = System.Drawing.Color.Brown;
                    break;
                case 10:
                    result = System.Drawing.Color.Pink;
                    break;
                case 11:
                    result = System.Drawing.Color.BurlyWood;
                    break;
                case 12:
                    result = System.Drawing.Color.Chartreuse;
                    break;
                default:
                    result = System.Drawing.Color.Pink;
                    break;
            }
            return result;
        }
    }
}
