/*
 * Draws a small icon just past the right edge of any element that has the attached SetLevel value,
 * picking one of two three-part geometry sets by level and adding a localized tooltip. Setting the
 * value removes any adorner of this type already on the element's adorner layer and adds a new one
 * holding the level read back from the property. If no layer exists yet, that work waits for the
 * element's Loaded event. Geometries come from a static dictionary merged from two XAML files when
 * the type is first used. The fill is a frozen clone of the application's icon brush, fetched
 * again whenever ThemeChangedEvent is published through the Prism event aggregator.
 */
using Prism.Events;
using Prism.Ioc;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Telerik.Windows.Controls;
using Thorlabs.MCM301.Plugin.Localization;
using Thorlabs.MCM301.Shared.Event;
using Thorlabs.MCM301.Shared.Localization;

namespace Thorlabs.MCM301.Plugin.Model
{
    /// <summary>
    /// 单选框的Adorner
    /// </summary>
    internal class SetLevelAnornerHelper : Adorner
    {
        /// <summary>
        /// 静态的资源字典，包含正常可勾选的绘图几何和始终勾选的绘图几何
        /// </summary>
        private static ResourceDictionary? ResourceDictionary;

        /// <summary>
        /// 标记该Adorner的DependencyProperty属性，用于在XAML中附加其他控件上，并控制单选框的层级
        /// </summary>
        public static readonly DependencyProperty SetLevelPropery = DependencyProperty.RegisterAttached("SetLevel", typeof(SetLevelEnums), typeof(SetLevelAnornerHelper), new(SetLevelEnums.Invalid, SetLevelProperyChangedCallback));

        /// <summary>
        /// SetLevel属性的改变回调函数
        /// </summary>
        /// <param name="d">发生改变控件</param>
        /// <param name="e">改变的事件</param>
        private static void SetLevelProperyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Only UIElement targets get an adorner; on any other DependencyObject the value is
            // stored but nothing is drawn.
            if (d is UIElement element)
            {
                var adornerLayer = AdornerLayer.GetAdornerLayer(element);

                // A level set in markup arrives before the element is in a visual tree, so the
                // adorner is added once the element has loaded.
                if (adornerLayer == null)
                {
                    // A UIElement that is not a FrameworkElement has no Loaded event, so no retry
                    // is set up and no adorner appears for it.
                    if (element is FrameworkElement frameworkElement)
                    {
                        // The variable is declared as null first so the lambda can refer to itself
                        // and detach after the first Loaded, making the retry run only once.
                        RoutedEventHandler loaded = null;
                        loaded = (_, _) =>
                        {
                            frameworkElement.Loaded -= loaded;
                            // The retry reads the level again through GetSetLevel, so the value
                            // current at load time is the one drawn.
                            SetLevelProperyChangedCallback(d, e);
                        };
                        frameworkElement.Loaded += loaded;
                    }
                    return;
                }

                // The adorner of the previous level is replaced, not stacked.
                foreach (var adorner in adornerLayer.GetAdorners(element) ?? Array.Empty<Adorner>())
                {
                    if (adorner is SetLevelAnornerHelper)
                    {
                        adornerLayer.Remove(adorner);
                    }
                }

                // An Invalid level still gets an adorner, but it has no tooltip and OnRender draws
                // nothing for it.
                adornerLayer.Add(new SetLevelAnornerHelper(element, GetSetLevel(d)));
            }
        }

        /// <summary>
        /// 静态构造函数，初始化ResourceDictionary
        /// </summary>
        static SetLevelAnornerHelper()
        {
            ResourceDictionary = new();

            // Every geometry key looked up in OnRender must be present in one of these two merged
            // dictionaries.
            ResourceDictionary.MergedDictionaries.Add(new()
            {
                Source = new("/Thorlabs.MCM301.Plugin;component/Resources/NormalSet_Image.xaml", UriKind.Relative)
            });

            ResourceDictionary.MergedDictionaries.Add(new()
            {
                Source = new("/Thorlabs.MCM301.Plugin;component/Resources/AlwaysSet_Image.xaml", UriKind.Relative)
            });
        }

        /// <summary>
        /// The value is typed as object, but SetValue throws if it is not a SetLevelEnums.
        /// </summary>
        public static void SetSetLevel(DependencyObject obj, object value)
        {
            obj.SetValue(SetLevelPropery, value);
        }

        /// <summary>
        /// Returns Invalid, the registered default, when the element never had a level set.
        /// </summary>
        public static SetLevelEnums GetSetLevel(DependencyObject obj)
        {
            return (SetLevelEnums)obj.GetValue(SetLevelPropery);
        }



        /// <summary>
        /// 当前单选按钮的层级
        /// </summary>
        private readonly SetLevelEnums currentLevel;

        /// <summary>
        /// A frozen clone that is shared by every drawing in OnRender; on a theme change it is
        /// replaced, never changed in place.
        /// </summary>
        private Brush brush;

        public SetLevelAnornerHelper(UIElement adornedElement, SetLevelEnums currentLevel) : base(adornedElement)
        {
            this.currentLevel = currentLevel;

            // Only the Always and Normal levels get a tooltip, each tied through the localization
            // helper to its own key on the tooltip's Content.
            if (currentLevel == SetLevelEnums.Always)
            {
                ToolTip toolTip = new();
                LocalizationClassTemplate<PluginLocalziationKey>.SetPath(toolTip, "Content");
                LocalizationClassTemplate<PluginLocalziationKey>.SetKind(toolTip, PluginLocalziationKey.AlwaysSetTooltip);
                ToolTip = toolTip;
            }
            else if (currentLevel == SetLevelEnums.Normal)
            {
                ToolTip toolTip = new();
                LocalizationClassTemplate<PluginLocalziationKey>.SetPath(toolTip, "Content");
                LocalizationClassTemplate<PluginLocalziationKey>.SetKind(toolTip, PluginLocalziationKey.NormalSetTooltip);
                ToolTip = toolTip;
            }

            // Cloning before freezing leaves the application resource untouched. FindResource
            // throws if the IconBrush key is missing, so the adorner cannot be built without it.
            brush = ((Brush)Application.Current.FindResource(FluentResourceKey.IconBrush)).Clone();
            brush.Freeze();

            // This needs the Prism ContainerLocator to be set up before any adorner is created.
            ContainerLocator.Container.Resolve<IEventAggregator>().GetEvent<ThemeChangedEvent>().Subscribe(ThemeChangedEventExecute);
        }

        /// <summary>
        /// Fetches a new brush for the new theme, and InvalidateVisual makes OnRender draw again
        /// with it.
        /// </summary>
        private void ThemeChangedEventExecute(int obj)
        {
            brush = ((Brush)Application.Current.FindResource(FluentResourceKey.IconBrush)).Clone();
            brush.Freeze();
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            switch (currentLevel)
            {
                case SetLevelEnums.Always:
                    // The icon is square, capped at 20: an element 14 high gets a 14 by 14 icon,
                    // and one 32 high gets 20 by 20. Since the adorner is sized to its element, an
                    // x of ActualWidth puts the icon just past the right edge, aligned to the top.
                    var alwaysBalloonSize = Math.Min(20d, ActualHeight);
                    Rect alwaysBalloonBound = new(ActualWidth, 0, alwaysBalloonSize, alwaysBalloonSize);

                    var selectBalloon1 = (Geometry)ResourceDictionary["Information_Balloon_OutlineGeometry1"];
                    var selectBalloon2 = (Geometry)ResourceDictionary["Information_Balloon_OutlineGeometry2"];
                    var selectBalloon3 = (Geometry)ResourceDictionary["Information_Balloon_OutlineGeometry3"];

                    // A null pen means the geometries are filled only, with no outline.
                    GeometryDrawing selectGeometryDrawing1 = new(brush, null, selectBalloon1);
                    GeometryDrawing selectGeometryDrawing2 = new(brush, null, selectBalloon2);
                    GeometryDrawing selectGeometryDrawing3 = new(brush, null, selectBalloon3);

                    // The three parts are layered in the order added, so later parts are drawn
                    // over earlier ones.
                    DrawingGroup selectDrawingGroup = new();
                    selectDrawingGroup.Children.Add(selectGeometryDrawing1);
                    selectDrawingGroup.Children.Add(selectGeometryDrawing2);
                    selectDrawingGroup.Children.Add(selectGeometryDrawing3);

                    DrawingImage selectImage = new(selectDrawingGroup);
                    // The image is built again on every render, and freezing it lets WPF treat it
                    // as fixed.
                    selectImage.Freeze();
                    drawingContext.DrawImage(selectImage, alwaysBalloonBound);
                    break;
                // Same size and placement as Always, built from the question geometries.
                case SetLevelEnums.Normal:
                    var normalBalloonSize = Math.Min(20d, ActualHeight);
                    Rect normalBalloonBound = new(ActualWidth, 0, normalBalloonSize, normalBalloonSize);

                    var questionBalloon1 = (Geometry)ResourceDictionary["Question_Balloon_OutlineGeometry1"];
                    var questionBalloon2 = (Geometry)ResourceDictionary["Question_Balloon_OutlineGeometry2"];
                    var questionBalloon3 = (Geometry)ResourceDictionary["Question_Balloon_OutlineGeometry3"];

                    GeometryDrawing questionGeometryDrawing1 = new(brush, null, questionBalloon1);
                    GeometryDrawing questionGeometryDrawing2 = new(brush, null, questionBalloon2);
                    GeometryDrawing questionGeometryDrawing3 = new(brush, null, questionBalloon3);

                    DrawingGroup questionDrawingGroup = new();
                    questionDrawingGroup.Children.Add(questionGeometryDrawing1);
                    questionDrawingGroup.Children.Add(questionGeometryDrawing2);
                    questionDrawingGroup.Children.Add(questionGeometryDrawing3);

                    DrawingImage questionImage = new(questionDrawingGroup);
                    questionImage.Freeze();
                    drawingContext.DrawImage(questionImage, normalBalloonBound);
                    break;
                // Invalid, or any other value, draws nothing.
                default:
                    break;
            }
        }
    }
}
