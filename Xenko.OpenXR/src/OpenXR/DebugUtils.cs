using System;
using Xenko.Core.Mathematics;

namespace Xenko.OpenXR;

/// <summary>
/// Bitmask specifying which severities of events cause a debug messenger to call its callback
/// </summary>
[Flags]
public enum DebugUtilsMessageSeverityFlags : ulong
{
    /// <summary>
    /// Zero selects no severity. The bits are spaced four apart (0x1, 0x10, 0x100, 0x1000) to match
    /// the native values, so they cannot be renumbered into consecutive bits. A messenger whose
    /// severity mask is zero receives nothing.
    /// </summary>
    None = 0,

    /// <summary>
    /// Most verbose output indicating all diagnostic messages from the OpenXR loader, runtime, and layers.
    /// </summary>
    Verbose = 0x00000001,

    /// <summary>
    /// An informational message may be generated to provide useful debugging information but has no error.
    /// </summary>
    Info = 0x00000010,

    /// <summary>
    /// Warnings indicating the application is using OpenXR in such a way that may lead to undefined behavior and should be avoided.
    /// </summary>
    Warning = 0x00000100,

    /// <summary>
    /// Errors indicating the application using OpenXR in such a way that may lead to program crashes and undefined behavior.
    /// </summary>
    Error = 0x00001000,

    /// <summary>
    /// All is 0x1111. When a new severity is added, it must be added here too, or asking for All
    /// will leave it out.
    /// </summary>
    All = Verbose | Info | Warning | Error,
}

/// <summary>
/// Bitmask specifying which types of events cause a debug messenger to call its callback
/// </summary>
[Flags]
public enum DebugUtilsMessageTypeFlags : ulong
{
    /// <summary>
    /// Zero selects no message type. These bits are consecutive (0x1 to 0x8) and must match the
    /// native type bits exactly, because the mask goes straight into the create-info struct.
    /// </summary>
    None = 0,

    /// <summary>
    /// Some general event has occurred. This general event type may be something unrelated to the OpenXR specification or performance and may be considered informational only.
    /// Specifications changes are not expected to add new limitations to this event type.
    /// </summary>
    General = 0x00000001,

    /// <summary>
    /// Something has occurred during validation against the OpenXR specification that may indicate invalid behavior.
    /// Specification changes may add remove or change limitations to this event type.
    /// </summary>
    Validation = 0x00000002,

    /// <summary>
    /// A potentially non-optimal use of OpenXR may have been used.
    /// Specification changes may add remove or change limitations to this event type.
    /// </summary>
    Performance = 0x00000004,

    /// <summary>
    /// A non-Khronos conformance test has shown the application is not conformant.
    /// Specification changes may add remove or change limitations to this event type.
    /// </summary>
    Conformance = 0x00000008,

    /// <summary>
    /// All is 0xF. It must be extended with any new type bit. A messenger only gets a message if it
    /// matches both a selected severity and a selected type.
    /// </summary>
    All = General | Validation | Performance | Conformance,
}

/// <summary>
/// Structure specifying parameters returned to the application with a particular debug message.
/// </summary>
public struct DebugUtilsMessengerCallbackData
{
    /// <summary>
    /// the type of this structure.
    /// </summary>
    public StructureType Type;

    /// <summary>
    /// is NULL or a pointer to a structure to be populated by extensions.
    /// </summary>
    public nint Next;

    /// <summary>
    /// Identifier of the message. Should be a valid NULL-terminated UTF-8 string.
    /// </summary>
    public nint MessageId;

    /// <summary>
    /// Name of the API command or the name of the source of the debug message, depending on the type of the object or the origin of the message.
    /// </summary>
    public nint FunctionName;

    /// <summary>
    /// Message describing the attributes of this particular instance of a message callback.
    /// Should be a valid NULL-terminated UTF-8 string.
    /// </summary>
    public nint Message;

    /// <summary>
    /// The number of Xr objects associated with this message. A value of zero indicates a message
    /// from the layer or loader rather than the application.
    /// Must not be zero if objects is not NULL, and must be zero if objects is NULL.
    /// </summary>
    public int ObjectCount;

    /// <summary>
    /// Array of objects associated with the message.
    /// </summary>
    public nint Objects;

    /// <summary>
    /// The number of OpenXR session labels associated with the current command buffer when the debug message was triggered.
    /// </summary>
    public int SessionLabelCount;

    /// <summary>
    /// Array of OpenXR session labels.
    /// </summary>
    public nint SessionLabels;
}

/// <summary>
/// Structure specifying the parameters of a newly created debug messenger.
/// </summary>
public struct DebugUtilsMessengerCreateInfo
{
    /// <summary>
    /// the type of this structure.
    /// </summary>
    public StructureType Type;

    /// <summary>
    /// is NULL or a pointer to a structure to be populated by extensions.
    /// </summary>
    public nint Next;

    /// <summary>
    /// A bitmask of XrDebugUtilsMessageSeverityFlagBitsEXT specifying the set of debug message
    /// severities that cause the debug messenger to call the callback.
    /// </summary>
    public DebugUtilsMessageSeverityFlags MessageSeverities;

    /// <summary>
    /// A bitmask of XrDebugUtilsMessageTypeFlagBitsEXT specifying the set of debug message types that
    /// cause the debug messenger to call the callback.
    /// </summary>
    public DebugUtilsMessageTypeFlags MessageTypes;

    /// <summary>
    /// The application callback function to call
    /// </summary>
    public xrDebugUtilsMessengerCallback UserCallback;

    /// <summary>
    /// is the application defined data passed into the callback function.
    /// </summary>
    public nint UserData;
}
