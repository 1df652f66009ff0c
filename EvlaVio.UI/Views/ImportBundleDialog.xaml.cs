/*
 * Dialog whose bindings all resolve against the import view model passed to its constructor.
 */
using System.Windows;
using EvlaVio.UI.ViewModels;

namespace EvlaVio.UI.Views
{
    public partial class ImportBundleDialog : Window
    {
        public ImportBundleDialog(ImportBundleViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }
    }
}
