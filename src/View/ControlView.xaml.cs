/*
 * Keeps three slot views, s1, s2 and s3, on the shared current theme and tears them down on
 * destroy. The constructor applies the theme and subscribes to a static theme-changed event.
 * Destroy unsubscribes, then destroys each slot view and its DataContext where they implement
 * IDestructible.
 */
using System.Windows;
using System.Windows.Controls;
using Prism.Navigation;
using Thorlabs.MCM301.Plugin.Model;

namespace Thorlabs.MCM301.Plugin.View
{
    /// <summary>
    /// ControlView.xaml 的交互逻辑
    /// </summary>
    public partial class ControlView : UserControl, IDestructible
    {
        public ControlView()
        {
            InitializeComponent();   
            this.SetSlotTheme(ThemeColorControlManager.CurrentTheme);
            // The event is static and holds this view, so Destroy must be called to release it.
            ThemeColorControlManager.CurrentThemeChanged += ThemeColorControlManager_CurrentThemeChanged;
        }

        private void ThemeColorControlManager_CurrentThemeChanged()
        {
            this.SetSlotTheme(ThemeColorControlManager.CurrentTheme);
        }

        private void SetSlotTheme(int theme)
        {
            this.s1.Theme = this.s2.Theme = this.s3.Theme = theme;
        }

        //IDestructible.cs
        public void Destroy()
        {
            ThemeColorControlManager.CurrentThemeChanged -= ThemeColorControlManager_CurrentThemeChanged;
            DoDestory(s1);
            DoDestory(s2);
            DoDestory(s3);
        }

        private void DoDestory(FrameworkElement slotView)
        {
            if (slotView is IDestructible destructibleView)
            {
                destructibleView.Destroy();
            }

            // The slot's view model is destroyed separately from the slot view itself.
            if (slotView.DataContext is IDestructible destructibleSlot)
            {
                destructibleSlot.Destroy();
            }
        }
    }
}
