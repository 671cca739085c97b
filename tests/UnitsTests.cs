using Thorlabs.MCM301.Plugin.Model;
using Thorlabs.MCM301.Shared.ObjectModel;
using Xunit;

namespace Thorlabs.MCM301.Tests
{
    /// <summary>
    /// The stand-in's linear stage has 10 nm a count, 25 mm of travel, 5 mm/s and a 1 mm jog
    /// step; its rotation stage 1 urad a count and 0.5 rad/s.
    /// </summary>
    public class UnitsTests
    {
        [Theory]
        [InlineData(Units.Millimeter, 10.0, 25.0, 5.0, 1.0)]
        [InlineData(Units.Centimetre, 1.0, 2.5, 0.5, 0.1)]
        [InlineData(Units.Meter, 0.01, 0.025, 0.005, 0.001)]
        [InlineData(Units.Micrometer, 10000.0, 25000.0, 5000.0, 1000.0)]
        [InlineData(Units.Inch, 10.0 / 25.4, 25.0 / 25.4, 5.0 / 25.4, 1.0 / 25.4)]
        [InlineData(Units.Microinch, 1e7 / 25.4, 2.5e7 / 25.4, 5e6 / 25.4, 1e6 / 25.4)]
        public void LinearSlot_ShowsCountsInEveryOfferedUnit(Units unit, double position, double travel, double speed, double jogStep)
        {
            // The library's slot number is one above the Slots index, so slot 1 here is Slots[0];
            // 1,000,000 counts at 10 nm each is the 10 mm expected position.
            using var device = new StandInController(hdl => MCM301CommandProvider.SetMOTEncCounter(hdl, 1, 1000000)).Polled();
            var slot = device.Linear;
            // 100000 counts is the 1 mm jog step (100000 × 10 nm), so polling has read both values
            // before any unit changes.
            StandInController.WaitUntil(() => slot.EncoderCount == 1000000 && slot.JogStepSizeEncoder == 100000);

            // Setting another unit first makes the next line a real change, even when the theory's
            // unit is the one already in use.
            device.Controller.LinearUnit = unit == Units.Millimeter ? Units.Inch : Units.Millimeter;
            device.Controller.LinearUnit = unit;

            Assert.Equal(unit, slot.CurrentUnit);
            Assert.Equal(position, slot.CurrentPosition, position * 1e-9);
            // The travel limit is only shown as a formatted string, so it is parsed and compared
            // with a looser tolerance.
            Assert.Equal(travel, double.Parse(slot.LimitShowString), 1e-4);
            Assert.Equal(speed, slot.MaximumSpeed, speed * 1e-9);
            Assert.Equal(jogStep, slot.JogStepSize, jogStep * 1e-9);
            Assert.Equal(1000000, slot.Converter(slot.CurrentPosition, unit, slot.EncoderTypeUnit), 1e-3);
            // Byte 0 of file 151 holds the linear unit and byte 1 the rotation unit.
            Assert.Equal((byte)unit, StandInController.ReadFile(device.Hdl, 151, 2)[0]);
        }

        [Theory]
        [InlineData(Units.Radian, 1.0, 0.5)]
        [InlineData(Units.Degree, 57.295779513082323, 28.647889756541161)]
        [InlineData(Units.Arcminute, 3437.7467707849393, 1718.8733853924697)]
        public void RotationSlot_ShowsCountsInEveryOfferedUnit(Units unit, double position, double speed)
        {
            using var device = new StandInController(hdl => MCM301CommandProvider.SetMOTEncCounter(hdl, 3, 1000000)).Polled();
            var slot = device.Rotation;
            StandInController.WaitUntil(() => slot.EncoderCount == 1000000);

            device.Controller.RotationUnit = unit == Units.Degree ? Units.Radian : Units.Degree;
            device.Controller.RotationUnit = unit;

            Assert.Equal(unit, slot.CurrentUnit);
            Assert.Equal(position, slot.CurrentPosition, position * 1e-9);
            Assert.Equal(speed, slot.MaximumSpeed, speed * 1e-9);
            Assert.Equal(1000000, slot.Converter(slot.CurrentPosition, unit, slot.EncoderTypeUnit), 1e-3);
            // Changing the rotation unit leaves the linear slot's unit alone.
            Assert.Equal(Units.Millimetres, device.Linear.CurrentUnit);
            Assert.Equal((byte)unit, StandInController.ReadFile(device.Hdl, 151, 2)[1]);
        }

        [Fact]
        public void TargetInCurrentUnit_IsSentAsCounts_AndFollowsAUnitChange()
        {
            using var device = new StandInController(hdl => MCM301CommandProvider.SetMOTEncCounter(hdl, 3, 0)).Polled();
            var slot = device.Rotation;
            StandInController.WaitUntil(() => slot.EncoderCount == 0 && slot.StartRunCommand.CanExecute(null));

            // The target is read as 90°, so the slot should drive to π/2 rad ≈ 1570796.3 µrad, the
            // count awaited next.
            slot.TargetPosition = 90;
            slot.StartRunCommand.Execute(null);
            StandInController.WaitUntil(() => slot.EncoderCount == 1570796);

            device.Controller.RotationUnit = Units.Radian;
            Assert.Equal(System.Math.PI / 2, slot.TargetPosition, 1e-9);
            // The Converter rejects a conversion between a linear unit and an angular one.
            Assert.Throws<System.NotSupportedException>(() => slot.Converter(1, Units.Millimeter, Units.Degree));
        }
    }
}
