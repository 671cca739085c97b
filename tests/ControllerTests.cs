/*
 * Checks what Controller reads from the device when it connects, how its polling fills slot state,
 * and how it answers events on the device's EventAggregator. Each test builds a StandInController.
 * It may pass a lambda that gets the device handle and writes files or settings before the
 * controller reads them. Polled() is added where a test needs polling. Polled values arrive later,
 * so those tests wait with WaitUntil instead of asserting at once. Each device is disposed by a
 * using declaration.
 */
using System.Text;
using System.Threading;
using Thorlabs.MCM301.Plugin.Model;
using Thorlabs.MCM301.Shared.Common;
using Thorlabs.MCM301.Shared.CustomEnum;
using Thorlabs.MCM301.Shared.Event;
using Thorlabs.MCM301.Shared.ObjectModel;
using Thorlabs.MCM301.Shared.SoftwareUpdateService;
using Xunit;

namespace Thorlabs.MCM301.Tests
{
    public class ControllerTests
    {
        /// <summary>
        /// Sets the file's info first, then writes the whole data array from offset 0. This lets a
        /// test fill file 151 or 152 before the controller reads it.
        /// </summary>
        private static void WriteFile(int hdl, byte file, params byte[] data)
        {
            MCM301CommandProvider.SetEFSFileInfo(hdl, file, 7, 1);
            MCM301CommandProvider.SetEFSFileData(hdl, file, 0, data, data.Length);
        }

        [Fact]
        public void Connect_ReadsStoredUnitsSaveFlagVersionsAndDim()
        {
            using var device = new StandInController(hdl =>
            {
                // File 151 holds two unit bytes, linear then rotation, and file 152 holds the
                // save-to-EEPROM flag, as the assertions below expect.
                WriteFile(hdl, 151, (byte)Units.Centimetre, (byte)Units.Radian);
                WriteFile(hdl, 152, 1);
                MCM301CommandProvider.SetSystemDim(hdl, 50);
            });
            var controller = device.Controller;

            Assert.Equal(Units.Centimetre, controller.LinearUnit);
            Assert.Equal(Units.Radian, controller.RotationUnit);
            Assert.True(controller.NeedToSaveEEPROM);
            Assert.Equal("7.1.0", controller.FirmwareVersion);
            Assert.Equal("1.3", controller.CPLDVersion);
            Assert.Equal("6.5", controller.LUTVersion);
            Assert.Equal("7.1.0", controller.PackageVersion);
            Assert.Equal(50, controller.Dim);
            // The first two slots take the linear unit and the third takes the rotation unit, so
            // the third slot is the rotation stage.
            Assert.Equal(new[] { Units.Centimetre, Units.Centimetre, Units.Radian },
                new[] { controller.Slots[0].CurrentUnit, controller.Slots[1].CurrentUnit, controller.Slots[2].CurrentUnit });
        }

        [Fact]
        public void Connect_IgnoresUnknownStoredUnitsAndFlag()
        {
            using var device = new StandInController(hdl =>
            {
                // 200 is no Units value, Micrometer is not accepted as a rotation unit, and 7 is
                // not the 1 that set the flag above. The test expects each value to be ignored,
                // leaving millimetres, degrees and no EEPROM save.
                WriteFile(hdl, 151, 200, (byte)Units.Micrometer);
                WriteFile(hdl, 152, 7);
            });
            Assert.Equal(Units.Millimetres, device.Controller.LinearUnit);
            Assert.Equal(Units.Degrees, device.Controller.RotationUnit);
            Assert.False(device.Controller.NeedToSaveEEPROM);
        }

        [Fact]
        public void Polling_ReadsSlotStateFromTheDevice()
        {
            // Slot 1's title is written with its byte length, 7 for "Stage A". Everything else
            // asserted below is what polling reads with no setup.
            using var device = new StandInController(hdl => MCM301CommandProvider.SetSlotTitle(hdl, 1, Encoding.ASCII.GetBytes("Stage A"), 7)).Polled();
            var slot = device.Linear;
            // The test takes SlotType reaching its polled value as the sign that the other slot
            // properties are set as well.
            StandInController.WaitUntil(() => slot.SlotType == "LINEAR STAGE");

            Assert.Equal("Stage A", slot.SlotName);
            Assert.Equal(ControlDeviceStatus.Normal, slot.DeviceStatus);
            Assert.Equal(ControlStatus.Local, slot.ControlStatus);
            Assert.Equal("25", slot.LimitShowString);
            Assert.Equal(5.0, slot.MaximumSpeed, 6);
            Assert.Equal(100000u, slot.JogStepSizeEncoder);
            Assert.Equal(LimitState.Normal, slot.LimitState);
            Assert.Null(slot.SoftwareLimitCW);
            Assert.Equal("ROTATION STAGE", device.Rotation.SlotType);
        }

        [Fact]
        public void Polling_UnsupportedSlotStatus_AsksForOneFirmwareCheck()
        {
            using var device = new StandInController().Polled();
            // Status 5 on slot 2 is the unsupported status of the test's name. SetPnpStatus is
            // static, so the finally block puts 0 back even when an assertion fails.
            StandInLibrary.SetPnpStatus(2, 5);
            try
            {
                StandInController.WaitUntil(() => device.FirmwareService.Requests == 1);
                // The extra 600 ms gives later polls time to ask again. The count must still be 1,
                // so the check is requested once and not on every poll.
                Thread.Sleep(600);
                Assert.Equal(1, device.FirmwareService.Requests);
                Assert.Equal("7.1.0", device.FirmwareService.Last.FirmwareVersion);
                // Slots is zero-based, so index 1 is slot 2, which must now be treated as
                // unplugged.
                Assert.True(device.Controller.Slots[1].IsPlugOff);
            }
            finally
            {
                StandInLibrary.SetPnpStatus(2, 0);
            }
        }

        [Fact]
        public void DeviceError_DisconnectsTheDevice()
        {
            using var device = new StandInController().Polled();
            DeviceStatus status = null;
            device.EventAggregator.GetEvent<ConnectDeviceEvent>().Subscribe(s => status = s, true);

            // The handle is closed underneath the controller, so its next device call fails. The
            // controller is then expected to publish Disconnected with its serial number.
            MCM301CommandProvider.Close(device.Hdl);

            StandInController.WaitUntil(() => status != null);
            Assert.Equal(ConnectState.Disconnected, status.State);
            Assert.Equal(StandInController.SerialNumber, status.DeviceDetailNo);
        }

        [Fact]
        public void HardwareInfoRequest_IsAnsweredForItsOwnSerialNumberOnly()
        {
            using var device = new StandInController();
            // Serial "1" is not this device, so that request must stay unanswered. The request
            // carrying this device's serial must be filled with the versions read at connect.
            var other = new ReqHardwareInfoEventInfo { SerialNumber = "1" };
            var own = new ReqHardwareInfoEventInfo { SerialNumber = StandInController.SerialNumber };

            device.EventAggregator.GetEvent<ReqHardwareInfoEvent>().Publish(other);
            device.EventAggregator.GetEvent<ReqHardwareInfoEvent>().Publish(own);

            Assert.Null(other.FirmwareVersion);
            Assert.Equal(new[] { "7.1.0", "7.1.0", "1.3", "6.5" }, new[] { own.PackageVersion, own.FirmwareVersion, own.CPLDVersion, own.LUTVersion });
        }

        [Fact]
        public void Rename_ChangesControllerName_UntilDestroyed()
        {
            using var device = new StandInController();
            // ControllerName follows the friendly name with the number in parentheses. After
            // Destroy, a rename no longer reaches it.
            device.Device.FriendlyName = "Bench";
            Assert.Equal("Bench (101000001)", device.Controller.ControllerName);

            device.Controller.Destroy();
            device.Device.FriendlyName = "Other";
            Assert.Equal("Bench (101000001)", device.Controller.ControllerName);
        }

        [Theory]
        [InlineData("7.1.0", "7.0.9", 1)]
        [InlineData("7.1.0", "7.10.0", -1)]
        [InlineData("7.1", "7.1.0", 0)]
        [InlineData("7.0.12", "7.1.0", -1)]
        public void SortVersion_ComparesPartsAsNumbers(string a, string b, int sign)
        {
            // Only the sign is checked. Parts compare as numbers: in row two, 10 beats 1, which
            // text order would not give. In row three, a missing third part equals 0. In row four,
            // 0 against 1 in the second part decides before 12 against 0 is looked at.
            Assert.Equal(sign, System.Math.Sign(FirmwareUpdateService.SortVersion(a, b)));
        }
    }
}
