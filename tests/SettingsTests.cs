/*
 * Drives DeviceSettingViewModel and its pages, NormalSettingViewModel and
 * OptionalJoystickSettingViewModel, against a StandInController. It checks what reaches the device
 * and what OptionSetEvents are published. Tests that change stored soft limits or joystick
 * mappings snapshot or rewrite them in finally blocks. The language test resets the shared
 * localization service, so later tests see English again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Prism.Regions;
using Thorlabs.MCM301.Plugin.Localization;
using Thorlabs.MCM301.Plugin.Model;
using Thorlabs.MCM301.Plugin.ViewModel;
using Thorlabs.MCM301.Shared.CustomEnum;
using Thorlabs.MCM301.Shared.Event;
using Thorlabs.MCM301.Shared.Localization;
using Thorlabs.MCM301.Shared.ObjectModel;
using Xunit;

namespace Thorlabs.MCM301.Tests
{
    /// <summary>
    /// The dialog's view model over a SingleActiveRegion, as DeviceSettingView gives it one. Its
    /// poll handler names WPF's Application, so on this machine polling ends once it is open:
    /// the tests add joystick pages as that handler does and read the device directly.
    /// </summary>
    public class SettingsTests
    {
        /// <summary>
        /// The name under which the region is registered and which is passed to
        /// DeviceSettingViewModel.
        /// </summary>
        private const string RegionName = "MCM301SettingView";

        /// <summary>
        /// Registers a fresh SingleActiveRegion under RegionName and only then builds the view
        /// model with that name. Callers read the normal settings page from region.Views right
        /// afterwards, so the page must be in the region once the constructor returns.
        /// </summary>
        private static DeviceSettingViewModel OpenSettings(StandInController device, out IRegion region)
        {
            region = new SingleActiveRegion();
            device.RegionManager.Regions.Add(RegionName, region);
            return new DeviceSettingViewModel(device.Controller, device.EventAggregator, device.RegionManager, RegionName);
        }

        /// <summary>
        /// Queries with argument 0 and asserts that the query succeeds. The tests then index the
        /// list with the MCMK3 first and the MCMJ1 second.
        /// </summary>
        private static List<Joystick> QueryJoysticks(StandInController device)
        {
            var joysticks = new List<Joystick>();
            Assert.True(device.Controller.QueryJoystick(0, joysticks));
            return joysticks;
        }

        [Fact]
        public void Apply_WritesEverySettingToTheDevice_AndKeepsTheWindowOpen()
        {
            // Snapshots of the six input and three output joystick mappings read with index 1.
            // They are filled in the setup lambda before any edit, so the finally block can write
            // them back.
            var storedIn = new JoystickMapInStruct[6];
            var storedOut = new JoystickMapOutStruct[3];
            try
            {
                using var device = new StandInController(hdl =>
                {
                    // Slots 1 and 2 start at counts 700000 and 800000, which the soft-limit
                    // commands below capture. Slot 3 gets a soft limit so that
                    // Rotation.SoftwareLimitCW becomes non-null once polled.
                    MCM301CommandProvider.SetMOTEncCounter(hdl, 1, 700000);
                    MCM301CommandProvider.SetMOTEncCounter(hdl, 2, 800000);
                    MCM301CommandProvider.SetSoftLimit(hdl, 3, 2);
                    for (byte i = 0; i < 6; i++) MCM301CommandProvider.GetJoystickMapInControlInfo(hdl, 1, i, ref storedIn[i]);
                    for (byte i = 0; i < 3; i++) MCM301CommandProvider.GetJoystickMapOutControlInfo(hdl, 1, i, ref storedOut[i]);
                }).Polled();
                // Waits until polling shows both the slot 2 count and slot 3's limit, so the
                // dialog opens on current values.
                StandInController.WaitUntil(() => device.Controller.Slots[1].EncoderCount == 800000 && device.Rotation.SoftwareLimitCW != null);
                var joystick = QueryJoysticks(device)[0];
                var settings = OpenSettings(device, out var region);
                var joystickPage = new OptionalJoystickSettingViewModel(joystick);
                region.Add(joystickPage);
                var page = (NormalSettingViewModel)region.Views.First();
                var sent = new List<OptionSetEventInfo>();
                device.EventAggregator.GetEvent<OptionSetEvent>().Subscribe(sent.Add, true);

                // Persist = true is expected to write 1 to file 152 and to mark every slot row
                // Persist.
                settings.Persist = true;
                page.Dim = 80;
                // Linear index 1 is Centimetre and rotation index 0 is Radian, as the file 151
                // check below shows.
                page.LinearUnitSelectIndex = 1;
                page.RotationUnitSelectIndex = 0;
                // Each row is marked attached and given the controller's current count. So Set CW
                // on slot 1 records 700000 and Set CCW on slot 2 records 800000. Slot 3, with
                // IsSetSoftLimit false, is expected to end with its limits cleared.
                foreach (var slot in page.Slots)
                {
                    slot.DeviceConnected = ControlDeviceStatus.Attach;
                    slot.EncoderCount = device.Controller.Slots[slot.SlotId - 1].EncoderCount;
                }
                page.Slots[0].CustomName = "X axis";
                page.Slots[0].IsSetSoftLimit = true;
                page.Slots[0].SetSoftCWLimitCommand.Execute(null);
                page.Slots[1].IsSetSoftLimit = true;
                page.Slots[1].SetSoftCCWLimitCommand.Execute(null);
                page.Slots[2].IsSetSoftLimit = false;
                // Choosing Slots[1] on the first row is expected to give destination_slots 0x20 in
                // the map read with arguments 1 and 3, which is what the wait below looks for.
                joystickPage.EffectiveJoysticks[0].DestinationSlot = joystickPage.EffectiveJoysticks[0].Slots[1];
                settings.ApplyCommand.Execute(null);

                int hdl = device.Hdl;
                var mapIn = new JoystickMapInStruct();
                // The test waits for the mapping to reach EEPROM before it checks any other value.
                StandInController.WaitUntil(() => StandInLibrary.GetEepromJoystickMapIn(1, 3, ref mapIn) == 0 && mapIn.destination_slots == 0x20);
                // Apply must publish exactly one OptionSetEvent, and that event must not ask to
                // close the window.
                Assert.False(sent.Single().NeedCloseWindow);
                Assert.True(page.Slots.All(s => s.Persist));
                Assert.Equal(new byte[] { 1 }, StandInController.ReadFile(hdl, 152, 1));
                Assert.Equal(new byte[] { (byte)Units.Centimetre, (byte)Units.Radian }, StandInController.ReadFile(hdl, 151, 2));
                byte dim = 0;
                MCM301CommandProvider.GetSystemDim(hdl, ref dim);
                Assert.Equal(80, dim);
                var title = new byte[16];
                MCM301CommandProvider.GetSlotTitle(hdl, 1, title, 16);
                Assert.Equal("X axis", Encoding.ASCII.GetString(title).TrimEnd('\0'));
                Assert.Equal(Units.Centimetre, device.Linear.CurrentUnit);

                // The device is closed and opened again, as PowerCycle in SlotTests does, so the
                // limits and mapping below are read through a new handle.
                hdl = MCM301CommandProvider.Open(StandInController.SerialNumber);
                MCM301CommandProvider.Close(hdl);
                hdl = MCM301CommandProvider.Open(StandInController.SerialNumber);
                // Slot 1 must have CW set at 700000 with CCW unset, slot 2 CCW set at 800000 with
                // CW unset, and slot 3 nothing.
                Assert.Equal((1, 700000, 0), ReadSoftLimits(hdl, 1, cw: true));
                Assert.Equal((1, 800000, 0), ReadSoftLimits(hdl, 2, cw: false));
                Assert.Equal((0, 0, 0), ReadSoftLimits(hdl, 3, cw: true));
                MCM301CommandProvider.GetJoystickMapInControlInfo(hdl, 1, 3, ref mapIn);
                Assert.Equal(0x20, mapIn.destination_slots);
            }
            finally
            {
                // Writes each slot's soft limit with value 3 and saves it, then writes back the
                // snapshotted joystick mappings and saves them. The next test then meets the
                // device as before.
                int hdl = MCM301CommandProvider.Open(StandInController.SerialNumber);
                for (byte slot = 1; slot <= 3; slot++)
                {
                    MCM301CommandProvider.SetSoftLimit(hdl, slot, 3);
                    MCM301CommandProvider.SetEEPROMPARAMSSoftLimit(hdl, slot);
                }
                Array.ForEach(storedIn, map => MCM301CommandProvider.SetJoystickMapInControlInfo(hdl, map));
                Array.ForEach(storedOut, map => MCM301CommandProvider.SetJoystickMapOutControlInfo(hdl, map));
                MCM301CommandProvider.SetEEPROMPARAMSSoftJoystickIn(hdl, 1);
                MCM301CommandProvider.SetEEPROMPARAMSSoftJoystickOut(hdl, 1);
                MCM301CommandProvider.Close(hdl);
            }
        }

        [Fact]
        public void Cancel_WritesNothing_Ok_AppliesInTheBackground_BothAskToClose_OtherDevicesIgnoreIt()
        {
            using var device = new StandInController(hdl => MCM301CommandProvider.SetSystemDim(hdl, 50));
            var settings = OpenSettings(device, out var region);
            var page = (NormalSettingViewModel)region.Views.First();
            var sent = new List<OptionSetEventInfo>();
            device.EventAggregator.GetEvent<OptionSetEvent>().Subscribe(sent.Add, true);

            // Cancel must write nothing, so Dim stays 50. Its event must ask to close, with no
            // apply and no settings.
            page.Dim = 10;
            settings.CancelCommand.Execute(null);
            // This event carries serial 999 and a GenerateSetting with DimValue 30, and this
            // device must ignore it. The 500 ms sleep gives any write it caused time to land
            // before Dim is read.
            device.EventAggregator.GetEvent<OptionSetEvent>().Publish(
                new OptionSetEventInfo("999", false, true, false, new GenerateSetting { DimValue = 30 }, null));
            Thread.Sleep(500);
            Assert.Equal(50, ReadDim(device.Hdl));
            Assert.True(sent[0].NeedCloseWindow && !sent[0].NeedApplySet && sent[0].GenerateSetting == null);

            int? applyThread = null;
            // Records the thread of the latest PropertyChanged. OK is expected to apply off the
            // test thread, so the recorded id must differ from the current one.
            device.Controller.PropertyChanged += (s, e) => applyThread = Environment.CurrentManagedThreadId;
            page.Dim = 20;
            settings.OkCommand.Execute(null);
            StandInController.WaitUntil(() => ReadDim(device.Hdl) == 20 && applyThread != null);
            // The subscription also received the test's own 999 event as sent[1], so OK's event is
            // sent[2].
            Assert.True(sent[2].NeedCloseWindow && sent[2].NeedApplySet);
            Assert.Equal(20, device.Controller.Dim);
            Assert.NotEqual(Environment.CurrentManagedThreadId, applyThread);
        }

        [Fact]
        public void Joysticks_AreFoundBehindTheHub_AndABadMappingIsReplacedByDefaults()
        {
            using var device = new StandInController();
            var joysticks = QueryJoysticks(device);

            // Two joysticks are expected: an MCMK3 on port 1 and an MCMJ1 on port 2.
            Assert.Equal(new[] { (JoystickTypes.MCMK3, (byte)1), (JoystickTypes.MCMJ1, (byte)2) }, joysticks.Select(j => (j.JoystickTypes, j.Port)));
            Assert.Equal(200, joysticks[0].JoystickInputControls[0].Speed);
            // PackInputControlsDic groups controls that one row edits together: the MCMK3 has 3
            // groups and the MCMJ1 has 2.
            Assert.Equal(3, joysticks[0].PackInputControlsDic.Count);
            var j1 = joysticks[1].JoystickInputControls;
            // The MCMJ1's third input control is expected with MCMJ1 defaults: speed 255 and
            // destination 0x10.
            Assert.Equal((Joystick.MCMJ1_Product_ID, (byte)255, (byte)0x10), (j1[2].ProductID, j1[2].Speed, j1[2].DestinationSlot));
            Assert.Equal(2, joysticks[1].PackInputControlsDic.Count);
            // Argument 3 finds no joystick, so QueryJoystick returns false.
            Assert.False(device.Controller.QueryJoystick(3, new List<Joystick>()));
        }

        [Fact]
        public void JoystickRowEdits_ReachEveryGroupedControl_AndMcmj1SpeedsNeedSlowBelowFast()
        {
            using var device = new StandInController();
            var joysticks = QueryJoysticks(device);
            var k3 = new OptionalJoystickSettingViewModel(joysticks[0]);
            var row = k3.EffectiveJoysticks[0];

            // Row edits stay on the row until RefreshValue copies them to the row's control and to
            // each control grouped with it.
            row.Reversed = 1;
            row.Speed = 90;
            row.DestinationSlot = row.Slots[2];
            k3.RefreshValue();

            // The group is keyed by the row's control. Index 0 is an input control that takes
            // reverse and destination. Index 1 is an output control that takes the destination as
            // its SourceSlot.
            var grouped = joysticks[0].PackInputControlsDic[row.JoystickInputControl];
            Assert.Equal(((byte)1, (byte)90, (byte)0x40), (row.JoystickInputControl.Reverse, row.JoystickInputControl.Speed, row.JoystickInputControl.DestinationSlot));
            Assert.Equal(((byte)1, (byte)0x40), (((JoystickInputControl)grouped[0]).Reverse, ((JoystickInputControl)grouped[0]).DestinationSlot));
            Assert.Equal(0x40, ((JoystickOutputControl)grouped[1]).SourceSlot);
            // Slots[3] is the none entry, so the output control's SourceSlot drops to 0.
            row.DestinationSlot = row.Slots[3];
            k3.RefreshValue();
            Assert.Equal(0, ((JoystickOutputControl)grouped[1]).SourceSlot);

            var j1 = new OptionalJoystickSettingViewModel(joysticks[1]);
            var controls = joysticks[1].JoystickInputControls;
            // Slow 200 above fast 100 sets FastSlowSpeedError, and RefreshValue then leaves the
            // speeds at 0, 0 and 255. With fast 250 the pair is valid: controls 0 and 1 take the
            // slow speed and control 4 takes the fast one.
            j1.SlowSpeed = 200;
            j1.FastSpeed = 100;
            Assert.True(j1.FastSlowSpeedError);
            j1.RefreshValue();
            Assert.Equal(new byte[] { 0, 0, 255 }, new[] { controls[0].Speed, controls[1].Speed, controls[4].Speed });
            j1.FastSpeed = 250;
            j1.RefreshValue();
            Assert.Equal(new byte[] { 200, 200, 250 }, new[] { controls[0].Speed, controls[1].Speed, controls[4].Speed });
        }

        [Fact]
        public void LanguageSwitch_RelabelsTheJoystickNoneEntry_UntilTheDialogIsDestroyed()
        {
            using var device = new StandInController();
            var settings = OpenSettings(device, out var region);
            var page = new OptionalJoystickSettingViewModel(QueryJoysticks(device)[0]);
            region.Add(page);
            var service = PluginLocalizationService.GetInstance();
            var raised = new List<string>();
            EventHandler<LanguageChangedEventArgs> handler = (s, e) => raised.Add(e.LanguageName);
            PluginLocalizationService.LanguageChangedEvent += handler;
            try
            {
                // The fr-FR call raises no event and leaves the zh-CN strings in place, so only
                // zh-CN is recorded.
                service.ChangeLanguage("zh-CN");
                service.ChangeLanguage("fr-FR");
                Assert.Equal(new[] { "zh-CN" }, raised);
                // Both the page that was already open and a page built after the switch carry the
                // zh-CN label on their none entry.
                Assert.Equal("无", page.EffectiveJoysticks[0].Slots[3].SlotName);
                Assert.Equal("无", new OptionalJoystickSettingViewModel(QueryJoysticks(device)[0]).EffectiveJoysticks[0].Slots[3].SlotName);
                Assert.Equal("确认", service.GetLocalizationString(PluginLocalziationKey.Confirm));

                // After Destroy, the service switches back to English but the page keeps its zh-CN
                // label, so Destroy has stopped the page's relabelling.
                settings.Destroy();
                service.ChangeLanguage("en-US");
                Assert.Equal("Confirm", service.GetLocalizationString(PluginLocalziationKey.Confirm));
                Assert.Equal("无", page.EffectiveJoysticks[0].Slots[3].SlotName);
            }
            finally
            {
                // The service comes from GetInstance and is shared, so the handler is removed and
                // en-US restored even when an assertion fails.
                PluginLocalizationService.LanguageChangedEvent -= handler;
                service.ChangeLanguage("en-US");
            }
        }

        private static int ReadDim(int hdl)
        {
            byte dim = 0;
            MCM301CommandProvider.GetSystemDim(hdl, ref dim);
            return dim;
        }

        /// <summary>
        /// Returns (flag, count, other side's flag) for the chosen side. With cw true it is (setCW,
        /// cwCount, setCCW); with cw false it is (setCCW, ccwCount, setCW). So (1, 700000, 0) means
        /// that side is set at 700000 and the other side is not.
        /// </summary>
        private static (int, int, int) ReadSoftLimits(int hdl, byte slot, bool cw)
        {
            int setCW = 0, cwCount = 0, setCCW = 0, ccwCount = 0;
            MCM301CommandProvider.GetSoftwareLimit(hdl, slot, ref setCW, ref cwCount, ref setCCW, ref ccwCount);
            return cw ? (setCW, cwCount, setCCW) : (setCCW, ccwCount, setCW);
        }
    }
}
