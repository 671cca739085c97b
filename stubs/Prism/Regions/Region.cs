// Stand-in for the Prism library, written from this project's callers.
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace Prism.Regions
{
    /// <summary>
    /// A named place that holds views; its adapter turns view changes into UI changes.
    /// </summary>
    public interface IRegion
    {
        string Name { get; set; }

        IViewsCollection Views { get; }

        void Add(object view);

        void Add(object view, string viewName);

        void Remove(object view);

        void RemoveAll();

        /// <summary>
        /// The view added under this name, or null.
        /// </summary>
        object GetView(string viewName);
    }

    /// <summary>
    /// The views of a region, in the order added; adapters listen to CollectionChanged.
    /// </summary>
    public interface IViewsCollection : IEnumerable<object>, INotifyCollectionChanged
    {
    }

    /// <summary>
    /// Raises Add with NewItems and Remove with OldItems, one view per event.
    /// </summary>
    internal class ViewsCollection : IViewsCollection
    {
        private readonly List<object> views = new List<object>();

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public void Add(object view)
        {
            views.Add(view);
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, view, views.Count - 1));
        }

        public void Remove(object view)
        {
            int index = views.IndexOf(view);
            if (index < 0)
            {
                return;
            }
            views.RemoveAt(index);
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, view, index));
        }

        public IEnumerator<object> GetEnumerator() => views.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Region : IRegion
    {
        private readonly ViewsCollection views = new ViewsCollection();
        private readonly Dictionary<string, object> namedViews = new Dictionary<string, object>();

        public string Name { get; set; }

        public IViewsCollection Views => views;

        public void Add(object view)
        {
            Add(view, null);
        }

        /// <summary>
        /// Adds the view; a name already in use throws.
        /// </summary>
        public void Add(object view, string viewName)
        {
            if (viewName != null)
            {
                namedViews.Add(viewName, view);
            }
            views.Add(view);
        }

        public void Remove(object view)
        {
            foreach (var pair in namedViews)
            {
                if (Equals(pair.Value, view))
                {
                    namedViews.Remove(pair.Key);
                    break;
                }
            }
            views.Remove(view);
        }

        public void RemoveAll()
        {
            foreach (var view in new List<object>(views))
            {
                Remove(view);
            }
        }

        public object GetView(string viewName)
        {
            return namedViews.TryGetValue(viewName, out object view) ? view : null;
        }
    }

    /// <summary>
    /// A region whose views are all shown at once.
    /// </summary>
    public class AllActiveRegion : Region
    {
    }

    /// <summary>
    /// A region that shows one view at a time.
    /// </summary>
    public class SingleActiveRegion : Region
    {
    }
}
