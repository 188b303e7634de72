/*
 * Decides whether an encoded sample is a key frame by reading the NotSync attachment of its first
 * sample through a direct CoreMedia call.
 */
using CoreFoundation;
using CoreMedia;
using System.Runtime.InteropServices;

namespace CyveRel.Streamer;

public static class SampleBufferExtensions
{
    private const string CoreMediaLib = "/System/Library/Frameworks/CoreMedia.framework/CoreMedia";

    private static readonly nint NotSyncKey = CFString.CreateNative("NotSync");

    [DllImport(CoreMediaLib)]
    private static extern nint CMSampleBufferGetSampleAttachmentsArray(nint sbuf, [MarshalAs(UnmanagedType.I1)] bool createIfNecessary);   

    /// <summary>
    /// A null buffer is not a key frame, but a missing attachments array, first entry or NotSync
    /// key each make the sample count as a sync frame.
    /// </summary>
    public static bool IsKeyFrame(this CMSampleBuffer? buffer)
    {
        if(buffer == null)
        {
            return false;
        }

        // Passing false reads existing attachments without creating an array on the buffer.
        var array = CMSampleBufferGetSampleAttachmentsArray(buffer.Handle, false);
        if(array == 0)
        {
            return true;
        }

        if(CoreFoundation.CFArrayGetCount(array) == 0)
        {
            return true;
        }

        var dictionary = CoreFoundation.CFArrayGetValueAtIndex(array, 0);
        if(dictionary == 0)
        {
            return true;
        }

        var notSync = CoreFoundation.CFDictionaryGetValue(dictionary, NotSyncKey);
        if(notSync == 0)
        {
            return true;
        }

        return !CoreFoundation.CFBooleanGetValue(notSync);
    }
}
