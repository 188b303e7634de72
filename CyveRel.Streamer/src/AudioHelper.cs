/*
 * Switches the macOS system default output and input audio devices to devices found by name, and
 * remembers the earlier defaults so they can be put back. Both device ids are resolved once, when
 * the class is first used, by listing every device on the system object and comparing each
 * device's name. The Set methods save the current default only when nothing is saved yet, and the
 * Restore methods clear the saved id and reapply it. All property reads and writes go through the
 * Core Audio AudioObject functions, using the global scope and the master element.
 */
using System.Runtime.InteropServices;
using CoreFoundation;
using ObjCRuntime;

namespace CyveRel.Streamer;

internal static class AudioHelper
{
    /// <summary>
    /// Passed as the target object for every system-wide query and change in this class.
    /// </summary>
    private const int AudioObjectSystemObject = 1;

    /// <summary>
    /// Resolved once at type initialization; stays 0 if no device has exactly this name, and
    /// SetVirtualOutputDevice then writes 0 as the new default.
    /// </summary>
    private static readonly int SpeakersDeviceId = GetDeviceId("CyveRel Speakers");

    private static readonly int MicrophoneDeviceId = GetDeviceId("CyveRel Mic");

    /// <summary>
    /// Zero means nothing is saved. SetVirtualOutputDevice fills it and RestoreOutputDevice clears
    /// it.
    /// </summary>
    private static int _previousOutputDeviceId;

    private static int _previousInputDeviceId;

    public static void SetVirtualOutputDevice()
    {
        // Only the first switch records the original default, so a second call does not overwrite
        // it with the virtual device's own id. If the read fails, GetInt32 gives 0, nothing is
        // saved, and the next call tries again.
        if (_previousOutputDeviceId == 0)
        {
            _previousOutputDeviceId = GetInt32(AudioObjectPropertySelector.DefaultOutputDevice, AudioObjectPropertyScope.Global);
        }

        SetInt32(AudioObjectPropertySelector.DefaultOutputDevice, AudioObjectPropertyScope.Global, SpeakersDeviceId);
    }

    public static void RestoreOutputDevice()
    {
        // Exchange reads and clears the field in one step, so a saved id is reapplied at most once
        // even if restore is called repeatedly or from two threads.
        int previousOutputDeviceId = Interlocked.Exchange(ref _previousOutputDeviceId, 0);

        if (previousOutputDeviceId != 0)
        {
            SetInt32(AudioObjectPropertySelector.DefaultOutputDevice, AudioObjectPropertyScope.Global, previousOutputDeviceId);
        }
    }

    public static void SetVirtualInputDevice()
    {
        if (_previousInputDeviceId == 0)
        {
            _previousInputDeviceId = GetInt32(AudioObjectPropertySelector.DefaultInputDevice, AudioObjectPropertyScope.Global);
        }

        SetInt32(AudioObjectPropertySelector.DefaultInputDevice, AudioObjectPropertyScope.Global, MicrophoneDeviceId);
    }

    public static void RestoreInputDevice()
    {
        int previousInputDeviceId = Interlocked.Exchange(ref _previousInputDeviceId, 0);

        if (previousInputDeviceId != 0)
        {
            SetInt32(AudioObjectPropertySelector.DefaultInputDevice, AudioObjectPropertyScope.Global, previousInputDeviceId);
        }
    }

    /// <summary>
    /// Returns the byte size of a system property's value, or 0 when the query reports a nonzero
    /// status. GetDeviceId divides this by sizeof(int): for example, 48 bytes gives 12 device ids.
    /// </summary>
    private static int GetPropertyDataSize(AudioObjectPropertySelector selector, AudioObjectPropertyScope scope)
    {
        AudioObjectPropertyAddress address = new AudioObjectPropertyAddress(selector, scope, AudioObjectPropertyElement.Master);

        if (AudioObjectGetPropertyDataSize(AudioObjectSystemObject, ref address, 0, IntPtr.Zero, out int dataSize) == 0)
        {
            return dataSize;
        }

        return 0;
    }

    /// <summary>
    /// Reads a 4-byte property into a stack local whose address is handed to Core Audio. Any
    /// nonzero status yields 0, which the Set methods treat as nothing saved.
    /// </summary>
    private static unsafe int GetInt32(AudioObjectPropertySelector selector, AudioObjectPropertyScope scope)
    {
        AudioObjectPropertyAddress address = new AudioObjectPropertyAddress(selector, scope, AudioObjectPropertyElement.Master);

        int qualifierDataSize = 0;

        int dataSize = sizeof(int);

        int value = 0;

        // The qualifier size is 0 because no qualifier data is supplied.
        if (AudioObjectGetPropertyData(AudioObjectSystemObject, ref address, qualifierDataSize, IntPtr.Zero, ref dataSize, (IntPtr)(&value)) == 0)
        {
            return value;
        }

        return 0;
    }

    private static unsafe void SetInt32(AudioObjectPropertySelector selector, AudioObjectPropertyScope scope, int value)
    {
        AudioObjectPropertyAddress address = new AudioObjectPropertyAddress(selector, scope, AudioObjectPropertyElement.Master);

        // The parameter's own stack slot supplies the 4 bytes to write; the returned status is not
        // looked at.
        AudioObjectSetPropertyData(AudioObjectSystemObject, ref address, 0, IntPtr.Zero, sizeof(int), (IntPtr)(&value));
    }

    /// <summary>
    /// Fills a stack buffer with all device ids, then reads each device's name and returns the
    /// first id whose name equals the argument under ordinal string equality. Returns 0 when no
    /// name matches or the list is empty.
    /// </summary>
    private static unsafe int GetDeviceId(string name)
    {
        int deviceListSize = GetPropertyDataSize(AudioObjectPropertySelector.Devices, AudioObjectPropertyScope.Global);

        int count = deviceListSize / sizeof(int);

        // A count of 0 gives an empty buffer, and the loop below then does not run.
        int* deviceIds = stackalloc int[count];

        AudioObjectPropertyAddress propertyAddress = new AudioObjectPropertyAddress(AudioObjectPropertySelector.Devices, AudioObjectPropertyScope.Global, AudioObjectPropertyElement.Master);

        int qualifierDataSize = 0;

        // deviceListSize goes in as the buffer's capacity in bytes; the loop reuses the variable
        // afterwards.
        AudioObjectGetPropertyData(AudioObjectSystemObject, ref propertyAddress, qualifierDataSize, IntPtr.Zero, ref deviceListSize, (IntPtr)deviceIds);

        nint deviceName = IntPtr.Zero;

        IntPtr deviceNamePointer = (IntPtr)(&deviceName);

        AudioObjectPropertyAddress deviceNameAddress = new AudioObjectPropertyAddress(AudioObjectPropertySelector.Name, AudioObjectPropertyScope.Global, AudioObjectPropertyElement.Master);

        for (int i = 0; i < count; i++)
        {
            int deviceId = deviceIds[i];

            // The size is in/out, so it is reset on every pass. The name comes back as a single
            // pointer, IntPtr.Size bytes long.
            deviceListSize = IntPtr.Size;

            AudioObjectGetPropertyData(deviceId, ref deviceNameAddress, qualifierDataSize, IntPtr.Zero, ref deviceListSize, deviceNamePointer);

            // CFString.FromHandle wraps the returned name without taking ownership; the caller owns
            // the name and releases it.
            var matches = deviceName != IntPtr.Zero && CFString.FromHandle(deviceName) == name;
            if (deviceName != IntPtr.Zero)
            {
                CoreFoundation.CFRelease(deviceName);
            }

            // The match is decided before the release above, so the string is never compared after
            // it is freed.
            if (matches)
            {
                return deviceId;
            }
        }

        return 0;
    }

    /// <summary>
    /// Sequential layout keeps the three fields in declared order, so the struct passed by ref
    /// matches the native address layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct AudioObjectPropertyAddress
    {
        public AudioObjectPropertySelector Selector;
        public AudioObjectPropertyScope Scope;
        public AudioObjectPropertyElement Element;

        public AudioObjectPropertyAddress(AudioObjectPropertySelector selector, AudioObjectPropertyScope scope, AudioObjectPropertyElement element)
        {
            Selector = selector;
            Scope = scope;
            Element = element;
        }
    }

    private enum AudioObjectPropertySelector
    {
        Devices = 1684370979, // 'dev#'

        DefaultInputDevice = 1682533920, // 'dIn '

        DefaultOutputDevice = 1682929012, // 'dOut'

        Name = 1819173229, // 'lnam'

        Mute = 1836414053, // 'mute'
    }

    private enum AudioObjectPropertyScope
    {
        Global = 1735159650, // 'glob'

        Output = 1869968496, // 'outp'
    }

    private enum AudioObjectPropertyElement
    {
        Master = 0,
    }

    /// <summary>
    /// The code treats the status returned by each of these three functions as success only when it
    /// is 0.
    /// </summary>
    [DllImport("/System/Library/Frameworks/AudioUnit.framework/AudioUnit", EntryPoint = "AudioObjectGetPropertyDataSize")]
    private static extern int AudioObjectGetPropertyDataSize(int objectID, ref AudioObjectPropertyAddress inAddress, int qualifierDataSize, nint qualifierData, out int dataSize);

    [DllImport("/System/Library/Frameworks/AudioUnit.framework/AudioUnit", EntryPoint = "AudioObjectGetPropertyData")]
    private static extern int AudioObjectGetPropertyData(int objectID, ref AudioObjectPropertyAddress address, int qualifierDataSize, nint qualifierData, ref int dataSize, nint data);

    [DllImport("/System/Library/Frameworks/AudioUnit.framework/AudioUnit", EntryPoint = "AudioObjectSetPropertyData")]
    private static extern int AudioObjectSetPropertyData(int objectID, ref AudioObjectPropertyAddress address, int qualifierDataSize, nint qualifierData, int dataSize, nint data);
}
