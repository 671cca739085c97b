/* Stands in for the controller's native library (MCM301Lib) and for the controller itself: one in-memory controller
   with three stepper slots, an EFS (flash files), an EEPROM copy of the slot and joystick settings, and a joystick hub.
   Every call takes one mutex, since the plug-in polls from a background thread while the UI thread sends commands.
   Calls return 0 on success, -1 for a handle that is not open, -2 for a bad argument or a refused command.
   Structs use natural alignment, as the C# ones (LayoutKind.Sequential) do. */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))
#define SERIAL_NUMBER "101000001"
#define SLOTS 3
#define EFS_FILES 256
#define EFS_FILE_SIZE 256
#define LUT_FILE 98
#define JS_PORTS 3
#define JS_IN_MAX 6
#define JS_OUT_MAX 3
#define READS_PER_MOVE 4 /* a move, jog or home ends on the 4th status read */
#define READS_PER_TRAVEL 20 /* a continuous move at 100 % crosses the whole travel in 20 reads */
#define ERR_HANDLE -1
#define ERR_ARG -2

typedef struct { uint8_t available; uint32_t maximum_file_size; } EFSHWInfoStruct;
typedef struct { uint8_t exist; uint8_t attribute; uint32_t file_size; } EFSFileInfoStruct;
typedef struct
{
    float encoder_coefficient;
    uint32_t minimum_position, maximum_position, maximum_speed, acceleration, counts_per_unit;
    int32_t micro_stepping_mode;
    uint32_t feature_flags;
} StageParamsInfoStruct;
typedef struct
{
    uint8_t is_hub, hub_port_count;
    uint16_t vendor_id, product_id;
    uint8_t input_control_count, output_control_count;
} JoystickInfoStruct;
typedef struct { uint8_t control_type, control_number; } JoystickControlInfoStruct;
typedef struct
{
    uint8_t port_number, control_number;
    uint16_t vendor_id, product_id;
    uint8_t target_port_number;
    uint16_t target_control_number;
    uint8_t destination_slots, destination_bit, destination_port, destination_virtual, speed, reverse, dead_band;
    uint32_t mode;
    uint8_t enable;
} JoystickMapInStruct;
typedef struct
{
    uint8_t port_number, control_number, usage_type;
    uint16_t vendor_id, product_id;
    uint8_t led_mode, color1, color2, color3, source_slot, source_bit, source_port, source_virtual;
} JoystickMapOutStruct;

/* The settings a slot loads from EEPROM at power-on. speed[0] is the jog limit, speed[1] the absolute-move limit. */
typedef struct { int32_t set_cw, cw, set_ccw, ccw; } SoftLimits;
typedef struct { uint32_t jog_step; SoftLimits soft; double speed[2]; } SlotParams;
enum { IDLE, MOVE, JOG, VELOCITY, HOMING };
typedef struct
{
    StageParamsInfoStruct stage;
    char type[16], title[16];
    uint32_t pnp;
    uint8_t enabled, homed;
    int32_t position, target, step;
    int motion;
    SlotParams live, eeprom;
} Slot;
typedef struct { uint8_t exist, attribute; uint32_t size; uint8_t data[EFS_FILE_SIZE]; } EfsFile;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int ready, opened, handle, next_handle = 1;
static uint8_t dim = 50;
static const uint8_t firmware[3] = { 0, 1, 7 }; /* least significant first: 7.1.0 */
static const uint8_t cpld[2] = { 1, 3 };
static Slot slots[SLOTS];
static EfsFile files[EFS_FILES];
/* Port 0 is a hub with two ports; behind it a 6-input/3-output joystick on port 1 and a 5-input/2-output one on port 2. */
static const JoystickInfoStruct joysticks[JS_PORTS] = {
    { 1, 2, 0, 0, 0, 0 }, { 0, 0, 0x1313, 0x2005, 6, 3 }, { 0, 0, 0x1313, 0x200D, 5, 2 } };
static JoystickMapInStruct map_in[JS_PORTS][JS_IN_MAX], eeprom_in[JS_PORTS][JS_IN_MAX];
static JoystickMapOutStruct map_out[JS_PORTS][JS_OUT_MAX], eeprom_out[JS_PORTS][JS_OUT_MAX];

static void init_slot(Slot *p, int n, int rotation)
{
    /* Linear: 10 nm per count, 0..25 mm. Rotation: 1000 nrad (1 urad) per count, one turn. Both: 5 mm/s or 0.5 rad/s. */
    p->stage = (StageParamsInfoStruct){ rotation ? 1000.0f : 10.0f, 0, rotation ? 6283185 : 2500000, 16384, 68719, 100000,
                                        1, rotation ? 1u << 6 : 0 };
    strncpy(p->type, rotation ? "ROTATION STAGE" : "LINEAR STAGE", sizeof p->type);
    memcpy(p->title, "Slot ", 5);
    p->title[5] = (char)('0' + n);
    p->position = 1000000;
    p->eeprom.jog_step = rotation ? 17453 : 100000; /* about 1 degree, 1 mm */
    p->eeprom.speed[0] = p->eeprom.speed[1] = 100;
}

static void init(void)
{
    if (ready) return;
    ready = 1;
    for (int i = 0; i < SLOTS; i++)
        init_slot(&slots[i], i + 1, i == 2);
    files[LUT_FILE].exist = 1;
    files[LUT_FILE].attribute = 1;
    files[LUT_FILE].size = 72;
    files[LUT_FILE].data[68] = 6; /* LUT version 6.5 */
    files[LUT_FILE].data[69] = 5;
    /* The 6-input joystick starts with a valid stored mapping, the 5-input one with a blank one. */
    for (uint8_t i = 0; i < 6; i++)
        eeprom_in[1][i] = (JoystickMapInStruct){ 1, i, 0x1313, 0x2005, 2, 0, (uint8_t)(0x10 << (i % 3)), 0, 0, 0, 200, 0, 0,
                                                 i < 3 ? 0 : 5, 0 };
    for (uint8_t i = 0; i < 3; i++)
        eeprom_out[1][i] = (JoystickMapOutStruct){ 1, i, 0x08, 0x1313, 0x2005, 0x0e, 0, 3, 3, (uint8_t)(0x10 << i), 0, 0, 0 };
}

/* Loads the live settings from the EEPROM copy; no motion, not homed, every channel enabled. */
static void power_on(void)
{
    for (int i = 0; i < SLOTS; i++)
    {
        slots[i].live = slots[i].eeprom;
        slots[i].motion = IDLE;
        slots[i].homed = 0;
        slots[i].enabled = 1;
    }
    memcpy(map_in, eeprom_in, sizeof map_in);
    memcpy(map_out, eeprom_out, sizeof map_out);
}

/* Every exported call takes the lock through enter and gives it back through leave. */
static int enter(int hdl)
{
    pthread_mutex_lock(&lock);
    return opened && hdl == handle;
}

static int leave(int rc)
{
    pthread_mutex_unlock(&lock);
    return rc;
}

static Slot *enter_slot(int hdl, uint8_t slot)
{
    return enter(hdl) && slot >= 1 && slot <= SLOTS ? &slots[slot - 1] : NULL;
}

#define CALL(hdl) \
    if (!enter(hdl)) \
        return leave(ERR_HANDLE)
#define SLOT_CALL(hdl, slot) \
    Slot *p = enter_slot(hdl, slot); \
    if (!p) \
        return leave(opened && hdl == handle ? ERR_ARG : ERR_HANDLE)

static int joystick_port(uint8_t port)
{
    return port < JS_PORTS && !joysticks[port].is_hub;
}

/* Whether a joystick on port has input (type 0) or output (type 1) control index. */
static int joystick_control(uint8_t port, int type, uint8_t index)
{
    return joystick_port(port)
           && index < (type ? joysticks[port].output_control_count : joysticks[port].input_control_count);
}

/* Starts a motion towards target, kept inside the travel and, except for homing, inside the soft limits. */
static void start(Slot *p, int motion, int64_t target, int32_t step)
{
    int64_t lo = p->stage.minimum_position, hi = p->stage.maximum_position;
    const SoftLimits *soft = &p->live.soft;
    if (motion != HOMING && soft->set_ccw && soft->ccw > lo) lo = soft->ccw;
    if (motion != HOMING && soft->set_cw && soft->cw < hi) hi = soft->cw;
    p->target = (int32_t)(target < lo ? lo : target > hi ? hi : target);
    p->step = step > 0 ? step : (int32_t)((llabs((int64_t)p->target - p->position) + READS_PER_MOVE - 1) / READS_PER_MOVE);
    p->motion = motion;
    if (motion == HOMING) p->homed = 0;
}

/* One status read: the motion moves one step, and ends on reaching its target. */
static void advance(Slot *p)
{
    if (p->motion == IDLE) return;
    int64_t d = (int64_t)p->target - p->position;
    if (llabs(d) <= p->step)
    {
        p->position = p->target;
        if (p->motion == HOMING) p->homed = 1;
        p->motion = IDLE;
    }
    else
        p->position += d > 0 ? p->step : -p->step;
}

EXPORT int List(uint8_t *serialNumbers, int length)
{
    if (!serialNumbers || length <= (int)strlen(SERIAL_NUMBER)) return ERR_ARG;
    memcpy(serialNumbers, SERIAL_NUMBER, strlen(SERIAL_NUMBER) + 1);
    return 1;
}

/* Opening a controller that is not open powers it on. */
EXPORT int Open(const char *serialNumber)
{
    if (!serialNumber || strcmp(serialNumber, SERIAL_NUMBER) != 0) return ERR_ARG;
    pthread_mutex_lock(&lock);
    init();
    if (!opened)
    {
        power_on();
        opened = 1;
        handle = next_handle++;
    }
    return leave(handle);
}

EXPORT int Close(int hdl)
{
    CALL(hdl);
    opened = 0;
    return leave(0);
}

EXPORT int GetErrorState(int hdl)
{
    return leave(enter(hdl) ? 0 : 1);
}

EXPORT int GetHardwareInfo(int hdl, uint8_t *fw, int fwLength, uint8_t *cp, int cpLength)
{
    CALL(hdl);
    if (!fw || !cp || fwLength < 3 || cpLength < 2) return leave(ERR_ARG);
    memcpy(fw, firmware, 3);
    memcpy(cp, cpld, 2);
    return leave(0);
}

EXPORT int GetSystemDim(int hdl, uint8_t *value)
{
    CALL(hdl);
    *value = dim;
    return leave(0);
}

EXPORT int SetSystemDim(int hdl, uint8_t value)
{
    CALL(hdl);
    if (value > 100) return leave(ERR_ARG);
    dim = value;
    return leave(0);
}

EXPORT int GetEFSHWInfo(int hdl, EFSHWInfoStruct *info)
{
    CALL(hdl);
    info->available = 1;
    info->maximum_file_size = EFS_FILE_SIZE;
    return leave(0);
}

EXPORT int GetEFSFileInfo(int hdl, uint8_t file, EFSFileInfoStruct *info)
{
    CALL(hdl);
    info->exist = files[file].exist;
    info->attribute = files[file].attribute;
    info->file_size = files[file].size;
    return leave(0);
}

/* mode 0 deletes the file, mode 1 creates it empty. */
EXPORT int SetEFSFileInfo(int hdl, uint8_t file, uint8_t attribute, uint8_t mode)
{
    CALL(hdl);
    EfsFile *f = &files[file];
    if (mode > 1 || f->exist == mode) return leave(ERR_ARG);
    memset(f, 0, sizeof *f);
    f->exist = mode;
    f->attribute = mode ? attribute : 0;
    return leave(0);
}

EXPORT int GetEFSFileData(int hdl, uint8_t file, int offset, int length, uint8_t *data)
{
    CALL(hdl);
    EfsFile *f = &files[file];
    if (!f->exist || !data || offset < 0 || length < 0 || (int64_t)offset + length > f->size) return leave(ERR_ARG);
    memcpy(data, f->data + offset, length);
    return leave(0);
}

EXPORT int SetEFSFileData(int hdl, uint8_t file, int offset, const uint8_t *data, int length)
{
    CALL(hdl);
    EfsFile *f = &files[file];
    if (!f->exist || !data || offset < 0 || length < 0 || (int64_t)offset + length > EFS_FILE_SIZE) return leave(ERR_ARG);
    memcpy(f->data + offset, data, length);
    if ((uint32_t)(offset + length) > f->size) f->size = offset + length;
    return leave(0);
}

static int copy_out(const char *src, uint8_t *dst, int length)
{
    if (!dst || length < 0) return leave(ERR_ARG);
    memcpy(dst, src, length < 16 ? length : 16);
    return leave(0);
}

EXPORT int GetSlotTitle(int hdl, uint8_t slot, uint8_t *title, int length)
{
    SLOT_CALL(hdl, slot);
    return copy_out(p->title, title, length);
}

/* Stores the title NUL padded, cut to 16 bytes. */
EXPORT int SetSlotTitle(int hdl, uint8_t slot, const uint8_t *title, int length)
{
    SLOT_CALL(hdl, slot);
    if (length < 0 || (length > 0 && !title)) return leave(ERR_ARG);
    memset(p->title, 0, sizeof p->title);
    memcpy(p->title, title, length < 16 ? length : 16);
    return leave(0);
}

EXPORT int GetSlotDeviceType(int hdl, uint8_t slot, uint8_t *type, int length)
{
    SLOT_CALL(hdl, slot);
    return copy_out(p->type, type, length);
}

EXPORT int GetPnpStatus(int hdl, uint8_t slot, uint32_t *status)
{
    SLOT_CALL(hdl, slot);
    *status = p->pnp;
    return leave(0);
}

EXPORT int GetChanEnableState(int hdl, uint8_t slot, uint8_t *state)
{
    SLOT_CALL(hdl, slot);
    *state = p->enabled;
    return leave(0);
}

/* Disabling a channel stops it. */
EXPORT int SetChanEnableStatus(int hdl, uint8_t slot, uint8_t state)
{
    SLOT_CALL(hdl, slot);
    if (state > 1) return leave(ERR_ARG);
    p->enabled = state;
    if (!state) p->motion = IDLE;
    return leave(0);
}

EXPORT int GetStageParams(int hdl, uint8_t slot, StageParamsInfoStruct *info)
{
    SLOT_CALL(hdl, slot);
    *info = p->stage;
    return leave(0);
}

EXPORT int GetJogParams(int hdl, uint8_t slot, uint32_t *step)
{
    SLOT_CALL(hdl, slot);
    *step = p->live.jog_step;
    return leave(0);
}

EXPORT int SetJogParams(int hdl, uint8_t slot, uint32_t step)
{
    SLOT_CALL(hdl, slot);
    p->live.jog_step = step;
    return leave(0);
}

EXPORT int GetSpeedLimit(int hdl, uint8_t slot, int channel, double *percent)
{
    SLOT_CALL(hdl, slot);
    if (channel < 0 || channel > 1) return leave(ERR_ARG);
    *percent = p->live.speed[channel];
    return leave(0);
}

EXPORT int SetSpeedLimit(int hdl, uint8_t slot, int channel, double percent)
{
    SLOT_CALL(hdl, slot);
    if (channel < 0 || channel > 1 || !(percent >= 1 && percent <= 100)) return leave(ERR_ARG);
    p->live.speed[channel] = percent;
    return leave(0);
}

EXPORT int GetMotStatus(int hdl, uint8_t slot, int32_t *position, uint32_t *status)
{
    SLOT_CALL(hdl, slot);
    advance(p);
    uint32_t s = 0;
    int32_t pos = p->position;
    if (pos >= (int32_t)p->stage.maximum_position) s |= 0x1;
    if (pos <= (int32_t)p->stage.minimum_position) s |= 0x2;
    if (p->live.soft.set_cw && pos >= p->live.soft.cw) s |= 0x4;
    if (p->live.soft.set_ccw && pos <= p->live.soft.ccw) s |= 0x8;
    if (p->motion != IDLE)
        s |= (p->target > pos ? 0x10 : 0x20) | (p->motion == JOG ? 0x40 : 0) | (p->motion == VELOCITY ? 0x80 : 0)
             | (p->motion == HOMING ? 0x200 : 0);
    if (p->homed) s |= 0x400;
    *position = pos;
    *status = s;
    return leave(0);
}

EXPORT int GetSoftwareLimit(int hdl, uint8_t slot, int32_t *setCW, int32_t *cw, int32_t *setCCW, int32_t *ccw)
{
    SLOT_CALL(hdl, slot);
    *setCW = p->live.soft.set_cw;
    *cw = p->live.soft.cw;
    *setCCW = p->live.soft.set_ccw;
    *ccw = p->live.soft.ccw;
    return leave(0);
}

/* mode 2 sets the CW limit at the current position, 1 the CCW limit, 3 clears both. */
EXPORT int SetSoftLimit(int hdl, uint8_t slot, uint8_t mode)
{
    SLOT_CALL(hdl, slot);
    SoftLimits *soft = &p->live.soft;
    if (mode == 3)
        memset(soft, 0, sizeof *soft);
    else if (mode == 2)
        *soft = (SoftLimits){ 1, p->position, soft->set_ccw, soft->ccw };
    else if (mode == 1)
        *soft = (SoftLimits){ soft->set_cw, soft->cw, 1, p->position };
    else
        return leave(ERR_ARG);
    return leave(0);
}

EXPORT int SetMOTEncCounter(int hdl, uint8_t slot, int32_t count)
{
    SLOT_CALL(hdl, slot);
    p->position = count;
    return leave(0);
}

EXPORT int MoveAbsolute(int hdl, uint8_t slot, int32_t target)
{
    SLOT_CALL(hdl, slot);
    if (!p->enabled) return leave(ERR_ARG);
    start(p, MOVE, target, 0);
    return leave(0);
}

/* direction 0 is forward (counts rise), 1 backward. */
EXPORT int MoveJog(int hdl, uint8_t slot, uint8_t direction)
{
    SLOT_CALL(hdl, slot);
    if (!p->enabled || direction > 1) return leave(ERR_ARG);
    start(p, JOG, (int64_t)p->position + (direction ? -(int64_t)p->live.jog_step : (int64_t)p->live.jog_step), 0);
    return leave(0);
}

/* Moves at ratio percent of full speed until Stop or the end of travel (or a soft limit). */
EXPORT int MoveVelocity(int hdl, uint8_t slot, uint8_t direction, uint8_t ratio)
{
    SLOT_CALL(hdl, slot);
    if (!p->enabled || direction > 1 || ratio < 1 || ratio > 100) return leave(ERR_ARG);
    int64_t travel = (int64_t)p->stage.maximum_position - p->stage.minimum_position;
    int32_t step = (int32_t)(travel * ratio / 100 / READS_PER_TRAVEL);
    start(p, VELOCITY, direction ? INT64_MIN : INT64_MAX, step > 0 ? step : 1);
    return leave(0);
}

/* Moves to count 0, then reports homed. */
EXPORT int Home(int hdl, uint8_t slot)
{
    SLOT_CALL(hdl, slot);
    if (!p->enabled) return leave(ERR_ARG);
    start(p, HOMING, 0, 0);
    return leave(0);
}

/* Ends any motion at once; a stopped homing leaves the stage not homed. */
EXPORT int Stop(int hdl, uint8_t slot)
{
    SLOT_CALL(hdl, slot);
    p->motion = IDLE;
    return leave(0);
}

/* The real controller blinks the slot's LED; here there is nothing to show. */
EXPORT int ChanIdentify(int hdl, uint8_t slot)
{
    SLOT_CALL(hdl, slot);
    return leave(0);
}

/* The EEPROM groups: home holds the absolute-move speed limit, jog the jog step and jog speed limit. */
EXPORT int SetEEPROMPARAMSHome(int hdl, uint8_t slot)
{
    SLOT_CALL(hdl, slot);
    p->eeprom.speed[1] = p->live.speed[1];
    return leave(0);
}

EXPORT int SetEEPROMPARAMSSoftLimit(int hdl, uint8_t slot)
{
    SLOT_CALL(hdl, slot);
    p->eeprom.soft = p->live.soft;
    return leave(0);
}

EXPORT int SetEEPROMPARAMSJogParams(int hdl, uint8_t slot)
{
    SLOT_CALL(hdl, slot);
    p->eeprom.jog_step = p->live.jog_step;
    p->eeprom.speed[0] = p->live.speed[0];
    return leave(0);
}

EXPORT int SetEEPROMPARAMSSoftJoystickIn(int hdl, uint8_t port)
{
    CALL(hdl);
    if (!joystick_port(port)) return leave(ERR_ARG);
    memcpy(eeprom_in[port], map_in[port], sizeof map_in[port]);
    return leave(0);
}

EXPORT int SetEEPROMPARAMSSoftJoystickOut(int hdl, uint8_t port)
{
    CALL(hdl);
    if (!joystick_port(port)) return leave(ERR_ARG);
    memcpy(eeprom_out[port], map_out[port], sizeof map_out[port]);
    return leave(0);
}

EXPORT int GetJoystickInfo(int hdl, uint8_t port, JoystickInfoStruct *info)
{
    CALL(hdl);
    if (port >= JS_PORTS) return leave(ERR_ARG);
    *info = joysticks[port];
    return leave(0);
}

/* type 0 is an input control, 1 an output control. */
EXPORT int GetJoystickControlInfo(int hdl, uint8_t port, uint8_t type, uint8_t index, JoystickControlInfoStruct *info)
{
    CALL(hdl);
    if (type > 1 || !joystick_control(port, type, index)) return leave(ERR_ARG);
    info->control_type = type;
    info->control_number = index;
    return leave(0);
}

EXPORT int GetJoystickMapInControlInfo(int hdl, uint8_t port, uint8_t index, JoystickMapInStruct *info)
{
    CALL(hdl);
    if (!joystick_control(port, 0, index)) return leave(ERR_ARG);
    *info = map_in[port][index];
    return leave(0);
}

EXPORT int GetJoystickMapOutControlInfo(int hdl, uint8_t port, uint8_t index, JoystickMapOutStruct *info)
{
    CALL(hdl);
    if (!joystick_control(port, 1, index)) return leave(ERR_ARG);
    *info = map_out[port][index];
    return leave(0);
}

EXPORT int SetJoystickMapInControlInfo(int hdl, JoystickMapInStruct info)
{
    CALL(hdl);
    if (!joystick_control(info.port_number, 0, info.control_number)) return leave(ERR_ARG);
    map_in[info.port_number][info.control_number] = info;
    return leave(0);
}

EXPORT int SetJoystickMapOutControlInfo(int hdl, JoystickMapOutStruct info)
{
    CALL(hdl);
    if (!joystick_control(info.port_number, 1, info.control_number)) return leave(ERR_ARG);
    map_out[info.port_number][info.control_number] = info;
    return leave(0);
}

/* Not part of the native library: the stand-in's way to plug a stage in (0) or out (1) of a slot, or to plug in one
   the firmware does not support (any other status), as a person does at the real controller. */
EXPORT int StandInSetPnpStatus(uint8_t slot, uint32_t status)
{
    if (slot < 1 || slot > SLOTS) return ERR_ARG;
    pthread_mutex_lock(&lock);
    slots[slot - 1].pnp = status;
    return leave(0);
}

/* Not part of the native library either: reads the stored (EEPROM) mapping of an input control, which the tests wait
   on to know that a save has reached the controller before they power it off and on. */
EXPORT int StandInGetEepromJoystickMapIn(uint8_t port, uint8_t index, JoystickMapInStruct *info)
{
    if (!joystick_control(port, 0, index)) return ERR_ARG;
    pthread_mutex_lock(&lock);
    *info = eeprom_in[port][index];
    return leave(0);
}
