/*
 * A StackPanel whose constructor sets its children to stack vertically, top to bottom.
 */
using System.Windows.Controls;

namespace Thorlabs.MCM301.Plugin.Model
{
    public class ControlDevicePanel : StackPanel
    {
        public ControlDevicePanel() : base()
        {
            this.Orientation = System.Windows.Controls.Orientation.Vertical;
        }
    }
}
