<%@ Page Language="C#" %>
<%@ Import Namespace="System.Collections" %>
<%@ Import Namespace="System.Data" %>
<%@ Register TagPrefix="cwc" Namespace="CurveWebControl" Assembly="CurveWebControl" %>
<script runat="server">
    //一个系列：第0列月份，第1列数值，TableName为图例
    private DataTable Series(string name, params object[] values)
    {
        DataTable dt = new DataTable(name);
        dt.Columns.Add("Month", typeof(string));
        dt.Columns.Add("Value", typeof(double));
        for (int i = 0; i < values.Length; i++)
            dt.Rows.Add((i + 1) + "月", values[i]);
        return dt;
    }

    protected void Page_Load(object sender, EventArgs e)
    {
        Hashtable items = new Hashtable();
        items.Add("a", Series("北京", 120, 135, 160, 148, 172, 190));
        items.Add("b", Series("上海", 98, 110, System.DBNull.Value, 125, 140, 152));
        items.Add("c", Series("广州", 60, 72, 85, 90, 101, 115));
        Curve1.Items = items;
        Curve1.CreateTime = "1";
    }
</script>
<html>
<head><title>CurveWebControl</title></head>
<body>
    <form runat="server">
        <cwc:Curve ID="Curve1" runat="server" />
    </form>
</body>
</html>
