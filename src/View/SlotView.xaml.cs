/*
 * Code-behind for one slot's controls: it colours the buttons and status indicators by theme and
 * state, and keeps their tooltips and focus in order. At construction each control gets a
 * dictionary of brushes, keyed first by theme (0 light, 1 dark) and then by a state name,
 * registered with ThemeColorControlManager. Each control's ThemePropery is then bound one way to
 * this view's Theme, so setting Theme recolours all seven controls. A language change re-reads the
 * tooltip texts. Destroy removes the static language subscription the constructor adds.
 */
using Prism.Navigation;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Telerik.Windows.Controls;
using Thorlabs.MCM301.Plugin.Localization;
using Thorlabs.MCM301.Plugin.Model;
using Thorlabs.MCM301.Shared.Helper;
using Thorlabs.MCM301.Shared.Localization;

namespace Thorlabs.MCM301.Plugin.View
{
    /// <summary>
    /// Interaction logic for SlotView.xaml
    /// </summary>
    public partial class SlotView : UserControl, IDestructible
    {
        /// <summary>
        /// Theme has no default metadata, so it starts at 0, the light dictionaries.
        /// </summary>
        public static readonly DependencyProperty ThemeProperty = DependencyProperty.Register(nameof(Theme), typeof(int), typeof(SlotView));
        public int Theme
        {
            get { return (int)GetValue(ThemeProperty); }
            set { SetValue(ThemeProperty, value); }
        }
        
        public SlotView()
        {
            InitializeComponent();

            // Brush dictionaries are registered before the theme bindings below are created.
            SetHomeBtnTheme();
            SetEnableBtnTheme();
            SetrunBtnTheme();
            SetWarningIdcTheme(notHomedIdc);
            SetWarningIdcTheme(hardwareLimitIdc);
            SetWarningIdcTheme(softwareLimitIdc);
            SetErrorIdcTheme(errorIdc);

            // One Binding object serves all seven targets; each SetBinding call makes its own
            // expression from it. OneWay means a control never writes back into Theme.
            Binding binding = new Binding(nameof(Theme))
            {
                Source = this,
                Mode = BindingMode.OneWay
            };

            enableBtn.SetBinding(ThemeColorControlManager.ThemePropery, binding);
            homeBtn.SetBinding(ThemeColorControlManager.ThemePropery, binding);
            runBtn.SetBinding(ThemeColorControlManager.ThemePropery, binding);
            notHomedIdc.SetBinding(ThemeColorControlManager.ThemePropery, binding);
            hardwareLimitIdc.SetBinding(ThemeColorControlManager.ThemePropery, binding);
            softwareLimitIdc.SetBinding(ThemeColorControlManager.ThemePropery, binding);
            errorIdc.SetBinding(ThemeColorControlManager.ThemePropery, binding);

            // The static event keeps this view reachable until Destroy unsubscribes.
            PluginLocalizationService.LanguageChangedEvent += PluginLocalizationService_LanguageChangedEvent;
        }

        private void PluginLocalizationService_LanguageChangedEvent(object sender, LanguageChangedEventArgs e)
        {
            // UpdateTarget re-reads each binding source so the text picks up the new language. The
            // null-conditional skips a text block whose Text has no binding.
            software_tooltip_tb.GetBindingExpression(TextBlock.TextProperty)?.UpdateTarget();
            hardware_tooltip_tb.GetBindingExpression(TextBlock.TextProperty)?.UpdateTarget();
            error_tooltip_tb.GetBindingExpression(TextBlock.TextProperty)?.UpdateTarget();
        }

        private void SetrunBtnTheme()
        {
            Dictionary<int, Dictionary<string, Brush>> dic = new Dictionary<int, Dictionary<string, Brush>>();
            Dictionary<string, Brush> themeLight = new Dictionary<string, Brush>();
            Dictionary<string, Brush> themeDark = new Dictionary<string, Brush>();
            // The outer key is the theme number and the inner key is the state name the control
            // reports.
            dic[0] = themeLight;
            dic[1] = themeDark;
            Brush lightBorderColor = "#FF000000".ConvertToBrush();
            Brush darkBorderColor = "#FFFFFFFF".ConvertToBrush();
            themeLight["Disable"] = lightBorderColor;
            themeDark["Disable"] = darkBorderColor;

            Brush lightControlColor = "#FFFFFFFF".ConvertToBrush();
            Brush darkControlColor = "#FF000000".ConvertToBrush();
            Brush movingControlColor = "#FF0086AF".ConvertToBrush();
            // The names are crossed on purpose: the light theme shows "Normal" with the black
            // brush and the dark theme with the white one. In the light theme "Normal" and
            // "Disable" therefore share black. "Moving" uses one brush in both themes.
            themeLight["Normal"] = darkControlColor;
            themeDark["Normal"] = lightControlColor;
            themeLight["Moving"] = themeDark["Moving"] = movingControlColor;

            ThemeColorControlManager.SetThemeColorDic(runBtn, dic);
        }

        private void SetHomeBtnTheme()
        {
            Dictionary<int, Dictionary<string, Brush>> dic = new Dictionary<int, Dictionary<string, Brush>>();
            Dictionary<string, Brush> themeLight = new Dictionary<string, Brush>();
            Dictionary<string, Brush> themeDark = new Dictionary<string, Brush>();
            dic[0] = themeLight;
            dic[1] = themeDark;
            Brush lightBorderColor = "#FF000000".ConvertToBrush();
            Brush darkBorderColor = "#FFFFFFFF".ConvertToBrush();
            themeLight["Disable"] = lightBorderColor;
            themeDark["Disable"] = darkBorderColor;

            Brush controlColor = "#FF05C327".ConvertToBrush();
            Brush notHomeControlColor = "#ffffa500".ConvertToBrush();
            // Chained assignment puts the same brush in both themes, so only "Disable" differs
            // between light and dark.
            themeLight["Normal"] = themeDark["Normal"] = controlColor;
            themeLight["NotHomed"] = themeDark["NotHomed"] = notHomeControlColor;

            ThemeColorControlManager.SetThemeColorDic(homeBtn, dic);
        }

        private void SetEnableBtnTheme()
        {
            Dictionary<int, Dictionary<string, Brush>> dic = new Dictionary<int, Dictionary<string, Brush>>();
            Dictionary<string, Brush> themeLight = new Dictionary<string, Brush>();
            Dictionary<string, Brush> themeDark = new Dictionary<string, Brush>();
            dic[0] = themeLight;
            dic[1] = themeDark;
            Brush lightBorderColor = "#FF000000".ConvertToBrush();
            Brush darkBorderColor = "#FFFFFFFF".ConvertToBrush();
            themeLight["Disable"] = lightBorderColor;
            themeDark["Disable"] = darkBorderColor;

            Brush enabledControlColor = "#FF05C327".ConvertToBrush();
            // Enabled and disabled states each use one colour in both themes. The separate
            // "Disable" key, like on the other buttons, uses black or white by theme.
            themeLight["Enable_Normal"] = themeDark["Enable_Normal"] = enabledControlColor;
            Brush disabledControlColor = "#FFED1C24".ConvertToBrush();
            themeLight["Disable_Normal"] = themeDark["Disable_Normal"] = disabledControlColor;
            ThemeColorControlManager.SetThemeColorDic(enableBtn, dic);
        }

        /// <summary>
        /// Shared by the three warning indicators. The states are keyed by bool.FalseString and
        /// bool.TrueString ("False" and "True"), so an indicator's boolean state maps straight to a
        /// key. Off follows the theme's black or white, and on uses one brush in both themes.
        /// </summary>
        private void SetWarningIdcTheme(DependencyObject indicator)
        {
            Dictionary<int, Dictionary<string, Brush>> dic = new Dictionary<int, Dictionary<string, Brush>>();
            Dictionary<string, Brush> themeLight = new Dictionary<string, Brush>();
            Dictionary<string, Brush> themeDark = new Dictionary<string, Brush>();
            dic[0] = themeLight;
            dic[1] = themeDark;
            Brush lightBorderColor = "#FF000000".ConvertToBrush();
            Brush darkBorderColor = "#FFFFFFFF".ConvertToBrush();
            themeLight[bool.FalseString] = lightBorderColor;
            themeDark[bool.FalseString] = darkBorderColor;

            Brush controlColor = "#FFFFA500".ConvertToBrush();
            themeLight[bool.TrueString] = themeDark[bool.TrueString] = controlColor;

            ThemeColorControlManager.SetThemeColorDic(indicator, dic);
        }

        /// <summary>
        /// Same layout as the warning indicators, with its own "True" brush for the error
        /// indicator.
        /// </summary>
        private void SetErrorIdcTheme(DependencyObject indicator)
        {
            Dictionary<int, Dictionary<string, Brush>> dic = new Dictionary<int, Dictionary<string, Brush>>();
            Dictionary<string, Brush> themeLight = new Dictionary<string, Brush>();
            Dictionary<string, Brush> themeDark = new Dictionary<string, Brush>();
            dic[0] = themeLight;
            dic[1] = themeDark;
            Brush lightBorderColor = "#FF000000".ConvertToBrush();
            Brush darkBorderColor = "#FFFFFFFF".ConvertToBrush();
            themeLight[bool.FalseString] = lightBorderColor;
            themeDark[bool.FalseString] = darkBorderColor;

            Brush controlColor = "#FFE31B23".ConvertToBrush();
            themeLight[bool.TrueString] = themeDark[bool.TrueString] = controlColor;
            ThemeColorControlManager.SetThemeColorDic(indicator, dic);
        }

        /// <summary>
        /// Prism's IDestructible hook. Without it the static LanguageChangedEvent would keep this
        /// view alive and keep refreshing its tooltips.
        /// </summary>
        public void Destroy()
        {
            PluginLocalizationService.LanguageChangedEvent -= PluginLocalizationService_LanguageChangedEvent;
        }

        private void StartRadButton_Click(object sender, RoutedEventArgs e)
        {
            // Closes the drop-down once one of its items is clicked; the two handlers below do the
            // same for the drive and jog drop-downs.
            runBtn.IsOpen = false;
        }

        private void DriveRadButton_Click(object sender, RoutedEventArgs e)
        {
            driveDropDownBtn.IsOpen = false;
        }

        private void JogRadButton_Click(object sender, RoutedEventArgs e)
        {
            jogDropDownBtn.IsOpen = false;
        }

        private void part_velocity_btn_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            RadButton btn = sender as RadButton;
            if(btn != null && btn.IsMouseCaptured)
            {
                // The position is relative to the button, so it is inside only for 0 ≤ X ≤
                // ActualWidth and 0 ≤ Y ≤ ActualHeight. For example, with a width of 40, an X of
                // 45 or -1 releases capture.
                Point position = e.GetPosition(btn);
                if (position.X > btn.ActualWidth || position.Y > btn.ActualHeight
                    || position.X < 0 || position.Y < 0)
                {
                    // Once capture is released the button stops receiving the mouse after the
                    // pointer leaves it. Focus then moves to the main window.
                    btn.ReleaseMouseCapture();
                    Application.Current.MainWindow.Focus();
                }
            }
        }

        private void ClearFocus_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Runs in the preview (tunnelling) phase, so the focused element loses keyboard focus
            // before the clicked element handles the press.
            Keyboard.ClearFocus();
        }
    }
}
