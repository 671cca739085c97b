using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;

namespace Thorlabs.MCM301.Shared.Localization
{
    /// <summary>
    /// Attached properties Path and Kind. Once both are set on an element, the element's
    /// dependency property named by Path shows Translate(Kind), and shows it anew on each
    /// Refresh. The owner of the TKey texts sets Translate and calls Refresh after a language
    /// change. The static state of this class holds no WPF types (the attached properties live
    /// in the nested class), so Translate and Refresh need no WPF while no element is
    /// registered.
    /// </summary>
    public static class LocalizationClassTemplate<TKey>
    {
        /// <summary>
        /// The elements with both properties set, held weakly.
        /// </summary>
        private static readonly List<WeakReference> targets = new List<WeakReference>();

        /// <summary>
        /// Gives the current-language text of a key. Set by the owner of the texts.
        /// </summary>
        public static Func<TKey, string> Translate { get; set; }

        public static void SetPath(DependencyObject element, string value)
        {
            element.SetValue(Properties.PathProperty, value);
        }

        public static string GetPath(DependencyObject element)
        {
            return (string)element.GetValue(Properties.PathProperty);
        }

        public static void SetKind(DependencyObject element, TKey value)
        {
            element.SetValue(Properties.KindProperty, value);
        }

        public static TKey GetKind(DependencyObject element)
        {
            return (TKey)element.GetValue(Properties.KindProperty);
        }

        /// <summary>
        /// Shows the current texts on every live element; drops the collected ones.
        /// </summary>
        public static void Refresh()
        {
            WeakReference[] live;
            lock (targets)
            {
                targets.RemoveAll(t => !t.IsAlive);
                live = targets.ToArray();
            }
            foreach (WeakReference target in live)
            {
                object element = target.Target;
                if (element != null)
                {
                    Apply(element);
                }
            }
        }

        private static void OnChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
        {
            if (element.GetValue(Properties.PathProperty) == null || element.GetValue(Properties.KindProperty) == null)
            {
                return;
            }
            lock (targets)
            {
                if (!targets.Exists(t => ReferenceEquals(t.Target, element)))
                {
                    targets.Add(new WeakReference(element));
                }
            }
            Apply(element);
        }

        /// <summary>
        /// Takes object and is never inlined, so that Refresh itself names no WPF type.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Apply(object target)
        {
            DependencyObject element = (DependencyObject)target;
            string path = (string)element.GetValue(Properties.PathProperty);
            // WPF's naming rule: the property "Content" is the public static field
            // ContentProperty of the element's type or of a base type.
            FieldInfo field = element.GetType().GetField(path + "Property", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy);
            TKey key = (TKey)element.GetValue(Properties.KindProperty);
            element.SetValue((DependencyProperty)field.GetValue(null), Translate(key));
        }

        private static class Properties
        {
            public static readonly DependencyProperty PathProperty = DependencyProperty.RegisterAttached(
                "Path", typeof(string), typeof(LocalizationClassTemplate<TKey>), new PropertyMetadata(null, OnChanged));

            // Typed object, so an unset Kind (null) differs from every key, the default one too.
            public static readonly DependencyProperty KindProperty = DependencyProperty.RegisterAttached(
                "Kind", typeof(object), typeof(LocalizationClassTemplate<TKey>), new PropertyMetadata(null, OnChanged));
        }
    }
}
