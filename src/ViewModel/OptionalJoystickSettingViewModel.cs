/*
 * Builds one settings page for a joystick reported by the controller. Each key of the joystick's
 * PackInputControlsDic becomes a row that edits reverse, speed and a destination chosen from three
 * slot entries plus a localized None entry. RefreshValue writes those edits back into the key
 * control and every control packed with it, encoding the chosen slot as a bit. For MCMJ1 joysticks
 * it also writes separate slow and fast speeds. DeviceSettingViewModel matches a page to its
 * joystick by vendor id, product id, port and type.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Text;
using Prism.Mvvm;
using Thorlabs.MCM301.Plugin.Localization;
using Thorlabs.MCM301.Plugin.Model;

namespace Thorlabs.MCM301.Plugin.ViewModel
{
    internal class OptionalJoystickSettingViewModel : SettingViewModel
    {
        /// <summary>
        /// One row per packed input control; the constructor fills its Slots list with four entries
        /// in a fixed order: ids 4, 5 and 6, then 0 for None.
        /// </summary>
        internal class JoyStickControlSettingViewModel:BindableBase
        {
            /// <summary>
            /// A selectable destination, where SlotID 0 means no slot; SlotName starts empty until
            /// SetSlotName or localization fills it.
            /// </summary>
            internal class SlotInfo:BindableBase
            {
                private int slotId;
                private string slotName;

                public int SlotID => slotId;
                public string SlotName { get => slotName; set => SetProperty(ref slotName, value); }
                public SlotInfo(int slotId)
                {
                    this.slotId = slotId;
                    slotName = String.Empty;
                }
            }

            private byte reversed;
            private string showName;
            private byte speed;
            private SlotInfo destinationSlot;

            public JoystickInputControl JoystickInputControl { get; }
            public byte Reversed { get => reversed; set => SetProperty(ref reversed , value); }
            public string ShowName { get => showName; set => SetProperty(ref showName, value); }
            public byte Speed { get => speed; set => SetProperty(ref speed, value); }
            public ObservableCollection<SlotInfo> Slots { get; }
            public SlotInfo DestinationSlot { get => destinationSlot; set => SetProperty(ref destinationSlot, value); }

            public JoyStickControlSettingViewModel(JoystickInputControl joystickInputControl)
            {
                Slots = new ObservableCollection<SlotInfo>();
                showName = String.Empty;
                JoystickInputControl = joystickInputControl;
            }
            /// <summary>
            /// Labels the first three entries with the controller's slot names and a 1-based
            /// suffix; for example Stage A becomes Stage A (slot 1) on the entry with id 4.
            /// </summary>
            public void SetSlotName(string slot1Name, string slot2Name, string slot3Name)
            {
                Slots[0].SlotName = $"{slot1Name} (slot 1)";
                Slots[1].SlotName = $"{slot2Name} (slot 2)";
                Slots[2].SlotName = $"{slot3Name} (slot 3)";
            }
        }

        private Joystick joystick;
        private byte slow_speed;
        private byte fast_speed;
        public byte SlowSpeed
        {
            get => slow_speed;
            set
            {
                if (SetProperty(ref slow_speed, value))
                    RaisePropertyChanged(nameof(FastSlowSpeedError));
            }
        }
        public byte FastSpeed
        {
            get => fast_speed;
            set
            {
                if (SetProperty(ref fast_speed, value))
                    RaisePropertyChanged(nameof(FastSlowSpeedError));
            }
        }
        /// <summary>
        /// True when the slow speed exceeds the fast one, for example slow 5 and fast 3;
        /// RefreshValue then skips writing the MCMJ1 speeds.
        /// </summary>
        public bool FastSlowSpeedError => slow_speed > fast_speed;
        /// <summary>
        /// Identity values read straight from the Joystick model, used by DeviceSettingViewModel to
        /// match pages to reported joysticks.
        /// </summary>
        public ushort VendorId => joystick.VendorId;
        public ushort ProductId => joystick.ProductId;
        public byte Port => joystick.Port;
        public JoystickTypes JoystickTypes=>joystick.JoystickTypes;
        public Joystick Joystick => joystick;
        public List<JoyStickControlSettingViewModel> EffectiveJoysticks { get; }
        /// <summary>
        /// The page title is the joystick type's enum name, shown at SetLevelEnums.Normal.
        /// </summary>
        public OptionalJoystickSettingViewModel(Joystick joystick):base($"{joystick.JoystickTypes}", SetLevelEnums.Normal)
        {
            this.joystick = joystick;
            EffectiveJoysticks = new List<JoyStickControlSettingViewModel>();

            // i counts rows so each gets its own label. MCMK3 rows are numbered from 1 and MCMJ1
            // rows take letters from X onward, so the second MCMJ1 row is labelled Y Axis , Y
            // Button. Other types get an empty label.
            int i = 0;
            foreach (var item in joystick.PackInputControlsDic)
            {
                JoyStickControlSettingViewModel joyStick = new JoyStickControlSettingViewModel(item.Key);
                var sb = new StringBuilder();
                if (JoystickTypes == JoystickTypes.MCMK3)
                {
                    sb.Append(GetShowName(JoystickTypes, (i + 1).ToString()));
                }
                else if (JoystickTypes == JoystickTypes.MCMJ1)
                {
                    sb.Append(GetShowName(JoystickTypes, Encoding.UTF8.GetString(new byte[] { (byte)('X' + i) })));
                }
                joyStick.ShowName = sb.ToString();
                // Slot ids 4 to 6 are bit positions that RefreshValue shifts into a mask.
                for (int j = 0; j < 3; j++)
                {
                    joyStick.Slots.Add(new JoyStickControlSettingViewModel.SlotInfo(4+j));
                }
                joyStick.Slots.Add(new JoyStickControlSettingViewModel.SlotInfo(0) { SlotName = PluginLocalizationService.GetInstance().GetLocalizationString<PluginLocalziationKey>(PluginLocalziationKey.None) });
                joyStick.Reversed = item.Key.Reverse;
                joyStick.Speed = item.Key.Speed;
                // Bits 16, 32 and 64 select the three slot entries and are tested lowest first, so
                // a value with several bits set picks the lowest; for example 48 selects Slots[0].
                // With none of these bits set, None is chosen.
                if ((item.Key.DestinationSlot & 16) == 16)
                {
                    joyStick.DestinationSlot = joyStick.Slots[0];
                }
                else if ((item.Key.DestinationSlot & 32) == 32)
                {
                    joyStick.DestinationSlot = joyStick.Slots[1];
                }
                else if ((item.Key.DestinationSlot & 64) == 64)
                {
                    joyStick.DestinationSlot = joyStick.Slots[2];
                }
                else
                {
                    joyStick.DestinationSlot = joyStick.Slots[3];
                }
                EffectiveJoysticks.Add(joyStick);
                i++;
            }

            // MCMJ1 speeds come from fixed positions: slow from input control 0 and fast from
            // input control 4, each read only when that entry exists and is not null, otherwise
            // left at 0.
            if (JoystickTypes == JoystickTypes.MCMJ1)
            {
                if (joystick.JoystickInputControls.Length!=0 && joystick.JoystickInputControls[0]!=null)
                {
                    slow_speed=joystick.JoystickInputControls[0].Speed;
                }
                if (joystick.JoystickInputControls.Length > 4 && joystick.JoystickInputControls[4] != null)
                {
                    fast_speed=joystick.JoystickInputControls[4].Speed;
                }
            }
        }
        /// <summary>
        /// Only the None entry is re-localized here; slot-based names are refreshed by the next
        /// poll.
        /// </summary>
        public override void LanguageChanged()
        {
            base.LanguageChanged();
            foreach (var subjoystick in EffectiveJoysticks)
            {
                subjoystick.Slots[3].SlotName = PluginLocalizationService.GetInstance().GetLocalizationString<PluginLocalziationKey>(PluginLocalziationKey.None);
            }
        }
        /// <summary>
        /// Writes the page's edits into the Joystick model; DeviceSettingViewModel calls it before
        /// sending the model with Apply or OK.
        /// </summary>
        public void RefreshValue()
        {
            foreach (var subjoystick in EffectiveJoysticks)
            {
                subjoystick.JoystickInputControl.Reverse = subjoystick.Reversed;
                subjoystick.JoystickInputControl.Speed = subjoystick.Speed;
                // No choice or None gives 0; otherwise the SlotID becomes a single bit, so 4, 5
                // and 6 give 16, 32 and 64, the same bits the constructor decodes.
                if (subjoystick.DestinationSlot == null||subjoystick.DestinationSlot.SlotID==0)
                {
                    subjoystick.JoystickInputControl.DestinationSlot = 0;
                }
                else
                {
                    byte destinationSlotValue=1;
                    for (int j = 0; j < subjoystick.DestinationSlot.SlotID; j++)
                    {
                        destinationSlotValue <<= 1;
                    }
                    subjoystick.JoystickInputControl.DestinationSlot = destinationSlotValue;
                }
                // Every control packed under this key follows it: inputs take its reverse and
                // destination, and outputs take the destination as their source slot; speed is not
                // copied to them.
                foreach (var control in joystick.PackInputControlsDic[subjoystick.JoystickInputControl])
                {
                    JoystickInputControl inputControl = control as JoystickInputControl;
                    if (inputControl != null)
                    {
                        inputControl.Reverse = subjoystick.JoystickInputControl.Reverse;
                        inputControl.DestinationSlot = subjoystick.JoystickInputControl.DestinationSlot;
                        continue;
                    }
                    JoystickOutputControl outputControl = control as JoystickOutputControl;
                    if (outputControl != null)
                    {
                        outputControl.SourceSlot = subjoystick.JoystickInputControl.DestinationSlot;
                    }
                }
            }

            // When slow exceeds fast, no MCMJ1 speed is written and the model keeps its previous
            // speeds; otherwise slow goes to input controls 0 and 1 and fast to input control 4.
            if (JoystickTypes == JoystickTypes.MCMJ1 && !FastSlowSpeedError)
            {
                if (joystick.JoystickInputControls.Length != 0 && joystick.JoystickInputControls[0] != null)
                {
                    joystick.JoystickInputControls[0].Speed = slow_speed;
                }
                if (joystick.JoystickInputControls.Length > 1 && joystick.JoystickInputControls[1] != null)
                {
                    joystick.JoystickInputControls[1].Speed = slow_speed;
                }
                if (joystick.JoystickInputControls.Length > 4 && joystick.JoystickInputControls[4] != null)
                {
                    joystick.JoystickInputControls[4].Speed = fast_speed;
                }
            }
        }

        /// <summary>
        /// Builds a row label from the type and a number or letter; any type other than MCMK3 and
        /// MCMJ1 gives an empty string.
        /// </summary>
        public static string GetShowName(JoystickTypes joystickTypes , string param)
        {
            switch (joystickTypes)
            {
                case JoystickTypes.MCMK3:
                    return $"Knob {param} , Button {param}";
                case JoystickTypes.MCMJ1:
                    return $"{param} Axis , {param} Button";
            }
            return string.Empty;
        }
     }
}
