<%@ Page Language="C#" %>
<%@ Import Namespace="System.Collections.Generic" %>
<%@ Import Namespace="System.Linq" %>
<%@ Register Assembly="ASPControlsExtended" Namespace="ASPControlsExtended.Controls" TagPrefix="ext" %>

<script runat="server">
    public class Fruit
    {
        public string Name { get; set; }
        public decimal Price { get; set; }
    }

    private static readonly List<Fruit> Fruits = new List<Fruit>
    {
        new Fruit { Name = "Cherry", Price = 4.50m },
        new Fruit { Name = "Apple", Price = 1.20m },
        new Fruit { Name = "Mango", Price = 2.75m },
        new Fruit { Name = "Banana", Price = 0.90m },
        new Fruit { Name = "Kiwi", Price = 0.60m },
        new Fruit { Name = "Plum", Price = 1.80m },
        new Fruit { Name = "Grape", Price = 3.10m }
    };

    protected void Page_Load(object sender, EventArgs e)
    {
        if (!(this.IsPostBack))
            this.BindGrid();
    }

    protected void Grid_Sorting(object sender, GridViewSortEventArgs e)
    {
        this.BindGrid();
    }

    protected void Grid_PageIndexChanging(object sender, GridViewPageEventArgs e)
    {
        this.BindGrid();
    }

    // Sorts the list the way the grid says and binds it again.
    private void BindGrid()
    {
        var property = typeof(Fruit).GetProperty(this.Grid.CurrentSortExpression);
        var sorted = (this.Grid.CurrentSortDirection == SortDirection.Ascending)
            ? Fruits.OrderBy(f => property.GetValue(f, null))
            : Fruits.OrderByDescending(f => property.GetValue(f, null));
        this.Grid.DataSource = sorted.ToList();
        this.Grid.DataBind();
    }
</script>

<!DOCTYPE html>
<html>
<head runat="server">
    <title>GridView example</title>
</head>
<body>
    <form id="MainForm" runat="server">
        <ext:GridView ID="Grid" runat="server" AutoGenerateColumns="false"
            AllowSorting="true" AllowPaging="true" PageSize="3"
            ItemCountVisible="true" SortArrowVisible="true" ArrowPosition="Right"
            OnSorting="Grid_Sorting" OnPageIndexChanging="Grid_PageIndexChanging">
            <SortAscendingStyle BackColor="#DDEEFF" />
            <SortDescendingStyle BackColor="#FFE8CC" />
            <Columns>
                <asp:BoundField DataField="Name" HeaderText="Fruit" SortExpression="Name" />
                <asp:BoundField DataField="Price" HeaderText="Price" SortExpression="Price" DataFormatString="{0:0.00}" />
            </Columns>
        </ext:GridView>
    </form>
</body>
</html>
