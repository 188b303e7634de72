/*
 * Stand-in OpenXR runtime: one simulated headset for the engine's OpenXR library (Xenko.OpenXR) on a
 * machine without a headset. Debian's loader finds it through XR_RUNTIME_JSON
 * (stubs/openxr-runtime/cyverel_runtime.json). Head, controllers, hands and body move along a fixed
 * path computed from the time; face weights are neutral, gaze looks straight ahead, anchors and
 * spaces are kept in memory for the life of the process. The extensions named (comma separated) in
 * CYVEREL_XR_DISABLED_EXTENSIONS are left out: not listed, refused by xrCreateInstance, and their
 * functions answer XR_ERROR_FUNCTION_UNSUPPORTED.
 * Struct values and layouts that OpenXR does not publish follow Xenko.OpenXR's StructureType.cs.
 */
#define XR_NO_PROTOTYPES
#include <openxr/openxr.h>
#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define EXPORT __attribute__((visibility("default")))
#define MAX_OBJECTS 4096

/* Structure types the public 1.0.20 header lacks (values as in StructureType.cs). */
enum
{
    T_GRAPHICS_REQUIREMENTS_GLES = 1000024003,
    T_SYS_HAND = 1000051000, T_SYS_BODY_FB = 1000076004, T_SYS_SPATIAL_ENTITY = 1000113004,
    T_SYS_SPACE_WARP = 1000171001, T_SYS_FACE_FB = 1000201004, T_SYS_EYE_FB = 1000202004,
    T_SYS_SPACE_DISCOVERY = 1000247000, T_SYS_SPACE_PERSISTENCE = 1000259000,
    T_SYS_FULL_BODY = 1000274000, T_SYS_BODY_CALIBRATION = 1000283004, T_SYS_BODY_FIDELITY = 1000284001,
    T_SYS_FACE2_FB = 1000287013, T_SYS_BODY_BD = 1000385004, T_SYS_EYE_ANDROID = 1000456004,
    T_SYS_FACE_ANDROID = 1000458003, T_SYS_KEYBOARD = 1000990006, T_SYS_OBJECT_TRACKER = 1000990007,
    T_EVENT_ANCHOR_CREATED = 1000113005, T_EVENT_SET_STATUS = 1000113006,
    T_EVENT_QUERY_RESULTS = 1000156103, T_EVENT_QUERY_COMPLETE = 1000156104,
    T_EVENT_DISCOVERY_RESULTS = 1000247007, T_EVENT_DISCOVERY_COMPLETE = 1000247008,
    T_EVENT_SAVE_RESULT = 1000259002, T_EVENT_ERASE_RESULT = 1000259004,
    T_EVENT_USER_PRESENCE = 1000470000, T_EVENT_OBJECT_CLASSES_SET = 1000990003,
    T_EVENT_OBJECT_TRACKER_CREATED = 1000990004,
    T_LAYER_PASSTHROUGH = 1000118003,
};

enum { C_LOCATABLE = 0, C_STORABLE = 1, C_BOUNDED_2D = 3, C_BOUNDED_3D = 4, C_SEMANTIC = 5, C_DYNAMIC = 1000990100 };
enum { S_VIEW = 1, S_LOCAL = 2, S_STAGE = 3, S_ACTION = 10, S_ANCHOR = 20 };
enum { K_FREE, K_INSTANCE, K_SESSION, K_SPACE, K_ACTION_SET, K_ACTION, K_TRACKER };

typedef struct { float x, y, z; } Vec3;
typedef struct { float x, y, z, w; } Quat;
typedef struct { Quat q; Vec3 p; } Pose;
typedef struct { XrStructureType type; const void *next; } Header;

typedef struct
{
    int kind;
    int type;                 /* space kind, action type or tracker flavour */
    Pose offset;              /* pose in reference space, anchor pose in local space */
    XrPath subaction;         /* action spaces */
    int action;               /* action spaces: action index */
    unsigned char uuid[16];
    int locatable, storable, bounded, dynamic, semantic;
    char name[64];
    XrPath paths[8];          /* actions: subaction paths then suggested bindings */
    int subactionCount, bindingCount;
} Object;

static Object objects[MAX_OBJECTS];
static const char *paths[1024];
static int pathCount;

typedef struct { unsigned char bytes[4000]; } Event;
static Event events[128];
static int eventHead, eventCount;

static char enabled[64][XR_MAX_EXTENSION_NAME_SIZE];
static int enabledCount;
static int sessionState, attached, frameWaited, frameBegun, refreshRateIndex;
static long long lastWait;
static unsigned long long nextRequest = 100, nextUuid = 1;
static int pending[64][32], pendingCount[64];

static const char *extensions[] = {
    "XR_KHR_opengl_es_enable", "XR_EXT_performance_settings", "XR_EXT_hand_tracking", "XR_EXT_user_presence",
    "XR_FB_display_refresh_rate", "XR_FB_color_space", "XR_FB_hand_tracking_mesh", "XR_FB_passthrough",
    "XR_FB_triangle_mesh", "XR_FB_body_tracking", "XR_FB_face_tracking", "XR_FB_face_tracking2",
    "XR_FB_eye_tracking_social", "XR_FB_spatial_entity", "XR_FB_spatial_entity_query", "XR_FB_scene",
    "XR_META_performance_metrics", "XR_META_body_tracking_full_body", "XR_META_body_tracking_calibration",
    "XR_META_body_tracking_fidelity", "XR_META_hand_tracking_wide_motion_mode", "XR_META_boundary_visibility",
    "XR_META_spatial_entity_persistence", "XR_META_spatial_entity_discovery", "XR_META_dynamic_object_tracker",
    "XR_META_dynamic_object_keyboard", "XR_BD_body_tracking", "XR_ANDROID_face_tracking", "XR_ANDROID_eye_tracking",
};
#define EXTENSION_COUNT (int)(sizeof(extensions) / sizeof(extensions[0]))
static const float refreshRates[] = { 72.0f, 90.0f, 120.0f };

/* ---- helpers -------------------------------------------------------------------------------- */

static long long now_ns(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (long long)ts.tv_sec * 1000000000LL + ts.tv_nsec;
}

static int left_out(const char *name)
{
    const char *list = getenv("CYVEREL_XR_DISABLED_EXTENSIONS");
    size_t length = strlen(name);
    for (const char *p = list; p && (p = strstr(p, name)); p += length)
        if ((p == list || p[-1] == ',' || p[-1] == ' ') && (p[length] == 0 || p[length] == ','))
            return 1;
    return 0;
}

static int is_enabled(const char *name)
{
    for (int i = 0; i < enabledCount; i++)
        if (strcmp(enabled[i], name) == 0)
            return 1;
    return 0;
}

static uint64_t new_object(int kind, int type)
{
    for (int i = 1; i < MAX_OBJECTS; i++)
        if (objects[i].kind == K_FREE)
        {
            memset(&objects[i], 0, sizeof(Object));
            objects[i].kind = kind;
            objects[i].type = type;
            objects[i].offset.q.w = 1;
            return (uint64_t)i;
        }
    return 0;
}

static Object *get(uint64_t handle, int kind)
{
    if (handle == 0 || handle >= MAX_OBJECTS || objects[handle].kind != kind)
        return NULL;
    return &objects[handle];
}

static void push_event(const void *event, size_t size)
{
    if (eventCount == 128)
        return;
    Event *slot = &events[(eventHead + eventCount++) % 128];
    memset(slot, 0, sizeof(Event));
    memcpy(slot, event, size);
}

static void push_state(int state)
{
    XrEventDataSessionStateChanged e = { XR_TYPE_EVENT_DATA_SESSION_STATE_CHANGED };
    e.session = (XrSession)(uintptr_t)1;
    e.state = (XrSessionState)state;
    e.time = now_ns();
    push_event(&e, sizeof(e));
}

static uint64_t new_anchor(Pose pose, int storable, int bounded, int dynamic, int semantic)
{
    uint64_t handle = new_object(K_SPACE, S_ANCHOR);
    Object *anchor = &objects[handle];
    anchor->offset = pose;
    anchor->locatable = 1;
    anchor->storable = storable;
    anchor->bounded = bounded;
    anchor->dynamic = dynamic;
    anchor->semantic = semantic;
    unsigned long long id = nextUuid++;
    memcpy(anchor->uuid, &id, sizeof(id));
    memset(anchor->uuid + 8, 0xC7, 8);
    return handle;
}

/* ---- maths ---------------------------------------------------------------------------------- */

static Quat q_mul(Quat a, Quat b)
{
    Quat r = { a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y, a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
               a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w, a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z };
    return r;
}

static Vec3 rotate(Quat q, Vec3 v)
{
    Quat p = { v.x, v.y, v.z, 0 }, c = { -q.x, -q.y, -q.z, q.w };
    Quat r = q_mul(q_mul(q, p), c);
    Vec3 out = { r.x, r.y, r.z };
    return out;
}

/* The pose of child (given in parent's frame) in the frame parent lives in. */
static Pose compose(Pose parent, Pose child)
{
    Vec3 p = rotate(parent.q, child.p);
    Pose r = { q_mul(parent.q, child.q), { parent.p.x + p.x, parent.p.y + p.y, parent.p.z + p.z } };
    return r;
}

static Pose inverse(Pose pose)
{
    Quat c = { -pose.q.x, -pose.q.y, -pose.q.z, pose.q.w };
    Vec3 p = rotate(c, pose.p);
    Pose r = { c, { -p.x, -p.y, -p.z } };
    return r;
}

static Quat axis_angle(float x, float y, float z, float angle)
{
    float s = sinf(angle / 2);
    Quat q = { x * s, y * s, z * s, cosf(angle / 2) };
    return q;
}

static Pose make_pose(Quat q, float x, float y, float z)
{
    Pose r = { q, { x, y, z } };
    return r;
}

/* ---- the simulated headset, in local space, at t seconds --------------------------------------- */

static Pose head_pose(double t)
{
    return make_pose(axis_angle(0, 1, 0, 0.25f * sinf(0.5f * t)), 0.05f * sinf(0.7f * t), 0.02f * sinf(1.3f * t), 0.03f * sinf(0.5f * t));
}

static Pose controller_pose(int right, double t, int aim)
{
    float side = right ? 1.0f : -1.0f;
    Quat q = axis_angle(1, 0, 0, (aim ? -0.6f : -0.3f) + 0.1f * sinf(t));
    return make_pose(q, side * (0.2f + 0.05f * sinf(t)), -0.35f + 0.05f * cosf(t), -0.35f);
}

static double seconds(XrTime time) { return time / 1e9; }

static Pose object_pose(Object *space, double t)
{
    Pose base = make_pose(axis_angle(0, 1, 0, 0), 0, 0, 0);
    if (space->type == S_VIEW)
        base = head_pose(t);
    else if (space->type == S_STAGE)
        base.p.y = -1.6f;
    else if (space->type == S_ACTION)
    {
        Object *action = &objects[space->action];
        const char *name = action->name;
        int right = space->subaction && strstr(paths[space->subaction - 1], "right") != NULL;
        base = controller_pose(right, t, strstr(name, "aim") != NULL);
    }
    else if (space->type == S_ANCHOR)
        return space->offset;
    return compose(base, space->offset);
}

/* Hand joint j of 26 (palm 0, wrist 1, then five fingers) placed from the controller grip. */
static Pose hand_joint(int right, int j, double t)
{
    Pose grip = controller_pose(right, t, 0);
    float finger = j < 2 ? 0 : (float)((j - 2) / 5 - 2) * 0.02f;
    float along = j < 2 ? (j == 0 ? -0.05f : 0.0f) : -0.03f * (float)((j - 2) % 5 + 1);
    return compose(grip, make_pose(axis_angle(0, 0, 1, 0), finger, 0, along));
}

/* Body joint j: spine under the head (0-7), arms to the controllers (8-17), hands (18-69), legs. */
static Pose body_joint(int j, double t)
{
    Pose head = head_pose(t);
    if (j <= 7)
        return make_pose(head.q, head.p.x, head.p.y - 0.7f * (7 - j) / 7.0f, head.p.z);
    if (j <= 17)
    {
        int right = j >= 13;
        float k = (float)((j - (right ? 13 : 8)) + 1) / 5.0f;
        Pose hand = controller_pose(right, t, 0);
        float shoulderX = head.p.x + (right ? 0.18f : -0.18f), shoulderY = head.p.y - 0.25f;
        return make_pose(hand.q, shoulderX + (hand.p.x - shoulderX) * k, shoulderY + (hand.p.y - shoulderY) * k, head.p.z + hand.p.z * k);
    }
    if (j <= 69)
        return hand_joint(j >= 44, (j - (j >= 44 ? 44 : 18)) % 26, t);
    int right = j >= 77;
    return make_pose(head.q, head.p.x + (right ? 0.1f : -0.1f), head.p.y - 0.8f - 0.12f * ((j - 70) % 7), head.p.z);
}

/* ---- inputs: the value of a binding path at t -------------------------------------------------- */

static float input_value(const char *path, double t)
{
    if (strstr(path, "/right/"))
        t += 0.5;
    if (strstr(path, "/trigger/value"))
        return (1.0f + cosf(t)) / 2;
    if (strstr(path, "/trigger/touch"))
        return (1.0f + cosf(t)) / 2 > 0.1f;
    if (strstr(path, "/squeeze/value"))
        return (1.0f + sinf(t)) / 2;
    if (strstr(path, "/x/") || strstr(path, "/a/"))
        return fmod(t, 2.0) < (strstr(path, "/touch") ? 1.5 : 1.0);
    if (strstr(path, "/y/") || strstr(path, "/b/"))
        return fmod(t, 3.0) < (strstr(path, "/touch") ? 1.5 : 1.0);
    if (strstr(path, "/thumbstick/touch"))
        return 1;
    return 0; /* menu, thumbstick click, thumbrest */
}

static const char *binding_for(Object *action, XrPath subaction)
{
    for (int i = 0; i < action->bindingCount; i++)
    {
        const char *binding = paths[action->paths[action->subactionCount + i] - 1];
        if (!subaction || strncmp(binding, paths[subaction - 1], strlen(paths[subaction - 1])) == 0)
            return binding;
    }
    return NULL;
}

static double syncTime;

static XrResult action_state(XrSession session, const XrActionStateGetInfo *info, int type, const char **binding)
{
    Object *action = get((uint64_t)(uintptr_t)info->action, K_ACTION);
    if (!get((uint64_t)(uintptr_t)session, K_SESSION) || !action)
        return XR_ERROR_HANDLE_INVALID;
    if (!attached)
        return XR_ERROR_ACTIONSET_NOT_ATTACHED;
    if (action->type != type)
        return XR_ERROR_ACTION_TYPE_MISMATCH;
    *binding = binding_for(action, info->subactionPath);
    return XR_SUCCESS;
}

/* ---- instance ------------------------------------------------------------------------------- */

static XrResult enumerate_extensions(const char *layer, uint32_t capacity, uint32_t *count, XrExtensionProperties *properties)
{
    uint32_t n = 0;
    for (int i = 0; i < EXTENSION_COUNT; i++)
    {
        if (left_out(extensions[i]))
            continue;
        if (capacity && n < capacity)
        {
            strncpy(properties[n].extensionName, extensions[i], XR_MAX_EXTENSION_NAME_SIZE - 1);
            properties[n].extensionVersion = 1;
        }
        n++;
    }
    *count = n;
    return capacity && capacity < n ? XR_ERROR_SIZE_INSUFFICIENT : XR_SUCCESS;
}

static XrResult enumerate_layers(uint32_t capacity, uint32_t *count, XrApiLayerProperties *properties)
{
    *count = 0;
    return XR_SUCCESS;
}

static XrResult create_instance(const XrInstanceCreateInfo *info, XrInstance *instance)
{
    enabledCount = 0;
    for (uint32_t i = 0; i < info->enabledExtensionCount; i++)
    {
        const char *name = info->enabledExtensionNames[i];
        int offered = 0;
        for (int e = 0; e < EXTENSION_COUNT; e++)
            offered |= strcmp(extensions[e], name) == 0 && !left_out(name);
        if (!offered)
            return XR_ERROR_EXTENSION_NOT_PRESENT;
        strncpy(enabled[enabledCount++], name, XR_MAX_EXTENSION_NAME_SIZE - 1);
    }
    *instance = (XrInstance)(uintptr_t)new_object(K_INSTANCE, 0);
    eventHead = eventCount = 0;
    return XR_SUCCESS;
}

static XrResult destroy_instance(XrInstance instance)
{
    Object *o = get((uint64_t)(uintptr_t)instance, K_INSTANCE);
    if (!o)
        return XR_ERROR_HANDLE_INVALID;
    o->kind = K_FREE;
    return XR_SUCCESS;
}

static XrResult get_system(XrInstance instance, const XrSystemGetInfo *info, XrSystemId *systemId)
{
    if (info->formFactor != XR_FORM_FACTOR_HEAD_MOUNTED_DISPLAY)
        return XR_ERROR_FORM_FACTOR_UNSUPPORTED;
    *systemId = 1;
    return XR_SUCCESS;
}

typedef struct { XrStructureType type; void *next; XrBool32 a, b; } SystemFeature;
typedef struct { XrStructureType type; void *next; uint32_t width, height; } SystemSpaceWarp;

static XrResult get_system_properties(XrInstance instance, XrSystemId systemId, XrSystemProperties *properties)
{
    if (systemId != 1)
        return XR_ERROR_SYSTEM_INVALID;
    properties->systemId = 1;
    properties->vendorId = 0x2833;
    strcpy(properties->systemName, "Simulated Quest headset");
    properties->graphicsProperties.maxSwapchainImageWidth = 4096;
    properties->graphicsProperties.maxSwapchainImageHeight = 4096;
    properties->graphicsProperties.maxLayerCount = 16;
    properties->trackingProperties.orientationTracking = XR_TRUE;
    properties->trackingProperties.positionTracking = XR_TRUE;
    for (Header *h = (Header *)properties->next; h; h = (Header *)h->next)
    {
        SystemFeature *f = (SystemFeature *)h;
        switch ((int)h->type)
        {
        case T_SYS_HAND: f->a = is_enabled("XR_EXT_hand_tracking"); break;
        case T_SYS_SPACE_WARP: ((SystemSpaceWarp *)h)->width = 448; ((SystemSpaceWarp *)h)->height = 464; break;
        case T_SYS_FACE_FB: f->a = is_enabled("XR_FB_face_tracking"); break;
        case T_SYS_FACE2_FB: f->a = f->b = is_enabled("XR_FB_face_tracking2"); break;
        case T_SYS_EYE_FB: f->a = is_enabled("XR_FB_eye_tracking_social"); break;
        case T_SYS_BODY_FB: f->a = is_enabled("XR_FB_body_tracking"); break;
        case T_SYS_FULL_BODY: f->a = is_enabled("XR_META_body_tracking_full_body"); break;
        case T_SYS_BODY_CALIBRATION: f->a = is_enabled("XR_META_body_tracking_calibration"); break;
        case T_SYS_BODY_FIDELITY: f->a = is_enabled("XR_META_body_tracking_fidelity"); break;
        case T_SYS_SPATIAL_ENTITY: f->a = is_enabled("XR_FB_spatial_entity"); break;
        case T_SYS_SPACE_PERSISTENCE: f->a = is_enabled("XR_META_spatial_entity_persistence"); break;
        case T_SYS_SPACE_DISCOVERY: f->a = is_enabled("XR_META_spatial_entity_discovery"); break;
        case T_SYS_OBJECT_TRACKER: f->a = is_enabled("XR_META_dynamic_object_tracker"); break;
        case T_SYS_KEYBOARD: f->a = is_enabled("XR_META_dynamic_object_keyboard"); break;
        case T_SYS_BODY_BD: f->a = is_enabled("XR_BD_body_tracking"); break;
        case T_SYS_EYE_ANDROID: f->a = is_enabled("XR_ANDROID_eye_tracking"); break;
        case T_SYS_FACE_ANDROID: f->a = is_enabled("XR_ANDROID_face_tracking"); break;
        }
    }
    return XR_SUCCESS;
}

static XrResult poll_event(XrInstance instance, XrEventDataBuffer *buffer)
{
    if (!eventCount)
        return XR_EVENT_UNAVAILABLE;
    memcpy(buffer, &events[eventHead], sizeof(XrEventDataBuffer));
    eventHead = (eventHead + 1) % 128;
    eventCount--;
    return XR_SUCCESS;
}

static XrResult string_to_path(XrInstance instance, const char *string, XrPath *path)
{
    if (string[0] != '/' || strlen(string) >= XR_MAX_PATH_LENGTH)
        return XR_ERROR_PATH_FORMAT_INVALID;
    for (int i = 0; i < pathCount; i++)
        if (strcmp(paths[i], string) == 0)
        {
            *path = (XrPath)(i + 1);
            return XR_SUCCESS;
        }
    if (pathCount == 1024)
        return XR_ERROR_PATH_COUNT_EXCEEDED;
    paths[pathCount++] = strdup(string);
    *path = (XrPath)pathCount;
    return XR_SUCCESS;
}

static XrResult path_to_string(XrInstance instance, XrPath path, uint32_t capacity, uint32_t *count, char *buffer)
{
    if (path == 0 || path > (XrPath)pathCount)
        return XR_ERROR_PATH_INVALID;
    *count = (uint32_t)strlen(paths[path - 1]) + 1;
    if (capacity && capacity < *count)
        return XR_ERROR_SIZE_INSUFFICIENT;
    if (capacity)
        memcpy(buffer, paths[path - 1], *count);
    return XR_SUCCESS;
}

typedef struct { XrStructureType type; void *next; XrVersion minApiVersionSupported, maxApiVersionSupported; } GraphicsRequirementsGLES;

static XrResult get_gles_requirements(XrInstance instance, XrSystemId systemId, GraphicsRequirementsGLES *requirements)
{
    requirements->minApiVersionSupported = XR_MAKE_VERSION(3, 0, 0);
    requirements->maxApiVersionSupported = XR_MAKE_VERSION(3, 2, 0);
    return XR_SUCCESS;
}

/* ---- actions -------------------------------------------------------------------------------- */

static XrResult create_action_set(XrInstance instance, const XrActionSetCreateInfo *info, XrActionSet *set)
{
    if (!info->actionSetName[0])
        return XR_ERROR_NAME_INVALID;
    uint64_t handle = new_object(K_ACTION_SET, 0);
    snprintf(objects[handle].name, 64, "%s", info->actionSetName);
    *set = (XrActionSet)(uintptr_t)handle;
    return XR_SUCCESS;
}

static XrResult create_action(XrActionSet set, const XrActionCreateInfo *info, XrAction *action)
{
    if (!get((uint64_t)(uintptr_t)set, K_ACTION_SET))
        return XR_ERROR_HANDLE_INVALID;
    if (!info->actionName[0])
        return XR_ERROR_NAME_INVALID;
    uint64_t handle = new_object(K_ACTION, info->actionType);
    Object *o = &objects[handle];
    snprintf(o->name, 64, "%s", info->actionName);
    for (uint32_t i = 0; i < info->countSubactionPaths && i < 2; i++)
        o->paths[o->subactionCount++] = info->subactionPaths[i];
    *action = (XrAction)(uintptr_t)handle;
    return XR_SUCCESS;
}

static XrResult suggest_bindings(XrInstance instance, const XrInteractionProfileSuggestedBinding *suggested)
{
    if (suggested->interactionProfile == 0 || suggested->interactionProfile > (XrPath)pathCount ||
        strcmp(paths[suggested->interactionProfile - 1], "/interaction_profiles/oculus/touch_controller") != 0)
        return XR_ERROR_PATH_UNSUPPORTED;
    for (uint32_t i = 0; i < suggested->countSuggestedBindings; i++)
    {
        const XrActionSuggestedBinding *b = &suggested->suggestedBindings[i];
        Object *action = get((uint64_t)(uintptr_t)b->action, K_ACTION);
        if (!action)
            return XR_ERROR_HANDLE_INVALID;
        if (b->binding == 0 || b->binding > (XrPath)pathCount || strncmp(paths[b->binding - 1], "/user/hand/", 11) != 0)
            return XR_ERROR_PATH_UNSUPPORTED;
        if (action->subactionCount + action->bindingCount < 8)
            action->paths[action->subactionCount + action->bindingCount++] = b->binding;
    }
    return XR_SUCCESS;
}

static XrResult attach_action_sets(XrSession session, const XrSessionActionSetsAttachInfo *info)
{
    if (attached)
        return XR_ERROR_ACTIONSETS_ALREADY_ATTACHED;
    attached = 1;
    return XR_SUCCESS;
}

static XrResult sync_actions(XrSession session, const XrActionsSyncInfo *info)
{
    if (!attached)
        return XR_ERROR_ACTIONSET_NOT_ATTACHED;
    syncTime = seconds(now_ns());
    return sessionState == XR_SESSION_STATE_FOCUSED ? XR_SUCCESS : XR_SESSION_NOT_FOCUSED;
}

static XrResult get_boolean(XrSession session, const XrActionStateGetInfo *info, XrActionStateBoolean *state)
{
    const char *binding;
    XrResult result = action_state(session, info, XR_ACTION_TYPE_BOOLEAN_INPUT, &binding);
    if (result == XR_SUCCESS)
    {
        state->isActive = binding != NULL;
        state->currentState = binding && input_value(binding, syncTime) != 0;
    }
    return result;
}

static XrResult get_float(XrSession session, const XrActionStateGetInfo *info, XrActionStateFloat *state)
{
    const char *binding;
    XrResult result = action_state(session, info, XR_ACTION_TYPE_FLOAT_INPUT, &binding);
    if (result == XR_SUCCESS)
    {
        state->isActive = binding != NULL;
        state->currentState = binding ? input_value(binding, syncTime) : 0;
    }
    return result;
}

static XrResult get_vector2(XrSession session, const XrActionStateGetInfo *info, XrActionStateVector2f *state)
{
    const char *binding;
    XrResult result = action_state(session, info, XR_ACTION_TYPE_VECTOR2F_INPUT, &binding);
    if (result == XR_SUCCESS && binding)
    {
        double t = syncTime + (strstr(binding, "/right/") ? 0.5 : 0);
        state->isActive = XR_TRUE;
        state->currentState.x = 0.5f * cosf(t);
        state->currentState.y = 0.5f * sinf(t);
    }
    return result;
}

static XrResult get_pose(XrSession session, const XrActionStateGetInfo *info, XrActionStatePose *state)
{
    const char *binding;
    XrResult result = action_state(session, info, XR_ACTION_TYPE_POSE_INPUT, &binding);
    if (result == XR_SUCCESS)
        state->isActive = binding != NULL;
    return result;
}

static XrResult apply_haptics(XrSession session, const XrHapticActionInfo *info, const XrHapticBaseHeader *feedback)
{
    const char *binding;
    XrActionStateGetInfo get = { XR_TYPE_ACTION_STATE_GET_INFO, NULL, info->action, info->subactionPath };
    XrResult result = action_state(session, &get, XR_ACTION_TYPE_VIBRATION_OUTPUT, &binding);
    if (result == XR_SUCCESS && feedback->type != XR_TYPE_HAPTIC_VIBRATION)
        return XR_ERROR_VALIDATION_FAILURE;
    return result;
}

/* ---- session, spaces and frames --------------------------------------------------------------- */

static XrResult create_session(XrInstance instance, const XrSessionCreateInfo *info, XrSession *session)
{
    if (info->systemId != 1)
        return XR_ERROR_SYSTEM_INVALID;
    if (!info->next)
        return XR_ERROR_GRAPHICS_DEVICE_INVALID;
    *session = (XrSession)(uintptr_t)new_object(K_SESSION, 0);
    attached = frameWaited = frameBegun = 0;
    sessionState = XR_SESSION_STATE_READY;
    push_state(XR_SESSION_STATE_IDLE);
    push_state(XR_SESSION_STATE_READY);
    /* The room holds one table, already stored, that discovery finds. */
    new_anchor(make_pose(axis_angle(0, 1, 0, 0), 0.5f, -0.9f, -1.0f), 1, 1, 0, 1);
    return XR_SUCCESS;
}

static XrResult destroy_session(XrSession session)
{
    Object *o = get((uint64_t)(uintptr_t)session, K_SESSION);
    if (!o)
        return XR_ERROR_HANDLE_INVALID;
    o->kind = K_FREE;
    return XR_SUCCESS;
}

static XrResult begin_session(XrSession session, const XrSessionBeginInfo *info)
{
    if (info->primaryViewConfigurationType != XR_VIEW_CONFIGURATION_TYPE_PRIMARY_STEREO)
        return XR_ERROR_VIEW_CONFIGURATION_TYPE_UNSUPPORTED;
    if (sessionState != XR_SESSION_STATE_READY)
        return XR_ERROR_SESSION_NOT_READY;
    sessionState = XR_SESSION_STATE_FOCUSED;
    push_state(XR_SESSION_STATE_SYNCHRONIZED);
    push_state(XR_SESSION_STATE_VISIBLE);
    push_state(XR_SESSION_STATE_FOCUSED);
    if (is_enabled("XR_EXT_user_presence"))
    {
        struct { XrStructureType type; const void *next; XrSession session; XrBool32 present; } e = { T_EVENT_USER_PRESENCE, NULL, session, XR_TRUE };
        push_event(&e, sizeof(e));
    }
    return XR_SUCCESS;
}

static XrResult end_session(XrSession session)
{
    if (sessionState != XR_SESSION_STATE_STOPPING)
        return XR_ERROR_SESSION_NOT_STOPPING;
    sessionState = XR_SESSION_STATE_IDLE;
    push_state(XR_SESSION_STATE_IDLE);
    return XR_SUCCESS;
}

static XrResult enumerate_reference_spaces(XrSession session, uint32_t capacity, uint32_t *count, XrReferenceSpaceType *spaces)
{
    *count = 3;
    if (capacity && capacity < 3)
        return XR_ERROR_SIZE_INSUFFICIENT;
    for (uint32_t i = 0; i < capacity && i < 3; i++)
        spaces[i] = (XrReferenceSpaceType)(i + 1);
    return XR_SUCCESS;
}

static void set_offset(Object *space, const XrPosef *pose)
{
    memcpy(&space->offset, pose, sizeof(Pose));
}

static XrResult create_reference_space(XrSession session, const XrReferenceSpaceCreateInfo *info, XrSpace *space)
{
    if (info->referenceSpaceType < 1 || info->referenceSpaceType > 3)
        return XR_ERROR_REFERENCE_SPACE_UNSUPPORTED;
    uint64_t handle = new_object(K_SPACE, info->referenceSpaceType);
    set_offset(&objects[handle], &info->poseInReferenceSpace);
    *space = (XrSpace)(uintptr_t)handle;
    return XR_SUCCESS;
}

static XrResult create_action_space(XrSession session, const XrActionSpaceCreateInfo *info, XrSpace *space)
{
    Object *action = get((uint64_t)(uintptr_t)info->action, K_ACTION);
    if (!action)
        return XR_ERROR_HANDLE_INVALID;
    if (action->type != XR_ACTION_TYPE_POSE_INPUT)
        return XR_ERROR_ACTION_TYPE_MISMATCH;
    uint64_t handle = new_object(K_SPACE, S_ACTION);
    objects[handle].action = (int)(uintptr_t)info->action;
    objects[handle].subaction = info->subactionPath;
    set_offset(&objects[handle], &info->poseInActionSpace);
    *space = (XrSpace)(uintptr_t)handle;
    return XR_SUCCESS;
}

static XrResult destroy_space(XrSpace space)
{
    Object *o = get((uint64_t)(uintptr_t)space, K_SPACE);
    if (!o)
        return XR_ERROR_HANDLE_INVALID;
    if (o->type != S_ANCHOR || !o->storable)
        o->kind = K_FREE;
    return XR_SUCCESS;
}

static Pose relative_pose(Object *space, Object *base, double t)
{
    return compose(inverse(object_pose(base, t)), object_pose(space, t));
}

static XrResult locate_space(XrSpace space, XrSpace baseSpace, XrTime time, XrSpaceLocation *location)
{
    Object *s = get((uint64_t)(uintptr_t)space, K_SPACE), *b = get((uint64_t)(uintptr_t)baseSpace, K_SPACE);
    if (!s || !b)
        return XR_ERROR_HANDLE_INVALID;
    if (time <= 0)
        return XR_ERROR_TIME_INVALID;
    double t = seconds(time);
    Pose pose = relative_pose(s, b, t);
    memcpy(&location->pose, &pose, sizeof(Pose));
    location->locationFlags = s->locatable || s->type != S_ANCHOR ? 0xF : 0;
    for (Header *h = (Header *)location->next; h; h = (Header *)h->next)
        if (h->type == XR_TYPE_SPACE_VELOCITY)
        {
            XrSpaceVelocity *v = (XrSpaceVelocity *)h;
            Pose later = relative_pose(s, b, t + 0.01);
            Quat delta = q_mul(later.q, (Quat){ -pose.q.x, -pose.q.y, -pose.q.z, pose.q.w });
            v->velocityFlags = XR_SPACE_VELOCITY_LINEAR_VALID_BIT | XR_SPACE_VELOCITY_ANGULAR_VALID_BIT;
            v->linearVelocity = (XrVector3f){ (later.p.x - pose.p.x) * 100, (later.p.y - pose.p.y) * 100, (later.p.z - pose.p.z) * 100 };
            v->angularVelocity = (XrVector3f){ delta.x * 200, delta.y * 200, delta.z * 200 };
        }
    return XR_SUCCESS;
}

static XrResult locate_views(XrSession session, const XrViewLocateInfo *info, XrViewState *state, uint32_t capacity, uint32_t *count, XrView *views)
{
    Object *base = get((uint64_t)(uintptr_t)info->space, K_SPACE);
    if (!base)
        return XR_ERROR_HANDLE_INVALID;
    *count = 2;
    if (capacity && capacity < 2)
        return XR_ERROR_SIZE_INSUFFICIENT;
    double t = seconds(info->displayTime);
    state->viewStateFlags = 0xF;
    for (uint32_t i = 0; i < capacity && i < 2; i++)
    {
        Pose eye = compose(inverse(object_pose(base, t)), compose(head_pose(t), make_pose(axis_angle(0, 1, 0, 0), i ? 0.032f : -0.032f, 0, 0)));
        memcpy(&views[i].pose, &eye, sizeof(Pose));
        views[i].fov = (XrFovf){ i ? -0.75f : -0.8f, i ? 0.8f : 0.75f, 0.8f, -0.85f };
    }
    return XR_SUCCESS;
}

static XrResult wait_frame(XrSession session, const XrFrameWaitInfo *info, XrFrameState *state)
{
    if (sessionState < XR_SESSION_STATE_SYNCHRONIZED)
        return XR_ERROR_SESSION_NOT_RUNNING;
    long long period = (long long)(1e9 / refreshRates[refreshRateIndex]);
    long long wait = lastWait + period - now_ns();
    if (wait > 0 && wait <= period)
        nanosleep(&(struct timespec){ 0, wait }, NULL);
    lastWait = now_ns();
    state->predictedDisplayTime = lastWait + period;
    state->predictedDisplayPeriod = period;
    state->shouldRender = sessionState >= XR_SESSION_STATE_VISIBLE;
    frameWaited = 1;
    return XR_SUCCESS;
}

static XrResult begin_frame(XrSession session, const XrFrameBeginInfo *info)
{
    if (!frameWaited)
        return XR_ERROR_CALL_ORDER_INVALID;
    XrResult result = frameBegun ? XR_FRAME_DISCARDED : XR_SUCCESS;
    frameWaited = 0;
    frameBegun = 1;
    return result;
}

static XrResult end_frame(XrSession session, const XrFrameEndInfo *info)
{
    if (!frameBegun)
        return XR_ERROR_CALL_ORDER_INVALID;
    if (info->displayTime <= 0)
        return XR_ERROR_TIME_INVALID;
    if (info->environmentBlendMode < XR_ENVIRONMENT_BLEND_MODE_OPAQUE || info->environmentBlendMode > XR_ENVIRONMENT_BLEND_MODE_ALPHA_BLEND)
        return XR_ERROR_ENVIRONMENT_BLEND_MODE_UNSUPPORTED;
    if (info->layerCount > 16)
        return XR_ERROR_LAYER_LIMIT_EXCEEDED;
    for (uint32_t i = 0; i < info->layerCount; i++)
    {
        int type = info->layers[i] ? (int)info->layers[i]->type : 0;
        if (type != XR_TYPE_COMPOSITION_LAYER_PROJECTION && type != XR_TYPE_COMPOSITION_LAYER_QUAD && type != T_LAYER_PASSTHROUGH)
            return XR_ERROR_LAYER_INVALID;
    }
    frameBegun = 0;
    return XR_SUCCESS;
}

static XrResult get_bounds(XrSession session, XrReferenceSpaceType type, XrExtent2Df *bounds)
{
    bounds->width = type == XR_REFERENCE_SPACE_TYPE_STAGE ? 3.0f : 0.0f;
    bounds->height = type == XR_REFERENCE_SPACE_TYPE_STAGE ? 2.0f : 0.0f;
    return type == XR_REFERENCE_SPACE_TYPE_STAGE ? XR_SUCCESS : XR_SPACE_BOUNDS_UNAVAILABLE;
}

/* ---- extension functions that only hand out and take back a handle ----------------------------- */

static XrResult create_tracker(XrSession session, const void *info, uint64_t *tracker)
{
    if (!get((uint64_t)(uintptr_t)session, K_SESSION))
        return XR_ERROR_HANDLE_INVALID;
    *tracker = new_object(K_TRACKER, 0);
    return XR_SUCCESS;
}

static XrResult destroy_tracker(uint64_t tracker)
{
    Object *o = get(tracker, K_TRACKER);
    if (!o)
        return XR_ERROR_HANDLE_INVALID;
    o->kind = K_FREE;
    return XR_SUCCESS;
}

static XrResult tracker_call(uint64_t tracker)
{
    return get(tracker, K_TRACKER) ? XR_SUCCESS : XR_ERROR_HANDLE_INVALID;
}

static XrResult tracker_call2(uint64_t tracker, const void *info)
{
    return tracker_call(tracker);
}

static XrResult session_call(XrSession session, int value)
{
    return get((uint64_t)(uintptr_t)session, K_SESSION) ? XR_SUCCESS : XR_ERROR_HANDLE_INVALID;
}

static XrResult session_call3(XrSession session, int domain, int level)
{
    return session_call(session, level);
}

static XrResult session_call_info(XrSession session, const void *info)
{
    return session_call(session, 0);
}

/* ---- refresh rate and performance metrics ----------------------------------------------------- */

static XrResult enumerate_refresh_rates(XrSession session, uint32_t capacity, uint32_t *count, float *rates)
{
    *count = 3;
    if (capacity && capacity < 3)
        return XR_ERROR_SIZE_INSUFFICIENT;
    for (uint32_t i = 0; i < capacity && i < 3; i++)
        rates[i] = refreshRates[i];
    return XR_SUCCESS;
}

static XrResult request_refresh_rate(XrSession session, float rate)
{
    for (int i = 0; i < 3; i++)
        if (refreshRates[i] == rate)
        {
            refreshRateIndex = i;
            return XR_SUCCESS;
        }
    return (XrResult)-1000101000; /* XR_ERROR_DISPLAY_REFRESH_RATE_UNSUPPORTED_FB */
}

typedef struct { XrStructureType type; const void *next; uint64_t flags; int unit; uint32_t uintValue; float floatValue; } MetricsCounter;

static XrResult query_metrics_counter(XrSession session, XrPath path, MetricsCounter *counter)
{
    if (path == 0 || path > (XrPath)pathCount)
        return XR_ERROR_PATH_INVALID;
    double t = seconds(now_ns());
    const char *name = paths[path - 1];
    counter->flags = 3; /* any value valid, float value valid */
    counter->floatValue = strstr(name, "cpu") ? 40.0f + 10.0f * sinf(t) : strstr(name, "gpu") ? 60.0f + 5.0f * cosf(t) : 12.0f;
    counter->unit = strstr(name, "latency") ? 4 : 1;
    return XR_SUCCESS;
}

/* ---- hands, body, eyes and face --------------------------------------------------------------- */

typedef struct { XrStructureType type; const void *next; int hand; int jointSet; } HandTrackerCreateInfo;

static XrResult create_hand_tracker(XrSession session, const HandTrackerCreateInfo *info, uint64_t *tracker)
{
    if (info->hand != 1 && info->hand != 2)
        return XR_ERROR_VALIDATION_FAILURE;
    XrResult result = create_tracker(session, info, tracker);
    if (result == XR_SUCCESS)
        objects[*tracker].type = info->hand;
    return result;
}

typedef struct { XrStructureType type; const void *next; XrSpace space; XrTime time; } LocateInfo;
typedef struct { uint64_t flags; Pose pose; float radius; } HandJointLocation;
typedef struct { XrStructureType type; void *next; XrBool32 isActive; uint32_t jointCount; HandJointLocation *joints; } HandJointLocations;

static XrResult locate_hand_joints(uint64_t tracker, const LocateInfo *info, HandJointLocations *locations)
{
    Object *hand = get(tracker, K_TRACKER), *base = get((uint64_t)(uintptr_t)info->space, K_SPACE);
    if (!hand || !base)
        return XR_ERROR_HANDLE_INVALID;
    if (locations->jointCount != 26)
        return XR_ERROR_VALIDATION_FAILURE;
    double t = seconds(info->time);
    Pose toBase = inverse(object_pose(base, t));
    locations->isActive = XR_TRUE;
    for (int j = 0; j < 26; j++)
    {
        locations->joints[j].flags = 0xF;
        locations->joints[j].pose = compose(toBase, hand_joint(hand->type == 2, j, t));
        locations->joints[j].radius = 0.01f;
    }
    return XR_SUCCESS;
}

typedef struct
{
    XrStructureType type; void *next;
    uint32_t jointCapacityInput, jointCountOutput; Pose *jointBindPoses; float *jointRadii; int *jointParents;
    uint32_t vertexCapacityInput, vertexCountOutput; Vec3 *positions; Vec3 *normals; float *uvs; int16_t *blendIndices; float *blendWeights;
    uint32_t indexCapacityInput, indexCountOutput; int16_t *indices;
} HandMesh;

static XrResult get_hand_mesh(uint64_t tracker, HandMesh *mesh)
{
    Object *hand = get(tracker, K_TRACKER);
    if (!hand)
        return XR_ERROR_HANDLE_INVALID;
    mesh->jointCountOutput = 26;
    mesh->vertexCountOutput = 4;
    mesh->indexCountOutput = 6;
    if (!mesh->jointCapacityInput && !mesh->vertexCapacityInput && !mesh->indexCapacityInput)
        return XR_SUCCESS;
    if (mesh->jointCapacityInput < 26 || mesh->vertexCapacityInput < 4 || mesh->indexCapacityInput < 6)
        return XR_ERROR_SIZE_INSUFFICIENT;
    for (int j = 0; j < 26; j++)
    {
        mesh->jointBindPoses[j] = hand_joint(hand->type == 2, j, 0);
        mesh->jointRadii[j] = 0.01f;
        mesh->jointParents[j] = j < 2 ? -1 : (j - 2) % 5 == 0 ? 1 : j - 1;
    }
    for (int v = 0; v < 4; v++)
    {
        mesh->positions[v] = (Vec3){ (v & 1) * 0.08f - 0.04f, 0, (v >> 1) * -0.1f };
        mesh->normals[v] = (Vec3){ 0, 1, 0 };
        mesh->uvs[v * 2] = (float)(v & 1);
        mesh->uvs[v * 2 + 1] = (float)(v >> 1);
        for (int k = 0; k < 4; k++)
        {
            mesh->blendIndices[v * 4 + k] = k == 0 ? 1 : 0;
            mesh->blendWeights[v * 4 + k] = k == 0 ? 1.0f : 0.0f;
        }
    }
    static const int16_t quad[6] = { 0, 1, 2, 2, 1, 3 };
    memcpy(mesh->indices, quad, sizeof(quad));
    return XR_SUCCESS;
}

typedef struct { XrStructureType type; const void *next; int jointSet; } BodyTrackerCreateInfo;
typedef struct { uint64_t flags; Pose pose; } BodyJointLocation;
typedef struct
{
    XrStructureType type; void *next; XrBool32 isActive; float confidence; uint32_t jointCount;
    BodyJointLocation *joints; uint32_t skeletonChangedCount; XrTime time;
} BodyJointLocations;
typedef struct { XrStructureType type; void *next; XrBool32 allTracked; uint32_t jointCount; BodyJointLocation *joints; } BodyJointLocationsBD;
typedef struct { int joint, parent; Pose pose; } SkeletonJoint;
typedef struct { XrStructureType type; void *next; uint32_t jointCount; SkeletonJoint *joints; } BodySkeleton;

static XrResult create_body_tracker(XrSession session, const BodyTrackerCreateInfo *info, uint64_t *tracker)
{
    XrResult result = create_tracker(session, info, tracker);
    if (result == XR_SUCCESS)
        objects[*tracker].type = info->jointSet == 1000274000 ? 84 : 70;
    return result;
}

static void place_body(BodyJointLocation *joints, int count, Object *base, double t)
{
    Pose toBase = inverse(object_pose(base, t));
    for (int j = 0; j < count; j++)
    {
        joints[j].flags = 0xF;
        joints[j].pose = compose(toBase, body_joint(j, t));
    }
}

static XrResult locate_body_joints(uint64_t tracker, const LocateInfo *info, BodyJointLocations *locations)
{
    Object *body = get(tracker, K_TRACKER), *base = get((uint64_t)(uintptr_t)info->space, K_SPACE);
    if (!body || !base)
        return XR_ERROR_HANDLE_INVALID;
    if (locations->jointCount != (uint32_t)body->type)
        return XR_ERROR_VALIDATION_FAILURE;
    place_body(locations->joints, body->type, base, seconds(info->time));
    locations->isActive = XR_TRUE;
    locations->confidence = 1.0f;
    locations->skeletonChangedCount = 1;
    locations->time = info->time;
    return XR_SUCCESS;
}

static XrResult locate_body_joints_bd(uint64_t tracker, const LocateInfo *info, BodyJointLocationsBD *locations)
{
    Object *base = get((uint64_t)(uintptr_t)info->space, K_SPACE);
    if (!get(tracker, K_TRACKER) || !base)
        return XR_ERROR_HANDLE_INVALID;
    place_body(locations->joints, locations->jointCount < 24 ? locations->jointCount : 24, base, seconds(info->time));
    locations->allTracked = XR_TRUE;
    return XR_SUCCESS;
}

static XrResult get_body_skeleton(uint64_t tracker, BodySkeleton *skeleton)
{
    Object *body = get(tracker, K_TRACKER);
    if (!body)
        return XR_ERROR_HANDLE_INVALID;
    if (skeleton->jointCount != (uint32_t)body->type)
        return XR_ERROR_VALIDATION_FAILURE;
    for (int j = 0; j < body->type; j++)
    {
        skeleton->joints[j].joint = j;
        skeleton->joints[j].parent = j - 1;
        skeleton->joints[j].pose = body_joint(j, 0);
    }
    return XR_SUCCESS;
}

typedef struct { XrBool32 valid; Pose pose; float confidence; } EyeGaze;
typedef struct { XrStructureType type; void *next; EyeGaze left, right; XrTime time; } EyeGazes;
typedef struct { XrStructureType type; const void *next; XrSpace baseSpace; XrTime time; } EyeGazesInfo;
typedef struct { int state; Pose pose; } EyeAndroid;
typedef struct { XrStructureType type; void *next; EyeAndroid left, right; int mode; } EyesAndroid;
typedef struct { XrStructureType type; const void *next; XrTime time; XrSpace baseSpace; } EyesGetInfo;

static Pose eye_pose(Object *base, int right, double t)
{
    return compose(inverse(object_pose(base, t)), compose(head_pose(t), make_pose(axis_angle(0, 1, 0, 0), right ? 0.032f : -0.032f, 0, 0)));
}

static XrResult get_eye_gazes(uint64_t tracker, const EyeGazesInfo *info, EyeGazes *gazes)
{
    Object *base = get((uint64_t)(uintptr_t)info->baseSpace, K_SPACE);
    if (!get(tracker, K_TRACKER) || !base)
        return XR_ERROR_HANDLE_INVALID;
    double t = seconds(info->time);
    gazes->left = (EyeGaze){ XR_TRUE, eye_pose(base, 0, t), 1.0f };
    gazes->right = (EyeGaze){ XR_TRUE, eye_pose(base, 1, t), 1.0f };
    gazes->time = info->time;
    return XR_SUCCESS;
}

static XrResult get_eyes_android(uint64_t tracker, const EyesGetInfo *info, EyesAndroid *eyes)
{
    Object *base = get((uint64_t)(uintptr_t)info->baseSpace, K_SPACE);
    if (!get(tracker, K_TRACKER) || !base)
        return XR_ERROR_HANDLE_INVALID;
    double t = seconds(info->time);
    eyes->left = (EyeAndroid){ 1, eye_pose(base, 0, t) };
    eyes->right = (EyeAndroid){ 1, eye_pose(base, 1, t) };
    eyes->mode = 3;
    return XR_SUCCESS;
}

typedef struct { XrStructureType type; const void *next; XrTime time; } TimeInfo;
typedef struct
{
    XrStructureType type; void *next; uint32_t weightCount; float *weights; uint32_t confidenceCount; float *confidences;
    XrBool32 valid, eyeFollowingValid; int dataSource; XrTime time;
} FaceWeights2;
typedef struct
{
    XrStructureType type; void *next; uint32_t weightCount; float *weights; uint32_t confidenceCount; float *confidences;
    XrBool32 valid, eyeFollowingValid; XrTime time;
} FaceWeights;
typedef struct
{
    XrStructureType type; void *next; uint32_t parametersCapacityInput, parametersCountOutput; float *parameters;
    int trackingState; XrTime sampleTime; XrBool32 isValid; uint32_t regionCapacityInput, regionCountOutput; float *regions;
} FaceStateAndroid;

static XrResult neutral_face(uint64_t tracker, uint32_t weightCount, float *weights, uint32_t expected, uint32_t confidenceCount, float *confidences)
{
    if (!get(tracker, K_TRACKER))
        return XR_ERROR_HANDLE_INVALID;
    if (weightCount != expected || confidenceCount != 2)
        return XR_ERROR_VALIDATION_FAILURE;
    memset(weights, 0, weightCount * sizeof(float));
    confidences[0] = confidences[1] = 1.0f;
    return XR_SUCCESS;
}

static XrResult get_face_weights(uint64_t tracker, const TimeInfo *info, FaceWeights *w)
{
    XrResult result = neutral_face(tracker, w->weightCount, w->weights, 63, w->confidenceCount, w->confidences);
    w->valid = w->eyeFollowingValid = result == XR_SUCCESS;
    w->time = info->time;
    return result;
}

static XrResult get_face_weights2(uint64_t tracker, const TimeInfo *info, FaceWeights2 *w)
{
    XrResult result = neutral_face(tracker, w->weightCount, w->weights, 70, w->confidenceCount, w->confidences);
    w->valid = w->eyeFollowingValid = result == XR_SUCCESS;
    w->dataSource = 0;
    w->time = info->time;
    return result;
}

static XrResult get_face_calibration(uint64_t tracker, XrBool32 *calibrated)
{
    *calibrated = XR_TRUE;
    return tracker_call(tracker);
}

static XrResult get_face_state_android(uint64_t tracker, const TimeInfo *info, FaceStateAndroid *state)
{
    if (!get(tracker, K_TRACKER))
        return XR_ERROR_HANDLE_INVALID;
    state->parametersCountOutput = 68;
    state->regionCountOutput = 3;
    if (state->parameters)
        memset(state->parameters, 0, (state->parametersCapacityInput < 68 ? state->parametersCapacityInput : 68) * sizeof(float));
    for (uint32_t i = 0; state->regions && i < state->regionCapacityInput && i < 3; i++)
        state->regions[i] = 1.0f;
    state->trackingState = 2;
    state->sampleTime = info->time;
    state->isValid = XR_TRUE;
    return XR_SUCCESS;
}

/* ---- spatial anchors, scene and dynamic objects ------------------------------------------------ */

typedef struct { XrStructureType type; const void *next; uint64_t requestId; XrResult result; XrSpace space; unsigned char uuid[16]; } AnchorCreated;
typedef struct { XrStructureType type; const void *next; uint64_t requestId; XrResult result; XrSpace space; unsigned char uuid[16]; int component; XrBool32 enabled; } StatusSet;
typedef struct { XrStructureType type; const void *next; uint64_t requestId; XrResult result; } RequestDone;
typedef struct { XrStructureType type; const void *next; uint64_t requestId; } ResultsReady;
typedef struct { XrStructureType type; const void *next; XrSpace space; Pose pose; XrTime time; } AnchorCreateInfo;
typedef struct { XrStructureType type; const void *next; int component; XrBool32 enabled; XrDuration timeout; } StatusSetInfo;
typedef struct { XrStructureType type; void *next; XrBool32 enabled, changePending; } ComponentStatus;
typedef struct { XrSpace space; unsigned char uuid[16]; } SpaceResult;
typedef struct { XrStructureType type; void *next; uint32_t capacity, count; SpaceResult *results; } SpaceResults;
typedef struct { XrStructureType type; const void *next; int action; uint32_t maxResults; XrDuration timeout; const Header *filter, *exclude; } QueryInfo;
typedef struct { XrStructureType type; const void *next; int component; } ComponentFilter;
typedef struct { XrStructureType type; const void *next; uint32_t count; const XrSpace *spaces; } SaveInfo;
typedef struct { XrStructureType type; const void *next; uint32_t spaceCount; const XrSpace *spaces; uint32_t uuidCount; const unsigned char *uuids; } EraseInfo;
typedef struct { XrStructureType type; const void *next; uint64_t requestId; XrResult result; XrSpace space; unsigned char uuid[16]; int location; } EraseDone;
typedef struct { XrStructureType type; const void *next; uint64_t handle; XrResult result; } TrackerResult;

static int has_component(Object *space, int component)
{
    switch (component)
    {
    case C_LOCATABLE: return space->locatable;
    case C_STORABLE: return space->storable;
    case C_BOUNDED_2D: case C_BOUNDED_3D: return space->bounded;
    case C_SEMANTIC: return space->semantic;
    case C_DYNAMIC: return space->dynamic;
    }
    return 0;
}

static int supports_component(Object *space, int component)
{
    return component == C_LOCATABLE || component == C_STORABLE || (space->bounded && (component == C_BOUNDED_2D || component == C_BOUNDED_3D || component == C_SEMANTIC)) ||
           (space->dynamic && component == C_DYNAMIC);
}

static Object *anchor(XrSpace space)
{
    Object *o = get((uint64_t)(uintptr_t)space, K_SPACE);
    return o && o->type == S_ANCHOR ? o : NULL;
}

static XrResult create_spatial_anchor(XrSession session, const AnchorCreateInfo *info, uint64_t *requestId)
{
    Object *base = get((uint64_t)(uintptr_t)info->space, K_SPACE);
    if (!base)
        return XR_ERROR_HANDLE_INVALID;
    uint64_t handle = new_anchor(compose(object_pose(base, seconds(info->time > 0 ? info->time : now_ns())), info->pose), 0, 0, 0, 0);
    AnchorCreated e = { T_EVENT_ANCHOR_CREATED, NULL, *requestId = nextRequest++, XR_SUCCESS, (XrSpace)(uintptr_t)handle };
    memcpy(e.uuid, objects[handle].uuid, 16);
    push_event(&e, sizeof(e));
    return XR_SUCCESS;
}

static XrResult get_space_uuid(XrSpace space, unsigned char *uuid)
{
    Object *o = anchor(space);
    if (!o)
        return XR_ERROR_HANDLE_INVALID;
    memcpy(uuid, o->uuid, 16);
    return XR_SUCCESS;
}

static XrResult enumerate_components(XrSpace space, uint32_t capacity, uint32_t *count, int *components)
{
    static const int all[] = { C_LOCATABLE, C_STORABLE, C_BOUNDED_2D, C_BOUNDED_3D, C_SEMANTIC, C_DYNAMIC };
    Object *o = anchor(space);
    if (!o)
        return XR_ERROR_HANDLE_INVALID;
    uint32_t n = 0;
    for (int i = 0; i < 6; i++)
        if (supports_component(o, all[i]))
        {
            if (n < capacity)
                components[n] = all[i];
            n++;
        }
    *count = n;
    return capacity && capacity < n ? XR_ERROR_SIZE_INSUFFICIENT : XR_SUCCESS;
}

static XrResult set_component_status(XrSpace space, const StatusSetInfo *info, uint64_t *requestId)
{
    Object *o = anchor(space);
    if (!o)
        return XR_ERROR_HANDLE_INVALID;
    if (!supports_component(o, info->component))
        return (XrResult)-1000113001; /* XR_ERROR_SPACE_COMPONENT_NOT_SUPPORTED_FB */
    if (info->component == C_LOCATABLE)
        o->locatable = info->enabled != 0;
    StatusSet e = { T_EVENT_SET_STATUS, NULL, *requestId = nextRequest++, XR_SUCCESS, space };
    memcpy(e.uuid, o->uuid, 16);
    e.component = info->component;
    e.enabled = info->enabled;
    push_event(&e, sizeof(e));
    return XR_SUCCESS;
}

static XrResult get_component_status(XrSpace space, int component, ComponentStatus *status)
{
    Object *o = anchor(space);
    if (!o)
        return XR_ERROR_HANDLE_INVALID;
    if (!supports_component(o, component))
        return (XrResult)-1000113001;
    status->enabled = has_component(o, component);
    status->changePending = XR_FALSE;
    return XR_SUCCESS;
}

static XrResult save_spaces(XrSession session, const SaveInfo *info, uint64_t *requestId)
{
    for (uint32_t i = 0; i < info->count; i++)
    {
        Object *o = anchor(info->spaces[i]);
        if (!o)
            return XR_ERROR_HANDLE_INVALID;
        o->storable = 1;
    }
    RequestDone e = { T_EVENT_SAVE_RESULT, NULL, *requestId = nextRequest++, XR_SUCCESS };
    push_event(&e, sizeof(e));
    return XR_SUCCESS;
}

static XrResult erase_spaces(XrSession session, const EraseInfo *info, uint64_t *requestId)
{
    EraseDone e = { T_EVENT_ERASE_RESULT, NULL, *requestId = nextRequest++, XR_SUCCESS };
    for (uint32_t i = 0; i < info->spaceCount; i++)
    {
        Object *o = anchor(info->spaces[i]);
        if (!o)
            return XR_ERROR_HANDLE_INVALID;
        o->storable = 0;
        e.space = info->spaces[i];
        memcpy(e.uuid, o->uuid, 16);
    }
    e.location = 1;
    push_event(&e, sizeof(e));
    return XR_SUCCESS;
}

/* Keeps the anchors that match, under a new request id, and announces them: results, then done. */
static uint64_t start_request(int component, int resultsType, int completeType)
{
    uint64_t requestId = nextRequest++;
    int slot = (int)(requestId % 64);
    pendingCount[slot] = 0;
    for (int i = 1; i < MAX_OBJECTS && pendingCount[slot] < 32; i++)
        if (objects[i].kind == K_SPACE && objects[i].type == S_ANCHOR && (component < 0 ? objects[i].storable : has_component(&objects[i], component)))
            pending[slot][pendingCount[slot]++] = i;
    ResultsReady ready = { resultsType, NULL, requestId };
    RequestDone done = { completeType, NULL, requestId, XR_SUCCESS };
    push_event(&ready, sizeof(ready));
    push_event(&done, sizeof(done));
    return requestId;
}

static XrResult query_spaces(XrSession session, const QueryInfo *info, uint64_t *requestId)
{
    int component = C_STORABLE;
    if ((int)info->type != 1000156001)
        return XR_ERROR_VALIDATION_FAILURE;
    for (const Header *f = info->filter; f; f = (const Header *)f->next)
        if ((int)f->type == 1000156052)
            component = ((const ComponentFilter *)f)->component;
    *requestId = start_request(component, T_EVENT_QUERY_RESULTS, T_EVENT_QUERY_COMPLETE);
    return XR_SUCCESS;
}

static XrResult discover_spaces(XrSession session, const void *info, uint64_t *requestId)
{
    *requestId = start_request(-1, T_EVENT_DISCOVERY_RESULTS, T_EVENT_DISCOVERY_COMPLETE);
    return XR_SUCCESS;
}

static XrResult retrieve_results(XrSession session, uint64_t requestId, SpaceResults *results)
{
    int slot = (int)(requestId % 64);
    if (requestId < 100 || requestId >= nextRequest)
        return XR_ERROR_VALIDATION_FAILURE;
    results->count = (uint32_t)pendingCount[slot];
    if (!results->capacity)
        return XR_SUCCESS;
    if (results->capacity < results->count)
        return XR_ERROR_SIZE_INSUFFICIENT;
    for (int i = 0; i < pendingCount[slot]; i++)
    {
        results->results[i].space = (XrSpace)(uintptr_t)pending[slot][i];
        memcpy(results->results[i].uuid, objects[pending[slot][i]].uuid, 16);
    }
    return XR_SUCCESS;
}

typedef struct { Vec3 offset, extent; } Rect3D;
typedef struct { float x, y, width, height; } Rect2D;
typedef struct { XrStructureType type; void *next; uint32_t capacity, count; float *vertices; } Boundary;
typedef struct { XrStructureType type; void *next; uint32_t capacity, count; char *buffer; } Labels;
typedef struct { XrStructureType type; void *next; unsigned char floor[16], ceiling[16]; uint32_t capacity, count; void *walls; } Room;
typedef struct { XrStructureType type; void *next; int classType; } ObjectData;

static XrResult bounded_anchor(XrSession session, XrSpace space)
{
    Object *o = anchor(space);
    if (!o)
        return XR_ERROR_HANDLE_INVALID;
    return o->bounded ? XR_SUCCESS : (XrResult)-1000113000; /* XR_ERROR_SPACE_COMPONENT_NOT_ENABLED_FB */
}

static XrResult get_bounding_box_3d(XrSession session, XrSpace space, Rect3D *box)
{
    *box = (Rect3D){ { -0.6f, 0, -0.4f }, { 1.2f, 0.75f, 0.8f } };
    return bounded_anchor(session, space);
}

static XrResult get_bounding_box_2d(XrSession session, XrSpace space, Rect2D *box)
{
    *box = (Rect2D){ -0.6f, -0.4f, 1.2f, 0.8f };
    return bounded_anchor(session, space);
}

static XrResult get_boundary_2d(XrSession session, XrSpace space, Boundary *boundary)
{
    static const float corners[8] = { -0.6f, -0.4f, 0.6f, -0.4f, 0.6f, 0.4f, -0.6f, 0.4f };
    boundary->count = 4;
    if (boundary->capacity >= 4)
        memcpy(boundary->vertices, corners, sizeof(corners));
    return boundary->capacity && boundary->capacity < 4 ? XR_ERROR_SIZE_INSUFFICIENT : bounded_anchor(session, space);
}

static XrResult get_semantic_labels(XrSession session, XrSpace space, Labels *labels)
{
    labels->count = 6;
    if (labels->capacity >= 6)
        memcpy(labels->buffer, "TABLE", 6);
    return labels->capacity && labels->capacity < 6 ? XR_ERROR_SIZE_INSUFFICIENT : bounded_anchor(session, space);
}

static XrResult get_room_layout(XrSession session, XrSpace space, Room *room)
{
    memset(room->floor, 0, 32);
    room->count = 0;
    return anchor(space) ? XR_SUCCESS : XR_ERROR_HANDLE_INVALID;
}

static XrResult create_object_tracker(XrSession session, const void *info, uint64_t *tracker)
{
    XrResult result = create_tracker(session, info, tracker);
    TrackerResult e = { T_EVENT_OBJECT_TRACKER_CREATED, NULL, *tracker, result };
    push_event(&e, sizeof(e));
    return result;
}

static XrResult set_tracked_classes(uint64_t tracker, const void *info)
{
    XrResult result = tracker_call(tracker);
    if (result != XR_SUCCESS)
        return result;
    /* The keyboard on the desk is found once keyboards are tracked. */
    new_anchor(make_pose(axis_angle(0, 1, 0, 0), 0, -0.45f, -0.5f), 0, 0, 1, 0);
    TrackerResult e = { T_EVENT_OBJECT_CLASSES_SET, NULL, tracker, XR_SUCCESS };
    push_event(&e, sizeof(e));
    return XR_SUCCESS;
}

static XrResult get_object_data(XrSession session, XrSpace space, ObjectData *data)
{
    Object *o = anchor(space);
    if (!o)
        return XR_ERROR_HANDLE_INVALID;
    if (!o->dynamic)
        return (XrResult)-1000113000;
    data->classType = 1000587000; /* keyboard */
    return XR_SUCCESS;
}

/* ---- function lookup -------------------------------------------------------------------------- */

typedef struct { const char *name; void *function; const char *extension; } Entry;

static XrResult get_instance_proc_addr(XrInstance instance, const char *name, PFN_xrVoidFunction *function);

static const Entry entries[] = {
    { "xrGetInstanceProcAddr", get_instance_proc_addr, NULL },
    { "xrEnumerateInstanceExtensionProperties", enumerate_extensions, NULL },
    { "xrEnumerateApiLayerProperties", enumerate_layers, NULL },
    { "xrCreateInstance", create_instance, NULL },
    { "xrDestroyInstance", destroy_instance, NULL },
    { "xrGetSystem", get_system, NULL },
    { "xrGetSystemProperties", get_system_properties, NULL },
    { "xrPollEvent", poll_event, NULL },
    { "xrStringToPath", string_to_path, NULL },
    { "xrPathToString", path_to_string, NULL },
    { "xrCreateActionSet", create_action_set, NULL },
    { "xrCreateAction", create_action, NULL },
    { "xrSuggestInteractionProfileBindings", suggest_bindings, NULL },
    { "xrAttachSessionActionSets", attach_action_sets, NULL },
    { "xrSyncActions", sync_actions, NULL },
    { "xrGetActionStateBoolean", get_boolean, NULL },
    { "xrGetActionStateFloat", get_float, NULL },
    { "xrGetActionStateVector2f", get_vector2, NULL },
    { "xrGetActionStatePose", get_pose, NULL },
    { "xrApplyHapticFeedback", apply_haptics, NULL },
    { "xrCreateSession", create_session, NULL },
    { "xrDestroySession", destroy_session, NULL },
    { "xrBeginSession", begin_session, NULL },
    { "xrEndSession", end_session, NULL },
    { "xrEnumerateReferenceSpaces", enumerate_reference_spaces, NULL },
    { "xrCreateReferenceSpace", create_reference_space, NULL },
    { "xrCreateActionSpace", create_action_space, NULL },
    { "xrDestroySpace", destroy_space, NULL },
    { "xrLocateSpace", locate_space, NULL },
    { "xrLocateViews", locate_views, NULL },
    { "xrWaitFrame", wait_frame, NULL },
    { "xrBeginFrame", begin_frame, NULL },
    { "xrEndFrame", end_frame, NULL },
    { "xrGetReferenceSpaceBoundsRect", get_bounds, NULL },
    { "xrGetOpenGLESGraphicsRequirementsKHR", get_gles_requirements, "XR_KHR_opengl_es_enable" },
    { "xrPerfSettingsSetPerformanceLevelEXT", session_call3, "XR_EXT_performance_settings" },
    { "xrCreateHandTrackerEXT", create_hand_tracker, "XR_EXT_hand_tracking" },
    { "xrDestroyHandTrackerEXT", destroy_tracker, "XR_EXT_hand_tracking" },
    { "xrLocateHandJointsEXT", locate_hand_joints, "XR_EXT_hand_tracking" },
    { "xrGetHandMeshFB", get_hand_mesh, "XR_FB_hand_tracking_mesh" },
    { "xrEnumerateDisplayRefreshRatesFB", enumerate_refresh_rates, "XR_FB_display_refresh_rate" },
    { "xrRequestDisplayRefreshRateFB", request_refresh_rate, "XR_FB_display_refresh_rate" },
    { "xrSetColorSpaceFB", session_call, "XR_FB_color_space" },
    { "xrCreatePassthroughFB", create_tracker, "XR_FB_passthrough" },
    { "xrDestroyPassthroughFB", destroy_tracker, "XR_FB_passthrough" },
    { "xrPassthroughStartFB", tracker_call, "XR_FB_passthrough" },
    { "xrPassthroughPauseFB", tracker_call, "XR_FB_passthrough" },
    { "xrCreatePassthroughLayerFB", create_tracker, "XR_FB_passthrough" },
    { "xrDestroyPassthroughLayerFB", destroy_tracker, "XR_FB_passthrough" },
    { "xrPassthroughLayerPauseFB", tracker_call, "XR_FB_passthrough" },
    { "xrPassthroughLayerResumeFB", tracker_call, "XR_FB_passthrough" },
    { "xrPassthroughLayerSetStyleFB", tracker_call2, "XR_FB_passthrough" },
    { "xrCreateGeometryInstanceFB", create_tracker, "XR_FB_passthrough" },
    { "xrDestroyGeometryInstanceFB", destroy_tracker, "XR_FB_passthrough" },
    { "xrGeometryInstanceSetTransformFB", tracker_call2, "XR_FB_passthrough" },
    { "xrCreateTriangleMeshFB", create_tracker, "XR_FB_triangle_mesh" },
    { "xrDestroyTriangleMeshFB", destroy_tracker, "XR_FB_triangle_mesh" },
    { "xrCreateBodyTrackerFB", create_body_tracker, "XR_FB_body_tracking" },
    { "xrDestroyBodyTrackerFB", destroy_tracker, "XR_FB_body_tracking" },
    { "xrLocateBodyJointsFB", locate_body_joints, "XR_FB_body_tracking" },
    { "xrGetBodySkeletonFB", get_body_skeleton, "XR_FB_body_tracking" },
    { "xrRequestBodyTrackingFidelityMETA", tracker_call2, "XR_META_body_tracking_fidelity" },
    { "xrSuggestBodyTrackingCalibrationOverrideMETA", tracker_call2, "XR_META_body_tracking_calibration" },
    { "xrCreateBodyTrackerBD", create_tracker, "XR_BD_body_tracking" },
    { "xrDestroyBodyTrackerBD", destroy_tracker, "XR_BD_body_tracking" },
    { "xrLocateBodyJointsBD", locate_body_joints_bd, "XR_BD_body_tracking" },
    { "xrCreateFaceTrackerFB", create_tracker, "XR_FB_face_tracking" },
    { "xrDestroyFaceTrackerFB", destroy_tracker, "XR_FB_face_tracking" },
    { "xrGetFaceExpressionWeightsFB", get_face_weights, "XR_FB_face_tracking" },
    { "xrCreateFaceTracker2FB", create_tracker, "XR_FB_face_tracking2" },
    { "xrDestroyFaceTracker2FB", destroy_tracker, "XR_FB_face_tracking2" },
    { "xrGetFaceExpressionWeights2FB", get_face_weights2, "XR_FB_face_tracking2" },
    { "xrCreateFaceTrackerANDROID", create_tracker, "XR_ANDROID_face_tracking" },
    { "xrDestroyFaceTrackerANDROID", destroy_tracker, "XR_ANDROID_face_tracking" },
    { "xrGetFaceCalibrationStateANDROID", get_face_calibration, "XR_ANDROID_face_tracking" },
    { "xrGetFaceStateANDROID", get_face_state_android, "XR_ANDROID_face_tracking" },
    { "xrCreateEyeTrackerFB", create_tracker, "XR_FB_eye_tracking_social" },
    { "xrDestroyEyeTrackerFB", destroy_tracker, "XR_FB_eye_tracking_social" },
    { "xrGetEyeGazesFB", get_eye_gazes, "XR_FB_eye_tracking_social" },
    { "xrCreateEyeTrackerANDROID", create_tracker, "XR_ANDROID_eye_tracking" },
    { "xrDestroyEyeTrackerANDROID", destroy_tracker, "XR_ANDROID_eye_tracking" },
    { "xrGetFineTrackingEyesInfoANDROID", get_eyes_android, "XR_ANDROID_eye_tracking" },
    { "xrSetPerformanceMetricsStateMETA", session_call_info, "XR_META_performance_metrics" },
    { "xrQueryPerformanceMetricsCounterMETA", query_metrics_counter, "XR_META_performance_metrics" },
    { "xrRequestBoundaryVisibilityMETA", session_call, "XR_META_boundary_visibility" },
    { "xrCreateSpatialAnchorFB", create_spatial_anchor, "XR_FB_spatial_entity" },
    { "xrGetSpaceUuidFB", get_space_uuid, "XR_FB_spatial_entity" },
    { "xrEnumerateSpaceSupportedComponentsFB", enumerate_components, "XR_FB_spatial_entity" },
    { "xrSetSpaceComponentStatusFB", set_component_status, "XR_FB_spatial_entity" },
    { "xrGetSpaceComponentStatusFB", get_component_status, "XR_FB_spatial_entity" },
    { "xrGetSpaceBoundingBox2DFB", get_bounding_box_2d, "XR_FB_scene" },
    { "xrGetSpaceBoundingBox3DFB", get_bounding_box_3d, "XR_FB_scene" },
    { "xrGetSpaceSemanticLabelsFB", get_semantic_labels, "XR_FB_scene" },
    { "xrGetSpaceBoundary2DFB", get_boundary_2d, "XR_FB_scene" },
    { "xrGetSpaceRoomLayoutFB", get_room_layout, "XR_FB_scene" },
    { "xrQuerySpacesFB", query_spaces, "XR_FB_spatial_entity_query" },
    { "xrRetrieveSpaceQueryResultsFB", retrieve_results, "XR_FB_spatial_entity_query" },
    { "xrSaveSpacesMETA", save_spaces, "XR_META_spatial_entity_persistence" },
    { "xrEraseSpacesMETA", erase_spaces, "XR_META_spatial_entity_persistence" },
    { "xrDiscoverSpacesMETA", discover_spaces, "XR_META_spatial_entity_discovery" },
    { "xrRetrieveSpaceDiscoveryResultsMETA", retrieve_results, "XR_META_spatial_entity_discovery" },
    { "xrCreateDynamicObjectTrackerMETA", create_object_tracker, "XR_META_dynamic_object_tracker" },
    { "xrDestroyDynamicObjectTrackerMETA", destroy_tracker, "XR_META_dynamic_object_tracker" },
    { "xrSetDynamicObjectTrackedClassesMETA", set_tracked_classes, "XR_META_dynamic_object_tracker" },
    { "xrGetSpaceDynamicObjectDataMETA", get_object_data, "XR_META_dynamic_object_tracker" },
};

static XrResult get_instance_proc_addr(XrInstance instance, const char *name, PFN_xrVoidFunction *function)
{
    *function = NULL;
    for (size_t i = 0; i < sizeof(entries) / sizeof(entries[0]); i++)
    {
        if (strcmp(entries[i].name, name) != 0)
            continue;
        if (!instance && strcmp(name, "xrEnumerateInstanceExtensionProperties") && strcmp(name, "xrEnumerateApiLayerProperties") && strcmp(name, "xrCreateInstance"))
            return XR_ERROR_HANDLE_INVALID;
        if (entries[i].extension && !is_enabled(entries[i].extension))
            return XR_ERROR_FUNCTION_UNSUPPORTED;
        *function = (PFN_xrVoidFunction)entries[i].function;
        return XR_SUCCESS;
    }
    return XR_ERROR_FUNCTION_UNSUPPORTED;
}

/* The loader's negotiation (loader_interfaces.h, interface version 1). */
typedef struct
{
    int structType; uint32_t structVersion; size_t structSize;
    uint32_t minInterfaceVersion, maxInterfaceVersion; XrVersion minApiVersion, maxApiVersion;
} NegotiateLoaderInfo;
typedef struct
{
    int structType; uint32_t structVersion; size_t structSize;
    uint32_t runtimeInterfaceVersion; XrVersion runtimeApiVersion; PFN_xrGetInstanceProcAddr getInstanceProcAddr;
} NegotiateRuntimeRequest;

EXPORT XrResult xrNegotiateLoaderRuntimeInterface(const NegotiateLoaderInfo *loaderInfo, NegotiateRuntimeRequest *request)
{
    if (!loaderInfo || !request || loaderInfo->structType != 1 || request->structType != 3 || loaderInfo->minInterfaceVersion > 1)
        return XR_ERROR_INITIALIZATION_FAILED;
    request->runtimeInterfaceVersion = 1;
    request->runtimeApiVersion = XR_CURRENT_API_VERSION;
    request->getInstanceProcAddr = (PFN_xrGetInstanceProcAddr)get_instance_proc_addr;
    return XR_SUCCESS;
}
