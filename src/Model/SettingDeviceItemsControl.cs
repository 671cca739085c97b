/*
 * Connects a Prism region to a Telerik tab control so that each item added to the region's Views
 * becomes a tab. On Add, each new item goes into a RadTabItem whose Tag keeps the item, whose
 * Header is the view model and whose Content is a view chosen by the view-model type, with the
 * item as its DataContext. On Remove, tabs whose Tag is a removed item are collected first, then
 * taken off the control and destroyed. The region made for the control is a SingleActiveRegion.
 */
using Prism.Navigation;
using Prism.Regions;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows;
using Telerik.Windows.Controls;
using Thorlabs.MCM301.Plugin.View;
using Thorlabs.MCM301.Plugin.ViewModel;

namespace Thorlabs.MCM301.Plugin.Model
{
    /// <summary>
    /// 多个MCM的设置Tabcontrol
    /// </summary>
    public class SettingDeviceItemsControl : RadTabControl
    {
    }

    /// <summary>
    /// SettingDeviceItemsControl的Region的适配器类
    /// </summary>
    public class SettingDeviceItemsControlRegionAdapter : RegionAdapterBase<SettingDeviceItemsControl>
    {
        /// <summary>
        /// The factory is handed to the base class, which uses it to attach the region behaviors.
        /// </summary>
        public SettingDeviceItemsControlRegionAdapter(IRegionBehaviorFactory regionBehaviorFactory) : base(regionBehaviorFactory)
        {
        }

        protected override void Adapt(IRegion region, SettingDeviceItemsControl regionTarget)
        {
            // Only Add and Remove are handled; a Reset, Replace or Move leaves the tabs as they
            // are.
            region.Views.CollectionChanged += (i, e) =>
            {
                //添加VMV
                if (e.Action == NotifyCollectionChangedAction.Add)
                {
                    //可以添加多个新的MCMView
                    foreach (var newMCMVMObj in e.NewItems)
                    {
                        // Tag holds the very reference that Remove later compares against.
                        RadTabItem radTabItem = new()
                        {
                            Tag = newMCMVMObj
                        };
                        //绑定ViewModel,对象
                        if (newMCMVMObj is NormalSettingViewModel normalSettingVM)
                        {
                            // The header is the view model itself, so what it shows depends on the
                            // header template or on the view model's ToString.
                            radTabItem.Header = normalSettingVM; //绑定VM
                            radTabItem.Content = new DeviceSettingNormalView()
                            {
                                DataContext = newMCMVMObj //绑定ViewModel
                            };
                        }
                        else if (newMCMVMObj is OptionalJoystickSettingViewModel optionalJoystickSettingVM)
                        {
                            radTabItem.Header = optionalJoystickSettingVM; //绑定VM
                            radTabItem.Content = new DevceSettingOptionalView()
                            {
                                DataContext = newMCMVMObj //绑定ViewModel
                            };
                        }
                        // An item of neither view-model type still gets a tab, with Tag set but no
                        // header or content.
                        _ = regionTarget.Items.Add(radTabItem);
                    }
                }
                //删除VMV
                else if (e.Action == NotifyCollectionChangedAction.Remove)
                {
                    //存储View
                    List<FrameworkElement> willDeleteFrameworkElements = new();
                    //遍历待删除VM
                    foreach (var oldMCMVMObj in e.OldItems)
                    {
                        //遍历UI控件
                        foreach (var deleteView in regionTarget.Items)
                        {
                            // Tabs are matched when their Tag is the same reference as the removed
                            // item. Matches are only collected here, so Items is not changed while
                            // it is being enumerated.
                            if (deleteView is RadTabItem uiView)
                            {
                                //如果Tag匹配（VM匹配）
                                if (uiView.Tag == oldMCMVMObj)
                                {
                                    //加入删除队列
                                    willDeleteFrameworkElements.Add(uiView);
                                }
                            }
                        }
                    }
                    //执行删除操作
                    willDeleteFrameworkElements.ForEach(vmv =>
                    {
                        // After the tab leaves the control, the tab, its DataContext and the item
                        // in its Tag are each destroyed if they implement IDestructible.
                        regionTarget.Items.Remove(vmv);
                        if (vmv is IDestructible vmvDestructible)
                        {
                            vmvDestructible.Destroy();
                        }
                        if (vmv.DataContext is IDestructible vmvVMDestructible)
                        {
                            vmvVMDestructible.Destroy();
                        }
                        if (vmv.Tag is IDestructible vmTag)
                        {
                            vmTag.Destroy();
                        }
                    });
                }
            };
        }

        protected override IRegion CreateRegion()
        {
            // A SingleActiveRegion keeps at most one view active at a time.
            return new SingleActiveRegion();
        }
    }
}
