/*
 * Holds the editable general settings of a controller: the Dim value, the linear and rotation unit
 * choices as list indices, and one SlotSettingViewModel row per controller slot. Each row is
 * seeded from its Slot and keeps edits locally until DeviceSettingViewModel reads them back. Soft
 * limits are stored as encoder counts and converted through the Slot only for display. SetPersist
 * pushes one flag to every row.
 */
using System;
using System.Collections.ObjectModel;
using System.Text;
using Prism.Mvvm;
using Thorlabs.MCM301.Plugin.Model;
using Thorlabs.MCM301.Shared.CustomEnum;
using Thorlabs.MCM301.Shared.ObjectModel;
using Unit = Thorlabs.MCM301.Shared.ObjectModel.Units;

namespace Thorlabs.MCM301.Plugin.ViewModel
{
    internal class NormalSettingViewModel : SettingViewModel
    {
        /// <summary>
        /// One row per Slot; SlotId and Title are fixed at construction, while connection, encoder
        /// count, position and unit are overwritten by DeviceSettingViewModel on every poll.
        /// </summary>
        internal class SlotSettingViewModel:BindableBase
        {
            private Slot slot;

            private bool enable;
            public bool Enable { get => enable; set => SetProperty(ref enable, value); }
            private byte _slotId;
            public byte SlotId => _slotId;
            private bool persist;

            /// <summary>
            /// Plain property without change notification, written through
            /// NormalSettingViewModel.SetPersist.
            /// </summary>
            public bool Persist { get => persist; set => persist = value; }
            public string Title { get; }
            private string customName;
            public string CustomName
            {
                get => customName;
                set
                {
                    // Encoding.ASCII yields one byte per UTF-16 char, so this caps the name at 16
                    // chars; a 17-char value is dropped and the previous name stays, with no
                    // notification.
                    if (Encoding.ASCII.GetBytes(value).Length>16)
                    {
                        return;
                    }
                    SetProperty(ref customName, value);
                }
            }
            private bool isSetSoftLimit;
            public bool IsSetSoftLimit
            {
                get => isSetSoftLimit;
                set
                {
                    // Turning the flag off clears both limits to null, which also refreshes their
                    // Show values; turning it on leaves the limits as they are.
                    if (SetProperty(ref isSetSoftLimit, value) && isSetSoftLimit==false)
                    {
                        CurrentSoftwareCWLimit = CurrentSoftwareCCWLimit = default;
                    }
                }
            }
            private int encoderCount;
            public int EncoderCount { get => encoderCount; set => SetProperty(ref encoderCount, value); }

            private double currentPosition;
            public double CurrentPosition { get => currentPosition; set => SetProperty(ref currentPosition, value); }


            private int? currentSoftwareCWLimit;
            public int? CurrentSoftwareCWLimit
            {
                get => currentSoftwareCWLimit;
                set
                {
                    // Limits are stored as raw encoder counts and only the Show property converts
                    // them, so the Show property must be re-raised on each change.
                    if (SetProperty(ref currentSoftwareCWLimit, value))
                        RaisePropertyChanged(nameof(CurrentSoftwareCWLimitShow));
                }
            }

            private int? currentSoftwareCCWLimit;
            public int? CurrentSoftwareCCWLimit
            {
                get => currentSoftwareCCWLimit;
                set
                {
                    if (SetProperty(ref currentSoftwareCCWLimit, value))
                        RaisePropertyChanged(nameof(CurrentSoftwareCCWLimitShow));
                }
            }
            private Unit currentUnit;
            public Unit CurrentUnit
            {
                get => currentUnit;
                set
                {
                    // A unit change leaves the stored counts alone but re-raises both Show
                    // properties so bound views read them again.
                    if (SetProperty(ref currentUnit, value))
                    {
                        RaisePropertyChanged(nameof(CurrentSoftwareCWLimitShow));
                        RaisePropertyChanged(nameof(CurrentSoftwareCCWLimitShow));
                    }
                }
            }

            private ControlDeviceStatus deviceConnected;
            public ControlDeviceStatus DeviceConnected
            {
                get => deviceConnected;
                set => SetProperty(ref deviceConnected, value);
            }

            public System.Windows.Input.ICommand SetSoftCWLimitCommand { get; }
            public System.Windows.Input.ICommand SetSoftCCWLimitCommand { get; }
            /// <summary>
            /// Converts the stored count using the Slot's own EncoderTypeUnit and CurrentUnit, not
            /// this row's CurrentUnit; it returns null when no limit is set.
            /// </summary>
            public double? CurrentSoftwareCWLimitShow
            {
                get
                {
                    if (!CurrentSoftwareCWLimit.HasValue)
                        return null;
                    return slot.Converter(CurrentSoftwareCWLimit.Value, slot.EncoderTypeUnit, slot.CurrentUnit);
                }
            }
            public double? CurrentSoftwareCCWLimitShow
            {
                get
                {
                    if (!CurrentSoftwareCCWLimit.HasValue)
                        return null;
                    return slot.Converter(CurrentSoftwareCCWLimit.Value, slot.EncoderTypeUnit, slot.CurrentUnit);
                }
            }
            /// <summary>
            /// Fields are assigned directly, so construction raises no change notifications. The
            /// soft-limit flag starts on when either stored limit exists; for example CW 1200 with
            /// CCW null gives true.
            /// </summary>
            public SlotSettingViewModel(Slot slot)
            {
                Title = $"Slot {slot.SlotID} Custom Name";
                _slotId = slot.SlotID;
                // Live values start at zero and Unattach until the first poll fills them.
                encoderCount = 0;
                currentPosition = 0;
                deviceConnected = ControlDeviceStatus.Unattach;
                this.slot = slot;
                customName = slot.SlotName;
                currentUnit = slot.CurrentUnit;
                currentSoftwareCWLimit = slot.SoftwareLimitCW;
                currentSoftwareCCWLimit = slot.SoftwareLimitCCW;

                isSetSoftLimit = currentSoftwareCWLimit.HasValue||currentSoftwareCCWLimit.HasValue;

                SetSoftCWLimitCommand = new Prism.Commands.DelegateCommand(SetSoftCWLimitCommandExecute);
                SetSoftCCWLimitCommand = new Prism.Commands.DelegateCommand(SetSoftCCWLimitCommandExecute);
            }

            private void DeviceSettingViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
            {
                if (e.PropertyName == nameof(Persist))
                {
                    persist = ((DeviceSettingViewModel)sender).Persist;
                }
            }

            /// <summary>
            /// Both Set commands take the Slot model's current EncoderCount, not this row's
            /// EncoderCount property.
            /// </summary>
            private void SetSoftCCWLimitCommandExecute()
            {
                this.CurrentSoftwareCCWLimit = slot.EncoderCount;
            }

            private void SetSoftCWLimitCommandExecute()
            {
                this.CurrentSoftwareCWLimit = slot.EncoderCount;
            }
        }

        /// <summary>
        /// dim is copied from controller.Dim; the two unit indices are set by
        /// DeviceSettingViewModel after construction.
        /// </summary>
        private byte dim;
        private int linearUnitSelectIndex;
        private int rotationUnitSelectIndex;
        public byte Dim { get => dim; set => SetProperty(ref dim, value); }
        public int LinearUnitSelectIndex { get => linearUnitSelectIndex; set => SetProperty(ref linearUnitSelectIndex, value); }
        public int RotationUnitSelectIndex { get => rotationUnitSelectIndex; set => SetProperty(ref rotationUnitSelectIndex, value); }

        /// <summary>
        /// Called with the dialog's Persist value at construction and on every change of it.
        /// </summary>
        public void SetPersist(bool value)
        {
            foreach (var item in Slots)
            {
                item.Persist = value;
            }
        }

        public ObservableCollection<SlotSettingViewModel> Slots { get; set; }


        /// <summary>
        /// Titled Settings at SetLevelEnums.Invalid, with rows built in the order of
        /// controller.Slots.
        /// </summary>
        public NormalSettingViewModel(Controller controller) : base("Settings", SetLevelEnums.Invalid)
        {
            dim = controller.Dim;
            Slots = new ObservableCollection<SlotSettingViewModel>();
            foreach (var item in controller.Slots)
            {
                Slots.Add(new SlotSettingViewModel(item));
            }
        }
    }
}
