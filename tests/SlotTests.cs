/*
 * Checks that a linear slot's commands reach the device and that their results come back through
 * polling. It covers homing, moves, jogs, stops, enable toggling, unplugging, and stored velocity,
 * jog and speed-limit settings. Most tests start from ConnectAt and use WaitUntil for every polled
 * result. Tests that change device-wide or stored state restore it in finally blocks.
 */
using System;
using System.Threading;
using Thorlabs.MCM301.Plugin.Model;
using Thorlabs.MCM301.Shared.CustomEnum;
using Thorlabs.MCM301.Shared.ParameterType;
using Xunit;

namespace Thorlabs.MCM301.Tests
{
    public class SlotTests
    {
        /// <summary>
        /// Sets slot 1's encoder count, starts polling, and returns only once the count has been
        /// polled and Home can execute. The caller's first command then meets a ready slot.
        /// </summary>
        private static StandInController ConnectAt(int count)
        {
            var device = new StandInController(hdl => MCM301CommandProvider.SetMOTEncCounter(hdl, 1, count)).Polled();
            StandInController.WaitUntil(() => device.Linear.EncoderCount == count && device.Linear.HomeBtnCommand.CanExecute(null));
            return device;
        }

        [Fact]
        public void HomeMoveJogVelocityAndStop_ReachTheDeviceAndComeBackThroughPolling()
        {
            using var device = ConnectAt(1000000);
            var slot = device.Linear;

            slot.HomeBtnCommand.Execute(null);
            StandInController.WaitUntil(() => slot.Homing);
            // Homing from 1000000 must end at count 0, with Homed set, Homing cleared and the
            // stage idle.
            StandInController.WaitUntil(() => slot.Homed && !slot.Homing && slot.EncoderCount == 0 && slot.StageStatus == StageStatus.Idle);
            Assert.False(slot.ShowHomeFailedWarning);

            // Set Zero is re-queried as the stage starts and ends a move.
            int setZeroRequeried = 0;
            // CanExecuteChanged is counted with Interlocked and read with Volatile because it can
            // fire off the test thread. The count must reach 1 as the move starts and 2 as it
            // ends.
            slot.SetZeroCommand.CanExecuteChanged += (_, _) => Interlocked.Increment(ref setZeroRequeried);
            // Target 15 ends at count 1500000, so there are 100000 counts per unit. The adjust
            // commands then step 100000 each way.
            slot.TargetPosition = 15;
            slot.StartRunCommand.Execute(null);
            StandInController.WaitUntil(() => slot.IsMovingForward && slot.StageStatus == StageStatus.Moving && Volatile.Read(ref setZeroRequeried) >= 1);
            Assert.False(slot.SetZeroCommand.CanExecute(null));
            StandInController.WaitUntil(() => slot.StageStatus == StageStatus.Idle && slot.EncoderCount == 1500000 && Volatile.Read(ref setZeroRequeried) >= 2);
            Assert.True(slot.SetZeroCommand.CanExecute(null));

            slot.MoveAdjustRightCommand.Execute(null);
            StandInController.WaitUntil(() => slot.EncoderCount == 1600000);
            slot.MoveAdjustLeftCommand.Execute(null);
            StandInController.WaitUntil(() => slot.EncoderCount == 1500000);

            slot.VelocityRunCommand.Execute("left");
            StandInController.WaitUntil(() => slot.IsMovingBackward);
            slot.StopCommand.Execute(null);
            StandInController.WaitUntil(() => !slot.IsMoving && !slot.IsStopCommandExecute && slot.StageStatus == StageStatus.Idle);
            // A velocity run to the left, stopped early, must leave the count above 0 and below
            // its 1500000 start. Stop is a requested stop, so no warning appears.
            Assert.InRange(slot.EncoderCount, 1, 1499999);
            Assert.False(slot.ShowHomeFailedWarning);
        }

        [Fact]
        public void HomingEndedWithoutHomeOrStopRequest_ShowsHomeFailedWarning()
        {
            using var device = ConnectAt(1000000);
            var slot = device.Linear;

            slot.HomeBtnCommand.Execute(null);
            StandInController.WaitUntil(() => slot.Homing);
            // Stop goes straight to the device and not through the slot. Homing then ends with
            // neither a home result nor a stop request from the slot, which must raise the
            // warning.
            MCM301CommandProvider.Stop(device.Hdl, 1);

            StandInController.WaitUntil(() => slot.ShowHomeFailedWarning);
            Assert.False(slot.Homed);

            // A new Home clears the warning, and the Move toggle's stop is a stop request.
            slot.HomeBtnCommand.Execute(null);
            // The warning is cleared as soon as Home executes, before any poll.
            Assert.False(slot.ShowHomeFailedWarning);
            StandInController.WaitUntil(() => slot.Homing && slot.StageStatus == StageStatus.HomingOrMoving);
            slot.StartRunCommand.Execute(null);
            StandInController.WaitUntil(() => !slot.Homing && slot.StageStatus == StageStatus.Idle);
            Assert.False(slot.Homed);
            Assert.False(slot.ShowHomeFailedWarning);
        }

        [Fact]
        public void DisabledChannel_DisablesCommands_AndEnableToggleSendsTheOtherState()
        {
            using var device = ConnectAt(1000000);
            var slot = device.Linear;

            // The first toggle sends Remote. Every listed command must then refuse to run, while
            // ChangeEnableCommand stays available to switch back.
            slot.ChangeEnableCommand.Execute(null);
            StandInController.WaitUntil(() => slot.ControlStatus == ControlStatus.Remote);
            Assert.All(new[] { slot.HomeBtnCommand, slot.IdentifyControlCommand, slot.MoveAdjustLeftCommand, slot.MoveAdjustRightCommand,
                slot.StartRunCommand, slot.SetZeroCommand, slot.StopCommand, slot.SetMoveSpeedLimitCommand },
                command => Assert.False(command.CanExecute(null)));
            Assert.True(slot.ChangeEnableCommand.CanExecute(null));

            slot.ChangeEnableCommand.Execute(null);
            // The second toggle sends Local, and Home becomes executable again once polling shows
            // it.
            StandInController.WaitUntil(() => slot.ControlStatus == ControlStatus.Local && slot.HomeBtnCommand.CanExecute(null));
        }

        [Fact]
        public void UnpluggedSlot_CannotBeEnabled_AndReadsSpeedLimitsWhenReplugged()
        {
            using var device = new StandInController().Polled();
            var slot = device.Linear;
            // 100 is the jog ratio first read from the device. Waiting for it ensures that value
            // was read before the change below.
            StandInController.WaitUntil(() => slot.JogVelocityRationTemp == 100);

            // The jog limit is changed on the device to 35, and then slot 1 is unplugged with
            // status 1. The slot is expected to read the new limit when it is plugged back in.
            // SetPnpStatus is static, so the finally block restores 0.
            MCM301CommandProvider.SetSpeedLimit(device.Hdl, 1, SpeedChannel.jogging_movement, 35);
            StandInLibrary.SetPnpStatus(1, 1);
            try
            {
                StandInController.WaitUntil(() => slot.DeviceStatus == ControlDeviceStatus.Disable);
                // An unplugged slot must not offer the enable toggle.
                Assert.False(slot.ChangeEnableCommand.CanExecute(null));
            }
            finally
            {
                StandInLibrary.SetPnpStatus(1, 0);
            }

            StandInController.WaitUntil(() => slot.JogVelocityRationTemp == 35 && slot.ChangeEnableCommand.CanExecute(null));
        }

        [Fact]
        public void VelocityRatio_OkKeepsItInItsEfsFile_CancelRestoresIt()
        {
            using var device = new StandInController();
            var slot = device.Linear;

            // OK keeps 40. Setting 70 and then Cancel must fall back to the accepted 40.
            slot.VelocityRationTemp = 40;
            slot.DriveOKCommand.Execute(null);
            slot.VelocityRationTemp = 70;
            slot.DriveCancelCommand.Execute(null);

            Assert.Equal(40, slot.VelocityRationTemp);
            // A second Controller over the same Device reads the ratios back: slot 1 keeps 40 and
            // slot 2 reads 20, untouched by the edit. It lies outside any using, so it is
            // destroyed by hand.
            var again = new Controller(device.Device);
            Assert.Equal(40, again.Slots[0].VelocityRation);
            Assert.Equal(20, again.Slots[1].VelocityRation);
            again.Destroy();
        }

        [Fact]
        public void JogAndSpeedLimits_ReachTheDevice_AndEepromKeepsThemOnlyWhenSaving()
        {
            try
            {
                using (var device = new StandInController().Polled())
                {
                    var slot = device.Linear;
                    // Step size 2 becomes 200000 encoder counts, and the jog and move ratios 30
                    // and 60 become the jogging and absolute speed limits.
                    slot.JogStepSizeTemp = 2;
                    slot.JogVelocityRationTemp = 30;
                    slot.JogOKCommand.Execute(null);
                    slot.MoveVelocityRationTemp = 60;
                    slot.SetMoveSpeedLimitCommand.Execute(null);

                    Assert.Equal((200000u, 30.0, 60.0), ReadJogAndSpeedLimits(device.Hdl));
                    Assert.Equal(((byte)30, (byte)60), (slot.JogVelocityRation, slot.MoveVelocityRation));
                    slot.JogStepSizeTemp = 5;
                    // Cancel after editing the step to 5 restores the accepted 2.
                    slot.JogCancelCommand.Execute(null);
                    Assert.Equal(2, slot.JogStepSizeTemp, 9);
                    // Without NeedToSaveEEPROM, a power cycle brings back 100000, 100 and 100, so
                    // none of the edits was saved.
                    Assert.Equal((100000u, 100.0, 100.0), ReadJogAndSpeedLimits(PowerCycle(device.Hdl)));
                }

                using (var device = new StandInController().Polled())
                {
                    // With NeedToSaveEEPROM set, a step of 3 survives the power cycle as 300000.
                    device.Controller.NeedToSaveEEPROM = true;
                    device.Linear.JogStepSizeTemp = 3;
                    device.Linear.JogOKCommand.Execute(null);

                    Assert.Equal(300000u, ReadJogAndSpeedLimits(PowerCycle(device.Hdl)).Item1);
                }
            }
            finally
            {
                // Puts the jog step back to 100000 and saves it to EEPROM, so later tests start
                // from the same step.
                int hdl = MCM301CommandProvider.Open(StandInController.SerialNumber);
                MCM301CommandProvider.SetJogParams(hdl, 1, 100000);
                MCM301CommandProvider.SetEEPROMPARAMSJogParams(hdl, 1);
                MCM301CommandProvider.Close(hdl);
            }
        }

        /// <summary>
        /// Closes the handle and opens the same serial again, returning the new handle. Values read
        /// through it are the ones the device kept.
        /// </summary>
        private static int PowerCycle(int hdl)
        {
            MCM301CommandProvider.Close(hdl);
            return MCM301CommandProvider.Open(StandInController.SerialNumber);
        }

        /// <summary>
        /// Reads slot 1's jog step and its jogging and absolute-movement speed limits as (step,
        /// jog, move).
        /// </summary>
        private static (uint, double, double) ReadJogAndSpeedLimits(int hdl)
        {
            uint step = 0;
            double jog = 0, move = 0;
            MCM301CommandProvider.GetJogParams(hdl, 1, ref step);
            MCM301CommandProvider.GetSpeedLimit(hdl, 1, SpeedChannel.jogging_movement, ref jog);
            MCM301CommandProvider.GetSpeedLimit(hdl, 1, SpeedChannel.absolute_movement, ref move);
            return (step, jog, move);
        }
    }
}
