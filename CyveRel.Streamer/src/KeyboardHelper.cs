using System.Runtime.InteropServices;
using AppKit;
using CoreFoundation;
using CoreGraphics;
using CyveRel.Core;
using CyveRel.Interfaces;
using CyveRel.Mobile;
using Logger = NLog.Logger;
using LogManager = NLog.LogManager;
using Timer = System.Threading.Timer;

namespace CyveRel.Streamer;
#pragma warning disable CS8618

/// <summary>
/// Replays remote keyboard state on the Mac: syncs lock keys, tracks modifiers, posts key taps and
/// watches the active layout.
/// </summary>
public static class KeyboardHelper
{
	private static readonly IntPtr kTISPropertyInputSourceCategory = (IntPtr) CFString.CreateNative("TISPropertyInputSourceCategory");
	private static readonly IntPtr kTISPropertyInputSourceIsSelectCapable = (IntPtr) CFString.CreateNative("TISPropertyInputSourceIsSelectCapable");
	private static readonly IntPtr kTISCategoryKeyboardInputSource = (IntPtr) CFString.CreateNative("TISCategoryKeyboardInputSource");
	private static readonly Logger Logger = LogManager.GetLogger("KeyboardHelper");
	/// <summary>
	/// The timer is created stopped; Initialize and RefreshInputLanguage start it and Shutdown
	/// stops it.
	/// </summary>
	private static readonly Timer _timer = new Timer(OnTimerCallback);
	private static readonly AsyncLock _lock = new AsyncLock();
	private static readonly Dictionary<String, UInt16> _stringToKeyCodeDictionary = new Dictionary<String, UInt16>(65);
	private static readonly List<ScanCodes> _downKeys = new List<ScanCodes>(8);
	private static readonly List<ScanCodes> _previousDownKeys = new List<ScanCodes>(8);
	private static readonly List<KeyCode> _keysToTap = new List<KeyCode>(8);
	/// <summary>
	/// Events come from the HID system state source so posted keys behave like hardware input.
	/// </summary>
	private static readonly CGEventSource _eventSource = new CGEventSource(CGEventSourceStateID.HidSystem);
	private static readonly DispatchQueue _keyDispatcher = DispatchQueue.MainQueue;
	private static readonly NSString _propertyUnicodeKeyLayoutData;
	private static readonly NSString _propertyInputSourceID;
	private static readonly IntPtr _keyboardService;
	private static IntPtr _layout;
	private static CGEventFlags _keyModifiers;
	private static RawKeyboardState _previousKeyboardState;
	private static LockStates _previousLockStates;

	private const String Carbon = "/System/Library/Frameworks/Carbon.framework/Versions/Current/Carbon";
	private const String IOKit = "/System/Library/Frameworks/IOKit.framework/IOKit";
	private const UInt16 kUCKeyActionDisplay = 3;
	private const UInt16 kUCKeyTranslateNoDeadKeysBit = 0;
	private const Int32 PeriodMilliseconds = 500;
	private const Int32 kIOHIDCapsLockState = 1;
	private const Int32 kIOHIDNumLockState = 2;
	private const Int32 kIOHIDScrollLockState = 4;
	private const UInt32 kHIDPage_GenericDesktop = 1;
	private const UInt32 kHIDUsage_GD_Keyboard = 6;

	[DllImport(Carbon, EntryPoint = "TISCopyCurrentKeyboardLayoutInputSource")]
	private static extern IntPtr TISCopyCurrentKeyboardLayoutInputSource();

	[DllImport(Carbon, EntryPoint = "TISGetInputSourceProperty")]
	private static extern IntPtr TISGetInputSourceProperty(IntPtr inputSource, IntPtr propertyKey);

	[DllImport(Carbon, EntryPoint = "TISCreateInputSourceList")]
	private static extern IntPtr TISCreateInputSourceList(IntPtr properties, Boolean includeAllInstalled, Int32 enableFilter);

	[DllImport(Carbon, EntryPoint = "TISCopyCurrentKeyboardInputSource")]
	private static extern IntPtr TISCopyCurrentKeyboardInputSource();

	[DllImport(Carbon, EntryPoint = "TISSelectInputSource")]
	private static extern void TISSelectInputSource(IntPtr inputSource);

	[DllImport(Carbon, EntryPoint = "CFDataGetBytePtr")]
	internal static extern IntPtr CFDataGetBytePtr(IntPtr data);

	[DllImport(Carbon, EntryPoint = "UCKeyTranslate")]
	private static unsafe extern Int32 UCKeyTranslate(IntPtr keyLayoutPtr, UInt16 virtualKeyCode, UInt16 keyAction, UInt32 modifierKeyState, UInt32 keyboardType, UInt32 keyTranslateOptions, ref UInt32 deadKeyState, Int32 maxStringLength, ref Int32 actualStringLength, Char* unicodeString);

	[DllImport(Carbon, EntryPoint = "LMGetKbdType")]
	private static extern Byte LMGetKbdType();

	[DllImport(IOKit, EntryPoint = "IOHIDEventSystemClientCreate")]
	private static extern IntPtr IOHIDEventSystemClientCreate(IntPtr allocator);

	[DllImport(IOKit, EntryPoint = "IOHIDEventSystemClientCopyServices")]
	private static extern IntPtr IOHIDEventSystemClientCopyServices(IntPtr client);

	[DllImport(IOKit, EntryPoint = "IOHIDServiceClientConformsTo")]
	[return: MarshalAs(UnmanagedType.I1)]
	private static extern Boolean IOHIDServiceClientConformsTo(IntPtr service, UInt32 usagePage, UInt32 usage);

	[DllImport(IOKit, EntryPoint = "IOHIDGetModifierLockState")]
	private static extern Int32 IOHIDGetModifierLockState(IntPtr service, Int32 lockMask, [MarshalAs(UnmanagedType.I1)] out Boolean state);

	[DllImport(IOKit, EntryPoint = "IOHIDSetModifierLockState")]
	private static extern Int32 IOHIDSetModifierLockState(IntPtr service, Int32 lockMask, [MarshalAs(UnmanagedType.I1)] Boolean state);

	/// <summary>
	/// The TIS property keys are exported constants, so their values are read from the Carbon
	/// library rather than built from strings.
	/// </summary>
	static KeyboardHelper()
	{
		var dlHandle = ObjCRuntime.Dlfcn.dlopen(Carbon, 0);
		_propertyUnicodeKeyLayoutData = ObjCRuntime.Dlfcn.GetStringConstant(dlHandle, "kTISPropertyUnicodeKeyLayoutData");
		_propertyInputSourceID = ObjCRuntime.Dlfcn.GetStringConstant(dlHandle, "kTISPropertyInputSourceID");
		ObjCRuntime.Dlfcn.dlclose(dlHandle);
		// The keyboard service is resolved once; if none is found, lock-key syncing is skipped for
		// the process lifetime.
		_keyboardService = GetKeyboardService();
	}

	public static void Initialize()
	{
		_timer.Change(0, PeriodMilliseconds);
	}

	public static void Shutdown()
	{
		_timer.Change(-1, -1);
	}

	public static void ChangeLanguage()
	{
		// Input-source calls run on the main queue, which is where the Text Input Sources APIs are
		// used here.
		_keyDispatcher.DispatchAsync(() =>
		{
			unsafe
			{
				var attributeKeys = stackalloc IntPtr[2] { kTISPropertyInputSourceCategory, kTISPropertyInputSourceIsSelectCapable };
				var attributeValues = stackalloc IntPtr[2] { kTISCategoryKeyboardInputSource, CoreFoundation.kCFBooleanTrue };
				// The filter keeps only keyboard input sources that can be selected, so cycling
				// never lands on a non-selectable source.
				var filter = CoreFoundation.CFDictionaryCreate(IntPtr.Zero, (IntPtr) attributeKeys, (IntPtr) attributeValues, 2, IntPtr.Zero, IntPtr.Zero);
				var list = TISCreateInputSourceList(filter, false, 0);
				try
				{
					var layoutCount = CoreFoundation.CFArrayGetCount(list);
					if(layoutCount == 0){ return; }
					var inputSource = TISCopyCurrentKeyboardInputSource();
					if(inputSource == IntPtr.Zero){ return; }
					var currentLayout = TISGetInputSourceProperty(inputSource, _propertyInputSourceID.Handle);
					var index = -1;
					for(var i = 0; i < layoutCount; ++i)
					{
						var layout = TISGetInputSourceProperty(CoreFoundation.CFArrayGetValueAtIndex(list, i), _propertyInputSourceID.Handle);
						if(layout != currentLayout){ continue; }
						index = i;
						break;
					}
					// The copied source is released once its ID has been compared.
					CoreFoundation.CFRelease(inputSource);
					// If the current source is not in the list, index stays -1 and the first entry
					// is chosen.
					// Wraps around, e.g. with three layouts and the current at index 2 the next is
					// index 0.
					var newIndex = (index + 1) % layoutCount;
					var newLayout = CoreFoundation.CFArrayGetValueAtIndex(list, newIndex);
					TISSelectInputSource(newLayout);
					// Restarts the timer at once so the new layout name is published without
					// waiting for the next period.
					RefreshInputLanguage();
				}
				catch(Exception e)
				{
					Logger.Error(e, "Error changing keyboard language");
				}
				finally
				{
					if(list != IntPtr.Zero){ CoreFoundation.CFRelease(list); }
					if(filter != IntPtr.Zero){ CoreFoundation.CFRelease(filter); }
				}
			}
		});
	}

	public static void RefreshInputLanguage()
	{
		_timer.Change(0, PeriodMilliseconds);
	}

	public static void UpdateState(ref RawKeyboardState state, LockStates lockStates)
	{
		// Lock keys are set only when their state changes, so repeated frames don't keep writing
		// to the keyboard service.
		if(_keyboardService != IntPtr.Zero && lockStates != _previousLockStates)
		{
			var capsLock = (lockStates & LockStates.CapsLock) > 0;
			var numLock = (lockStates & LockStates.NumLock) > 0;
			var scrollLock = (lockStates & LockStates.ScrollLock) > 0;
			if(capsLock != ((_previousLockStates & LockStates.CapsLock) > 0)){ IOHIDSetModifierLockState(_keyboardService, kIOHIDCapsLockState, capsLock); }
			if(numLock != ((_previousLockStates & LockStates.NumLock) > 0)){ IOHIDSetModifierLockState(_keyboardService, kIOHIDNumLockState, numLock); }
			if(scrollLock != ((_previousLockStates & LockStates.ScrollLock) > 0)){ IOHIDSetModifierLockState(_keyboardService, kIOHIDScrollLockState, scrollLock); }
			_previousLockStates = lockStates;
		}

		// Modifier flags are added on a key's first down frame and removed when it is no longer
		// down, keeping them held between frames.
		state.GetDownKeys(_downKeys);
		for(var i = 0; i < _downKeys.Count; ++i)
		{
			var scanCode = _downKeys[i];
			if(_previousDownKeys.Contains(scanCode)){ continue; }
			var flags = scanCode.ToKeyboardFlags();
			if(flags != CGEventFlags.None)
			{
				_keyModifiers |= flags;
			}
		}
		for(var i = 0; i < _previousDownKeys.Count; ++i)
		{
			var scanCode = _previousDownKeys[i];
			if(_downKeys.Contains(scanCode)){ continue; }
			var flags = scanCode.ToKeyboardFlags();
			if(flags != CGEventFlags.None)
			{
				_keyModifiers = _keyModifiers & ~flags;
			}
		}

		_keysToTap.Clear();
		for(var i = 0; i < _downKeys.Count; ++i)
		{
			var scanCode = _downKeys[i];
			var keyState = _previousKeyboardState[scanCode];
			// A key is tapped when it was up last frame, or when it stays down but was pressed
			// again since, which lets repeats through.
			if(keyState == KeyStateFlags.None || keyState == KeyStateFlags.Pressed && state.IsKeyPressed(scanCode))
			{
				var keyCode = scanCode.ToKeyCode();
				if(keyCode != KeyCode.None)
				{
					_keysToTap.Add(keyCode);
				}
			}
		}

		_previousDownKeys.Clear();
		for(var i = 0; i < _downKeys.Count; ++i)
		{
			_previousDownKeys.Add(_downKeys[i]);
		}

		if(_keysToTap.Count > 0)
		{
			/* We have to dispatch and wait for the dispatch to complete, as the KeyboardState object may be disposed when we return. */
			_keyDispatcher.DispatchSync(() =>
			{
				var keyModifiers = _keyModifiers;
				// Caps Lock is carried in the event flags as AlphaShift so letters come out in the
				// right case.
				if((lockStates & LockStates.CapsLock) > 0){ keyModifiers |= CGEventFlags.AlphaShift; }
				foreach(var keyCode in _keysToTap)
				{
					var macKeyCode = (UInt16) keyCode;
					using var keyDown = new CGEvent(_eventSource, macKeyCode, true) { Flags = keyModifiers };
					// Each key gets a down and an up event at once, so keys are sent as taps, not
					// held.
					CGEvent.Post(keyDown, CGEventTapLocation.HID);
					using var keyUp = new CGEvent(_eventSource, macKeyCode, false) { Flags = keyModifiers };
					CGEvent.Post(keyUp, CGEventTapLocation.HID);
				}
			});
		}
		// Pressed marks are cleared after use so the same press is not tapped again on the next
		// frame.
		state.ResetPressed();
		_previousKeyboardState = state;
	}

	private static String? GetLayoutName(IntPtr layout)
	{
		var layoutIDPtr = TISGetInputSourceProperty(layout, _propertyInputSourceID.Handle);
		if(layoutIDPtr == IntPtr.Zero){ return null; }
		var layoutID = CFString.FromHandle(layoutIDPtr)!;
		// Keeps the part after the last dot of the input source ID; an ID with no dot is returned
		// whole.
		return layoutID[(layoutID.LastIndexOf('.') + 1)..];
	}

	private static IntPtr GetKeyboardService()
	{
		var client = IOHIDEventSystemClientCreate(IntPtr.Zero);
		if(client == IntPtr.Zero){ return IntPtr.Zero; }
		var array = IOHIDEventSystemClientCopyServices(client);
		if(array == IntPtr.Zero){ return IntPtr.Zero; }
		var count = CoreFoundation.CFArrayGetCount(array);
		for(var i = 0; i < count; ++i)
		{
			var service = CoreFoundation.CFArrayGetValueAtIndex(array, i);
			// Returns the first service conforming to the Generic Desktop keyboard usage; the
			// client and array are kept alive, so the pointer stays valid.
			if(IOHIDServiceClientConformsTo(service, kHIDPage_GenericDesktop, kHIDUsage_GD_Keyboard)){ return service; }
		}
		return IntPtr.Zero;
	}

	private static void OnTimerCallback(Object? state)
	{
		// A tick that arrives while the previous one still holds the lock is dropped instead of
		// queued.
		if(_lock.IsLocked){ return; }
		try
		{
			using(_lock.Lock())
			{
				// The copied source is retained; exactly one reference is kept in _layout and any
				// duplicate is released.
				var layout = TISCopyCurrentKeyboardLayoutInputSource();
				if(layout != _layout)
				{
					if(_layout != IntPtr.Zero){ CoreFoundation.CFRelease(_layout); }
					_layout = layout;
					// The settings write runs on the main queue with the captured layout, not a
					// later value of _layout.
					_keyDispatcher.DispatchAsync(() => SharedStreamerSettings.Default.InputLanguage = GetLayoutName(layout));
				}
				else
				{
					// The same source came back, so the extra reference from this copy is
					// released.
					CoreFoundation.CFRelease(_layout);
				}
			}
		}
		catch(Exception e)
		{
			Logger.Error(e, "Timer callback");
		}
	}
}
