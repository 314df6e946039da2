using Telerik.Windows.Controls.ChartView;

namespace Emds.AddIn.Services;

/// <summary>One chart row. Immutable so it can safely be handed to WPF chart series.</summary>
public sealed record ChartPoint(double X, double Y);
