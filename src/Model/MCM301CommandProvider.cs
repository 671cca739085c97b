using System.Runtime.InteropServices;
using Thorlabs.MCM301.Shared.ParameterType;

namespace Thorlabs.MCM301.Plugin.Model
{
    /// <summary>
    /// Whether the controller has an EFS (flash file system), and the largest file it holds.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct EFSHWInfoStruct
    {
        public byte available;
        public uint maximum_file_size;
    }

    /// <summary>
    /// One EFS file: exist is non-zero when the file is there.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct EFSFileInfoStruct
    {
        public byte exist;
        public byte attribute;
        public uint file_size;
    }

    /// <summary>
    /// The stage in a slot. encoder_coefficient is nm per count for a linear stage and nrad per
    /// count for a rotation stage (feature bit 6); positions are in counts.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct StageParamsInfoStruct
    {
        public float encoder_coefficient;
        public uint minimum_position;
        public uint maximum_position;
        public uint maximum_speed;
        public uint acceleration;
        public uint counts_per_unit;
        public int micro_stepping_mode;
        public uint feature_flags;
    }

    /// <summary>
    /// The device on a joystick port: a hub with hub_port_count ports behind it, or a joystick.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct JoystickInfoStruct
    {
        public byte is_hub;
        public byte hub_port_count;
        public ushort vendor_id;
        public ushort product_id;
        public byte input_control_count;
        public byte output_control_count;
    }

    /// <summary>
    /// One control of a joystick: control_type 0 is an input, 1 an output.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct JoystickControlInfoStruct
    {
        public byte control_type;
        public byte control_number;
    }

    /// <summary>
    /// The mapping of one joystick input, stored at port_number / control_number.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct JoystickMapInStruct
    {
        public byte port_number;
        public byte control_number;
        public ushort vendor_id;
        public ushort product_id;
        public byte target_port_number;
        public ushort target_control_number;
        public byte destination_slots;
        public byte destination_bit;
        public byte destination_port;
        public byte destination_virtual;
        public byte speed;
        public byte reverse;
        public byte dead_band;
        public uint mode;
        public byte enable;
    }

    /// <summary>
    /// The mapping of one joystick output, stored at port_number / control_number.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct JoystickMapOutStruct
    {
        public byte port_number;
        public byte control_number;
        public byte usage_type;
        public ushort vendor_id;
        public ushort product_id;
        public byte led_mode;
        public byte color1;
        public byte color2;
        public byte color3;
        public byte source_slot;
        public byte source_bit;
        public byte source_port;
        public byte source_virtual;
    }

    /// <summary>
    /// The controller's native library. Every call returns 0 on success and non-zero on failure,
    /// except List and Open (see there). Slots are 1 to 3.
    /// </summary>
    public static class MCM301CommandProvider
    {
        private const string Lib = "MCM301Lib";

        /// <summary>
        /// Fills serialNumbers with the serial numbers of the controllers present, comma-separated
        /// ASCII, and returns their count, or a negative error.
        /// </summary>
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int List(byte[] serialNumbers, int length);

        /// <summary>
        /// Returns a handle (0 or more), or a negative error.
        /// </summary>
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Open(string serialNumber);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Close(int hdl);

        /// <summary>
        /// Non-zero once the handle is no longer usable.
        /// </summary>
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetErrorState(int hdl);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetHardwareInfo(int hdl, byte[] firmware, int firmwareLength, byte[] cpld, int cpldLength);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetSystemDim(int hdl, ref byte dim);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SetSystemDim(int hdl, byte dim);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetEFSHWInfo(int hdl, ref EFSHWInfoStruct info);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetEFSFileInfo(int hdl, byte file, ref EFSFileInfoStruct info);

        /// <summary>
        /// mode 0 deletes the file, mode 1 creates it empty.
        /// </summary>
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SetEFSFileInfo(int hdl, byte file, byte attribute, byte mode);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetEFSFileData(int hdl, byte file, int offset, int length, byte[] data);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SetEFSFileData(int hdl, byte file, int offset, byte[] data, int length);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetSlotTitle(int hdl, byte slot, byte[] title, int length);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SetSlotTitle(int hdl, byte slot, byte[] title, int length);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetSlotDeviceType(int hdl, byte slot, byte[] deviceType, int length);

        /// <summary>
        /// 0 is attached and normal, 1 disabled or unattached.
        /// </summary>
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetPnpStatus(int hdl, byte slot, ref uint status);

        /// <summary>
        /// 1 is enabled (local control), 0 disabled.
        /// </summary>
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetChanEnableState(int hdl, byte slot, ref byte state);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SetChanEnableStatus(int hdl, byte slot, byte state);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetStageParams(int hdl, byte slot, ref StageParamsInfoStruct info);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetJogParams(int hdl, byte slot, ref uint stepSize);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SetJogParams(int hdl, byte slot, uint stepSize);

        /// <summary>
        /// percent is 1 to 100.
        /// </summary>
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetSpeedLimit(int hdl, byte slot, SpeedChannel channel, ref double percent);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SetSpeedLimit(int hdl, byte slot, SpeedChannel channel, double percent);

        /// <summary>
        /// Status bits: 0x1/0x2 hardware CW/CCW limit, 0x4/0x8 software CW/CCW limit, 0x10/0x20
        /// moving forward/backward, 0x40 jogging, 0x80 continuous move, 0x200 homing, 0x400 homed.
        /// </summary>
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetMotStatus(int hdl, byte slot, ref int position, ref uint status);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetSoftwareLimit(int hdl, byte slot, ref int setCW, ref int cw, ref int setCCW, ref int ccw);

        /// <summary>
        /// mode 2 sets the CW limit at the current position, 1 the CCW limit, 3 clears both.
        /// </summary>
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SetSoftLimit(int hdl, byte slot, byte mode);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SetMOTEncCounter(int hdl, byte slot, int count);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int MoveAbsolute(int hdl, byte slot, int target);

        /// <summary>
        /// direction 0 is forward (counts rise), 1 backward.
        /// </summary>
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int MoveJog(int hdl, byte slot, byte direction);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int MoveVelocity(int hdl, byte slot, byte direction, byte ratio);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Home(int hdl, byte slot);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Stop(int hdl, byte slot);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int ChanIdentify(int hdl, byte slot);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SetEEPROMPARAMSHome(int hdl, byte slot);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SetEEPROMPARAMSSoftLimit(int hdl, byte slot);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SetEEPROMPARAMSJogParams(int hdl, byte slot);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SetEEPROMPARAMSSoftJoystickIn(int hdl, byte port);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SetEEPROMPARAMSSoftJoystickOut(int hdl, byte port);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetJoystickInfo(int hdl, byte port, ref JoystickInfoStruct info);

        /// <summary>
        /// type 0 is an input control, 1 an output control.
        /// </summary>
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetJoystickControlInfo(int hdl, byte port, byte type, byte index, ref JoystickControlInfoStruct info);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetJoystickMapInControlInfo(int hdl, byte port, byte index, ref JoystickMapInStruct info);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetJoystickMapOutControlInfo(int hdl, byte port, byte index, ref JoystickMapOutStruct info);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SetJoystickMapInControlInfo(int hdl, JoystickMapInStruct info);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SetJoystickMapOutControlInfo(int hdl, JoystickMapOutStruct info);
    }
}
