/*
 * Stand-in for the vendor Bluetooth stack BsSDK.dll and its radio, a device that is not here. It
 * plays a local adapter and the remote devices that the file named by the environment variable
 * BSSDK_DEVICES describes, one a line:
 *   adapter <address> <failed starts before the radio comes up> <name...>
 *   device <address> <class, hex> <PIN> <service classes, hex, comma-separated> <flags> <name...>
 * A device's flags (comma-separated, "-" for none): paired, away (out of range), busy=<n> (the next
 * n connects find it busy), signal=<0-5>, battery=<0-5>, inband (it plays its own ring tone).
 * A phone's contacts and call lists are vCard files (pb.vcf, cch.vcf, ich.vcf, och.vcf, mch.vcf) in
 * <BSSDK_PHONEBOOKS>/<address with '-' for ':'>.
 * The stack calls back what the plug-in registers. The phone's side (an incoming call, its answer
 * and hang-up, streaming audio, media buttons, an object push) comes in through BsSim_Command, and
 * BsSim_Query tells what the stack was asked. It also stands in for the few Win32 calls the plug-in
 * makes (kernel32.dll is mapped to this library).
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define MAX_DEVICES 16
#define MAX_SERVICES 8
#define MAX_CONNECTIONS 32
#define DEVICE_BASE 0x100
#define CONNECTION_BASE 0x1000
#define SERVICE_BASE 0x10000

/* Result codes. */
#define OK 0
#define ERR_NOT_READY 0x0301
#define ERR_NO_DEVICE 0x0401
#define ERR_NO_SERVICE 0x0402
#define ERR_NOT_PAIRED 0x0403
#define ERR_NO_ANSWER 0x0404
#define ERR_BUSY 0x0409
#define ERR_NO_CONNECTION 0x0501
#define ERR_REFUSED 0x0D01

/* The kinds of callback the plug-in registers (the type of a registration). */
enum { CB_INQUIRY_RESULT = 1, CB_INQUIRY_COMPLETE, CB_PIN_CODE_REQUEST, CB_LINK_KEY_NOTIFY, CB_AUTH_FAIL,
       CB_AUTHORIZATION, CB_CONNECTION_EVENT, CB_AVRCP_EVENT, CB_AVRCP_PASSTHROUGH, CB_COUNT };

/* Connection events. */
enum { CONN_IND = 1, DISC_IND = 2, CONN_CFM = 7, DISC_CFM = 8 };

/* Hands-free events. */
enum { HF_SLC_ESTABLISHED = 2305, HF_SLC_RELEASED = 2306, HF_AUDIO_ON = 2307, HF_AUDIO_OFF = 2308,
       HF_STANDBY = 2309, HF_ONGOING_CALL = 2310, HF_RING = 2311, HF_OUTGOING_CALL = 2312,
       HF_CALLER_ID = 2331, HF_CURRENT_CALLS = 2332, HF_EXTEND_CMD = 2357 };

/* Service classes. */
#define HF_GATEWAY 0x111F
#define A2DP_SINK 0x110B
#define AVRCP_TARGET 0x110C
#define OBJECT_PUSH 0x1105

typedef struct { uint16_t type; void *func; } registration;
typedef struct { uint32_t role; uint32_t device_handle; uint32_t service_handle; uint16_t service_class; } connection_property;
typedef struct { uint32_t device_handle; uint32_t service_handle; } authorization;
typedef struct { uint32_t file_size; uint16_t flags; uint16_t event_code; char file_name[260]; } received_file;
typedef struct { uint64_t filter; uint8_t format; uint16_t max_count; uint16_t start_offset; } pull_request;
typedef struct { uint16_t service_class; uint32_t dev_hdl; uint8_t svc_name[80]; } service_attributes;
typedef struct {
    uintptr_t (*open)(const char *, const char *);
    void (*close)(uintptr_t);
    uint32_t (*read)(uintptr_t, uint8_t *, uint32_t);
    uint32_t (*write)(uintptr_t, const uint8_t *, uint32_t);
    uint32_t (*get_size)(uintptr_t);
    int (*seek)(uintptr_t, uint32_t);
    int (*create_dir)(const char *);
    int (*set_cur_dir)(const char *);
    void (*find_close)(uintptr_t);
    void (*progress)(uint8_t, uint8_t, const uint8_t *, uint32_t, uint32_t);
} file_routines;

typedef struct {
    char address[18];
    uint32_t class_of_device;
    char pin[17];
    uint16_t services[MAX_SERVICES];
    int service_count;
    char name[64];
    int paired, known, away, busy, signal, battery, inband;
} device;

typedef struct { uint32_t handle; int device; uint16_t service_class; } connection;

static device devices[MAX_DEVICES];
static int device_count;
static char local_address[18] = "00:11:22:33:44:55";
static char local_name[249] = "Bluetooth";
static uint32_t local_class;
static int start_failures;
static int loaded, sdk_initialized, radio_ready, starts;
static uint16_t discovery_mode;
static void *callbacks[CB_COUNT];
static void (*status_callback)(uint16_t);
static void (*hf_callback)(uint32_t, uint16_t, uint8_t *, uint32_t);
static uint8_t (*obex_file_callback)(received_file *);
static void (*obex_status_callback)(uint8_t, uint8_t, const uint8_t *, uint32_t, uint32_t);
static char inbox[512];
static connection connections[MAX_CONNECTIONS];
static uint32_t next_connection = CONNECTION_BASE;
static file_routines routines;
static char pin_reply[17];
static int pin_replied;
static char wave_in[64], sink_name[64], dtmf[64];
static int audio_on, in_call, authorizations;
static char call_number[33];
static pthread_t inquiry_thread;
static int inquiry_running, inquiry_cancel;

/* ---- the devices file ---- */

static void rest_of_line(char *line, int words, char *out, size_t size)
{
    char *p = line;
    for (int i = 0; i < words && p; i++) {
        p += strspn(p, " \t");
        p += strcspn(p, " \t");
    }
    p += strspn(p, " \t");
    snprintf(out, size, "%s", p);
    out[strcspn(out, "\r\n")] = 0;
}

static void load(void)
{
    const char *path = getenv("BSSDK_DEVICES");
    FILE *file = path ? fopen(path, "r") : NULL;
    char line[512];
    if (loaded) return;
    loaded = 1;
    while (file && fgets(line, sizeof line, file)) {
        char kind[16], address[18], services[64], flags[128], pin[17];
        unsigned class_of_device;
        if (sscanf(line, "%15s", kind) != 1) continue;
        if (strcmp(kind, "adapter") == 0 && sscanf(line, "%*s %17s %d", local_address, &start_failures) == 2) {
            rest_of_line(line, 3, local_name, sizeof local_name);
        } else if (strcmp(kind, "device") == 0 && device_count < MAX_DEVICES
                   && sscanf(line, "%*s %17s %x %16s %63s %127s", address, &class_of_device, pin, services, flags) == 5) {
            device *d = &devices[device_count++];
            memset(d, 0, sizeof *d);
            strcpy(d->address, address);
            strcpy(d->pin, pin);
            d->class_of_device = class_of_device;
            for (char *s = strtok(services, ","); s && d->service_count < MAX_SERVICES; s = strtok(NULL, ","))
                d->services[d->service_count++] = (uint16_t)strtoul(s, NULL, 16);
            for (char *f = strtok(flags, ","); f; f = strtok(NULL, ",")) {
                if (strcmp(f, "paired") == 0) d->paired = d->known = 1;
                else if (strcmp(f, "away") == 0) d->away = 1;
                else if (strcmp(f, "inband") == 0) d->inband = 1;
                else sscanf(f, "busy=%d", &d->busy), sscanf(f, "signal=%d", &d->signal), sscanf(f, "battery=%d", &d->battery);
            }
            rest_of_line(line, 6, d->name, sizeof d->name);
        }
    }
    if (file) fclose(file);
}

/* The device a handle names, when the stack knows it. */
static device *known_device(uint32_t handle)
{
    int index = (int)handle - DEVICE_BASE;
    load();
    return index >= 0 && index < device_count && devices[index].known ? &devices[index] : NULL;
}

static void address_bytes(const char *text, uint8_t *bytes)
{
    unsigned b[6] = {0};
    sscanf(text, "%x:%x:%x:%x:%x:%x", &b[5], &b[4], &b[3], &b[2], &b[1], &b[0]);
    for (int i = 0; i < 6; i++) bytes[i] = (uint8_t)b[i];
}

static int offers(device *d, uint16_t service_class)
{
    for (int i = 0; i < d->service_count; i++)
        if (d->services[i] == service_class) return 1;
    return 0;
}

/* ---- callbacks to the plug-in ---- */

static void connection_event(connection *c, uint16_t event)
{
    void (*callback)(uint32_t, uint16_t, connection_property *) = callbacks[CB_CONNECTION_EVENT];
    connection_property property = { 0, DEVICE_BASE + c->device, SERVICE_BASE + c->device * 0x100, c->service_class };
    if (callback) callback(c->handle, event, &property);
}

static void hf_event(uint16_t event, uint8_t *argument)
{
    uint32_t handle = 0;
    for (int i = 0; i < MAX_CONNECTIONS; i++)
        if (connections[i].handle && connections[i].service_class == HF_GATEWAY) handle = connections[i].handle;
    if (hf_callback && handle) hf_callback(handle, event, argument, 0);
}

static void hf_text_event(uint16_t event, const char *text)
{
    uint8_t buffer[256];
    snprintf((char *)buffer, sizeof buffer, "%s", text);
    hf_event(event, buffer);
}

/* Asks the plug-in whether a remote device may use a local service. */
static int authorized(int index, uint16_t service_class)
{
    uint32_t (*callback)(authorization *) = callbacks[CB_AUTHORIZATION];
    authorization request = { DEVICE_BASE + index, SERVICE_BASE + index * 0x100 + service_class };
    int before = authorizations;
    if (callback) callback(&request);
    return authorizations > before;
}

static connection *add_connection(int index, uint16_t service_class)
{
    for (int i = 0; i < MAX_CONNECTIONS; i++) {
        if (connections[i].handle == 0) {
            connections[i].handle = next_connection++;
            connections[i].device = index;
            connections[i].service_class = service_class;
            return &connections[i];
        }
    }
    return NULL;
}

static connection *find_connection(uint32_t handle)
{
    for (int i = 0; i < MAX_CONNECTIONS; i++)
        if (handle && connections[i].handle == handle) return &connections[i];
    return NULL;
}

static connection *device_connection(int index, uint16_t service_class)
{
    for (int i = 0; i < MAX_CONNECTIONS; i++)
        if (connections[i].handle && connections[i].device == index && connections[i].service_class == service_class) return &connections[i];
    return NULL;
}

/* Ends a connection and tells the plug-in (DISC_CFM when it asked, DISC_IND when the phone did). */
static void end_connection(connection *c, uint16_t event)
{
    connection ended = *c;
    c->handle = 0;
    if (ended.service_class == HF_GATEWAY) {
        in_call = audio_on = 0;
        if (hf_callback) hf_callback(ended.handle, HF_SLC_RELEASED, NULL, 0);
    }
    connection_event(&ended, event);
}

/* ---- stack and adapter ---- */

int Btsdk_Init(void) { load(); sdk_initialized = 1; return OK; }
int Btsdk_StopDeviceDiscovery(void);

/* Leaving the stack ends the run: the next start reads the devices file again. */
int Btsdk_Done(void)
{
    Btsdk_StopDeviceDiscovery();
    sdk_initialized = radio_ready = loaded = device_count = starts = 0;
    in_call = audio_on = 0;
    memset(connections, 0, sizeof connections);
    dtmf[0] = call_number[0] = 0;
    strcpy(local_address, "00:11:22:33:44:55");
    strcpy(local_name, "Bluetooth");
    return OK;
}
uint8_t Btsdk_IsSDKInitialized(void) { return (uint8_t)sdk_initialized; }
uint8_t Btsdk_IsServerConnected(void) { return (uint8_t)sdk_initialized; }
uint8_t Btsdk_IsBluetoothReady(void) { return (uint8_t)radio_ready; }

/* The radio comes up after the adapter's failed starts. */
int Btsdk_StartBluetooth(void)
{
    load();
    starts++;
    if (start_failures > 0) {
        start_failures--;
        return ERR_NOT_READY;
    }
    radio_ready = 1;
    return OK;
}

int Btsdk_StopBluetooth(void)
{
    radio_ready = 0;
    for (int i = 0; i < MAX_CONNECTIONS; i++)
        if (connections[i].handle) end_connection(&connections[i], DISC_IND);
    return OK;
}

int Btsdk_SetStatusInfoFlag(uint16_t flag) { return OK; }
int Btsdk_RegisterGetStatusInfoCB4ThirdParty(void *callback) { status_callback = callback; return OK; }

int Btsdk_RegisterCallback4ThirdParty(registration *r)
{
    if (r->type == 0 || r->type >= CB_COUNT) return ERR_REFUSED;
    callbacks[r->type] = r->func;
    return OK;
}

int Btsdk_GetLocalName(uint8_t *name, uint16_t *length)
{
    load();
    snprintf((char *)name, *length, "%s", local_name);
    *length = (uint16_t)strlen((char *)name);
    return OK;
}

int Btsdk_SetLocalName(const uint8_t *name, uint16_t length)
{
    snprintf(local_name, sizeof local_name, "%.*s", length, (const char *)name);
    return OK;
}

int Btsdk_GetLocalDeviceAddress(uint8_t *address) { load(); address_bytes(local_address, address); return OK; }
int Btsdk_SetLocalDeviceClass(uint32_t class_of_device) { local_class = class_of_device; return OK; }
int Btsdk_SetDiscoveryMode(uint16_t mode) { discovery_mode = mode; return OK; }

/* ---- remote devices ---- */

int Btsdk_GetRemoteDeviceName(uint32_t handle, uint8_t *name, uint16_t *length)
{
    device *d = known_device(handle);
    if (!d) return ERR_NO_DEVICE;
    snprintf((char *)name, *length, "%s", d->name);
    *length = (uint16_t)strlen((char *)name);
    return OK;
}

int Btsdk_UpdateRemoteDeviceName(uint32_t handle, uint8_t *name, uint16_t *length)
{
    return Btsdk_GetRemoteDeviceName(handle, name, length);
}

int Btsdk_GetRemoteDeviceAddress(uint32_t handle, uint8_t *address)
{
    device *d = known_device(handle);
    if (!d) return ERR_NO_DEVICE;
    address_bytes(d->address, address);
    return OK;
}

int Btsdk_GetRemoteDeviceClass(uint32_t handle, uint32_t *class_of_device)
{
    device *d = known_device(handle);
    if (!d) return ERR_NO_DEVICE;
    *class_of_device = d->class_of_device;
    return OK;
}

int Btsdk_IsDevicePaired(uint32_t handle, uint8_t *paired)
{
    device *d = known_device(handle);
    *paired = (uint8_t)(d && d->paired);
    return d ? OK : ERR_NO_DEVICE;
}

uint32_t Btsdk_GetPairedDevices(uint32_t *handles, uint32_t max)
{
    uint32_t count = 0;
    load();
    for (int i = 0; i < device_count && count < max; i++)
        if (devices[i].known && devices[i].paired) handles[count++] = DEVICE_BASE + i;
    return count;
}

int Btsdk_UnPairDevice(uint32_t handle)
{
    device *d = known_device(handle);
    if (!d) return ERR_NO_DEVICE;
    d->paired = 0;
    return OK;
}

int Btsdk_DeleteRemoteDeviceByHandle(uint32_t handle)
{
    device *d = known_device(handle);
    if (!d) return ERR_NO_DEVICE;
    d->known = 0;
    return OK;
}

/* The inquiry reports each device in range, a moment apart, then its end. */
static void *inquire(void *unused)
{
    void (*found)(uint32_t) = callbacks[CB_INQUIRY_RESULT];
    void (*complete)(void) = callbacks[CB_INQUIRY_COMPLETE];
    for (int i = 0; i < device_count && !inquiry_cancel; i++) {
        usleep(100000);
        if (devices[i].away || inquiry_cancel) continue;
        devices[i].known = 1;
        if (found) found(DEVICE_BASE + i);
    }
    if (!inquiry_cancel && complete) complete();
    return NULL;
}

int Btsdk_StartDeviceDiscovery(uint32_t device_class, uint16_t max_devices, uint16_t duration)
{
    load();
    if (!radio_ready) return ERR_NOT_READY;
    if (inquiry_running) pthread_join(inquiry_thread, NULL);
    inquiry_cancel = 0;
    inquiry_running = pthread_create(&inquiry_thread, NULL, inquire, NULL) == 0;
    return inquiry_running ? OK : ERR_REFUSED;
}

int Btsdk_StopDeviceDiscovery(void)
{
    inquiry_cancel = 1;
    if (inquiry_running && !pthread_equal(inquiry_thread, pthread_self())) pthread_join(inquiry_thread, NULL);
    inquiry_running = 0;
    return OK;
}

/* Pairing asks the plug-in for the PIN and tells it whether the device took it. */
int Btsdk_PairDevice(uint32_t handle)
{
    device *d = known_device(handle);
    uint8_t (*pin_request)(uint32_t) = callbacks[CB_PIN_CODE_REQUEST];
    void (*link_key)(uint32_t, uint8_t *) = callbacks[CB_LINK_KEY_NOTIFY];
    void (*auth_fail)(uint32_t) = callbacks[CB_AUTH_FAIL];
    uint8_t key[16] = {0};
    if (!d || d->away) return ERR_NO_ANSWER;
    pin_replied = 0;
    if (pin_request) pin_request(handle);
    if (pin_replied && strcmp(pin_reply, d->pin) == 0) {
        d->paired = 1;
        if (link_key) link_key(handle, key);
    } else if (auth_fail) {
        auth_fail(handle);
    }
    return OK;
}

int Btsdk_PinCodeReply(uint32_t handle, const uint8_t *pin, uint16_t length)
{
    snprintf(pin_reply, sizeof pin_reply, "%.*s", length, pin ? (const char *)pin : "");
    pin_replied = 1;
    return OK;
}

uint32_t Btsdk_AuthorizationResponse(uint32_t device_handle, uint32_t service_handle, uint16_t response)
{
    if (response) authorizations++;
    return OK;
}

/* ---- services ---- */

int Btsdk_BrowseRemoteServices(uint32_t handle, uint32_t *services, uint32_t *count)
{
    device *d = known_device(handle);
    uint32_t n = 0;
    if (!d) return ERR_NO_DEVICE;
    if (d->away) return ERR_NO_ANSWER;
    for (int i = 0; i < d->service_count && n < *count; i++)
        services[n++] = SERVICE_BASE + (handle - DEVICE_BASE) * 0x100 + i;
    *count = n;
    return OK;
}

int Btsdk_GetRemoteServiceAttributes(uint32_t service, service_attributes *attributes)
{
    uint32_t handle = DEVICE_BASE + (service - SERVICE_BASE) / 0x100;
    int index = (service - SERVICE_BASE) % 0x100;
    device *d = known_device(handle);
    if (!d || index >= d->service_count) return ERR_NO_SERVICE;
    memset(attributes, 0, sizeof *attributes);
    attributes->service_class = d->services[index];
    attributes->dev_hdl = handle;
    return OK;
}

/* ---- connections ---- */

int Btsdk_ConnectEx(uint32_t handle, uint16_t service_class, uint32_t unused, uint32_t *connection_handle)
{
    device *d = known_device(handle);
    connection *c;
    *connection_handle = 0;
    if (!radio_ready) return ERR_NOT_READY;
    if (!d) return ERR_NO_DEVICE;
    if (!d->paired) return ERR_NOT_PAIRED;
    if (d->away) return ERR_NO_ANSWER;
    if (!offers(d, service_class)) return ERR_NO_SERVICE;
    if (d->busy > 0) {
        d->busy--;
        return ERR_BUSY;
    }
    c = add_connection((int)(handle - DEVICE_BASE), service_class);
    if (!c) return ERR_REFUSED;
    *connection_handle = c->handle;
    connection_event(c, CONN_CFM);
    if (service_class == HF_GATEWAY) {
        uint16_t role = HF_GATEWAY;
        hf_event(HF_SLC_ESTABLISHED, (uint8_t *)&role);
        hf_event(HF_STANDBY, NULL);
    }
    return OK;
}

int Btsdk_Disconnect(uint32_t handle)
{
    connection *c = find_connection(handle);
    if (!c) return ERR_NO_CONNECTION;
    end_connection(c, DISC_CFM);
    return OK;
}

uint32_t Btsdk_StartEnumConnection(void) { return 1; }

uint32_t Btsdk_EnumConnection(uint32_t cursor, connection_property *property)
{
    static uint32_t position;
    if (cursor == 1 && property) {
        while (position < MAX_CONNECTIONS) {
            connection *c = &connections[position++];
            if (c->handle) {
                property->device_handle = DEVICE_BASE + c->device;
                property->service_class = c->service_class;
                return c->handle;
            }
        }
    }
    position = 0;
    return 0;
}

int Btsdk_EndEnumConnection(uint32_t cursor) { Btsdk_EnumConnection(0, NULL); return OK; }

/* ---- hands-free ---- */

uint32_t Btsdk_RegisterHFPService(const uint8_t *name, uint16_t service_class, uint16_t features) { return 0x500; }
uint32_t Btsdk_UnregisterHFPService(uint32_t handle) { return OK; }
int Btsdk_HFAP_APPRegCbk4ThirdParty(void *callback) { hf_callback = callback; return OK; }

uint8_t Btsdk_HFAP_SetWaveInDevice(const uint8_t *name, uint32_t length)
{
    snprintf(wave_in, sizeof wave_in, "%.*s", (int)length, name ? (const char *)name : "");
    return 1;
}

/* A call placed from the car: calling, then the other party answers and the audio comes over. */
uint32_t Btsdk_HFAP_Dial(uint32_t handle, const void *number, uint16_t length)
{
    if (!find_connection(handle)) return ERR_NO_CONNECTION;
    if (in_call) return ERR_REFUSED;
    snprintf(call_number, sizeof call_number, "%.*s", length, (const char *)number);
    in_call = 1;
    hf_event(HF_OUTGOING_CALL, NULL);
    audio_on = 1;
    hf_event(HF_AUDIO_ON, NULL);
    hf_event(HF_ONGOING_CALL, NULL);
    return OK;
}

uint32_t Btsdk_HFAP_GetCurrentCalls(uint32_t handle)
{
    uint8_t reply[64] = {0};
    if (!find_connection(handle)) return ERR_NO_CONNECTION;
    reply[6] = (uint8_t)strlen(call_number);
    memcpy(reply + 7, call_number, reply[6]);
    hf_event(HF_CURRENT_CALLS, reply);
    return OK;
}

uint32_t Btsdk_HFAP_TxDTMF(uint32_t handle, uint8_t code)
{
    size_t n = strlen(dtmf);
    if (!find_connection(handle) || !in_call) return ERR_REFUSED;
    if (n + 1 < sizeof dtmf) dtmf[n] = (char)code;
    return OK;
}

uint32_t Btsdk_HFAP_AudioConnTrans(uint32_t handle)
{
    if (!find_connection(handle)) return ERR_NO_CONNECTION;
    audio_on = !audio_on;
    hf_event(audio_on ? HF_AUDIO_ON : HF_AUDIO_OFF, NULL);
    return OK;
}

/* AT commands to the phone: its indicators, answered as an extended command event. */
uint32_t Btsdk_HFP_ExtendCmd(uint32_t handle, const void *command, uint16_t length, uint32_t timeout)
{
    connection *c = find_connection(handle);
    char text[128], reply[128];
    if (!c) return ERR_NO_CONNECTION;
    snprintf(text, sizeof text, "%.*s", length, (const char *)command);
    if (strncmp(text, "AT+CIND=?", 9) == 0)
        snprintf(reply, sizeof reply, "\r\n+CIND: (\"service\",(0,1)),(\"call\",(0,1)),(\"signal\",(0-5)),(\"battchg\",(0-5))\r\n");
    else if (strncmp(text, "AT+CIND?", 8) == 0)
        snprintf(reply, sizeof reply, "\r\n+CIND: 1,%d,%d,%d\r\n", in_call, devices[c->device].signal, devices[c->device].battery);
    else
        return ERR_REFUSED;
    hf_text_event(HF_EXTEND_CMD, reply);
    return OK;
}

/* ---- streaming audio ---- */

uint32_t Btsdk_RegisterA2DPSNKService(uint16_t length, const uint8_t *name)
{
    snprintf(sink_name, sizeof sink_name, "%.*s", length, (const char *)name);
    return OK;
}

uint32_t Btsdk_UnregisterA2DPSNKService(void) { sink_name[0] = 0; return OK; }

/* ---- phone book ---- */

int Btsdk_PBAPRegisterFileIORoutines(uint32_t handle, file_routines *r)
{
    routines = *r;
    return OK;
}

/* Writes the phone's vCard file of that name through the plug-in's file routines. */
int Btsdk_PBAPPullPhoneBook(uint32_t handle, const uint8_t *path, pull_request *request, uint32_t unused)
{
    connection *c = find_connection(handle);
    const char *folder = getenv("BSSDK_PHONEBOOKS");
    const char *name = strrchr((const char *)path, '/');
    char source[768], directory[512], address[18];
    uint8_t buffer[4096];
    size_t n, total = 0;
    FILE *in;
    uintptr_t out;
    if (!c) return ERR_NO_CONNECTION;
    if (!routines.open || !folder) return ERR_REFUSED;
    strcpy(address, devices[c->device].address);
    for (char *p = address; *p; p++) if (*p == ':') *p = '-';
    snprintf(source, sizeof source, "%s/%s/%s", folder, address, name ? name + 1 : (const char *)path);
    snprintf(directory, sizeof directory, "%s", (const char *)path);
    if (strrchr(directory, '/')) *strrchr(directory, '/') = 0;
    routines.create_dir(directory);
    out = routines.open((const char *)path, "wb");
    if (!out) return ERR_REFUSED;
    in = fopen(source, "rb");
    while (in && (n = fread(buffer, 1, sizeof buffer, in)) > 0) {
        routines.write(out, buffer, (uint32_t)n);
        total += n;
    }
    if (in) fclose(in);
    if (routines.progress) routines.progress(1, 1, path, (uint32_t)total, (uint32_t)total);
    routines.close(out);
    return OK;
}

/* ---- activation: the stand-in holds no licence and refuses ---- */

uint32_t Btsdk_EnterUnlockCode(const char *code) { return ERR_REFUSED; }
uint32_t Btsdk_GetActivationInformation(const char *key, char *information, uint32_t size) { return ERR_REFUSED; }

/* ---- object push ---- */

/* The registration block: the received-file callback, the status callback, the inbox folder. */
int Btsdk_OPPRegisterDealReceiveFileCB4ThirdParty(void **block)
{
    obex_file_callback = block ? block[0] : NULL;
    obex_status_callback = block ? block[1] : NULL;
    snprintf(inbox, sizeof inbox, "%s", block ? (const char *)block[2] : "");
    return OK;
}

/* ---- Win32 ---- */

void *CreateEventA(void *attributes, int manual_reset, int initial_state, const char *name) { return calloc(1, sizeof(int)); }
int SetEvent(void *event) { return event != NULL; }
int FindClose(void *find) { return 1; }

/* ---- the phone's side, for the run ---- */

static int device_index(const char *address)
{
    load();
    for (int i = 0; i < device_count; i++)
        if (strcasecmp(devices[i].address, address) == 0) return i;
    return -1;
}

/* The phone's name and number for an incoming call: number at byte 3, its length at 2; name at 36, its length at 35. */
static void caller_id(const char *number, const char *name)
{
    uint8_t clip[128] = {0};
    clip[2] = (uint8_t)strlen(number);
    memcpy(clip + 3, number, clip[2]);
    clip[35] = (uint8_t)strlen(name);
    memcpy(clip + 36, name, clip[35]);
    hf_event(HF_CALLER_ID, clip);
}

static int copy_file(const char *from, const char *to)
{
    FILE *in = fopen(from, "rb"), *out = in ? fopen(to, "wb") : NULL;
    char buffer[4096];
    size_t n, total = 0;
    while (out && (n = fread(buffer, 1, sizeof buffer, in)) > 0) total += fwrite(buffer, 1, n, out);
    if (in) fclose(in);
    if (out) fclose(out);
    return out ? (int)total : -1;
}

/*
 * What the phone does: "ring <number> <name...>" (two rings with caller ID), "answer", "hangup",
 * "away <address> on|off" (out of range, its links lost without a word from the profiles, or back),
 * "a2dp <address> connect|disconnect", "button <address> <op_id, hex>" (pressed, then released),
 * "push <address> <file>". Returns 0 when done.
 */
int BsSim_Command(const char *command)
{
    char verb[16], first[260] = "", second[260] = "";
    int index;
    sscanf(command, "%15s %259s %259s", verb, first, second);
    if (strcmp(verb, "ring") == 0) {
        uint8_t inband = 0;
        char name[128];
        rest_of_line((char *)command, 2, name, sizeof name);
        for (int i = 0; i < MAX_CONNECTIONS; i++)
            if (connections[i].handle && connections[i].service_class == HF_GATEWAY) inband = (uint8_t)devices[connections[i].device].inband;
        snprintf(call_number, sizeof call_number, "%s", first);
        for (int ring = 0; ring < 2; ring++) {
            hf_event(HF_RING, &inband);
            caller_id(first, name);
        }
        return OK;
    }
    if (strcmp(verb, "answer") == 0) {
        in_call = audio_on = 1;
        hf_event(HF_ONGOING_CALL, NULL);
        hf_event(HF_AUDIO_ON, NULL);
        return OK;
    }
    if (strcmp(verb, "hangup") == 0) {
        if (audio_on) hf_event(HF_AUDIO_OFF, NULL);
        in_call = audio_on = 0;
        call_number[0] = 0;
        hf_event(HF_STANDBY, NULL);
        return OK;
    }
    index = device_index(first);
    if (index < 0) return ERR_NO_DEVICE;
    if (strcmp(verb, "away") == 0) {
        devices[index].away = strcmp(second, "on") == 0;
        for (int i = 0; devices[index].away && i < MAX_CONNECTIONS; i++) {
            if (connections[i].handle && connections[i].device == index) {
                connection lost = connections[i];
                connections[i].handle = 0;
                connection_event(&lost, DISC_IND);
            }
        }
        return OK;
    }
    if (strcmp(verb, "a2dp") == 0 && strcmp(second, "connect") == 0) {
        void (*avrcp)(uint16_t, uint8_t *) = callbacks[CB_AVRCP_EVENT];
        if (!authorized(index, A2DP_SINK)) return ERR_REFUSED;
        connection_event(add_connection(index, A2DP_SINK), CONN_IND);
        connection_event(add_connection(index, AVRCP_TARGET), CONN_IND);
        if (avrcp) avrcp(0xB01, NULL);
        return OK;
    }
    if (strcmp(verb, "a2dp") == 0 && strcmp(second, "disconnect") == 0) {
        void (*avrcp)(uint16_t, uint8_t *) = callbacks[CB_AVRCP_EVENT];
        connection *a2dp = device_connection(index, A2DP_SINK), *remote = device_connection(index, AVRCP_TARGET);
        if (remote) end_connection(remote, DISC_IND);
        if (a2dp) end_connection(a2dp, DISC_IND);
        if (avrcp) avrcp(0xB03, NULL);
        return OK;
    }
    if (strcmp(verb, "button") == 0) {
        void (*passthrough)(uint8_t, uint8_t) = callbacks[CB_AVRCP_PASSTHROUGH];
        uint8_t op = (uint8_t)strtoul(second, NULL, 16);
        if (!device_connection(index, AVRCP_TARGET)) return ERR_NO_CONNECTION;
        if (passthrough) passthrough(op, 0), passthrough(op, 1);
        return OK;
    }
    if (strcmp(verb, "push") == 0) {
        received_file file;
        const char *name = strrchr(second, '/');
        connection *c;
        int size;
        if (!obex_file_callback || !authorized(index, OBJECT_PUSH)) return ERR_REFUSED;
        c = add_connection(index, OBJECT_PUSH);
        connection_event(c, CONN_IND);
        memset(&file, 0, sizeof file);
        snprintf(file.file_name, sizeof file.file_name, "%s/%s", inbox, name ? name + 1 : second);
        mkdir(inbox, 0755);
        size = copy_file(second, file.file_name);
        if (obex_status_callback) obex_status_callback(1, 1, (const uint8_t *)file.file_name, (uint32_t)size, (uint32_t)size);
        file.file_size = (uint32_t)size;
        file.event_code = 1696;
        obex_file_callback(&file);
        end_connection(c, DISC_IND);
        return size < 0 ? ERR_REFUSED : OK;
    }
    return ERR_REFUSED;
}

/* What the stack was asked: "wavein", "name", "discovery", "class", "dtmf", "sink", "starts". */
int BsSim_Query(const char *what, char *out, int size)
{
    if (strcmp(what, "wavein") == 0) snprintf(out, size, "%s", wave_in);
    else if (strcmp(what, "name") == 0) snprintf(out, size, "%s", local_name);
    else if (strcmp(what, "discovery") == 0) snprintf(out, size, "%u", discovery_mode);
    else if (strcmp(what, "class") == 0) snprintf(out, size, "%06X", local_class);
    else if (strcmp(what, "dtmf") == 0) snprintf(out, size, "%s", dtmf);
    else if (strcmp(what, "sink") == 0) snprintf(out, size, "%s", sink_name);
    else if (strcmp(what, "starts") == 0) snprintf(out, size, "%d", starts);
    else return ERR_REFUSED;
    return OK;
}
