/*
 * Gives chart types and product groups their display names and wire strings, and turns a saved
 * list of product wire strings into the chart types to download.
 */
namespace DorroRen.Models;

public static class ChartTypeInfo
{
    /// <summary>
    /// KeyFile matches no named arm, so it takes the default label, as would any value added to the
    /// enum later.
    /// </summary>
    public static string DisplayName(ChartType t) => t switch
    {
        ChartType.Sectional => "Sectional",
        ChartType.TerminalArea => "Terminal Area",
        ChartType.Helicopter => "Helicopter",
        ChartType.IfrLow => "IFR Low",
        ChartType.IfrHigh => "IFR High",
        ChartType.ApproachPlates => "Approach Plates",
        ChartType.VectorData => "Vector Map",
        _ => "Auth Key",
    };
}

/// <summary>The product groups a customer picks from, each a set of chart types.</summary>
public static class ProductGroupInfo
{
    /// <summary>
    /// Enum.GetValues lists the groups in declaration order: VfrCharts, IfrEnroute, ApproachPlates.
    /// </summary>
    public static IReadOnlyList<ProductGroup> All { get; } = Enum.GetValues<ProductGroup>();

    /// <summary>VFR-only SKUs get the VFR charts; every other SKU gets every group.</summary>
    public static List<ProductGroup> AvailableFor(string sku) =>
        sku.EndsWith("-vfr", StringComparison.OrdinalIgnoreCase)
            ? new List<ProductGroup> { ProductGroup.VfrCharts }
            : All.ToList();

    /// <summary>
    /// These strings are what settings store in SelectedProducts and what FromRaw reads back;
    /// ApproachPlates is reached through the default arm.
    /// </summary>
    public static string Raw(ProductGroup g) => g switch
    {
        ProductGroup.VfrCharts => "vfr_charts",
        ProductGroup.IfrEnroute => "ifr_enroute",
        _ => "approach_plates",
    };

    /// <summary>
    /// The match is exact and case-sensitive, so "VFR_CHARTS" or an unknown string gives null.
    /// </summary>
    public static ProductGroup? FromRaw(string raw) =>
        All.Where(g => Raw(g) == raw).Select(g => (ProductGroup?)g).FirstOrDefault();

    public static string? DisplayName(ProductGroup g) => g switch
    {
        ProductGroup.VfrCharts => "VFR Charts",
        ProductGroup.IfrEnroute => "IFR Enroute",
        _ => "Approach Plates",
    };

    public static IEnumerable<ChartType> ChartTypes(ProductGroup g) => g switch
    {
        ProductGroup.VfrCharts => new[] { ChartType.Sectional, ChartType.TerminalArea, ChartType.Helicopter },
        ProductGroup.IfrEnroute => new[] { ChartType.IfrLow, ChartType.IfrHigh },
        _ => new[] { ChartType.ApproachPlates },
    };

    /// <summary>
    /// Unknown strings drop out through FromRaw and OfType, and Distinct removes repeats. For
    /// example, ["vfr_charts", "bogus", "vfr_charts"] yields Sectional, TerminalArea and Helicopter
    /// once each.
    /// </summary>
    public static IEnumerable<ChartType> SelectedChartTypes(List<string> selectedProducts) =>
        selectedProducts.Select(FromRaw).OfType<ProductGroup>().SelectMany(ChartTypes).Distinct();
}
