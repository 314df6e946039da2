/*
 * A RadWindow whose menu handlers switch MainTab among its named tab pages: default graph,
 * outline, goals, calculation nodes, variables and documents. It keeps no state besides the
 * caller-set ModelName and DbMapping.
 */
using System.Windows;
using Telerik.Windows.Controls;

namespace NetWeaverNodeDisplay
{
    /// <summary>
    /// Interaction logic for NetWeaverViewer.xaml
    /// </summary>
    public partial class NetWeaverViewer : RadWindow
    {
        public NetWeaverViewer()
        {
            InitializeComponent();
        }

        public string ModelName { get; set; }
        public System.Data.DataTable DbMapping { get; set; }

        /// <summary>
        /// Each handler selects a tab by its XAML name, and the menu and tab names differ:
        /// DependencyNetworks opens GoalView, CalculationNodes opens CalcNodesView and
        /// DataAssignments opens VariablesView.
        /// </summary>
        private void DefaultGraphView_Click(object sender, RoutedEventArgs e)
        {
            MainTab.SelectedItem = DefaultView;
        }

        private void OutlineView_Click(object sender, RoutedEventArgs e)
        {
            MainTab.SelectedItem = OutlineView;
        }

        private void DependencyNetworks_Click(object sender, RoutedEventArgs e)
        {
            MainTab.SelectedItem = GoalView;
        }

        private void CalculationNodes_Click(object sender, RoutedEventArgs e)
        {
            MainTab.SelectedItem = CalcNodesView;
        }

        private void DataAssignments_Click(object sender, RoutedEventArgs e)
        {
            MainTab.SelectedItem = VariablesView;
        }

        private void DocumentViewer_Click(object sender, RoutedEventArgs e)
        {
            MainTab.SelectedItem = DocumentsView;
        }

        private void SetConditionalFlag_Click(object sender, RoutedEventArgs e)
        {
            
        }

        private void SetIgnoreFlag_Click(object sender, RoutedEventArgs e)
        {
            
        }

        private void ViewDependencyOverview_Click(object sender, RoutedEventArgs e)
        {
            
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            
        }
    }
}
