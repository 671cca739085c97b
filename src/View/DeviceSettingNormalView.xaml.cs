/*
 * Code-behind for a settings control whose Destroy does nothing. Its one handler refreshes a text
 * block's binding when the block loads.
 */
using System.Windows;
using System.Windows.Controls;
using Prism.Navigation;

namespace Thorlabs.MCM301.Plugin.View
{
    /// <summary>
    /// DeviceSettingNormalView.xaml 的交互逻辑
    /// </summary>
    public partial class DeviceSettingNormalView : UserControl, IDestructible
    {
        public DeviceSettingNormalView()
        {
            InitializeComponent();
        }

        //IDestructible.cs
        public void Destroy()
        {
            
        }

        private void LimitTB_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is TextBlock tblock)
            {
                // Re-reads the bound source so the text shows the current value. A block without a
                // binding is left as it is.
                tblock.GetBindingExpression(TextBlock.TextProperty)?.UpdateTarget();
            }
        }
    }


}
