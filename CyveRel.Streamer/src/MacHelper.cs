using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using AppKit;
using CoreFoundation;
using Foundation;

namespace CyveRel.Streamer;
#pragma warning disable CS8618

/// <summary>
/// Static helpers for querying and controlling the Mac through native frameworks and command-line
/// tools; most getters return an empty string instead of throwing.
/// </summary>
public static class MacHelper
{
	private const String IOKitLibrary = "/System/Library/Frameworks/IOKit.framework/IOKit";
	private const String SystemConfigurationLibrary = "/System/Library/Frameworks/SystemConfiguration.framework/SystemConfiguration";
	private const String SerialNumberEntry = "IOPlatformSerialNumber";
	private const String UuidEntry = "IOPlatformUUID";
	private const String Device = "IOPlatformExpertDevice";
	/// <summary>
	/// SetActivationPolicy is non-public on NSApplication, so it is looked up by reflection once
	/// and invoked with the policy enum boxed.
	/// </summary>
	private static readonly MethodInfo _setActivationPolicyMethod = typeof(NSApplication).GetMethod("SetActivationPolicy", BindingFlags.Instance | BindingFlags.NonPublic);
	/// <summary>
	/// The model lookup spawns system_profiler, so it is started at most once and every caller
	/// shares the same task.
	/// </summary>
	private static readonly AsyncLazy<String?> _modelTask = new AsyncLazy<String?>(GetModelAsync);

	[DllImport("libc", EntryPoint = "sysctlbyname")]
	private static unsafe extern Int32 sysctlbyname([MarshalAs(UnmanagedType.LPStr)] String property, SByte* output, ref Int32 oldLen, IntPtr newp, Int32 newlen);

	[DllImport(IOKitLibrary, EntryPoint = "IOServiceGetMatchingService")]
	private static extern IntPtr IOServiceGetMatchingService(IntPtr masterPort, IntPtr matching);

	[DllImport(IOKitLibrary, EntryPoint = "IOServiceGetMatchingServices")]
	private static extern Int32 IOServiceGetMatchingServices(IntPtr masterPort, IntPtr matching, out IntPtr existing);

	[DllImport(IOKitLibrary, EntryPoint = "IOServiceMatching", CharSet = CharSet.Ansi)]
	private static extern IntPtr IOServiceMatching(String name);

	[DllImport(IOKitLibrary, EntryPoint = "IORegistryEntryCreateCFProperty")]
	private static extern IntPtr IORegistryEntryCreateCFProperty(IntPtr entry, IntPtr key, IntPtr allocator, Int32 options);

	[DllImport(IOKitLibrary, EntryPoint = "IOObjectRelease")]
	private static extern Int32 IOObjectRelease(IntPtr entry);

	[DllImport(SystemConfigurationLibrary, EntryPoint = "SCDynamicStoreCopyConsoleUser")]
	private static extern IntPtr SCDynamicStoreCopyConsoleUser(IntPtr store, IntPtr uid, IntPtr gid);

	/// <summary>
	/// A console user exists only while someone is logged in at the screen; the returned string is
	/// owned by the caller and must be released.
	/// </summary>
	public static Boolean IsUserSignedIn()
	{
		var consoleUser = SCDynamicStoreCopyConsoleUser(IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
		if(consoleUser == IntPtr.Zero)
		{
			return false;
		}
		CoreFoundation.CFRelease(consoleUser);
		return true;
	}

	public static void SetAppToForeground(Boolean value)
	{
		var application = NSApplication.SharedApplication;
		if(application == null)
		{
			return;
		}

		// Regular policy gives the app a Dock icon and lets it take focus; Accessory hides it from
		// the Dock, so the policy is switched before activating or hiding.
		if(value)
		{
			_setActivationPolicyMethod.Invoke(application, new Object[] { NSApplicationActivationPolicy.Regular });
			var window = MainWindowController.Instance?.Window;
			if(window is not null && !window.IsKeyWindow)
			{
				window.MakeKeyAndOrderFront(null);
			}
			// Activation ignores other apps so the window comes forward even when another app
			// currently has focus.
			application!.ActivateIgnoringOtherApps(true);
		}
		else
		{
			_setActivationPolicyMethod.Invoke(application, new Object[] { NSApplicationActivationPolicy.Accessory });
			application?.Hide(application);
		}
	}

	/// <summary>
	/// Returns the localized name of this Mac.
	/// </summary>
	public static String GetComputerName()
	{
		try
		{
			return NSHost.Current.LocalizedName;
		}
		catch
		{
			return String.Empty;
		}
	}

	/// <summary>
	/// Returns the hardware model name reported by system_profiler, or an empty string on failure.
	/// The result is cached after the first call.
	/// </summary>
	public static Task<String?> GetComputerModelAsync()
	{
		return _modelTask.Value;
	}

	/// <summary>
	/// Returns a human-readable description combining the hardware model and CPU brand,
	/// e.g. "MacBook Pro (Apple M2)".
	/// </summary>
	public static async Task<String> GetComputerDescriptionAsync()
	{
		// The model task is fetched before reading the CPU so the cached lookup can run while
		// sysctl is queried.
		var modelTask = _modelTask.Value;
		var cpu = GetCPUModel();
		// If the model lookup fails only the CPU name is returned; an empty model yields " (cpu)".
		try { return (await modelTask.ConfigureAwait(false)) + " (" + cpu + ")"; }
		catch { return cpu; }
	}

	/// <summary>
	/// Returns the CPU brand string via sysctl (e.g. "Apple M2 Pro").
	/// </summary>
	public static unsafe String GetCPUModel()
	{
		try
		{
			const Int32 maxCpuName = 512;
			var len = maxCpuName;
			// The buffer is on the stack, so the 512-byte limit must stay small; sysctl updates
			// len to the bytes written including the trailing NUL.
			var ptr = stackalloc SByte[len];
			sysctlbyname("machdep.cpu.brand_string", ptr, ref len, IntPtr.Zero, 0);
			// len - 1 drops the NUL terminator, e.g. a 13-byte result gives a 12-character name.
			return new String(ptr, 0, len - 1);
		}
		catch
		{
			return String.Empty;
		}
	}

	/// <summary>
	/// Returns installed physical RAM via sysctl hw.memsize, e.g. "32 GB" or "512 MB".
	/// </summary>
	public static unsafe String GetTotalMemory()
	{
		try
		{
			// hw.memsize is a 64-bit integer, so eight bytes hold the whole value.
			const Int32 maxMemSizeBytes = 64 / 8;
			var ptr = stackalloc Byte[maxMemSizeBytes];
			var len = maxMemSizeBytes;
			sysctlbyname("hw.memsize", (SByte*) ptr, ref len, IntPtr.Zero, 0);
			var bytes = *(Int64*) ptr;
			// One GiB or more is shown in GB with up to two decimals, e.g. 34359738368 bytes gives
			// "32 GB"; smaller values use MB.
			if(bytes >= 1_024L * 1_024 * 1_024)
			{
				var gb = bytes / (1_024.0 * 1_024 * 1_024);
				return $"{gb:0.##} GB";
			}
			var mb = bytes / (1_024.0 * 1_024);
			return $"{mb:0.##} MB";
		}
		catch
		{
			return String.Empty;
		}
	}

	/// <summary>
	/// Builds a string such as "macOS Sonoma 14.5" from sw_vers output; the codename is left out
	/// when the version is not recognised.
	/// </summary>
	public static async Task<String> GetMacOSVersionAsync()
	{
		var startInfo = new ProcessStartInfo("sw_vers")
		{
			RedirectStandardOutput = true,
			UseShellExecute = false,
			CreateNoWindow = true
		};

		using var process = Process.Start(startInfo);
		using var cts = new CancellationTokenSource(3_000);
		// The wait is cancelled after three seconds, in which case the cancellation exception
		// propagates to the caller.
		await process.WaitForExitAsync(cts.Token).ConfigureAwait(false);

		var output = process.StandardOutput.ReadToEnd();
		String? productName = null, productVersion = null, codename = null;
		String[] lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
		foreach(var line in lines)
		{
			if(line.StartsWith("ProductName:", StringComparison.OrdinalIgnoreCase))
			{
				productName = line["ProductName:".Length..].Trim();
			}
			else if(line.StartsWith("ProductVersion:", StringComparison.OrdinalIgnoreCase))
			{
				productVersion = line["ProductVersion:".Length..].Trim();
				// Version.TryParse needs at least major.minor, so a single-number version such as
				// "15" gets no codename.
				if(Version.TryParse(productVersion, out var version))
				{
					codename = GetOSName(version);
				}
			}
		}

		if(codename is not null){ return productName + " " + codename + " " + productVersion; }
		return productName + " " + productVersion;
	}

	public static void LockComputer()
	{
		// Control+Command+Q is the system shortcut for locking the screen, sent through System
		// Events.
		Process.Start(new ProcessStartInfo("/usr/bin/osascript") { ArgumentList = { "-e", "tell application \"System Events\" to keystroke \"q\" using {command down,control down}" } }).Dispose();
	}

	public static String GetComputerID()
	{
		var infoPtr = IntPtr.Zero;
		try
		{
			// When the platform device cannot be found a random GUID is returned, so the ID
			// differs on every call in that case.
			infoPtr = IOServiceGetMatchingService(IntPtr.Zero, IOServiceMatching(Device));
			if(infoPtr == IntPtr.Zero)
			{
				return Guid.NewGuid().ToString();
			}
			// The hardware UUID is preferred; the serial number is used only when the UUID
			// property is missing.
			return GetValueForKey(UuidEntry, infoPtr) ?? GetValueForKey(SerialNumberEntry, infoPtr);
		}
		finally
		{
			if(infoPtr != IntPtr.Zero){ IOObjectRelease(infoPtr); }
		}
	}

	private static String? GetValueForKey(String key, IntPtr infoPtr)
	{
		var nsstr = (NSString) key;
		// The key is passed as a CFString handle; a zero result means the property does not exist
		// on this entry.
		var idRef = IORegistryEntryCreateCFProperty(infoPtr, nsstr.Handle, IntPtr.Zero, 0);
		if(idRef == IntPtr.Zero){ return null; }
		// The created property is owned by the caller and released once read.
		var value = CFString.FromHandle(idRef);
		CoreFoundation.CFRelease(idRef);
		return value;
	}

	private static async Task<String?> GetModelAsync()
	{
		var startInfo = new ProcessStartInfo("/usr/sbin/system_profiler", "SPHardwareDataType -json")
		{
			RedirectStandardOutput = true
		};

		var modelName = String.Empty;
		try
		{
			// Any failure, including a timeout or unexpected JSON, is swallowed and leaves the
			// model as an empty string.
			using var process = Process.Start(startInfo)!;
			using var cts = new CancellationTokenSource(3_000);
			await process.WaitForExitAsync(cts.Token).ConfigureAwait(false);
			using var doc = JsonDocument.Parse(process.StandardOutput.ReadToEnd());
			var root = doc.RootElement;
			var data = root.GetProperty("SPHardwareDataType");
			if(data.GetArrayLength() > 0)
			{
				var hw = data[0];
				// machine_name is tried first and model_name is the fallback when it is absent.
				if(hw.TryGetProperty("machine_name", out var name))
				{
					modelName = name.GetString();
				}
				else if(hw.TryGetProperty("model_name", out var model))
				{
					modelName = model.GetString();
				}
			}
		}
		catch
		{
			// ignored
		}

		return modelName;
	}

	/// <summary>
	/// Before version 11 the codename depends on the minor number of 10.x; from 11 on it depends on
	/// the major number alone.
	/// </summary>
	private static String? GetOSName(Version version)
	{
		switch(version.Major)
		{
			case 10:
				switch(version.Minor)
				{
					case 0: return "Cheetah";
					case 1: return "Puma";
					case 2: return "Jaguar";
					case 3: return "Panther";
					case 4: return "Tiger";
					case 5: return "Leopard";
					case 6: return "Snow Leopard";
					case 7: return "Lion";
					case 8: return "Mountain Lion";
					case 9: return "Mavericks";
					case 10: return "Yosemite";
					case 11: return "El Capitan";
					case 12: return "Sierra";
					case 13: return "High Sierra";
					case 14: return "Mojave";
					case 15: return "Catalina";
					default: return null;
				}
			case 11: return "Big Sur";
			case 12: return "Monterey";
			case 13: return "Ventura";
			case 14: return "Sonoma";
			case 15: return "Sequoia";
			default: return null;
		}
	}
}
