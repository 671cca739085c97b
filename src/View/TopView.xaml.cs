/*
 * Code-behind that holds no logic beyond loading its markup in the constructor.
 */
using System.Windows;
using System.Windows.Controls;
using Thorlabs.MCM301.Plugin.Model;
using Thorlabs.MCM301.Plugin.ViewModel;
using Thorlabs.MCM301.Shared.Event;

namespace Thorlabs.MCM301.Plugin.View
{
    /// <summary>
    /// Interaction logic for TopView.xaml
    /// </summary>
    public partial class TopView : UserControl
    {
        public TopView()
        {
            InitializeComponent();
        }
    }
}
