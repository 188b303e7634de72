/*
 * Stand-in for the macOS system frameworks that the streamer P/Invokes by path (CoreFoundation,
 * CoreGraphics, ApplicationServices, SkyLight, IOKit, SystemConfiguration, CoreMedia, CoreAudio,
 * Carbon, libc's sysctlbyname). The MacOS stand-in's DllImport resolver maps those paths here. It
 * answers plainly from state it keeps: a tiny CoreFoundation object model (strings, numbers,
 * booleans, arrays, dictionaries, data), one main display with its modes and the virtual displays
 * added to it, the keyboard input sources, the audio devices with a default output and input that
 * can be switched, and the screen-capture and accessibility permissions
 * (CYVEREL_MAC_DENY=screen,accessibility,microphone starts them refused).
 */
#include <math.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

/* ---- CoreFoundation ------------------------------------------------------------------------- */

enum { T_STRING = 7, T_NUMBER = 22, T_BOOLEAN = 21, T_ARRAY = 19, T_DICTIONARY = 18, T_DATA = 20, T_OPAQUE = 1, T_MODE = 2, T_SAMPLE = 3 };

typedef struct CF
{
    long type;
    long refs;
    long count;           /* array and dictionary entries, data length */
    char *text;           /* strings */
    double number;        /* numbers, display modes' refresh rate */
    long width, height;   /* display modes */
    struct CF **items;    /* array items, dictionary keys then values */
    unsigned char *bytes; /* data */
    struct CF *attachments; /* sample buffers */
} CF;

typedef CF *CFRef;

static CF trueValue = { T_BOOLEAN, 1 << 30, 0, NULL, 1 }, falseValue = { T_BOOLEAN, 1 << 30, 0, NULL, 0 };
EXPORT CFRef kCFBooleanTrue = &trueValue;
EXPORT CFRef kCFBooleanFalse = &falseValue;

static CFRef cf_new(long type)
{
    CFRef o = calloc(1, sizeof(CF));
    o->type = type;
    o->refs = 1;
    return o;
}

EXPORT CFRef CFRetain(CFRef o)
{
    if (o)
        o->refs++;
    return o;
}

EXPORT void CFRelease(CFRef o)
{
    if (!o || --o->refs > 0)
        return;
    if (o->type == T_ARRAY || o->type == T_DICTIONARY)
        for (long i = 0; i < (o->type == T_DICTIONARY ? 2 : 1) * o->count; i++)
            CFRelease(o->items[i]);
    if (o->type == T_SAMPLE)
        CFRelease(o->attachments);
    free(o->items);
    free(o->text);
    free(o->bytes);
    free(o);
}

EXPORT long CFGetTypeID(CFRef o) { return o ? o->type : 0; }

EXPORT CFRef CFStringCreateWithCString(void *allocator, const char *text, unsigned encoding)
{
    CFRef o = cf_new(T_STRING);
    o->text = strdup(text ? text : "");
    return o;
}

EXPORT const char *CFStringGetCStringPtr(CFRef o, unsigned encoding)
{
    return o && o->type == T_STRING ? o->text : NULL;
}

static int cf_equal(CFRef a, CFRef b)
{
    if (a == b)
        return 1;
    if (!a || !b || a->type != b->type)
        return 0;
    if (a->type == T_STRING)
        return strcmp(a->text, b->text) == 0;
    if (a->type == T_NUMBER || a->type == T_BOOLEAN)
        return a->number == b->number;
    return 0;
}

EXPORT CFRef CFNumberCreate(void *allocator, long type, const void *value)
{
    CFRef o = cf_new(T_NUMBER);
    /* kCFNumberSInt32Type 3, SInt64 4, Float32 5, Float64 6, Int 9, Double 13 */
    o->number = type == 3 ? *(const int32_t *)value : type == 5 ? *(const float *)value : (type == 6 || type == 13) ? *(const double *)value : (double)*(const int64_t *)value;
    return o;
}

EXPORT int CFNumberGetValue(CFRef o, long type, void *value)
{
    if (!o)
        return 0;
    double n = o->number;
    if (type == 3)
        *(int32_t *)value = (int32_t)n;
    else if (type == 5)
        *(float *)value = (float)n;
    else if (type == 6 || type == 13)
        *(double *)value = n;
    else
        *(int64_t *)value = (int64_t)n;
    return 1;
}

EXPORT unsigned char CFBooleanGetValue(CFRef o) { return o && o->number != 0; }

EXPORT CFRef CFArrayCreate(void *allocator, CFRef *values, long count, void *callbacks)
{
    CFRef o = cf_new(T_ARRAY);
    o->count = count;
    o->items = calloc(count ? count : 1, sizeof(CFRef));
    for (long i = 0; i < count; i++)
        o->items[i] = CFRetain(values[i]);
    return o;
}

EXPORT int CFArrayGetCount(CFRef o) { return o && o->type == T_ARRAY ? (int)o->count : 0; }

EXPORT CFRef CFArrayGetValueAtIndex(CFRef o, int index)
{
    return o && o->type == T_ARRAY && index >= 0 && index < o->count ? o->items[index] : NULL;
}

EXPORT CFRef CFDictionaryCreate(void *allocator, CFRef *keys, CFRef *values, int count, void *keyCallbacks, void *valueCallbacks)
{
    CFRef o = cf_new(T_DICTIONARY);
    o->count = count;
    o->items = calloc(count ? 2 * count : 1, sizeof(CFRef));
    for (int i = 0; i < count; i++)
    {
        o->items[i] = CFRetain(keys[i]);
        o->items[count + i] = CFRetain(values[i]);
    }
    return o;
}

EXPORT CFRef CFDictionaryGetValue(CFRef o, CFRef key)
{
    if (!o || o->type != T_DICTIONARY)
        return NULL;
    for (long i = 0; i < o->count; i++)
        if (cf_equal(o->items[i], key))
            return o->items[o->count + i];
    return NULL;
}

EXPORT long CFDictionaryGetCount(CFRef o) { return o && o->type == T_DICTIONARY ? o->count : 0; }

EXPORT void CFDictionaryGetKeysAndValues(CFRef o, CFRef *keys, CFRef *values)
{
    for (long i = 0; o && i < o->count; i++)
    {
        if (keys)
            keys[i] = o->items[i];
        if (values)
            values[i] = o->items[o->count + i];
    }
}

EXPORT CFRef CFDataCreate(void *allocator, const unsigned char *bytes, long length)
{
    CFRef o = cf_new(T_DATA);
    o->count = length;
    o->bytes = malloc(length ? length : 1);
    memcpy(o->bytes, bytes, length);
    return o;
}

EXPORT const unsigned char *CFDataGetBytePtr(CFRef o) { return o ? o->bytes : NULL; }
EXPORT long CFDataGetLength(CFRef o) { return o ? o->count : 0; }

static CFRef cf_string(const char *text) { return CFStringCreateWithCString(NULL, text, 0x08000100); }

static CFRef cf_int(long value)
{
    CFRef o = cf_new(T_NUMBER);
    o->number = (double)value;
    return o;
}

static CFRef cf_dictionary(int count, ...)
{
    CFRef keys[8], values[8];
    va_list args;
    va_start(args, count);
    for (int i = 0; i < count; i++)
    {
        keys[i] = cf_string(va_arg(args, const char *));
        values[i] = va_arg(args, CFRef);
    }
    va_end(args);
    CFRef o = CFDictionaryCreate(NULL, keys, values, count, NULL, NULL);
    for (int i = 0; i < count; i++)
    {
        CFRelease(keys[i]);
        CFRelease(values[i]);
    }
    return o;
}

/* ---- permissions ---------------------------------------------------------------------------- */

static int denied(const char *what)
{
    const char *list = getenv("CYVEREL_MAC_DENY");
    return list && strstr(list, what) != NULL;
}

/* A permission is granted unless CYVEREL_MAC_DENY names it, or once it has been requested (the person
 * at the Mac grants what is asked for). */
static int screenCaptureRequested, accessibilityRequested;

static int screen_capture_granted(void) { return screenCaptureRequested || !denied("screen"); }

EXPORT unsigned char CGPreflightScreenCaptureAccess(void) { return (unsigned char)screen_capture_granted(); }

EXPORT unsigned char CGRequestScreenCaptureAccess(void)
{
    int was = screen_capture_granted();
    screenCaptureRequested = 1;
    return (unsigned char)was;
}

EXPORT CFRef CGDisplayStreamCreate(int display, int width, int height, int format, void *properties, void *block)
{
    CGRequestScreenCaptureAccess();
    return cf_new(T_OPAQUE);
}

EXPORT unsigned char AXIsProcessTrustedWithOptions(CFRef options)
{
    int was = accessibilityRequested || !denied("accessibility");
    CFRef key = cf_string("AXTrustedCheckOptionPrompt");
    if (CFBooleanGetValue(CFDictionaryGetValue(options, key)))
        accessibilityRequested = 1;
    CFRelease(key);
    return (unsigned char)was;
}

EXPORT int cyverel_microphone_authorized(void) { return !denied("microphone"); }

/* Windows on screen: one window of the process that started this one; its name shows only with
 * screen-capture permission, as on a Mac. */
EXPORT CFRef CGWindowListCopyWindowInfo(int option, int relativeToWindow)
{
    CFRef window = screen_capture_granted()
        ? cf_dictionary(2, "kCGWindowName", cf_string("Terminal"), "kCGWindowOwnerPID", cf_int(getppid()))
        : cf_dictionary(1, "kCGWindowOwnerPID", cf_int(getppid()));
    CFRef list = CFArrayCreate(NULL, &window, 1, NULL);
    CFRelease(window);
    return list;
}

/* ---- displays ------------------------------------------------------------------------------- */

#define MAIN_DISPLAY 1
static struct { int id, width, height, rotation, online, mirrorOf; double refresh; char name[64]; } displays[16] = {
    { MAIN_DISPLAY, 1920, 1080, 0, 1, 0, 60.0, "Built-in Display" },
};
static int displayCount = 1, nextDisplayId = 2;

EXPORT int CGMainDisplayID(void) { return MAIN_DISPLAY; }

static int find_display(int id)
{
    for (int i = 0; i < displayCount; i++)
        if (displays[i].id == id)
            return i;
    return -1;
}

static int list_displays(int max, int *list, int *count, int activeOnly)
{
    int n = 0;
    for (int i = 0; i < displayCount; i++)
    {
        if (!displays[i].online || (activeOnly && displays[i].mirrorOf))
            continue;
        if (list && n < max)
            list[n] = displays[i].id;
        n++;
    }
    *count = list && n > max ? max : n;
    return 0;
}

EXPORT int CGGetActiveDisplayList(int max, int *list, int *count) { return list_displays(max, list, count, 1); }
EXPORT int CGGetOnlineDisplayList(int max, int *list, int *count) { return list_displays(max, list, count, 0); }

/* Virtual displays (CGVirtualDisplay stand-in) join and leave the list. */
EXPORT int cyverel_display_add(const char *name, int width, int height, double refresh)
{
    if (displayCount == 16)
        return 0;
    int i = displayCount++;
    displays[i].id = nextDisplayId++;
    displays[i].width = width;
    displays[i].height = height;
    displays[i].refresh = refresh;
    displays[i].online = 1;
    displays[i].mirrorOf = 0;
    displays[i].rotation = 0;
    snprintf(displays[i].name, sizeof(displays[i].name), "%s", name);
    return displays[i].id;
}

EXPORT void cyverel_display_remove(int id)
{
    int i = find_display(id);
    if (i <= 0)
        return;
    displays[i] = displays[--displayCount];
}

static CFRef make_mode(int width, int height, double refresh)
{
    CFRef mode = cf_new(T_MODE);
    mode->width = width;
    mode->height = height;
    mode->number = refresh;
    return mode;
}

EXPORT CFRef CGDisplayCopyDisplayMode(int id)
{
    int i = find_display(id);
    return i < 0 ? NULL : make_mode(displays[i].width, displays[i].height, displays[i].refresh);
}

EXPORT CFRef CGDisplayCopyAllDisplayModes(int id, CFRef options)
{
    static const int sizes[][2] = { { 1920, 1080 }, { 1600, 900 }, { 1280, 720 } };
    int i = find_display(id);
    if (i < 0)
        return NULL;
    CFRef modes[4];
    int n = 0;
    modes[n++] = make_mode(displays[i].width, displays[i].height, displays[i].refresh);
    for (int s = 0; s < 3; s++)
        if (sizes[s][0] != displays[i].width || sizes[s][1] != displays[i].height)
            modes[n++] = make_mode(sizes[s][0], sizes[s][1], 60.0);
    CFRef list = CFArrayCreate(NULL, modes, n, NULL);
    for (int m = 0; m < n; m++)
        CFRelease(modes[m]);
    return list;
}

EXPORT int CGDisplaySetDisplayMode(int id, CFRef mode, CFRef options)
{
    int i = find_display(id);
    if (i < 0 || !mode || mode->type != T_MODE)
        return 1001; /* kCGErrorIllegalArgument */
    displays[i].width = (int)mode->width;
    displays[i].height = (int)mode->height;
    displays[i].refresh = mode->number;
    return 0;
}

EXPORT int CGDisplayModeGetWidth(CFRef mode) { return mode ? (int)mode->width : 0; }
EXPORT int CGDisplayModeGetHeight(CFRef mode) { return mode ? (int)mode->height : 0; }
EXPORT double CGDisplayModeGetRefreshRate(CFRef mode) { return mode ? mode->number : 0; }

EXPORT int cyverel_display_size(int id, int *width, int *height)
{
    int i = find_display(id);
    if (i < 0)
        return 0;
    int turned = displays[i].rotation == 90 || displays[i].rotation == 270;
    *width = turned ? displays[i].height : displays[i].width;
    *height = turned ? displays[i].width : displays[i].height;
    return 1;
}

static struct { int display, mirrorOf; } pending[16];
static int pendingCount, configuring;

EXPORT int CGBeginDisplayConfiguration(void **config)
{
    configuring = 1;
    pendingCount = 0;
    *config = &configuring;
    return 0;
}

EXPORT int CGConfigureDisplayMirrorOfDisplay(void *config, int display, int mirrorOf)
{
    if (config != &configuring || pendingCount == 16)
        return 1001;
    pending[pendingCount].display = display;
    pending[pendingCount++].mirrorOf = mirrorOf;
    return 0;
}

EXPORT int CGCompleteDisplayConfiguration(void *config, int option)
{
    if (config != &configuring)
        return 1001;
    for (int p = 0; p < pendingCount; p++)
    {
        int i = find_display(pending[p].display);
        if (i >= 0)
            displays[i].mirrorOf = pending[p].mirrorOf;
    }
    configuring = 0;
    return 0;
}

static int set_rotation(int id, int degrees)
{
    int i = find_display(id);
    if (i < 0)
        return 1001;
    displays[i].rotation = ((degrees % 360) + 360) % 360;
    return 0;
}

EXPORT int CGDisplaySetDisplayRotation(int id, double rotation) { return set_rotation(id, (int)rotation); }

#define CONNECTION 0x5a5a
EXPORT int SLSMainConnectionID(void) { return CONNECTION; }

/* (connection, display, degrees); another connection is refused. */
EXPORT int SLSSetDisplayRotation(int connection, int id, int degrees)
{
    return connection == CONNECTION ? set_rotation(id, degrees) : 1001;
}

/* ---- sysctl, IOKit and SystemConfiguration ----------------------------------------------------- */

EXPORT int sysctlbyname(const char *name, void *output, int *length, void *newValue, int newLength)
{
    if (strcmp(name, "machdep.cpu.brand_string") == 0)
    {
        char cpu[256] = "Unknown CPU";
        FILE *f = fopen("/proc/cpuinfo", "r");
        char line[512];
        while (f && fgets(line, sizeof(line), f))
            if (strncmp(line, "model name", 10) == 0 && strchr(line, ':'))
            {
                snprintf(cpu, sizeof(cpu), "%s", strchr(line, ':') + 2);
                cpu[strcspn(cpu, "\n")] = 0;
                break;
            }
        if (f)
            fclose(f);
        int needed = (int)strlen(cpu) + 1;
        if (output && *length < needed)
            return -1;
        if (output)
            memcpy(output, cpu, needed);
        *length = needed;
        return 0;
    }
    if (strcmp(name, "hw.memsize") == 0)
    {
        int64_t bytes = (int64_t)sysconf(_SC_PHYS_PAGES) * sysconf(_SC_PAGESIZE);
        if (output && *length < 8)
            return -1;
        if (output)
            memcpy(output, &bytes, 8);
        *length = 8;
        return 0;
    }
    return -1;
}

EXPORT CFRef IOServiceMatching(const char *name) { return cf_dictionary(1, "IOProviderClass", cf_string(name)); }

EXPORT CFRef IOServiceGetMatchingService(void *port, CFRef matching)
{
    CFRef key = cf_string("IOProviderClass");
    CFRef name = CFDictionaryGetValue(matching, key);
    CFRef service = name && strcmp(name->text, "IOPlatformExpertDevice") == 0 ? cf_new(T_OPAQUE) : NULL;
    CFRelease(key);
    CFRelease(matching);
    return service;
}

EXPORT int IOServiceGetMatchingServices(void *port, CFRef matching, CFRef *existing)
{
    *existing = IOServiceGetMatchingService(port, matching);
    return 0;
}

EXPORT CFRef IORegistryEntryCreateCFProperty(CFRef entry, CFRef key, void *allocator, int options)
{
    if (!entry || !key || key->type != T_STRING)
        return NULL;
    char id[64] = "00000000000000000000000000000000";
    FILE *f = fopen("/etc/machine-id", "r");
    if (f)
    {
        if (!fgets(id, sizeof(id), f))
            id[0] = 0;
        fclose(f);
    }
    if (strcmp(key->text, "IOPlatformUUID") == 0)
    {
        char uuid[40];
        snprintf(uuid, sizeof(uuid), "%.8s-%.4s-%.4s-%.4s-%.12s", id, id + 8, id + 12, id + 16, id + 20);
        for (char *c = uuid; *c; c++)
            if (*c >= 'a' && *c <= 'f')
                *c -= 32;
        return cf_string(uuid);
    }
    if (strcmp(key->text, "IOPlatformSerialNumber") == 0)
    {
        id[12] = 0;
        return cf_string(id);
    }
    return NULL;
}

EXPORT int IOObjectRelease(CFRef entry)
{
    CFRelease(entry);
    return 0;
}

EXPORT CFRef SCDynamicStoreCopyConsoleUser(void *store, void *uid, void *gid)
{
    const char *user = getenv("USER");
    return cf_string(user && *user ? user : "root");
}

/* ---- keyboard input sources and lock states ---------------------------------------------------- */

EXPORT CFRef kTISPropertyInputSourceID;
EXPORT CFRef kTISPropertyUnicodeKeyLayoutData;
static CFRef sources[3];
static int currentSource;

static void keyboard_setup(void)
{
    static const char *ids[3] = { "com.apple.keylayout.US", "com.apple.keylayout.German", "com.apple.keylayout.French" };
    if (sources[0])
        return;
    kTISPropertyInputSourceID = cf_string("TISPropertyInputSourceID");
    kTISPropertyUnicodeKeyLayoutData = cf_string("TISPropertyUnicodeKeyLayoutData");
    for (int i = 0; i < 3; i++)
        sources[i] = cf_dictionary(3, "TISPropertyInputSourceID", cf_string(ids[i]), "TISPropertyInputSourceCategory",
                                   cf_string("TISCategoryKeyboardInputSource"), "TISPropertyUnicodeKeyLayoutData", CFDataCreate(NULL, (const unsigned char *)ids[i], 4));
}

__attribute__((constructor)) static void setup(void) { keyboard_setup(); }

EXPORT CFRef TISCopyCurrentKeyboardLayoutInputSource(void) { return CFRetain(sources[currentSource]); }
EXPORT CFRef TISCopyCurrentKeyboardInputSource(void) { return CFRetain(sources[currentSource]); }
EXPORT CFRef TISGetInputSourceProperty(CFRef source, CFRef key) { return CFDictionaryGetValue(source, key); }

EXPORT CFRef TISCreateInputSourceList(CFRef properties, unsigned char includeAllInstalled, int unused)
{
    CFRef matching[3];
    int n = 0;
    for (int i = 0; i < 3; i++)
    {
        int match = 1;
        for (long p = 0; properties && p < properties->count; p++)
        {
            CFRef value = CFDictionaryGetValue(sources[i], properties->items[p]);
            if (value && !cf_equal(value, properties->items[properties->count + p]))
                match = 0;
        }
        if (match)
            matching[n++] = sources[i];
    }
    return CFArrayCreate(NULL, matching, n, NULL);
}

EXPORT void TISSelectInputSource(CFRef source)
{
    for (int i = 0; i < 3; i++)
        if (sources[i] == source)
        {
            currentSource = i;
            printf("[keyboard] input source %s\n", CFDictionaryGetValue(source, kTISPropertyInputSourceID)->text);
            fflush(stdout);
        }
}

EXPORT int UCKeyTranslate(void *layout, unsigned short key, unsigned short action, unsigned modifiers, unsigned type, unsigned options, unsigned *deadKeyState, int max, int *length, uint16_t *text)
{
    *length = 0;
    return -50; /* paramErr: no layout data here */
}

EXPORT unsigned char LMGetKbdType(void) { return 40; }

static int lockStates;

EXPORT CFRef IOHIDEventSystemClientCreate(void *allocator) { return cf_new(T_OPAQUE); }

EXPORT CFRef IOHIDEventSystemClientCopyServices(CFRef client)
{
    CFRef keyboard = cf_new(T_OPAQUE);
    CFRef list = CFArrayCreate(NULL, &keyboard, 1, NULL);
    CFRelease(keyboard);
    return list;
}

EXPORT unsigned char IOHIDServiceClientConformsTo(CFRef service, unsigned page, unsigned usage) { return page == 1 && usage == 6; }

EXPORT int IOHIDGetModifierLockState(CFRef service, int mask, unsigned char *state)
{
    *state = (lockStates & mask) != 0;
    return 0;
}

EXPORT int IOHIDSetModifierLockState(CFRef service, int mask, unsigned char state)
{
    lockStates = state ? lockStates | mask : lockStates & ~mask;
    printf("[keyboard] lock %s %s\n", mask == 1 ? "caps" : mask == 2 ? "num" : "scroll", state ? "on" : "off");
    fflush(stdout);
    return 0;
}

/* ---- CoreAudio devices ------------------------------------------------------------------------ */

enum { SEL_DEVICES = 1684370979, SEL_DEFAULT_INPUT = 1682533920, SEL_DEFAULT_OUTPUT = 1682929012, SEL_NAME = 1819173229 };
typedef struct { unsigned selector, scope, element; } PropertyAddress;
static const struct { int id; const char *name; } devices[] = {
    { 41, "Built-in Output" }, { 42, "Built-in Microphone" }, { 43, "CyveRel Speakers" }, { 44, "CyveRel Mic" },
};
static int defaultOutput = 41, defaultInput = 42;

EXPORT int cyverel_default_audio_device(int input) { return input ? defaultInput : defaultOutput; }

EXPORT int AudioObjectGetPropertyDataSize(int object, const PropertyAddress *address, int qualifierSize, void *qualifier, int *size)
{
    if (object == 1 && address->selector == SEL_DEVICES)
        *size = (int)(sizeof(devices) / sizeof(devices[0])) * 4;
    else if (object == 1 && (address->selector == SEL_DEFAULT_INPUT || address->selector == SEL_DEFAULT_OUTPUT))
        *size = 4;
    else if (address->selector == SEL_NAME)
        *size = sizeof(void *);
    else
        return 2003332927; /* 'who?' */
    return 0;
}

EXPORT int AudioObjectGetPropertyData(int object, const PropertyAddress *address, int qualifierSize, void *qualifier, int *size, void *data)
{
    int count = (int)(sizeof(devices) / sizeof(devices[0]));
    if (object == 1 && address->selector == SEL_DEVICES)
    {
        int n = *size / 4 < count ? *size / 4 : count;
        for (int i = 0; i < n; i++)
            ((int *)data)[i] = devices[i].id;
        *size = n * 4;
        return 0;
    }
    if (object == 1 && (address->selector == SEL_DEFAULT_INPUT || address->selector == SEL_DEFAULT_OUTPUT))
    {
        *(int *)data = address->selector == SEL_DEFAULT_INPUT ? defaultInput : defaultOutput;
        return 0;
    }
    for (int i = 0; i < count; i++)
        if (devices[i].id == object && address->selector == SEL_NAME)
        {
            *(CFRef *)data = cf_string(devices[i].name);
            return 0;
        }
    return 2003332927;
}

EXPORT int AudioObjectSetPropertyData(int object, const PropertyAddress *address, int qualifierSize, void *qualifier, int size, const void *data)
{
    if (object != 1 || size != 4 || (address->selector != SEL_DEFAULT_INPUT && address->selector != SEL_DEFAULT_OUTPUT))
        return 2003332927;
    int device = *(const int *)data, known = 0;
    for (int i = 0; i < (int)(sizeof(devices) / sizeof(devices[0])); i++)
        known |= devices[i].id == device;
    if (!known)
        return 560227702; /* '!dev' */
    if (address->selector == SEL_DEFAULT_INPUT)
        defaultInput = device;
    else
        defaultOutput = device;
    return 0;
}

/* ---- CoreMedia sample buffers ------------------------------------------------------------------- */

EXPORT CFRef cyverel_sample_buffer_create(int notSync)
{
    CFRef sample = cf_new(T_SAMPLE);
    CFRef attachment = cf_dictionary(1, "NotSync", CFRetain(notSync ? kCFBooleanTrue : kCFBooleanFalse));
    sample->attachments = CFArrayCreate(NULL, &attachment, 1, NULL);
    CFRelease(attachment);
    return sample;
}

EXPORT CFRef CMSampleBufferGetSampleAttachmentsArray(CFRef sample, unsigned char createIfNecessary)
{
    return sample && sample->type == T_SAMPLE ? sample->attachments : NULL;
}
