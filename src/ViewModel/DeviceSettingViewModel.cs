/*
 * Drives a device settings dialog whose pages are view models held in a Prism region. The
 * constructor puts a NormalSettingViewModel into that region first. Later pages are
 * OptionalJoystickSettingViewModel instances, which QuerySettingInfo adds or removes on each
 * controller poll to match the joysticks the controller reports. Apply, OK and Cancel each publish
 * an OptionSetEvent, and Apply and OK first collect edits from every page into a GenerateSetting
 * and a list of joystick models. The code relies on the normal page staying at index 0 of the
 * region's views, and Destroy must run to detach the poll and language handlers.
 */
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Navigation;
using Prism.Regions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Thorlabs.MCM301.Plugin.Localization;
using Thorlabs.MCM301.Plugin.Model;
using Thorlabs.MCM301.Shared.CustomEnum;
using Thorlabs.MCM301.Shared.Event;
using Thorlabs.MCM301.Shared.Localization;
using Thorlabs.MCM301.Shared.ObjectModel;
using Unit = Thorlabs.MCM301.Shared.ObjectModel.Units;

namespace Thorlabs.MCM301.Plugin.ViewModel
{
    internal class DeviceSettingViewModel : BindableBase, IDisposable,IDestructible
    {
        private IEventAggregator eventAggregator;
        private IRegionManager regionManager;
        /// <summary>
        /// Copied from the controller once at construction and sent with every published event to
        /// identify the device.
        /// </summary>
        private string serialNumber;
        /// <summary>
        /// Names the region in regionManager that holds the setting pages; the region is looked up
        /// by this name on every access rather than cached.
        /// </summary>
        private string regionName;
        private Controller controller;

        /// <summary>
        /// Seeded from controller.NeedToSaveEEPROM; its current value travels in every
        /// OptionSetEventInfo, Cancel's included.
        /// </summary>
        private bool persist;
        public bool Persist
        {
            get=>persist;
            set
            {
                // Only a real change is pushed on, and it reaches every slot row through
                // SetPersist; the cast assumes the first view is the normal page, which the
                // constructor adds before any joystick page.
                if(SetProperty(ref persist, value))
                    (regionManager.Regions[regionName].Views.First() as NormalSettingViewModel).SetPersist(persist);
            }
        }

        public ICommand ApplyCommand { get; }
        public ICommand OkCommand { get; }
        public ICommand CancelCommand { get; }
        
        /// <summary>
        /// regionName must name a region already registered with regionManager, because the indexer
        /// is used directly and a page is added to it immediately.
        /// </summary>
        public DeviceSettingViewModel(Controller controller , IEventAggregator eventAggregator, IRegionManager regionManager, string regionName)
        {
            this.eventAggregator = eventAggregator;
            this.regionManager = regionManager;
            this.regionName = regionName;
            serialNumber = controller.SerialNumber;
            this.controller = controller;
            persist = controller.NeedToSaveEEPROM;
            ApplyCommand = new DelegateCommand(ApplyCommandExecute);
            OkCommand = new DelegateCommand(OkCommandExecute);
            CancelCommand = new DelegateCommand(CancelCommandExecute);

            // Unit indices are set before the page enters the region so its choices start on the
            // controller's units; for example Degree becomes RotationUnitSelectIndex 1.
            var normalSettingViewModel = new NormalSettingViewModel(controller);
            normalSettingViewModel.LinearUnitSelectIndex = GetSelectIndex(controller.LinearUnit);
            normalSettingViewModel.RotationUnitSelectIndex = GetSelectIndex(controller.RotationUnit);
            normalSettingViewModel.SetPersist(persist);
            regionManager.Regions[regionName].Add(normalSettingViewModel);
            // From here on each controller poll calls QuerySettingInfo until Destroy removes this
            // subscription.
            controller.PollingExecute += QuerySettingInfo;
            PluginLocalizationService.LanguageChangedEvent += PluginLocalizationService_LanguageChangedEvent;
        }

        /// <summary>
        /// Asks every page in the region, normal or joystick, to refresh its localized text.
        /// </summary>
        private void PluginLocalizationService_LanguageChangedEvent(object sender, LanguageChangedEventArgs e)
        {
            foreach (var view in regionManager.Regions[regionName].Views.OfType<SettingViewModel>())
            {
                view.LanguageChanged();
            }
        }
        /// <summary>
        /// Refreshes the dialog on each poll: it copies live slot status into the normal page's
        /// rows, then reconciles the joystick pages with the joysticks the controller reports and
        /// relabels their slot choices with current slot names.
        /// </summary>
        private void QuerySettingInfo()
        {
            // If the region is no longer registered, the method stops without touching any page.
            if (!regionManager.Regions.ContainsRegionWithName(regionName))
            {
                return;
            }
            var region = regionManager.Regions[regionName];
            // A snapshot list is taken because pages are removed from and added to the region
            // below while indices into this list are still in use.
            var settingViews = region.Views.ToList();
            NormalSettingViewModel normalSettingViewModel;
            if (settingViews.Count==0 || (normalSettingViewModel=settingViews.FirstOrDefault() as NormalSettingViewModel)==null)
            {
                return;
            }
            var slots = normalSettingViewModel.Slots;
            foreach (var slot in controller.Slots)
            {
                // Rows are matched by SlotId rather than by position, so the order of
                // controller.Slots does not matter.
                var slotView=slots.First(x => x.SlotId == slot.SlotID);
                slotView.DeviceConnected = slot.DeviceStatus;
                slotView.EncoderCount = slot.EncoderCount;
                slotView.CurrentPosition = slot.CurrentPosition;
                slotView.CurrentUnit = slot.CurrentUnit;
            }
            var adapterList=new List<Model.Joystick>();
            // Joystick pages are reconciled only when the query succeeds; on failure the existing
            // pages stay as they are.
            if (controller.QueryJoystick(0, adapterList))
            {
                // Iterates backwards so RemoveAt does not shift entries that have not been visited
                // yet.
                for (int i = adapterList.Count - 1; i >= 0; i--)
                {
                    if (adapterList[i].JoystickTypes==Model.JoystickTypes.UnknownJoystick)
                    {
                        adapterList.RemoveAt(i);
                    }
                }
                if (adapterList.Count == 0)
                {
                    // With no known joystick left, every page after index 0 is removed, leaving
                    // only the normal page.
                    for (int i = settingViews.Count - 1; i >= 1; i--)
                    {
                        // Region changes go through the application dispatcher, and Invoke waits
                        // for each one, so the captured i still holds the intended index when the
                        // lambda runs.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            region.Remove(settingViews[i]);
                        });
                    }
                }
                else
                {
                    for (int i = settingViews.Count - 1; i >= 1; i--)
                    {
                        var optionalJoystickViewModel = settingViews[i] as OptionalJoystickSettingViewModel;
                        // A page is kept only if a reported joystick matches it on all four of
                        // product id, vendor id, port and type.
                        var joystick = adapterList.FirstOrDefault(item => item.ProductId == optionalJoystickViewModel.ProductId && item.VendorId == optionalJoystickViewModel.VendorId && item.Port == optionalJoystickViewModel.Port && item.JoystickTypes == optionalJoystickViewModel.JoystickTypes);
                        if (joystick == null)
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                region.Remove(optionalJoystickViewModel);
                            });
                            continue;
                        }
                        // Removing the match leaves in adapterList only joysticks that have no
                        // page yet; for example, reported A and B with an existing page for A
                        // leaves just B to be added below.
                        adapterList.Remove(joystick);
                    }
                    // Each remaining joystick gets a new page appended after the existing ones.
                    adapterList.ForEach(info =>
                    {
                        OptionalJoystickSettingViewModel optionalJoystickViewModel = new OptionalJoystickSettingViewModel(info);
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            region.Add(optionalJoystickViewModel);
                        });
                    });
                }
                // Runs after the adds, so new pages also get slot names; controller.Slots must
                // hold at least three slots, one for each of the three slot choices a control
                // offers.
                foreach (var view in region.Views)
                {
                    if (view is OptionalJoystickSettingViewModel optionalJoystickViewModel)
                    {
                        foreach (var subjoystick in optionalJoystickViewModel.EffectiveJoysticks)
                        {
                            subjoystick.SetSlotName(controller.Slots[0].SlotName, controller.Slots[1].SlotName, controller.Slots[2].SlotName);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Cancel asks for the window to close without collecting anything, so the event carries
        /// null settings and null adapters.
        /// </summary>
        private void CancelCommandExecute()
        {
            eventAggregator.GetEvent<OptionSetEvent>().Publish(GenerateOptionSetEventInfo(true,false));
        }

        /// <summary>
        /// OK collects all settings and asks for the window to close.
        /// </summary>
        private void OkCommandExecute()
        {
            eventAggregator.GetEvent<OptionSetEvent>().Publish(GenerateOptionSetEventInfo());
        }

        /// <summary>
        /// Apply collects all settings but keeps the window open.
        /// </summary>
        private void ApplyCommandExecute()
        {
            eventAggregator.GetEvent<OptionSetEvent>().Publish(GenerateOptionSetEventInfo(false));
        }

        /// <summary>
        /// Page values are read only when needApplySet is true; otherwise settingValue and adapters
        /// stay null. The commands map to (close, apply) as Cancel (true, false), OK (true, true)
        /// and Apply (false, true).
        /// </summary>
        private OptionSetEventInfo GenerateOptionSetEventInfo(bool needCloseWindow =true,bool needApplySet=true)
        {
            GenerateSetting settingValue = null;
            List<Object> adapters = null;
            if (needApplySet)
            {
                settingValue = new GenerateSetting();
                adapters = new List<object>();
                // ToList copies the views so the loop walks a fixed set of pages.
                foreach (var view in regionManager.Regions[regionName].Views.ToList())
                {
                    if (view is NormalSettingViewModel normalSettingViewModel)
                    {
                        settingValue.DimValue = normalSettingViewModel.Dim;
                        // Select indices are turned back into units, and an index outside a list
                        // falls back to Inch or Arcminute.
                        settingValue.LinearUnit = GetLinearUnit(normalSettingViewModel.LinearUnitSelectIndex);
                        settingValue.RotationUnit = GetRotationUnit(normalSettingViewModel.RotationUnitSelectIndex);
                        foreach (var item in normalSettingViewModel.Slots)
                        {
                            // Every per-slot entry is keyed by SlotId, and a slot counts as
                            // effective only when its row shows ControlDeviceStatus.Attach.
                            settingValue.EffectiveSet.Add(item.SlotId, item.DeviceConnected == ControlDeviceStatus.Attach);
                            settingValue.SlotsNameDic.Add(item.SlotId, item.CustomName);
                            settingValue.SetSoftwareLimitDic.Add(item.SlotId, item.IsSetSoftLimit);
                            settingValue.EncoderCountDic.Add(item.SlotId, item.EncoderCount);
                            // Null limits are passed on as null, which is the state that clearing
                            // IsSetSoftLimit produces.
                            settingValue.SoftwareLimitDataDic.Add(item.SlotId, new ValueTuple<int?, int?>(item.CurrentSoftwareCWLimit, item.CurrentSoftwareCCWLimit));
                        }
                    }
                    else if (view is OptionalJoystickSettingViewModel optionalJoystickViewModel)
                    {
                        // RefreshValue runs first so the Joystick model carries the page's edits
                        // before it is added.
                        optionalJoystickViewModel.RefreshValue();
                        adapters.Add(optionalJoystickViewModel.Joystick);
                    }
                }
            }
            return new OptionSetEventInfo(serialNumber, needCloseWindow, needApplySet, persist, settingValue, adapters);
        }

        public void Dispose()
        {
            Destroy();
        }

        /// <summary>
        /// Detaches both handlers. Without this, the controller's PollingExecute event keeps
        /// calling QuerySettingInfo on this instance, and the static language event keeps a
        /// reference to it.
        /// </summary>
        public void Destroy()
        {
            controller.PollingExecute -= QuerySettingInfo;
            PluginLocalizationService.LanguageChangedEvent -= PluginLocalizationService_LanguageChangedEvent;
        }
        /// <summary>
        /// Maps a unit to its position in either the linear list (Millimeter 0 to Inch 5) or the
        /// rotation list (Radian 0 to Arcminute 2), so indices overlap between the two lists; any
        /// other unit gives 0.
        /// </summary>
        private int GetSelectIndex(Unit units)
        {
            switch (units)
            {
                case Unit.Millimeter:
                    return 0;
                case Unit.Centimetre:
                    return 1;
                case Unit.Meter:
                    return 2;
                case Unit.Micrometer:
                    return 3;
                case Unit.Microinch:
                    return 4;
                case Unit.Inch:
                    return 5;
                case Unit.Radian:
                    return 0;
                case Unit.Degree:
                    return 1;
                case Unit.Arcminute:
                    return 2;
            }
            return 0;
        }
        /// <summary>
        /// Inverse of the linear part of GetSelectIndex; for example index 3 gives Micrometer, and
        /// any index outside 0 to 5 gives Inch.
        /// </summary>
        private Unit GetLinearUnit(int index)
        {
            switch (index)
            {
                case 0:
                    return Unit.Millimeter;
                case 1:
                    return Unit.Centimetre;
                case 2:
                    return Unit.Meter;
                case 3:
                    return Unit.Micrometer;
                case 4:
                    return Unit.Microinch;
                case 5:
                    return Unit.Inch;
            }
            return Unit.Inch;
        }
        /// <summary>
        /// Inverse of the rotation part of GetSelectIndex; any index outside 0 to 2 gives
        /// Arcminute.
        /// </summary>
        private Unit GetRotationUnit(int index)
        {
            switch (index)
            {
                case 0:
                    return Unit.Radian;
                case 1:
                    return Unit.Degree;
                case 2:
                    return Unit.Arcminute;
            }
            return Unit.Arcminute;
        }
    }
}
