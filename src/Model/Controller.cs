/*
 * Drives one connected controller board and its three motor slots. When the board has EFS, the
 * constructor reads the saved units, the persist flag and the LUT version from the board's EFS
 * files. It then reads the firmware and CPLD versions, builds the Slot objects, subscribes to the
 * settings and hardware-info events, and starts a background loop. Polling refreshes every slot
 * from the device about every 200 ms until the board reports an error state, and then it
 * disconnects. Setting the units, Dim or NeedToSaveEEPROM writes the value to the device and
 * pushes it to the slots. OptionSetEvent applies a whole settings set through those same setters.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Navigation;
using Thorlabs.MCM301.Shared.Common;
using Thorlabs.MCM301.Shared.CustomEnum;
using Thorlabs.MCM301.Shared.Event;
using Thorlabs.MCM301.Shared.Helper;
using Thorlabs.MCM301.Shared.Interfaces;
using Thorlabs.MCM301.Shared.SoftwareUpdateService;
using ObjectModel = Thorlabs.MCM301.Shared.ObjectModel;

namespace Thorlabs.MCM301.Plugin.Model
{
    /// <summary>
    /// Serves as the DataContext of a device's main view. It is IDestructible so the region adapter
    /// can call Destroy when the device leaves the region.
    /// </summary>
    public class Controller : BindableBase, IDestructible
    {
        #region const
        private const int defaultSoftwareLimitCWEncoder = Int32.MaxValue;
        private const int defaultSoftwareLimitCCWEncoder = Int32.MinValue;
        /// <summary>
        /// EFS file ids used with the SetEFSFile and GetEFSFile calls. Each file holds one kind of
        /// persisted data that this class reads or writes.
        /// </summary>
        const byte UnitFile = 151;
        const byte EEPROMSiginalFile = 152;
        const byte VelocityRationSlot4File = 148;
        const byte VelocityRationSlot5File = 149;
        const byte VelocityRationSlot6File = 150;
        private const byte LUTFile = 98;

        private const ObjectModel.Units default_linear_unit = ObjectModel.Units.Millimetres;
        private const ObjectModel.Units default_rotation_unit =
            ObjectModel.Units.Degrees;
        #endregion

        #region fields

        private readonly DeviceDetail deviceDetail;
        private readonly MCM301PluginController controller;
        private readonly IEventAggregator eventAggregator;
        private readonly IFirmwareVersionCheckAndUpdateService firmwareService;
        /// <summary>
        /// Set only in the constructor from GetEFSHWInfo. It stays false if that query fails, and
        /// while it is false every EFS read and write in this class is skipped.
        /// </summary>
        private bool eFSAvaliable;
        private string controllerName;
        private byte dim;
        private bool needToSaveEEPROM;
        private ObjectModel.Units linearUnit;
        private ObjectModel.Units rotationUnit;
        /// <summary>
        /// Read from the plugin controller on every use, so the controller field must be assigned
        /// before any device call.
        /// </summary>
        private int hdl => controller.Hdl;
        /// <summary>
        /// 此板是否监测到可能不支持的slot（版本号不确认、Unknown、or ProtocolError）
        /// </summary>
        private bool foundNotSupportSlot;
        #endregion

        #region public prop
        public string ControllerName
        {
            get => controllerName;
            set => SetProperty(ref controllerName, value);
        }

        /// <summary>
        /// Holds three slots, for ports 1, 2 and 3, created once in the constructor. It is null
        /// until then, so the unit and persist setters cannot run earlier.
        /// </summary>
        public ObservableCollection<Slot> Slots { get; }

        public byte Dim
        {
            get => dim;
            set
            {
                // The device is written only when the value actually changes. Assigning the
                // current value sends nothing.
                if (SetProperty(ref dim, value))
                {
                    MCM301CommandProvider.SetSystemDim(hdl, value);
                }
            }
        }

        /// <summary>
        /// Raw version bytes held as chars. Each entry is a number, not a digit character, and
        /// stays zero if its read fails.
        /// </summary>
        private char[] firmwareVersionSource { get; }

        private char[] cpldVersionSource { get; }

        private char[] lutVersionSource { get; }
        
        public string SerialNumber => deviceDetail.SerialNumber;
        public bool NeedToSaveEEPROM
        {
            get => needToSaveEEPROM;
            set
            {
                // On a change, a one-byte flag (1 or 0) is written to its EFS file when EFS is
                // available. The new value is then copied to every slot so the slots follow the
                // board setting.
                if (SetProperty(ref needToSaveEEPROM, value))
                {
                    if (eFSAvaliable)
                    {
                        MCM301CommandProvider.SetEFSFileInfo(hdl, EEPROMSiginalFile, 7, 0);
                        MCM301CommandProvider.SetEFSFileInfo(hdl, EEPROMSiginalFile, 7, 1);
                        MCM301CommandProvider.SetEFSFileData(hdl, EEPROMSiginalFile, 0, new byte[] { (byte)(needToSaveEEPROM ? 1 : 0) }, 1);
                    }

                    foreach (var item in Slots)
                    {
                        item.NeedToSaveEEPROM = needToSaveEEPROM;
                    }
                }
            }
        }

        public ObjectModel.Units LinearUnit
        {
            get => linearUnit;
            set
            {
                // Both units share one file, so changing either unit rewrites both bytes. Only
                // slots whose IsLinear is true take the new linear unit.
                if (SetProperty(ref linearUnit, value))
                {
                    WriteUnitToDeviceFile();

                    foreach (var item in Slots)
                    {
                        if (item.IsLinear)
                        {
                            item.SetUnit(linearUnit);
                        }
                    }
                }
            }
        }

        public ObjectModel.Units RotationUnit
        {
            get => rotationUnit;
            set
            {
                // Only slots that are not linear take the new rotation unit. The linear byte in
                // the file is rewritten unchanged.
                if (SetProperty(ref rotationUnit, value))
                {
                    WriteUnitToDeviceFile();

                    foreach (var item in Slots)
                    {
                        if (!item.IsLinear)
                        {
                            item.SetUnit(rotationUnit);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Stores the linear unit at byte 0 and the rotation unit at byte 1. The constructor reads
        /// this layout back with its two-byte GetEFSFileData call.
        /// </summary>
        private void WriteUnitToDeviceFile()
        {
            if (eFSAvaliable)
            {
                MCM301CommandProvider.SetEFSFileInfo(hdl, UnitFile, 7, 0);
                MCM301CommandProvider.SetEFSFileInfo(hdl, UnitFile, 7, 1);
                MCM301CommandProvider.SetEFSFileData(hdl, UnitFile, 0,
                    new byte[] { (byte)linearUnit, (byte)rotationUnit }, 2);
            }
        }

        /// <summary>
        /// Source index 2 is the first component, so a source of {0, 1, 7} prints "7.1.0".
        /// </summary>
        public string FirmwareVersion => $"{(int)firmwareVersionSource[2]}.{(int)firmwareVersionSource[1]}.{(int)firmwareVersionSource[0]}";

        public string CPLDVersion => $"{(int)cpldVersionSource[0]}.{(int)cpldVersionSource[1]}";

        public string LUTVersion => $"{(int)lutVersionSource[0]}.{(int)lutVersionSource[1]}";

        /// <summary>
        /// Returns the highest of the three versions, compared part by part after the firmware
        /// bytes are reversed into major-first order. When CPLD or LUT is higher, its two parts are
        /// kept and the third part becomes 0. Example: firmware {0,1,7} gives [7,1,0]. CPLD {7,2}
        /// is greater at the second part, so the result becomes [7,2,0]. LUT {6,5} is lower, so
        /// "7.2.0" is returned.
        /// </summary>
        public string PackageVersion
        {
            get
            {
                if (firmwareVersionSource.Length != 3 || cpldVersionSource.Length != 2 || lutVersionSource.Length != 2)
                {
                    return null;
                }

                // CharArrayToIntArray returns a new array, so the later writes into packageVersion
                // leave the source arrays untouched.
                char[] reverse = firmwareVersionSource.Reverse().ToArray();
                var firmwareVersion = CharArrayToIntArray(reverse);
                var cpldVersion = CharArrayToIntArray(cpldVersionSource);
                var lutVersion = CharArrayToIntArray(lutVersionSource);

                if (firmwareVersion == null && cpldVersion == null && lutVersion == null)
                {
                    return null;
                }

                var packageVersion = new[] { 0, 0, 0 };
                if (firmwareVersion != null)
                {
                    packageVersion = firmwareVersion;
                }

                if (cpldVersion != null && CompareVersion(packageVersion, cpldVersion) < 0)
                {
                    packageVersion[0] = cpldVersion[0];
                    packageVersion[1] = cpldVersion[1];
                    packageVersion[2] = 0;
                }

                if (lutVersion != null && CompareVersion(packageVersion, lutVersion) < 0)
                {
                    packageVersion[0] = lutVersion[0];
                    packageVersion[1] = lutVersion[1];
                    packageVersion[2] = 0;
                }
                return $"{packageVersion[0]}.{packageVersion[1]}.{packageVersion[2]}";
            }
        }

        /// <summary>
        /// Compares the formatted firmware version with SupportSpeedLimitVersion, and treats a
        /// non-negative SortVersion result as support. It is evaluated on each read.
        /// </summary>
        public bool IsSupportSettingSpeedLimit => FirmwareUpdateService.SortVersion(FirmwareVersion, SupportSpeedLimitVersion) >= 0;


        #endregion

        #region Pub/Sub

        /// <summary>
        /// Raised on the polling task's thread after each full pass over the slots.
        /// </summary>
        public event Action PollingExecute;

        #endregion

        public const string SupportSpeedLimitVersion = "7.1.0";
        public Controller(DeviceDetail device)
        {
            controllerName = device.FriendlyName + " (" + device.SerialNumber + ")";
            // The plugin controller must be stored before the first device call, because hdl reads
            // its Hdl.
            var controller = (MCM301PluginController)device.Plugin.GetControler();
            this.deviceDetail = device;
            this.controller = controller;

            // The backing fields are set directly rather than through the properties. The setters
            // write to the device and loop over Slots, which is still null here.
            linearUnit = default_linear_unit;
            rotationUnit = default_rotation_unit;

            firmwareVersionSource = new char[3];
            cpldVersionSource = new char[2];
            lutVersionSource = new char[2];
            needToSaveEEPROM = false;

            EFSHWInfoStruct eFSHWInfo = default;
            var result = MCM301CommandProvider.GetEFSHWInfo(hdl, ref eFSHWInfo);
            // If the query fails, eFSAvaliable stays false and the board is treated as having no
            // EFS.
            if (result == 0)
            {
                eFSAvaliable = eFSHWInfo.available == 1;
            }

            if (eFSAvaliable)
            {
                EFSFileInfoStruct efsFileInfo = default;
                result = MCM301CommandProvider.GetEFSFileInfo(hdl, UnitFile, ref efsFileInfo);
                // An exist value of zero means the file is absent, so the defaults set above are
                // kept.
                if (result == 0 && efsFileInfo.exist != 0)
                {
                    var unitInfo = new byte[2];
                    result = MCM301CommandProvider.GetEFSFileData(hdl, UnitFile, 0, 2, unitInfo);
                    if (result == 0)
                    {
                        // A linear unit is accepted if it is any defined enum value. A rotation
                        // unit must also lie between Radian and Rotations.
                        if (Enum.IsDefined(typeof(ObjectModel.Units), (int) unitInfo[0]))
                        {
                            linearUnit = (ObjectModel.Units) unitInfo[0];
                        }

                        if (unitInfo[1] >= (byte) ObjectModel.Units.Radian &&
                            unitInfo[1] <= (byte) ObjectModel.Units.Rotations &&
                            Enum.IsDefined(typeof(ObjectModel.Units), (int) unitInfo[1]))
                        {
                            rotationUnit = (ObjectModel.Units) unitInfo[1];
                        }
                    }
                }
                result = MCM301CommandProvider.GetEFSFileInfo(hdl, EEPROMSiginalFile, ref efsFileInfo);
                if (result == 0 && efsFileInfo.exist != 0)
                {
                    var eepromInfo = new byte[1];
                    result = MCM301CommandProvider.GetEFSFileData(hdl, EEPROMSiginalFile, 0, 1, eepromInfo);
                    if (result == 0)
                    {
                        // Only 0 and 1 are accepted. Any other stored byte leaves the flag false.
                        if (eepromInfo[0] == 0)
                        {
                            needToSaveEEPROM = false;
                        }
                        else if(eepromInfo[0] ==1)
                        {
                            needToSaveEEPROM = true;
                        }
                    }
                }

                result = MCM301CommandProvider.GetEFSFileInfo(hdl, LUTFile, ref efsFileInfo);
                if (result == 0 && efsFileInfo.exist != 0)
                {
                    var lutInfo = new byte[2];
                    // The LUT version is two bytes at offset 68 of the LUT file. If the file is
                    // missing, lutVersionSource stays {0,0} and LUTVersion reads "0.0".
                    result = MCM301CommandProvider.GetEFSFileData(hdl, LUTFile, 68, 2, lutInfo);
                    if (result == 0)
                    {
                        lutInfo.CopyTo(lutVersionSource, 0);
                    }
                }
            }


            eventAggregator = ContainerLocator.Container.Resolve<IEventAggregator>();
            firmwareService = ContainerLocator.Container.Resolve<IFirmwareVersionCheckAndUpdateService>();

            byte[] ports = { 1, 2, 3 };

            //set default unit is the same as bottom layout
            ObjectModel.Units[] slotUnit = { linearUnit, linearUnit, linearUnit };

            // Each port starts with the linear unit, and bit 6 of its feature_flags switches it to
            // the rotation unit. If GetStageParams fails, the port keeps the linear unit.
            for (int i = 0; i < ports.Length; i++)
            {
                StageParamsInfoStruct stageParam = default;
                result = MCM301CommandProvider.GetStageParams(hdl, ports[i], ref stageParam);
                if (result == 0 && (stageParam.feature_flags & (1 << 6)) != 0)
                {
                    slotUnit[i] = rotationUnit;
                }
            }

            byte[] firmwareReadSource = new byte[3];
            byte[] cpldReadSource = new byte[2];
            // The firmware bytes must be filled before isSupportSpeedLimit is computed below,
            // because that reads FirmwareVersion. If the read fails, both sources stay zero and
            // FirmwareVersion reads "0.0.0".
            result = MCM301CommandProvider.GetHardwareInfo(hdl, firmwareReadSource, 3, cpldReadSource, 2);
            if (result == 0)
            {
                firmwareReadSource.CopyTo(firmwareVersionSource, 0);
                cpldReadSource.CopyTo(cpldVersionSource, 0);
            }

            var isSupportSpeedLimit = IsSupportSettingSpeedLimit;

            // Each slot gets its own velocity-ratio EFS file id. It also gets the EFS, persist and
            // speed-limit flags as they stand at this point.
            Slots = new ObservableCollection<Slot>
            {
                new Slot(ports[0], controller, slotUnit[0], needToSaveEEPROM, eFSAvaliable, VelocityRationSlot4File, isSupportSpeedLimit),
                new Slot(ports[1], controller, slotUnit[1], needToSaveEEPROM, eFSAvaliable, VelocityRationSlot5File, isSupportSpeedLimit),
                new Slot(ports[2], controller, slotUnit[2], needToSaveEEPROM, eFSAvaliable, VelocityRationSlot6File, isSupportSpeedLimit)
            };

            // Only events whose serial number matches this board reach the handler. The third
            // argument keeps a strong reference to the handler, which is why Destroy unsubscribes.
            // This handler runs on a background thread, separate from the polling task.
            eventAggregator.GetEvent<OptionSetEvent>().Subscribe(OptionSetEventExecute, ThreadOption.BackgroundThread,
                true, i => i.serialNumber == SerialNumber);

            // The hardware-info handler runs on the publisher's thread, so the publisher can read
            // the filled-in versions as soon as Publish returns.
            eventAggregator.GetEvent<ReqHardwareInfoEvent>().Subscribe(ReqHardwareInfoEventExecute,
                ThreadOption.PublisherThread,
                true, i => i.SerialNumber == deviceDetail.SerialNumber);
            device.PropertyChanged += Device_PropertyChanged;

            // Assigned through Dim, so a nonzero value read back is sent to the device again by
            // SetSystemDim. A read of 0 matches the field and sends nothing.
            byte tempDim = 0;//DIM OFF
            result = MCM301CommandProvider.GetSystemDim(hdl, ref tempDim);
            if (result == 0)
            {
                Dim = tempDim;
            }

            // The polling loop starts last, after Slots and the units are set up, because it reads
            // Slots on every pass.
            Task.Factory.StartNew(Polling, TaskCreationOptions.LongRunning);

            LogHelper.Info(deviceDetail.SerialNumber, $"{deviceDetail.SerialNumber} connected");
        }

        private void ReqHardwareInfoEventExecute(ReqHardwareInfoEventInfo obj)
        {
            // An empty string is passed instead of a null PackageVersion.
            obj.PackageVersion = PackageVersion??string.Empty;
            obj.FirmwareVersion = FirmwareVersion;
            obj.CPLDVersion = CPLDVersion;
            obj.LUTVersion = LUTVersion;
        }

        private void Device_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(deviceDetail.FriendlyName))
            {
                // Rebuilds the display name in the same "FriendlyName (SerialNumber)" form the
                // constructor uses.
                ControllerName = deviceDetail.FriendlyName + " (" + deviceDetail.SerialNumber + ")";
            }
        }

        /// <summary>
        /// Loops until GetErrorState returns a nonzero value, then disconnects the plugin
        /// controller and ends; the loop has no other exit. Each pass reads the title and plug
        /// status of every slot. Motion data is read only for slots that are plugged in normally
        /// and not under remote control.
        /// </summary>
        private void Polling()
        {
            while (true)
            {
                var errorState = MCM301CommandProvider.GetErrorState(hdl);

                if (errorState != 0)
                {
                    controller.Disconnect();
                    break;
                }
                foreach (var slot in Slots)
                {
                    byte[] titleInfo;

                    var result = slot.GetTitle(out titleInfo);
                    if (result == 0)
                    {
                        // The title is ASCII padded with NUL characters, and the trailing ones are
                        // trimmed.
                        slot.SlotName = Encoding.ASCII.GetString(titleInfo).TrimEnd('\0');
                    }

                    result = slot.GetPnpStatus(out uint chStatus);
                    if (result == 0)
                    {
                        slot.DeviceStatus = (ControlDeviceStatus)chStatus;
                        // A status other than 0 and 1 requests one firmware-update check.
                        // foundNotSupportSlot then blocks repeats for all later passes and slots.
                        if (!foundNotSupportSlot && chStatus != 0 && chStatus != 1)
                        {
                            foundNotSupportSlot = true;
                            firmwareService.RequestFirmwareUpdateCheck(new DeviceVersionInfo()
                            {
                                SerialNumber = SerialNumber,
                                FirmwareVersion = FirmwareVersion,
                                CPLDVersion = CPLDVersion,
                                LUTVersion = LUTVersion
                            });
                        }

                    }
                    // A slot that is not Normal is marked IsPlugOff. When it is next seen Normal
                    // and not Remote, UpdateSpeedLimits runs once and the flag is cleared.
                    if (slot.DeviceStatus != ControlDeviceStatus.Normal)
                    {
                        slot.IsPlugOff = true;
                    }
                    else
                    {
                        result = slot.GetChanEnableState(out byte chanState);
                        if (result == 0)
                        {
                            // A channel state of 0x00 means Remote, and any other value means
                            // Local. In Remote, no stage, jog, motion or limit data is read, so
                            // those slot values keep their last state.
                            slot.ControlStatus = chanState == 0x00
                                ? ControlStatus.Remote
                                : ControlStatus.Local;
                        }
                        if (slot.ControlStatus != ControlStatus.Remote)
                        {
                            result = slot.GetStageParams(out var stageParams);
                            if (result == 0)
                            {
                                // Stage parameters are read again on every pass, so the travel
                                // range and speed limits follow whatever stage is currently
                                // attached.
                                slot.nm_Per_Count = stageParams.encoder_coefficient;
                                slot.ChangeTravel(stageParams.minimum_position, stageParams.maximum_position);
                                slot.MaximumSpeedSource = TransformMaxVelocity(stageParams);
                                slot.MaximumAccSource = TransformMaxAcc(stageParams);
                            }

                            result = slot.GetJogStepSize(out uint jogStepSize);
                            if (result == 0)
                            {
                                slot.JogStepSizeEncoder = jogStepSize;
                            }

                            result = slot.GetMotStatus(out int currentPosition, out uint status);
                            if (result == 0)
                            {
                                // Only one limit state is shown. Hardware CW wins over hardware
                                // CCW, then software CW, then software CCW. Example: status 0x05
                                // sets both the hardware and software CW bits and gives
                                // OnHardwareClockwiseLimit.
                                bool onHardwareClockwiseLimit = (status & 0x00000001) == 0x00000001;
                                bool onHardwareCounterClockwiseLimit = (status & 0x00000002) == 0x00000002;
                                bool onSoftwareClockwiseLimit = (status & 0x00000004) == 0x00000004;
                                bool onSoftwareCounterClockwiseLimit = (status & 0x00000008) == 0x00000008;

                                if (onHardwareClockwiseLimit)
                                {
                                    slot.LimitState = LimitState.OnHardwareClockwiseLimit;
                                }
                                else if (onHardwareCounterClockwiseLimit)
                                {
                                    slot.LimitState = LimitState.OnHardwareCounterClockwiseLimit;
                                }
                                else if (onSoftwareClockwiseLimit)
                                {
                                    slot.LimitState = LimitState.OnSoftwareClockwiseLimit;
                                }
                                else if (onSoftwareCounterClockwiseLimit)
                                {
                                    slot.LimitState = LimitState.OnSoftwareCounterClockwiseLimit;
                                }
                                else
                                {
                                    slot.LimitState = LimitState.Normal;
                                }

                                var isMovingForward = slot.IsMovingForward = (status & 0x00000010) == 0x00000010;
                                var isMovingBackward = slot.IsMovingBackward = (status & 0x00000020) == 0x00000020;
                                //not exposed
                                bool isJogMove = (status & 0x00000040) == 0x00000040;

                                bool isMovingContinuous = (status & 0x00000080) == 0x00000080;

                                // The previous Homing value is kept so the end of a homing run can
                                // be detected. If homing stops without a stop command and without
                                // the homed bit 0x400, the home-failed warning is shown.
                                var oldHoming = slot.Homing;
                                var isHoming = slot.Homing = (status & 0x0000200) == 0x000200;

                                slot.Homed = (status & 0x0000400) == 0x0000400;

                                if (oldHoming && !isHoming && !slot.IsStopCommandExecute && !slot.Homed)
                                {
                                    slot.IsStopCommandExecute = false;
                                    slot.ShowHomeFailedWarning = true;
                                }

                                // Once every motion bit is clear, a pending stop is treated as
                                // finished and IsStopCommandExecute is reset.
                                if (!isHoming && !isMovingForward && !isMovingBackward && !isJogMove && !isMovingContinuous && slot.IsStopCommandExecute)
                                {
                                    slot.IsStopCommandExecute = false;
                                }

                                slot.StageStatus = isMovingForward || isMovingBackward || isJogMove || isMovingContinuous ||
                                                       slot.Homing
                                    ? StageStatus.HomingOrMoving
                                    : StageStatus.Idle;

                                slot.EncoderCount = currentPosition;

                            }

                            result = slot.GetSoftwareLimit(out int cwLimitStatus, out int cwEncoderCount, out int ccwLimitStatus, out int ccwEncoderCount);
                            if (result == 0)
                            {
                                // A zero limit status means there is no software limit on that
                                // side, and it is stored as null.
                                slot.SoftwareLimitCW = cwLimitStatus != 0 ? cwEncoderCount : default(int?);
                                slot.SoftwareLimitCCW = ccwLimitStatus != 0 ? ccwEncoderCount : default(int?);
                            }

                            if(slot.IsPlugOff)
                            {
                                slot.UpdateSpeedLimits();
                                slot.IsPlugOff = false;
                            }
                        }
                    }
                }


                PollingExecute?.Invoke();
                // Sets the poll period: 200 ms plus the time spent in the device calls.
                Thread.Sleep(200);

            }
            LogHelper.Info(deviceDetail.SerialNumber, $"{deviceDetail.SerialNumber} end loop");
        }

        /// <summary>
        /// Adds every supported joystick reachable from port to joysticks, and returns false on the
        /// first failed device call. A hub is searched recursively at port+1 through
        /// port+hub_port_count, stopping at the first false. For example, a two-port hub on port 1
        /// queries ports 2 and 3. A hub with zero ports returns false, because tempResult starts
        /// false. Joysticks added before a failure stay in the list.
        /// </summary>
        public bool QueryJoystick(byte port, List<Joystick> joysticks)
        {
            JoystickInfoStruct joystickInfo = default;
            var result = MCM301CommandProvider.GetJoystickInfo(hdl, port, ref joystickInfo);
            if (result == 0)
            {
                if (joystickInfo.is_hub == 1)
                {
                    bool tempResult = false;
                    for (byte i = 1; i <= joystickInfo.hub_port_count; i++)
                    {
                        tempResult = QueryJoystick((byte)(port+i), joysticks);
                        if (!tempResult)
                        {
                            break;
                        }
                    }
                    return tempResult;
                }
                // Only the two joystick models are collected. Other devices return true without
                // being added.
                if ((joystickInfo.product_id == Joystick.MCMK3_Product_ID && joystickInfo.vendor_id == Joystick.MCMK3_Vendor_ID)
                    || (joystickInfo.product_id == Joystick.MCMJ1_Product_ID && joystickInfo.vendor_id == Joystick.MCMJ1_Vendor_ID))
                {
                    // Input controls are read with control type 0 and output controls with type 1.
                    // Any failed read returns false, and the joystick is not added.
                    Joystick joystick = new Joystick(joystickInfo.vendor_id, joystickInfo.product_id, joystickInfo.input_control_count, joystickInfo.output_control_count, port);
                    for (int i = 0; i < joystickInfo.input_control_count; i++)
                    {
                        JoystickControlInfoStruct joystickControlInfo = default;
                        result = MCM301CommandProvider.GetJoystickControlInfo(hdl, port, 0, (byte)i,
                            ref joystickControlInfo);
                        if (result == 0)
                        {
                            JoystickMapInStruct joystickMapInInfo = default;
                            result = MCM301CommandProvider.GetJoystickMapInControlInfo(hdl, port, (byte)i, ref joystickMapInInfo);
                            if (result == 0)
                            {
                                joystick.JoystickInputControls[i] = (JoystickInputControl)joystickMapInInfo;
                            }
                            else
                            {
                                return false;
                            }
                        }
                        else
                        {
                            return false;
                        }
                    }
                    for (int i = 0; i < joystickInfo.output_control_count; i++)
                    {
                        JoystickControlInfoStruct joystickControlInfo = default;
                        result = MCM301CommandProvider.GetJoystickControlInfo(hdl, port, 1, (byte)i,
                            ref joystickControlInfo);
                        if (result == 0)
                        {
                            JoystickMapOutStruct joystickMapOutInfo = default;
                            result = MCM301CommandProvider.GetJoystickMapOutControlInfo(hdl, port, (byte)i, ref joystickMapOutInfo);
                            if (result == 0)
                            {
                                joystick.JoystickOutputControls[i] = (JoystickOutputControl)joystickMapOutInfo;
                            }
                            else
                            {
                                return false;
                            }

                        }
                        else
                        {
                            return false;
                        }
                    }
                    // The joystick is added only after every control mapping has been read.
                    joystick.CheckJoystick();
                    joysticks.Add(joystick);
                    joystick.PackControls();
                    return true;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Applies a settings set only when NeedApplySet is true. The persist flag is set first, so
        /// the slots already carry it when units and limits are applied. Dim and the units go
        /// through their setters, which write to the device only on a change.
        /// </summary>
        private void OptionSetEventExecute(OptionSetEventInfo obj)
        {
            if (obj.NeedApplySet)
            {
                NeedToSaveEEPROM = obj.NeedPersistToDevice;
                if (obj.GenerateSetting != null)
                {
                    Dim = obj.GenerateSetting.DimValue;
                    LinearUnit = obj.GenerateSetting.LinearUnit;
                    RotationUnit = obj.GenerateSetting.RotationUnit;
                    foreach (var item in Slots)
                    {
                        // Slot names and the per-slot lookups are indexed by each slot's SlotID
                        // cast to int. A title is written for every slot, whatever EffectiveSet
                        // holds.
                        var subTitle = Encoding.ASCII.GetBytes(obj.GenerateSetting.SlotsNameDic[(int)item.SlotID]);
                        item.SetTitle(subTitle);

                        if (obj.GenerateSetting.EffectiveSet[(int) item.SlotID])
                        {
                            if (obj.GenerateSetting.SetSoftwareLimitDic[(int) item.SlotID])
                            {
                                // With software limits on, SetSoftLimit(2) runs if the first limit
                                // value equals the slot's encoder count, and SetSoftLimit(1) runs
                                // if the second one does; both can run. With limits off,
                                // SetSoftLimit(3) runs.
                                if (obj.GenerateSetting.SoftwareLimitDataDic[(int) item.SlotID].Item1 ==
                                    obj.GenerateSetting.EncoderCountDic[(int) item.SlotID])
                                {
                                    item.SetSoftLimit(2);
                                }
                                if (obj.GenerateSetting.SoftwareLimitDataDic[(int) item.SlotID].Item2 ==
                                    obj.GenerateSetting.EncoderCountDic[(int) item.SlotID])
                                {
                                    item.SetSoftLimit(1);
                                }
                            }
                            else
                            {
                                item.SetSoftLimit(3);
                            }

                            // Home and soft-limit parameters are saved to EEPROM only when the
                            // settings ask to persist.
                            if (obj.NeedPersistToDevice)
                            {
                                item.SetEEPROMPARAMSHome();
                                item.SetEEPROMPARAMSSoftLimit();
                            }
                        }
                    }
                }

                if (obj.OptionSetting != null)
                {
                    foreach (var option in obj.OptionSetting)
                    {
                        // Only Joystick options are applied, and null control entries are skipped.
                        // Mappings are saved for each joystick port only when persisting.
                        if (option is Joystick joystick)
                        {
                            foreach (var inputControl in joystick.JoystickInputControls)
                            {
                                if (inputControl != null)
                                {
                                    MCM301CommandProvider.SetJoystickMapInControlInfo(hdl, (JoystickMapInStruct)inputControl);
                                }
                            }

                            foreach (var outputControl in joystick.JoystickOutputControls)
                            {
                                if (outputControl != null)
                                {
                                    MCM301CommandProvider.SetJoystickMapOutControlInfo(hdl, (JoystickMapOutStruct)outputControl);
                                }
                            }

                            if (obj.NeedPersistToDevice)
                            {
                                MCM301CommandProvider.SetEEPROMPARAMSSoftJoystickIn(hdl, joystick.Port);
                                MCM301CommandProvider.SetEEPROMPARAMSSoftJoystickOut(hdl, joystick.Port);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes the handlers added in the constructor, which the strong event subscriptions
        /// would otherwise keep alive. The region adapter calls it when the device view is removed.
        /// </summary>
        public void Destroy()
        {
            eventAggregator.GetEvent<OptionSetEvent>().Unsubscribe(OptionSetEventExecute);
            eventAggregator.GetEvent<ReqHardwareInfoEvent>().Unsubscribe(ReqHardwareInfoEventExecute);
            deviceDetail.PropertyChanged -= Device_PropertyChanged;
            LogHelper.Info(SerialNumber, $"{SerialNumber} disconnected");
        }

        /// <summary>
        /// Widens each char to its numeric value. Returns null only for a null array.
        /// </summary>
        private int[] CharArrayToIntArray(char[] charArray)
        {
            if (charArray == null)
            {
                return null;
            }
            int[] result = new int[charArray.Length];
            for (int i = 0; i < charArray.Length; i++)
            {
                result[i] = charArray[i];
            }
            return result;
        }

        /// <summary>
        /// Compares element by element from index 0. If one array is a prefix of the other, the
        /// longer one is greater. Example: [7,1,0] against [7,1] gives 1, and [7,1] against [7,2]
        /// gives -1.
        /// </summary>
        private int CompareVersion(int[] a, int[] b)
        {
            for (int i = 0, len = Math.Min(a.Length, b.Length); i < len; i++)
            {
                if (a[i] > b[i]) return 1;

                if (a[i] < b[i]) return -1;
            }

            if (a.Length == b.Length)
            {
                return 0;
            }
            else if (a.Length > b.Length)
            {
                return 1;
            }
            else
            {
                return -1;
            }
        }

        /// <summary>
        /// The result is encoder_coefficient times 2^micro_stepping_mode, divided by
        /// counts_per_unit/100000, times acceleration·2^-40/6.25e-14. With counts_per_unit at
        /// 100000 the divisor is 1. With counts_per_unit at 0, the double division gives infinity
        /// or NaN instead of throwing.
        /// </summary>
        private double TransformMaxAcc(StageParamsInfoStruct infoStruct)
        {
            uint acceleration = infoStruct.acceleration;
            uint counts_per_unit = infoStruct.counts_per_unit;
            float encoder_coefficient = infoStruct.encoder_coefficient;
            int micro_stepping_mode = infoStruct.micro_stepping_mode;

            double temp1 = acceleration * Math.Pow(2, -40) / (6.25 * Math.Pow(10, -14));
            double temp2 = counts_per_unit / 100000.0;

            return encoder_coefficient * Math.Pow(2, micro_stepping_mode) / temp2 * temp1;
        }

        /// <summary>
        /// Has the same form as TransformMaxAcc, with maximum_speed·2^-18/2.5e-7 in place of the
        /// acceleration term.
        /// </summary>
        private double TransformMaxVelocity(StageParamsInfoStruct infoStruct)
        {
            uint maximum_speed = infoStruct.maximum_speed;
            uint counts_per_unit = infoStruct.counts_per_unit;
            float encoder_coefficient = infoStruct.encoder_coefficient;
            int micro_stepping_mode = infoStruct.micro_stepping_mode;
            double temp1 = maximum_speed * Math.Pow(2, -18) / (2.5 * Math.Pow(10, -7));
            double temp2 = counts_per_unit / 100000.0;
            return encoder_coefficient * Math.Pow(2, micro_stepping_mode) / temp2 * temp1;
        }
    }
}
