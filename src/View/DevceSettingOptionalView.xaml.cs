/*
 * Code-behind for a user control that only loads its XAML layout and holds no logic.
 */
using System.Windows;
using System.Windows.Controls;

namespace Thorlabs.MCM301.Plugin.View
{
    /// <summary>
    /// DevceSettingOptionalView.xaml 的交互逻辑
    /// </summary>
    public partial class DevceSettingOptionalView : UserControl
    {
        public DevceSettingOptionalView()
        {
            InitializeComponent();
        }
    }


}
