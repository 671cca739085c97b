/*
 * Defines the per-control mapping records a Joystick holds: a base type with port, control number
 * and device IDs, an input type with target, destination, speed and mode settings, and an output
 * type with LED colours and a source. Each concrete type converts implicitly to and from a
 * matching map struct by copying every field one-to-one. Clone builds a new object from the
 * current values through the constructor. Only a few settings have setters, among them every one
 * that Joystick.CheckJoystick changes after construction.
 */
using System;
using System.Linq;

namespace Thorlabs.MCM301.Plugin.Model
{
    /// <summary>
    /// Each subclass returns a new instance of its own type as object, which Joystick casts back to
    /// the concrete type.
    /// </summary>
    public abstract class JoystickControl : ICloneable
    {
        public abstract object Clone();

        /// <summary>
        /// Set once in the constructor. Joystick.CheckJoystick compares VendorID and ProductID with
        /// the model constants and counts controls by ControlNumber.
        /// </summary>
        public byte PortNumber { get; init; }
        public byte ControlNumber { get; init; }
        public ushort VendorID { get; init; }
        public ushort ProductID { get; init; }
        protected JoystickControl(byte port_number, byte control_number, ushort vendorID, ushort productID)
        {
            PortNumber = port_number;
            ControlNumber = control_number;
            VendorID = vendorID;
            ProductID = productID;
        }
    }

    public class JoystickInputControl : JoystickControl
    {
        public byte TargetPortNumber { get; init; }
        /// <summary>
        /// Wider than the other settings, and Joystick stores a bitmask here, e.g. 3 for bits 0 and
        /// 1.
        /// </summary>
        public ushort TargetControlNumber { get; set; }
        /// <summary>
        /// Holds a single-bit value such as 0x10, 0x20 or 0x40 in the defaults Joystick builds.
        /// SourceSlot on the output side uses the same values to pair with it.
        /// </summary>
        public byte DestinationSlot { get; set; }
        public byte DestinationBit { get; init; }
        public byte DestinationPort { get; init; }
        public byte DestinationVirtual { get; init; }
        public byte Speed { get; set; }
        public byte Reverse { get; set; }
        public byte DeadBand { get; init; }
        public uint Mode { get; set; }
        public byte Enable { get; init; }

        /// <summary>
        /// Stores every argument as given, with no range checks. The destination_slots parameter
        /// fills DestinationSlot.
        /// </summary>
        public JoystickInputControl(
            byte port_number, byte control_number,
            ushort vendor_id, ushort product_id,
            byte target_port_number,
            ushort target_control_number,
            byte destination_slots,
            byte destination_bit,
            byte destination_port,
            byte destination_virtual,
            byte speed,
            byte reverse,
            byte dead_band,
            uint mode,
            byte enable) : base(port_number, control_number, vendor_id, product_id)
        {
            TargetPortNumber = target_port_number;
            TargetControlNumber = target_control_number;
            DestinationSlot = destination_slots;
            DestinationBit = destination_bit;
            DestinationPort = destination_port;
            DestinationVirtual = destination_virtual;
            Speed = speed;
            Reverse = reverse;
            DeadBand = dead_band;
            Mode = mode;
            Enable = enable;
        }

        /// <summary>
        /// Each conversion from a struct creates a new object. Converting the same struct twice
        /// therefore yields two instances, which are distinct keys in
        /// Joystick.PackInputControlsDic.
        /// </summary>
        public static implicit operator JoystickInputControl(JoystickMapInStruct joystickMapInStruct)
        {
            return new JoystickInputControl(
                joystickMapInStruct.port_number,
                joystickMapInStruct.control_number,
                joystickMapInStruct.vendor_id,
                joystickMapInStruct.product_id,
                joystickMapInStruct.target_port_number,
                joystickMapInStruct.target_control_number,
                joystickMapInStruct.destination_slots,
                joystickMapInStruct.destination_bit,
                joystickMapInStruct.destination_port,
                joystickMapInStruct.destination_virtual,
                joystickMapInStruct.speed,
                joystickMapInStruct.reverse,
                joystickMapInStruct.dead_band,
                joystickMapInStruct.mode,
                joystickMapInStruct.enable);
        }

        /// <summary>
        /// Copies the same fifteen values back, so converting an object to a struct and back yields
        /// equal property values.
        /// </summary>
        public static implicit operator JoystickMapInStruct(JoystickInputControl joystickInputControl)
        {
            return new JoystickMapInStruct()
            {
                port_number = joystickInputControl.PortNumber,
                control_number = joystickInputControl.ControlNumber,
                vendor_id = joystickInputControl.VendorID,
                product_id = joystickInputControl.ProductID,
                target_control_number = joystickInputControl.TargetControlNumber,
                target_port_number = joystickInputControl.TargetPortNumber,
                destination_slots = joystickInputControl.DestinationSlot,
                destination_bit = joystickInputControl.DestinationBit,
                destination_port = joystickInputControl.DestinationPort,
                destination_virtual = joystickInputControl.DestinationVirtual,
                speed = joystickInputControl.Speed,
                reverse = joystickInputControl.Reverse,
                dead_band = joystickInputControl.DeadBand,
                mode = joystickInputControl.Mode,
                enable = joystickInputControl.Enable,
            };
        }

        /// <summary>
        /// Every property is a value type, so the copy shares no state with the original. Changing
        /// a settable property on one leaves the other unchanged.
        /// </summary>
        public override object Clone()
        {
            return new JoystickInputControl(
                PortNumber, ControlNumber,
                VendorID, ProductID,
                TargetPortNumber, TargetControlNumber,
                DestinationSlot, DestinationBit, DestinationPort, DestinationVirtual,
                Speed, Reverse, DeadBand,
                Mode, Enable);
        }
    }

    /// <summary>
    /// SourceSlot is the only property with a setter, and Joystick sets it when it builds the MCMJ1
    /// defaults.
    /// </summary>
    public class JoystickOutputControl : JoystickControl
    {
        public byte UsageType { get; init; }
        public byte LedMode { get; init; }
        public byte Color1 { get; init; }
        public byte Color2 { get; init; }
        public byte Color3 { get; init; }
        public byte SourceSlot { get; set; }
        public byte SourceBit { get; init; }
        public byte SourcePort { get; init; }
        public byte SourceVirtual { get; init; }

        /// <summary>
        /// The parameter order differs from the input type: usage_type comes between control_number
        /// and vendor_id, so positional calls must follow this order.
        /// </summary>
        public JoystickOutputControl(
            byte port_number, byte control_number,
            byte usage_type,
            ushort vendor_id, ushort product_id,
            byte led_mode, byte color1, byte color2, byte color3,
            byte source_slot, byte source_bit, byte source_port, byte source_virtual
            ) : base(port_number, control_number, vendor_id, product_id)
        {
            UsageType = usage_type;
            LedMode = led_mode;
            Color1 = color1;
            Color2 = color2;
            Color3 = color3;
            SourceSlot = source_slot;
            SourceBit = source_bit;
            SourcePort = source_port;
            SourceVirtual = source_virtual;
        }

        /// <summary>
        /// As with the input type, each conversion creates a new object with all thirteen values
        /// copied.
        /// </summary>
        public static implicit operator JoystickOutputControl(JoystickMapOutStruct joystickMapOutStruct)
        {
            return new JoystickOutputControl(
                joystickMapOutStruct.port_number,
                joystickMapOutStruct.control_number,
                joystickMapOutStruct.usage_type,
                joystickMapOutStruct.vendor_id,
                joystickMapOutStruct.product_id,
                joystickMapOutStruct.led_mode,
                joystickMapOutStruct.color1,
                joystickMapOutStruct.color2,
                joystickMapOutStruct.color3,
                joystickMapOutStruct.source_slot,
                joystickMapOutStruct.source_bit,
                joystickMapOutStruct.source_port,
                joystickMapOutStruct.source_virtual);
        }

        /// <summary>
        /// Copies the same thirteen values back, so an object converted to a struct and back keeps
        /// equal property values.
        /// </summary>
        public static implicit operator JoystickMapOutStruct(JoystickOutputControl joystickOutputControl)
        {
            return new JoystickMapOutStruct()
            {
                port_number = joystickOutputControl.PortNumber,
                control_number = joystickOutputControl.ControlNumber,
                usage_type = joystickOutputControl.UsageType,
                vendor_id = joystickOutputControl.VendorID,
                product_id = joystickOutputControl.ProductID,
                led_mode = joystickOutputControl.LedMode,
                color1 = joystickOutputControl.Color1,
                color2 = joystickOutputControl.Color2,
                color3 = joystickOutputControl.Color3,
                source_slot = joystickOutputControl.SourceSlot,
                source_bit = joystickOutputControl.SourceBit,
                source_port = joystickOutputControl.SourcePort,
                source_virtual = joystickOutputControl.SourceVirtual,
            };
        }

        /// <summary>
        /// Passes the values in the constructor's own order, with usage type third. Like the input
        /// clone, the copy holds only value-type data and is independent of the source.
        /// </summary>
        public override object Clone()
        {
            return new JoystickOutputControl(
                PortNumber, ControlNumber,
                UsageType,
                VendorID, ProductID,
                LedMode, Color1, Color2, Color3,
                SourceSlot, SourceBit, SourcePort, SourceVirtual);
        }
    }
}
