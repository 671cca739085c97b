/*
 * Binds a Prism region to a ControlDevicePanel. Each DeviceDetail added to the region's Views gets
 * a new Controller and the plugin's main view. That view is tagged with the device serial number
 * and added to the panel. When a DeviceDetail leaves the region, the child carrying its serial
 * number is removed, and both the view and its Controller are destroyed if they implement
 * IDestructible.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using Prism.Navigation;
using Prism.Regions;
using Thorlabs.MCM301.Shared.Common;

namespace Thorlabs.MCM301.Plugin.Model
{
    public class ControlDevicePanelRegionAdapter : RegionAdapterBase<ControlDevicePanel>
    {
        public ControlDevicePanelRegionAdapter(IRegionBehaviorFactory regionBehaviorFactory) : base(regionBehaviorFactory)
        {
        }

        protected override void Adapt(IRegion region, ControlDevicePanel regionTarget)
        {
            // Only Add and Remove are handled. Other collection actions leave the panel unchanged,
            // and items that are not DeviceDetail are ignored.
            region.Views.CollectionChanged +=
                (i, e) =>
                {
                    if (e.Action == NotifyCollectionChangedAction.Add)
                    {
                        foreach (var item in e.NewItems)
                        {
                            if (item is DeviceDetail device)
                            {
                                // A new Controller is made for each added device. Its constructor
                                // talks to the device and starts the polling loop.
                                var controller = new Controller(device);
                                FrameworkElement view = (FrameworkElement) device.Plugin.GetPluginUI().GetMainView();
                                view.DataContext = controller;
                                // The Remove branch finds this view again by matching this serial
                                // number in Tag.
                                view.Tag = device.SerialNumber;
                                regionTarget.Children.Add(view);
                            }
                        }
                    }
                    else if (e.Action == NotifyCollectionChangedAction.Remove)
                    {
                        // Matches are gathered first and removed afterwards, so Children is not
                        // changed while it is being enumerated.
                        List<FrameworkElement> removeList = new List<FrameworkElement>();

                        foreach (var item in e.OldItems)
                        {
                            foreach (var child in regionTarget.Children)
                            {
                                if (child is FrameworkElement childFrameworkElement)
                                {
                                    var tag = childFrameworkElement.Tag as string;
                                    if (tag != null)
                                    {
                                        if (item is DeviceDetail device && tag == device.SerialNumber)
                                        {
                                            removeList.Add(childFrameworkElement);
                                            // For each removed device, only the first child with a
                                            // matching tag is taken.
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        removeList.ForEach(s =>
                        {
                            regionTarget.Children.Remove(s);
                            if (s is IDestructible destructible)
                            {
                                destructible.Destroy();
                            }

                            // The Controller set as DataContext above is IDestructible, so its
                            // event subscriptions are released here.
                            if (s.DataContext is IDestructible dataContextDestructible)
                            {
                                dataContextDestructible.Destroy();
                            }
 
                        });
                    }
                };
        }

        /// <summary>
        /// AllActiveRegion keeps every added view active at the same time.
        /// </summary>
        protected override IRegion CreateRegion() => new AllActiveRegion();
    }
}
