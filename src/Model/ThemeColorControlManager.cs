using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Thorlabs.MCM301.Plugin.Model
{
    /// <summary>
    /// Holds the current theme (0 light, 1 dark) and paints elements from a colour table
    /// table[theme][state]. An element gets its table from SetThemeColorDic, its theme from the
    /// attached ThemePropery and its state key from the attached State. Whenever any of the three
    /// changes and both keys exist, a Control gets the brush as its Foreground and a Shape as its
    /// Fill; otherwise the element is left as it is.
    /// </summary>
    public static class ThemeColorControlManager
    {
        private static int currentTheme;

        /// <summary>
        /// Raised when CurrentTheme changes value.
        /// </summary>
        public static event Action CurrentThemeChanged;

        public static int CurrentTheme
        {
            get { return currentTheme; }
            set
            {
                if (currentTheme != value)
                {
                    currentTheme = value;
                    CurrentThemeChanged?.Invoke();
                }
            }
        }

        public static readonly DependencyProperty ThemePropery = DependencyProperty.RegisterAttached("Theme", typeof(int), typeof(ThemeColorControlManager), new PropertyMetadata(0, Repaint));

        public static readonly DependencyProperty StateProperty = DependencyProperty.RegisterAttached("State", typeof(string), typeof(ThemeColorControlManager), new PropertyMetadata(null, Repaint));

        private static readonly DependencyProperty ThemeColorDicProperty = DependencyProperty.RegisterAttached("ThemeColorDic", typeof(Dictionary<int, Dictionary<string, Brush>>), typeof(ThemeColorControlManager), new PropertyMetadata(null, Repaint));

        public static int GetTheme(DependencyObject obj)
        {
            return (int)obj.GetValue(ThemePropery);
        }

        public static void SetTheme(DependencyObject obj, int value)
        {
            obj.SetValue(ThemePropery, value);
        }

        public static string GetState(DependencyObject obj)
        {
            return (string)obj.GetValue(StateProperty);
        }

        public static void SetState(DependencyObject obj, string value)
        {
            obj.SetValue(StateProperty, value);
        }

        public static void SetThemeColorDic(DependencyObject obj, Dictionary<int, Dictionary<string, Brush>> value)
        {
            obj.SetValue(ThemeColorDicProperty, value);
        }

        private static void Repaint(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var table = (Dictionary<int, Dictionary<string, Brush>>)d.GetValue(ThemeColorDicProperty);
            string state = GetState(d);
            if (table == null || state == null
                || !table.TryGetValue(GetTheme(d), out Dictionary<string, Brush> brushes)
                || !brushes.TryGetValue(state, out Brush brush))
            {
                return;
            }

            if (d is Control control)
            {
                control.Foreground = brush;
            }
            else if (d is Shape shape)
            {
                shape.Fill = brush;
            }
        }
    }
}
