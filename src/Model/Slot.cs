/*
 * Models one motor slot of the controller as a bindable view-model object. It holds the slot's
 * state, converts between encoder counts and the selected display unit, and forwards user actions
 * to MCM301CommandProvider using the handle taken from the plugin controller. Position, travel and
 * jog size are kept as raw encoder values and turned into display values through Converter, which
 * depends on nm_per_count. Editable settings follow a Temp pattern: a dialog edits the Temp
 * property, an OK command copies it into the committed property whose setter talks to the device,
 * and a Cancel command copies it back. Status setters re-query the commands' CanExecute, so the
 * enable and lock state reported for the device decides which buttons are usable.
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Navigation;
using System;
using System.Text;
using System.Windows;

using Thorlabs.MCM301.Plugin.Localization;
using Thorlabs.MCM301.Plugin.Model;
using Thorlabs.MCM301.Shared.CustomEnum;
using Thorlabs.MCM301.Shared.ObjectModel;
using Thorlabs.MCM301.Shared.ParameterType;
using Unity;
using Thorlabs.PluginInterfaces;

namespace Thorlabs.MCM301.Plugin.Model
{
    /// <summary>
    /// One instance serves one slot; every device call passes the controller's handle together with
    /// this slotID, and SetUnit rebuilds all unit-dependent values from the stored encoder values.
    /// </summary>
    public class Slot : BindableBase, IDestructible
    {
        /// <summary>
        /// EFS file number holding the stored drive velocity ratio; the constructor reads it and
        /// the VelocityRation setter rewrites it, both only when eFsAvailable is true.
        /// </summary>
        readonly byte velocityRatioFile;
        readonly bool eFsAvailable;
        /// <summary>
        /// Only Hdl is read from it, through the hdl property, at the moment of each device call.
        /// </summary>
        MCM301PluginController controller;
        byte slotID;
        string slotType;
        /// <summary>
        /// Display unit; IsLinear treats values at or below Units.um as linear, and Converter
        /// splits the linear and rotary families by the same kind of test.
        /// </summary>
        Units units;
        /// <summary>
        /// Unit in which raw encoder values are expressed: Units.um for a linear stage, switched to
        /// Units.urad by the constructor for a rotary one. Converter treats both as counts scaled
        /// by nm_per_count.
        /// </summary>
        public Units EncoderTypeUnit { get; set; } = Units.um;
        /// <summary>
        /// Unit of MaximumSpeedSource and MaximumAccSource. Only the rotary branch of the
        /// constructor assigns it (Units.nrad), so a linear slot keeps the enum's default value.
        /// </summary>
        Units defaultEncoderUnit;
        /// <summary>
        /// Gates the jog and move speed-limit setters, UpdateSpeedLimits, the OK commands that
        /// forward ratios and SetMoveSpeedLimitCommand.
        /// </summary>
        bool isSupportSettingSpeedLimit;
        bool needToSaveEEPROM;

        public bool IsSupportSettingSpeedLimit
        {
            get { return this.isSupportSettingSpeedLimit; }
            set { SetProperty(ref this.isSupportSettingSpeedLimit, value); }
        }

        /// <summary>
        /// when need to save EEPROM's param, set NeedToSaveEEPROM true
        /// </summary>
        public bool NeedToSaveEEPROM
        {
            get { return this.needToSaveEEPROM; }
            // There is no change check: assigning true writes all three EEPROM parameter groups on
            // every assignment, even when the flag was already true, while assigning false only
            // clears it. No PropertyChanged is raised for this property.
            set 
            {
                this.needToSaveEEPROM = value;

                if (this.needToSaveEEPROM)
                {
                    // Important!
                    // 
                    // If there are many kind of things you need to save to the EEPROM, they were divided into three parts don't be saved all.
                    // However, more safety way is set it all three parts every time when anything is changed. So all we need to do is set 
                    // NeedToSaveEEPROM = true if there is any change, then the EEPROM will be setted.
                    MCM301CommandProvider.SetEEPROMPARAMSHome(this.hdl, this.slotID);
                    MCM301CommandProvider.SetEEPROMPARAMSSoftLimit(this.hdl, this.slotID);
                    MCM301CommandProvider.SetEEPROMPARAMSJogParams(this.hdl, this.slotID);
                }    
            }
        }


        LimitState limitState;
        public LimitState LimitState
        {
            get { return this.limitState; }
            set { this.SetProperty(ref this.limitState, value); }
        }

        float nm_per_count;
        /// <summary>
        /// Nanometres per encoder count. Converter multiplies or divides by it for Units.um and
        /// Units.urad, so while it is 0 every such conversion gives 0. The setter raises no change
        /// notification, so displayed values refresh only when something else raises them.
        /// </summary>
        public float nm_Per_Count
        {
            get { return this.nm_per_count; }
            set { this.nm_per_count = value; }
        }

        double maximum_speed_source;
        public double MaximumSpeedSource
        {
            get { return this.maximum_speed_source; }
            set
            {
                // MaximumSpeed and the three ratio-based speeds are all computed from this value,
                // so each is re-raised when it really changes.
                if (SetProperty(ref this.maximum_speed_source, value))
                {
                    RaisePropertyChanged(nameof(MaximumSpeed));
                    RaisePropertyChanged(nameof(SpeedInVelocityRatio));
                    RaisePropertyChanged(nameof(JogSpeedInVelocityRatio));
                    RaisePropertyChanged(nameof(MoveSpeedInVelocityRatio));
                }
            }
        }

        double maximum_acc_source;
        public double MaximumAccSource
        {
            get { return this.maximum_acc_source; }
            set
            {
                // MaximumAcc is computed from this value on each read, so it is re-raised here.
                if (SetProperty(ref this.maximum_acc_source, value))
                {
                    RaisePropertyChanged(nameof(MaximumAcc));
                }
            }
        }


        int encoderCount;
        public int EncoderCount
        {
            get { return this.encoderCount; }
            set
            {
                // The display string converts this count on each read, so it must be re-raised
                // whenever the count changes.
                if (SetProperty(ref this.encoderCount, value))
                {
                    RaisePropertyChanged(nameof(CurrentPositionToDisplay)); 
                }
            }
        }

        string slotName;
        public string SlotName
        {
            get { return this.slotName; }
            set { SetProperty(ref this.slotName, value); }
        }

        bool homed;
        public bool Homed
        {
            get { return this.homed; }
            set { this.SetProperty(ref this.homed, value); }
        }

        bool homing;
        public bool Homing
        {
            get { return this.homing; }
            set { this.SetProperty(ref this.homing, value); }
        }

        double jogStepSize;
        public double JogStepSize
        {
            get { return this.jogStepSize; }
            set
            {
                if (this.SetProperty(ref this.jogStepSize, value))
                {
                    // Committing a step size converts it from the display unit to encoder units
                    // and sends it to the device. The cast to uint drops the fraction, e.g. 12.9
                    // counts is sent as 12. The jog EEPROM group is also written when
                    // NeedToSaveEEPROM is on.
                    double jogStepSizeEncoder_temp = Converter(this.jogStepSize, this.units, this.EncoderTypeUnit);
                    MCM301CommandProvider.SetJogParams(hdl, this.slotID, (uint)jogStepSizeEncoder_temp);

                    if (this.needToSaveEEPROM)
                        MCM301CommandProvider.SetEEPROMPARAMSJogParams(this.hdl, this.slotID);
                }
            }
        }

        double jogStepSizeTemp;
        /// <summary>
        /// Edited copy of JogStepSize bound to the jog dialog; JogOKCommand commits it and
        /// JogCancelCommand restores it from the committed value.
        /// </summary>
        public double JogStepSizeTemp
        {
            get { return this.jogStepSizeTemp; }
            set { this.SetProperty(ref this.jogStepSizeTemp, value); }
        }

        uint jogStepSizeEncoder;
        public uint JogStepSizeEncoder
        {
            get 
            {
                return this.jogStepSizeEncoder; 
            }
            set 
            {
                // This holds the value read back from the device. The backing field jogStepSize is
                // written directly so that the JogStepSize setter does not send the same value
                // straight back to the device; the edit copy is refreshed and the display name
                // raised by hand.
                if (this.SetProperty(ref this.jogStepSizeEncoder, value))
                {
                    this.jogStepSize = Converter(this.JogStepSizeEncoder, this.EncoderTypeUnit, this.units);
                    this.JogStepSizeTemp = this.jogStepSize;
                    RaisePropertyChanged(nameof(JogStepSize));
                }
            } 
        }

        /// <summary>
        /// Stored in the display unit, unlike the travel ends; SetUnit converts it when the unit
        /// changes and StartRunCommandExecute converts it to encoder units before moving.
        /// </summary>
        double targetPosition;
        public double TargetPosition
        {
            get { return this.targetPosition; }
            set { this.SetProperty(ref this.targetPosition, value); }
        }

        /// <summary>
        /// Display-unit lower travel bound, rebuilt by ChangeTravel from the encoder travel.
        /// </summary>
        double minPosition;
        public double MinPosition
        {
            get { return this.minPosition; }
            set { this.SetProperty(ref this.minPosition, value); }
        }

        double maxPosition;
        public double MaxPosition
        {
            get { return this.maxPosition; }
            set { this.SetProperty(ref this.maxPosition, value); }
        }

        StageStatus stageStatus;
        public StageStatus StageStatus
        {
            get { return this.stageStatus; }
            set
            {
                // Set Zero is refused while the stage moves, so it is re-queried on each change.
                if (this.SetProperty(ref this.stageStatus, value))
                {
                    this.SetZeroCommand.RaiseCanExecuteChanged();
                }
            }
        }

        ControlStatus controlStatus;
        public ControlStatus ControlStatus
        {
            get { return this.controlStatus; }
            set
            {
                // Every command whose CanExecute tests controlStatus is re-queried;
                // ChangeEnableCommand is left out because its predicate reads only deviceStatus.
                if (this.SetProperty(ref this.controlStatus, value))
                {
                    HomeBtnCommand.RaiseCanExecuteChanged();

                    IdentifyControlCommand.RaiseCanExecuteChanged();
                    MoveAdjustLeftCommand.RaiseCanExecuteChanged();

                    StartRunCommand.RaiseCanExecuteChanged();
                    MoveAdjustRightCommand.RaiseCanExecuteChanged();
                    SetZeroCommand.RaiseCanExecuteChanged();
                    StopCommand.RaiseCanExecuteChanged();

                    SetMoveSpeedLimitCommand.RaiseCanExecuteChanged();
                }
            }
        }
        ControlDeviceStatus deviceStatus;
        public ControlDeviceStatus DeviceStatus
        {
            get { return this.deviceStatus; }
            set 
            {
                // This switch runs before deviceStatus is updated, so it sees the old value: the
                // device type is re-read only when Enable is assigned while the status is already
                // Enable, a case in which SetProperty below reports no change. A move from Disable
                // to Enable does not read the type here.
                switch (this.deviceStatus)
                {
                    case ControlDeviceStatus.Enable:
                        switch (value)
                        {
                            case ControlDeviceStatus.Enable:
                                // The device fills a fixed 16-byte buffer with ASCII text;
                                // trailing NUL padding is trimmed, e.g. a 5-character type leaves
                                // 11 NULs to remove.
                                byte[] tempArray = new byte[16];
                                MCM301CommandProvider.GetSlotDeviceType(this.hdl, this.slotID, tempArray, 16);
                                this.slotType = Encoding.ASCII.GetString(tempArray).TrimEnd('\0');
                                RaisePropertyChanged(nameof(SlotType));
                                break;
                        }
                        break;
                }

                if (this.SetProperty(ref this.deviceStatus, value))
                {
                    // A real status change re-queries every command whose predicate reads
                    // deviceStatus, including ChangeEnableCommand.
                    this.ChangeEnableCommand.RaiseCanExecuteChanged();

                    this.HomeBtnCommand.RaiseCanExecuteChanged();

                    this.IdentifyControlCommand.RaiseCanExecuteChanged();
                    this.MoveAdjustLeftCommand.RaiseCanExecuteChanged();

                    this.StartRunCommand.RaiseCanExecuteChanged();
                    this.MoveAdjustRightCommand.RaiseCanExecuteChanged();
                    this.SetZeroCommand.RaiseCanExecuteChanged();
                    this.StopCommand.RaiseCanExecuteChanged();

                    this.SetMoveSpeedLimitCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// position encoder when the LimitState == LimitState.CCW)
        /// </summary>
        uint minPositionEncoder;
        public uint MinPositionEncoder
        {
            get 
            {
                return this.minPositionEncoder;
            }
            set
            {
                // LimitShowString is derived from both travel ends, so it is raised on each change
                // of either one.
                if(this.SetProperty(ref this.minPositionEncoder, value))
                     RaisePropertyChanged(nameof(LimitShowString));
        
            } 
        }

        /// <summary>
        /// position encoder when the LimitState == LimitState.CW)
        /// </summary>
        uint maxPositionEncoder;
        public uint MaxPositionEncoder
        {
            get 
            { 
                return this.maxPositionEncoder; 
            }
            set 
            {
                if (this.SetProperty(ref this.maxPositionEncoder, value))
                     RaisePropertyChanged(nameof(LimitShowString));
            } 
        }

        int? softwareLimitCW;
        /// <summary>
        /// Nullable; this class only stores the value and sends nothing to the device for it.
        /// </summary>
        public int? SoftwareLimitCW
        {
            get { return this.softwareLimitCW; }
            set { this.SetProperty(ref this.softwareLimitCW, value); }
        }

        int? softwareLimitCCW;
        public int? SoftwareLimitCCW
        {
            get { return this.softwareLimitCCW; }
            set { this.SetProperty(ref this.softwareLimitCCW, value); }
        }

        byte velocityRation;
        public byte VelocityRation
        {
            get { return this.velocityRation; }
            set 
            {
                // Committed drive ratio used by VelocityRunCommand. When EFS is available a change
                // is persisted: two file-info calls on velocityRatioFile, then the single ratio
                // byte is written at offset 0, the same offset the constructor reads back.
                if (this.SetProperty(ref this.velocityRation, value))
                {
                    if (this.eFsAvailable)
                    {
                        MCM301CommandProvider.SetEFSFileInfo(this.hdl, this.velocityRatioFile, 7, 0);
                        MCM301CommandProvider.SetEFSFileInfo(this.hdl, this.velocityRatioFile, 7, 1);  
                        MCM301CommandProvider.SetEFSFileData(this.hdl, this.velocityRatioFile, 0, new byte[1] { this.velocityRation }, 1);
                    }
                }
            }
        }

        byte velocityRationTemp;
        public byte VelocityRationTemp
        {
            get { return this.velocityRationTemp; }
            set 
            {
                // Edited copy for the drive dialog; SpeedInVelocityRatio follows it, so the dialog
                // previews the resulting speed before DriveOKCommand commits it.
                if (this.SetProperty(ref this.velocityRationTemp, value))
                {
                    RaisePropertyChanged(nameof(SpeedInVelocityRatio));
                }
            }
        }

        public double SpeedInVelocityRatio
        {
            get
            {
                // A percentage of MaximumSpeed, e.g. a MaximumSpeed of 50 with a ratio of 20 gives
                // 50 * 20 / 100 = 10. MaximumSpeed is a double, so the division is not an integer
                // division.
                return this.MaximumSpeed * this.velocityRationTemp / 100;
            }
        }

        byte jogVelocityRation;
        public byte JogVelocityRation
        {
            get
            {
                return this.jogVelocityRation;
            }
            set
            {
                // Nothing happens when the value is unchanged or the feature is unsupported.
                // Otherwise the value is sent, then read back from the device and rounded, so the
                // stored ratio is the one the device reports. No PropertyChanged is raised here.
                if (this.jogVelocityRation != value && isSupportSettingSpeedLimit)
                {
                    double preJogRation = this.jogVelocityRation;
                    MCM301CommandProvider.SetSpeedLimit(this.hdl, this.slotID, SpeedChannel.jogging_movement, value);
                    MCM301CommandProvider.GetSpeedLimit(this.hdl, this.slotID, SpeedChannel.jogging_movement, ref preJogRation);
                    this.jogVelocityRation = (byte)(Math.Round(preJogRation));
                }
            }
        }

        byte jogVelocityRationTemp;
        public byte JogVelocityRationTemp
        {
            get { return this.jogVelocityRationTemp; }
            set
            {
                // JogSpeedInVelocityRatio follows this edited copy, so it is raised on each
                // change.
                if (this.SetProperty(ref this.jogVelocityRationTemp, value))
                {
                    RaisePropertyChanged(nameof(JogSpeedInVelocityRatio));
                }
            }
        }

        public double JogSpeedInVelocityRatio
        {
            get
            {
                // e.g. a ratio of 40 with a MaximumSpeed of 2.5 gives 40 / 100.0 * 2.5 = 1.0;
                // dividing by 100.0 keeps the byte from being divided as an integer.
                return this.jogVelocityRationTemp / 100.0 * this.MaximumSpeed;
            }
        }

        byte moveVelocityRation;
        public byte MoveVelocityRation
        {
            get
            {
                return this.moveVelocityRation;
            }
            set
            {
                // Same pattern as JogVelocityRation but on the absolute-movement channel;
                // SetMoveSpeedLimitCommandExecute then compares the read-back value with the
                // requested one.
                if (this.moveVelocityRation != value && isSupportSettingSpeedLimit)
                {
                    double preMoveRation = this.moveVelocityRation;
                    MCM301CommandProvider.SetSpeedLimit(this.hdl, this.slotID, SpeedChannel.absolute_movement, value);
                    MCM301CommandProvider.GetSpeedLimit(this.hdl, this.slotID, SpeedChannel.absolute_movement, ref preMoveRation);
                    this.moveVelocityRation = (byte)(Math.Round(preMoveRation));
                }
            }
        }

        byte moveVelocityRationTemp;
        public byte MoveVelocityRationTemp
        {
            get { return this.moveVelocityRationTemp; }
            set
            {
                if (this.SetProperty(ref this.moveVelocityRationTemp, value))
                {
                    RaisePropertyChanged(nameof(MoveSpeedInVelocityRatio));
                }
            }
        }

        public double MoveSpeedInVelocityRatio
        {
            get
            {
                // Same calculation as JogSpeedInVelocityRatio, driven by the edited move ratio.
                return this.moveVelocityRationTemp / 100.0 * this.MaximumSpeed;
            }
        }

        bool isStopCommandExecute;
        object isStopLock = new object();
        /// <summary>
        /// Reads and writes go through isStopLock, so any thread that reads or clears the flag sees
        /// a consistent value. In this class only StopCommandExecute sets it.
        /// </summary>
        public bool IsStopCommandExecute
        {
            get
            {
                lock (this.isStopLock)
                {
                    return this.isStopCommandExecute;
                }
            }
            set
            {
                lock (this.isStopLock)
                {
                    this.isStopCommandExecute = value;
                }
            }
        }

        bool showHomeFailedWarning;
        public bool ShowHomeFailedWarning
        {
            get { return this.showHomeFailedWarning; }
            set { this.SetProperty(ref this.showHomeFailedWarning, value); }
        }

        bool isPlugOff;
        /// <summary>
        /// Plain field with no notification; the constructor starts it as true.
        /// </summary>
        public bool IsPlugOff { get => this.isPlugOff; set => this.isPlugOff = value; }

        bool _isMovingForward; 
        bool _isMovingBackward;
        /// <summary>
        /// Computed from both direction flags, so both direction setters raise it.
        /// </summary>
        public bool IsMoving { get => this._isMovingForward || this._isMovingBackward; }
        public bool IsMovingForward { 
            get => this._isMovingForward; 
            set { 
                // MovingToolTipKind and IsMoving depend on this flag; they are raised on every
                // assignment, even when SetProperty reports no change.
                SetProperty(ref this._isMovingForward, value);
                RaisePropertyChanged(nameof(this.MovingToolTipKind));
                RaisePropertyChanged(nameof(this.IsMoving));
            } 
        }
        public bool IsMovingBackward { 
            get => this._isMovingBackward; 
            set {
                SetProperty(ref this._isMovingBackward, value);
                RaisePropertyChanged(nameof(this.MovingToolTipKind));
                RaisePropertyChanged(nameof(this.IsMoving));
            }
        }

        public PluginLocalziationKey MovingToolTipKind
        {
            get
            {
                // Forward wins when both flags are set; with neither set, the Empty key is
                // returned.
                if (this._isMovingForward) return PluginLocalziationKey.MovingForward;
                if (this._isMovingBackward) return PluginLocalziationKey.MovingBackward;
                return PluginLocalziationKey.Empty;
            }
        }

        #region Commands
        /// <summary>
        /// CanExecute rules are set in the constructor; VelocityRunCommand and the four OK and
        /// Cancel commands have no predicate and can always execute.
        /// </summary>
        public DelegateCommand ChangeEnableCommand { get; }

        public DelegateCommand HomeBtnCommand { get; }

        public DelegateCommand IdentifyControlCommand { get; }
        public DelegateCommand MoveAdjustLeftCommand { get; }

        public DelegateCommand MoveAdjustRightCommand { get; }
        public DelegateCommand StartRunCommand { get; }
        public DelegateCommand SetZeroCommand { get; }

        public DelegateCommand<string> VelocityRunCommand { get; }

        public DelegateCommand StopCommand { get; }

        public DelegateCommand DriveOKCommand { get; }
        public DelegateCommand DriveCancelCommand { get; }

        public DelegateCommand JogOKCommand { get; }
        public DelegateCommand JogCancelCommand { get; }

        public DelegateCommand SetMoveSpeedLimitCommand { get; }
        #endregion


        #region Properties
        public byte SlotID
        {
            get { return this.slotID; }
        }

        public bool IsLinear
        {
            // Relies on the Units enum ordering, with linear units at or below Units.um; Converter
            // uses the same bound for its linear branch.
            get { return this.units <= Units.um; }
        }

        /// <summary>
        /// Current position in the current unit.
        /// </summary>
        public double CurrentPosition
        {
            get
            {
                // The encoder count in EncoderTypeUnit is converted to the display unit on each
                // read; nothing is cached.
                return Converter(this.encoderCount, this.EncoderTypeUnit, units);
            }
        }

        public string CurrentPositionToDisplay
        {
            get
            {
                double currentPosition = Converter(this.encoderCount, this.EncoderTypeUnit, units);

                // Count-based units show whole numbers, others show four decimals, e.g. 12.34567
                // becomes "12.3457".
                if (this.units == Units.um || this.units == Units.urad)
                    return currentPosition.ToString("0");
                else
                    return currentPosition.ToString("0.0000");
            }
        }

        /// <summary>
        /// Get formated maximum speed. 
        /// </summary>
        public double MaximumSpeed
        {
            get
            {
                // The stored source is in defaultEncoderUnit and is converted on each read, so
                // SetUnit only has to raise the name.
                return Converter(this.maximum_speed_source, this.defaultEncoderUnit, this.units);
            }
        }

        /// <summary>
        /// Get formated maximum acceleration. 
        /// </summary>
        public double MaximumAcc
        {
            get
            {
                return Converter(this.maximum_acc_source, this.defaultEncoderUnit, this.units);
            }
        }

        public string SlotType { get { return this.slotType; } }

        public Units CurrentUnit { get { return this.units; } }

        /// <summary>
        /// Read on every device call, so controller must be assigned before the first call; the
        /// constructor does this before its EFS reads.
        /// </summary>
        int hdl { get { return this.controller.Hdl; } }

        public string LimitShowString
        {
            get
            {
                // Travel length is the difference of the encoder ends converted to the display
                // unit; "0.####" keeps up to four decimals and drops trailing zeros, e.g. 2.5
                // shows as "2.5".
                uint diffEncoders = maxPositionEncoder - minPositionEncoder;
                return Converter(diffEncoders, EncoderTypeUnit, units).ToString("0.####");
            }
        }
        #endregion

        #region "Constructor"
        /// <summary>
        /// Fields are assigned directly instead of through properties, so no notifications, device
        /// writes or EEPROM saves happen during construction. The drive ratio starts at 20 and is
        /// replaced by the stored EFS byte only when EFS is available, both reads return 0, the
        /// file exists and the byte is at most 100.
        /// </summary>
        public Slot(byte slotID, MCM301PluginController controller, Units units, bool needToSaveEEPROM, bool eFsAvaliable, byte velocityFile, bool isSupportSettingSpeedLimitFeature)
        {
            this.isSupportSettingSpeedLimit = isSupportSettingSpeedLimitFeature;

            this.slotID = slotID;
            this.eFsAvailable = eFsAvaliable;

            this.units = units;

            this.isPlugOff = true;

            // A rotary stage keeps speeds in nrad and encoder values in urad; a linear one keeps
            // the field defaults.
            if (this.IsLinear == false)
            {
                this.defaultEncoderUnit = Units.nrad;
                this.EncoderTypeUnit = Units.urad;
            }

            this.velocityRation = 20;
            this.velocityRationTemp = velocityRation;

            this.controller = controller;
            this.needToSaveEEPROM = needToSaveEEPROM;

            this.velocityRatioFile = velocityFile;

            this.slotName = string.Empty;
            this.slotType = string.Empty;

            this.controlStatus = ControlStatus.Locked;
            this.homing = false;
            this.stageStatus = StageStatus.Stop;
            this.deviceStatus = ControlDeviceStatus.Disable;
            this.limitState = LimitState.Normal;

            // Jog and move ratios start at 100 until UpdateSpeedLimits reads the device values.
            this.jogVelocityRation = 100;
            this.jogVelocityRationTemp = this.jogVelocityRation;

            this.moveVelocityRation = 100;
            this.moveVelocityRationTemp = this.moveVelocityRation;

            // commands
            this.ChangeEnableCommand = new DelegateCommand(this.ChangedEnableCommandExecute, () => this.deviceStatus == ControlDeviceStatus.Enable );

            this.HomeBtnCommand = new DelegateCommand(this.HomeBtnCommandExecute, () =>
                                           this.controlStatus != ControlStatus.Locked && this.deviceStatus == ControlDeviceStatus.Enable);

            this.IdentifyControlCommand = new DelegateCommand(this.IdentifyControlCommandExecute,
                                                               () => this.controlStatus != ControlStatus.Locked && this.deviceStatus == ControlDeviceStatus.Enable);

            this.MoveAdjustLeftCommand = new DelegateCommand(this.MoveAdjustLeftCommandExecute,
                                                               () => this.controlStatus != ControlStatus.Locked && this.deviceStatus == ControlDeviceStatus.Enable);

            this.MoveAdjustRightCommand = new DelegateCommand(this.MoveAdjustRightCommandExecute,
                                                               () => this.controlStatus != ControlStatus.Locked && this.deviceStatus == ControlDeviceStatus.Enable);

            this.StartRunCommand = new DelegateCommand(this.StartRunCommandExecute,
                                                               () => this.controlStatus != ControlStatus.Locked
                                                               && this.deviceStatus == ControlDeviceStatus.Enable);

            // Set Zero is the only command that also requires the stage not to be moving.
            this.SetZeroCommand = new DelegateCommand(this.SetZeroCommandExecute,
                                                               () => this.controlStatus != ControlStatus.Locked
                                                               && this.stageStatus != StageStatus.Moving
                                                               && this.deviceStatus == ControlDeviceStatus.Enable);
			
            this.VelocityRunCommand = new DelegateCommand<string>(this.VelocityRunCommandExecute);

            this.StopCommand = new DelegateCommand(this.StopCommandExecute, () => this.controlStatus != ControlStatus.Locked
                                                                                && this.deviceStatus == ControlDeviceStatus.Enable);

            this.DriveOKCommand = new DelegateCommand(DriveOKCommandExecute);
            this.DriveCancelCommand = new DelegateCommand(DriveCancelCommandExecute);

            this.JogOKCommand = new DelegateCommand(JogOKCommandExecute);
            this.JogCancelCommand = new DelegateCommand(JogCancelCommandExecute);

            // Besides the usual lock and enable rules, this command also requires speed-limit
            // support.
            this.SetMoveSpeedLimitCommand = new DelegateCommand(SetMoveSpeedLimitCommandExecute, () => this.controlStatus != ControlStatus.Locked
                                                                                                    && this.deviceStatus == ControlDeviceStatus.Enable
                                                                                                    && this.isSupportSettingSpeedLimit);

            // get the default ratio
            if (eFsAvaliable)
            {
                EFSFileInfoStruct fileInfo = new EFSFileInfoStruct();

                // Each provider call counts a return of 0 as success; any other code leaves the
                // default ratio of 20.
                if (MCM301CommandProvider.GetEFSFileInfo(this.hdl, velocityFile, ref fileInfo) == 0)
                {
                    if(fileInfo.exist != 0)
                    {
                        byte[] tmpRation = new byte[1];
                        if(MCM301CommandProvider.GetEFSFileData(hdl, velocityFile, 0, 1, tmpRation) == 0)
                        {
                            if(0 <= tmpRation[0] && tmpRation[0] <= 100)
                            {
                                this.velocityRation = tmpRation[0];
                                this.velocityRationTemp = this.velocityRation;
                            }
                        }
                    }
                }
            }
        }
        #endregion

        #region Execute Functions
        /// <summary>
        /// Sends the stop first and then raises IsStopCommandExecute; StartRunCommandExecute reuses
        /// this path when the stage is moving.
        /// </summary>
        void StopCommandExecute()
        {
            MCM301CommandProvider.Stop(this.hdl, this.slotID);
            this.IsStopCommandExecute = true;
        }

		#region Velocity

        /// <summary>
        /// The parameter comes from the view: "left" sends direction 1 and "right" direction 0,
        /// both at the committed VelocityRation rather than the edited copy; any other string does
        /// nothing.
        /// </summary>
        void VelocityRunCommandExecute(string obj)
        {
            if (obj == "left")
            {
                MCM301CommandProvider.MoveVelocity(this.hdl, this.slotID, 1, this.velocityRation);
            }
            else if (obj == "right")
            {
                MCM301CommandProvider.MoveVelocity(this.hdl, this.slotID, 0, this.velocityRation);
            }
        }
		#endregion

		/// <summary>
		/// It will apply converting. 
		/// </summary>
		public void SetUnit(Units target_units)
        {
            // The previous unit is saved first because targetPosition is stored in display units
            // and must be converted from the old unit; everything else is rebuilt from encoder
            // values. Switching between a linear and a rotary unit makes Converter throw
            // NotSupportedException.
            Units prev_unit = this.units;

            this.units = target_units;

            RaisePropertyChanged(nameof(CurrentPositionToDisplay));
            RaisePropertyChanged(nameof(MaximumAcc));
            RaisePropertyChanged(nameof(MaximumSpeed));

            // Written to the backing field so the JogStepSize setter does not resend the step size
            // to the device.
            jogStepSize = Converter(this.jogStepSizeEncoder, this.EncoderTypeUnit, this.units);
            RaisePropertyChanged(nameof(JogStepSize));
            this.JogStepSizeTemp = this.jogStepSize;

            double prevTargetPos = this.targetPosition;

            // Recomputes MinPosition and MaxPosition in the new unit from the stored encoder ends.
            ChangeTravel(this.minPositionEncoder, this.maxPositionEncoder); 

            // prev_unit is the source and the already updated units field is the target, e.g. a
            // target entered before the switch is carried over into the new unit.
            this.targetPosition = Converter(prevTargetPos, prev_unit, units);
            RaisePropertyChanged(nameof(TargetPosition));
            RaisePropertyChanged(nameof(CurrentUnit));

            RaisePropertyChanged(nameof(SpeedInVelocityRatio));

            RaisePropertyChanged(nameof(JogSpeedInVelocityRatio));
            RaisePropertyChanged(nameof(MoveSpeedInVelocityRatio));
        }

        void SetZeroCommandExecute()
        {
            // Asks for confirmation in a modal message box with localized text; only OK writes 0
            // to the motor encoder counter, and Cancel or closing the box sends nothing.
            string content = PluginLocalizationService.GetInstance()
                         .GetLocalizationString<PluginLocalziationKey>(PluginLocalziationKey.ConfirmMessage);

            string title = PluginLocalizationService.GetInstance()
                .GetLocalizationString<PluginLocalziationKey>(PluginLocalziationKey.Confirm);

            if (MessageBox.Show(content, title, MessageBoxButton.OKCancel) == MessageBoxResult.OK)
            {
                MCM301CommandProvider.SetMOTEncCounter(this.hdl, this.slotID, 0);
            }
        }

        void MoveAdjustRightCommandExecute()
        {
            // Jogs one step; right uses direction 0 and left direction 1, the same mapping as
            // VelocityRunCommandExecute.
            MCM301CommandProvider.MoveJog(this.hdl, this.slotID, 0);
        }

        void MoveAdjustLeftCommandExecute()
        {
            MCM301CommandProvider.MoveJog(this.hdl, this.slotID, 1);
        }

        void IdentifyControlCommandExecute()
        {
            // Asks the device to identify this slot; nothing is stored here.
            MCM301CommandProvider.ChanIdentify(this.hdl, this.slotID);
        }

        public void ChangeTravel(uint minEncoder, uint maxEncoder)
        {
            // The new encoder ends are stored in the backing fields, and LimitShowString is raised
            // by hand once for both.
            this.minPositionEncoder = minEncoder;
            this.maxPositionEncoder = maxEncoder;
            RaisePropertyChanged(nameof(LimitShowString));

            // change current unit display
            this.MinPosition = double.MinValue;
            this.MaxPosition = double.MaxValue;
            this.MinPosition = Converter(minEncoder, this.EncoderTypeUnit, this.units);
            this.MaxPosition = Converter(maxEncoder, this.EncoderTypeUnit, this.units);
        }

        void HomeBtnCommandExecute()
        {
            // The failure warning is cleared before each new homing attempt.
            this.ShowHomeFailedWarning = false;
            MCM301CommandProvider.Home(this.hdl, this.slotID);
        }

        void StartRunCommandExecute()
        {
            // The same command toggles: it stops a moving stage as Stop does and otherwise starts
            // the absolute move.
            if (this.stageStatus == StageStatus.Moving)
            {
                this.StopCommandExecute();
            }
            else
            {
                 // The target is converted from the display unit to encoder units and cast to int,
                 // which truncates toward zero, e.g. 1234.8 counts moves to 1234 and -3.7 moves to
                 // -3.
                 int temp_target = (int)(Converter(this.targetPosition, this.units, this.EncoderTypeUnit));
                 MCM301CommandProvider.MoveAbsolute(this.hdl, this.slotID, temp_target);
            }
        }
        void ChangedEnableCommandExecute()
        {
            // UnLocked sends 0 and any other ControlStatus sends 1 as the enable state for this
            // slot.
            if (this.controlStatus == ControlStatus.UnLocked)
            {
                MCM301CommandProvider.SetChanEnableStatus(this.hdl, this.slotID, 0);
            }
            else
            {
                MCM301CommandProvider.SetChanEnableStatus(this.hdl, this.slotID, 1);
            }
        }

        void DriveOKCommandExecute()
        {
            // Commits the edited ratio; the VelocityRation setter persists it to EFS when
            // available.
            this.VelocityRation = this.VelocityRationTemp;
        }

        void DriveCancelCommandExecute()
        {
            // Discards the dialog edit by restoring the committed ratio.
            this.VelocityRationTemp = this.VelocityRation;
        }

        void JogOKCommandExecute()
        {
            // The step size is committed first. The ratio setter stores what the device reports,
            // so when that differs from the request the edited copy is pulled back to it, e.g. a
            // request of 120 read back as 100 resets the edit to 100.
            this.JogStepSize = this.JogStepSizeTemp;

            if (this.isSupportSettingSpeedLimit)
            {
                this.JogVelocityRation = this.jogVelocityRationTemp;
                if (this.jogVelocityRation != this.jogVelocityRationTemp)
                {
                    this.JogVelocityRationTemp = this.jogVelocityRation;
                }
            }
        }

        void JogCancelCommandExecute()
        {
            // Restores the edited copies from the committed values; the ratio is restored only
            // when speed limits are supported.
            this.JogStepSizeTemp = this.JogStepSize;
            if (this.isSupportSettingSpeedLimit)
            {
                this.JogVelocityRationTemp = this.jogVelocityRation;
            }
        }

        void SetMoveSpeedLimitCommandExecute()
        {
            if (this.isSupportSettingSpeedLimit)
            {
                // Same commit-and-resync pattern as JogOKCommandExecute, for the absolute-movement
                // ratio.
                this.MoveVelocityRation = this.moveVelocityRationTemp;
                if (this.moveVelocityRationTemp != this.moveVelocityRation)
                {
                    this.MoveVelocityRationTemp = this.moveVelocityRation;
                }
            }
        }

        #endregion Execute Functions

        /// <summary>
        /// unit conversion
        /// </summary>
        public double Converter(double src, Units srcUnit, Units targetUnit)
        {
            // Identical units return the input unchanged, which also skips any nm_per_count
            // scaling.
            if (srcUnit == targetUnit)
                return src;

            if (srcUnit <= Units.um && targetUnit <= Units.um)
            {  // convert linear or rotaion seperately
                // A Units.um value is treated as a count. It is multiplied by nm_per_count and
                // then stepped from Units.nm, so every linear conversion out of um depends on
                // nm_per_count being set. Inch and Microinch are not powers of ten of a
                // nanometre, so they are also brought to and from Units.nm by their own factor.
                if (srcUnit == Units.um)
                {
                    src = src * this.nm_per_count;
                    srcUnit = Units.nm;
                }
                else if (srcUnit == Units.Inch || srcUnit == Units.Microinch)
                {
                    src = src * NanometresPerInchUnit(srcUnit);
                    srcUnit = Units.nm;
                }

                double result = 0;
                if (targetUnit == Units.Inch || targetUnit == Units.Microinch)
                {
                    // The source is brought to nm and then divided by the inch factor, e.g. 50800
                    // nm becomes 50800 / 25.4 = 2000 Microinch.
                    return Converter(src, srcUnit, Units.nm) / NanometresPerInchUnit(targetUnit);
                }
                if (targetUnit != Units.um)
                {
                    // Steps are counted by the distance between the two enum values: a positive
                    // distance multiplies by 0.1 per step and a negative one by 10 per step, e.g.
                    // a target two positions above the source turns 500 into 5.
                    int i_unit_diff = Math.Abs(targetUnit - srcUnit);

                    if (targetUnit - srcUnit == 0)
                    {
                        return src;
                    }
                    else if (targetUnit - srcUnit > 0)
                    {
                        result = src;
                        for (int i = 0; i < i_unit_diff; i++)
                        {
                            result *= 0.1;
                        }
                    }
                    else
                    {
                        result = src;
                        for (int i = 0; i < i_unit_diff; i++)
                        {
                            result *= 10;
                        }
                    }
                    return result;
                }
                else
                {
                    // A conversion into Units.um first brings the value to Units.nm and then
                    // divides it by nm_per_count. While nm_per_count is still 0, SaveDivide makes
                    // the result 0 instead of infinity, so a step size or target converted then is
                    // sent to the device as 0.
                    result = Converter(src, srcUnit, Units.nm);
                    return SaveDivide(result, this.nm_per_count);
                }
            }
            else if (srcUnit >= Units.rad && targetUnit >= Units.rad)
            {
                // Rotation goes through one intermediate value in microradians: the first switch
                // maps the source onto it and the second maps it onto the target. Units.urad
                // passes through nm_per_count the way Units.um does, and Units.nrad differs from
                // the intermediate by a factor of 1000.
                switch (srcUnit)
                {
                    case Units.rad:
                        {
                            // e.g. 0.5 rad becomes 500000 in the intermediate value.
                            src = src * 1000000.0;
                            break;
                        }
                    case Units.deg:
                        {
                            // e.g. 2 deg becomes about 34906.6 in the intermediate value.
                            src = src * MicroradiansPerDegree;
                            break;
                        }
                    case Units.Arcminute:
                        {
                            src = src * MicroradiansPerDegree / 60.0;
                            break;
                        }
                    case Units.Rotations:
                        {
                            src = src * MicroradiansPerDegree * 360.0;
                            break;
                        }
                    case Units.urad:
                        {
                            // e.g. with nm_per_count at 20, 1000 counts become 20 in the
                            // intermediate value.
                            src = (src * this.nm_per_count) / 1000.0;
                            break;
                        }
                    case Units.nrad:
                        {
                            src = src / 1000.0;
                            break;
                        }
                    default:
                        // Any unit that has none of these cases ends the conversion with
                        // NotSupportedException instead of returning a value.
                        throw new NotSupportedException("Unsupported rotation unit.");
                }

                switch (targetUnit)
                {
                    case Units.rad:
                        {
                            src = src / 1000000.0;
                            break;
                        }
                    case Units.deg:
                        {
                            src = src / MicroradiansPerDegree;
                            break;
                        }
                    case Units.Arcminute:
                        {
                            src = src / MicroradiansPerDegree * 60.0;
                            break;
                        }
                    case Units.Rotations:
                        {
                            src = src / MicroradiansPerDegree / 360.0;
                            break;
                        }
                    case Units.urad:
                        {
                            // The reverse of the urad source case; while nm_per_count is 0 this
                            // yields 0.
                            src = SaveDivide(src, this.nm_per_count) * 1000.0;
                            break;
                        }
                    case Units.nrad:
                        {
                            // e.g. 20 in the intermediate value becomes 20000 nrad.
                            src = src * 1000.0;
                            break;
                        }
                    default:
                        throw new NotSupportedException("Unsupported rotation unit.");
                }

                return src;
            }
            else
                throw new NotSupportedException("The source unit and target unit must be both linear or both rotation.");
        }

        /// <summary>
        /// Microradians in one degree, used in both directions of the rotary conversion.
        /// </summary>
        const double MicroradiansPerDegree = 17453.2925199432957692369076848861;

        /// <summary>
        /// An inch is 25.4 mm, a microinch 25.4 nm.
        /// </summary>
        private static double NanometresPerInchUnit(Units unit)
        {
            // Any unit other than Units.Inch gets the Microinch factor; callers pass only the two
            // inch units.
            return unit == Units.Inch ? 25400000.0 : 25.4;
        }

        /// <summary>
        /// Returns 0 instead of dividing by zero and instead of any NaN or infinite quotient, e.g.
        /// 5 / 0 gives 0, and so does a quotient that overflows double.
        /// </summary>
        private double SaveDivide(double numerator, double denominator)
        {
            if (denominator == 0.0)
                return 0.0;

            double result = numerator / denominator;

            if (double.IsNaN(result) || double.IsInfinity(result))
                return 0.0;

            return result;
        }

        public void UpdateSpeedLimits()
        {
            // Reads both speed-limit channels when supported. The jog channel is read first, and
            // if that read fails the move channel is not read. Values go into the committed fields
            // directly, so the setters do not send them back, and through the Temp properties, so
            // the derived speeds are raised.
            if (this.isSupportSettingSpeedLimit)
            {
                double preJogRation = 0.0;
                double preMoveRation = 0.0;

                int result_code = MCM301CommandProvider.GetSpeedLimit(this.hdl, this.slotID, SpeedChannel.jogging_movement, ref preJogRation);
                if (result_code == 0)
                {
                    this.jogVelocityRation = (byte)(Math.Round(preJogRation));
                    this.JogVelocityRationTemp = this.jogVelocityRation;
                }
                if (result_code != 0)
                    return;

                if (MCM301CommandProvider.GetSpeedLimit(this.hdl, this.slotID, SpeedChannel.absolute_movement, ref preMoveRation) == 0)
                {
                    this.moveVelocityRation = (byte)(Math.Round(preMoveRation));
                    this.MoveVelocityRationTemp = this.moveVelocityRation;
                }
            }
        }

        public int SetTitle(byte[] title)
        {
            // Length is taken from the array, so the caller decides how many bytes are sent; the
            // provider's return code is passed through.
            return MCM301CommandProvider.SetSlotTitle(hdl, slotID, title, title.Length);
        }

        public int GetTitle(out byte[] title)
        {
            // A fixed 16-byte buffer receives the title and is returned as filled, with no
            // trimming.
            title = new byte[16];
            return MCM301CommandProvider.GetSlotTitle(hdl, slotID, title, title.Length);
        }

        public int SetSoftLimit(byte mode)
        {
            // Thin pass-through; the mode byte goes to the device unchanged and its return code
            // comes back.
            return MCM301CommandProvider.SetSoftLimit(hdl, slotID, mode);
        }

        public int SetEEPROMPARAMSHome()
        {
            // Writes the home group alone, unlike NeedToSaveEEPROM, which writes all three groups.
            return MCM301CommandProvider.SetEEPROMPARAMSHome(hdl, slotID);
        }

        public int SetEEPROMPARAMSSoftLimit()
        {
            return MCM301CommandProvider.SetEEPROMPARAMSSoftLimit(hdl, slotID);
        }

        public int GetPnpStatus(out uint pnpStatus)
        {
            // Each out parameter is zeroed first because C# requires it to be assigned before it
            // can be passed by ref; the provider's return code is returned unchanged.
            pnpStatus = 0;
            return MCM301CommandProvider.GetPnpStatus(hdl, slotID, ref pnpStatus);
        }

        public int GetChanEnableState(out byte enableState)
        {
            enableState = 0;
            return MCM301CommandProvider.GetChanEnableState(hdl, slotID, ref enableState);
        }

        public int GetStageParams(out StageParamsInfoStruct info)
        {
            info = new StageParamsInfoStruct();
            return MCM301CommandProvider.GetStageParams(hdl, slotID, ref info);
        }

        /// <summary>
        /// Get Jog Step Size.
        /// </summary>
        /// <param name="jogStepSize"> jog step size </param>
        public int GetJogStepSize(out uint jogStepSize)
        {
            jogStepSize = 0;  // unit: encoder count
            return MCM301CommandProvider.GetJogParams(hdl, slotID, ref jogStepSize);
        }

        /// <summary>
        /// Get current encoder and status bit of stage.
        /// </summary>
        /// <param name="currentEncoder"> current position </param>
        /// <param name="statusBit"> Status bits </param>
        public int GetMotStatus(out int currentEncoder, out uint statusBit)
        {
            currentEncoder = 0;
            statusBit = 0;
            // The raw encoder count and status bits are returned as read; this method does not
            // update EncoderCount or any status property.
            return MCM301CommandProvider.GetMotStatus(hdl, slotID, ref currentEncoder, ref statusBit);
        }

        public int GetSoftwareLimit(out int set_software_limit_cw, out int software_limit_cw, out int set_software_limit_ccw, out int software_limit_ccw)
        {
            // All four outputs are zeroed in one chained assignment before being passed by ref.
            set_software_limit_cw = software_limit_cw = set_software_limit_ccw = software_limit_ccw = 0;
            return MCM301CommandProvider.GetSoftwareLimit(hdl, slotID, ref set_software_limit_cw, ref software_limit_cw, ref set_software_limit_ccw, ref software_limit_ccw);
        }


        /// <summary>
        /// Required by IDestructible; no cleanup is done here.
        /// </summary>
        public void Destroy()
        {
        }
    }
}
