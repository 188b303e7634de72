/*
 * Supplies the application's name, version and folder paths, each worked out on first read and
 * then cached in a static field. The assembly-based values come from one entry assembly, which
 * SetEntryAssembly can set and which otherwise comes from Assembly.GetEntryAssembly. ProductName
 * feeds both data-folder paths, and ProductVersion reads ExecutablePath and may fall back to
 * Version. Nothing is locked, so concurrent first reads may compute a value twice.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace CyveRel.Core
{
    public static class AssemblyHelper
    {
        /// <summary>
        /// Whichever assembly is held here when a value is first read decides that value for the
        /// rest of the process.
        /// </summary>
        static Assembly _entryAssembly;
        static Type _mainType;

        static string _productName;
        static string _executablePath;
        static string _executableDirectory;
        static string _productVersion;
        static string _commonAppDataPath;
        static string _userAppDataPath;
        static Version _version;

        public static string ProductName
        {
            get
            {
                // Tries the assembly's product attribute first. When it is missing or empty, falls
                // back to the last namespace segment of the entry point's type, so Sample.Viewer
                // gives Viewer, and to the type's own name when it has no namespace.
                if (_productName == null)
                {
                    Assembly assembly = GetEntryAssembly();

                    if (assembly != null)
                    {
                        object[] attrs = assembly.GetCustomAttributes(typeof(AssemblyProductAttribute), false);

                        if (attrs.Length > 0)
                            _productName = ((AssemblyProductAttribute)attrs[0]).Product;
                    }

                    if (string.IsNullOrEmpty(_productName))
                    {
                        Type type = GetAppMainType(assembly);

                        if (type != null)
                        {
                            string ns = type.Namespace;

                            if (!string.IsNullOrEmpty(ns))
                            {
                                int i = ns.LastIndexOf('.');

                                // The i < Length - 1 check keeps a trailing dot from producing an
                                // empty name; a namespace with no dot is used whole.
                                if (i != -1 && i < ns.Length - 1)
                                    _productName = ns.Substring(i + 1);
                                else
                                    _productName = ns;
                            }
                            else
                            {
                                _productName = type.Name;
                            }
                        }
                    }
                }

                return _productName;
            }
        }

        public static string ExecutablePath => _executablePath ?? (_executablePath = GetEntryAssembly().Location);

        public static string ExecutableDirectory => _executableDirectory ?? (_executableDirectory = AppContext.BaseDirectory);

        public static string ProductVersion
        {
            get
            {
                if (_productVersion == null)
                {
                    var executablePath = ExecutablePath;

                    if (System.IO.File.Exists(executablePath))
                    {
                        string version = System.Diagnostics.FileVersionInfo.GetVersionInfo(executablePath).ProductVersion;
                        // A version with no dot falls back to the assembly version below.
                        var dot = version?.LastIndexOf('.') ?? -1;
                        _productVersion = dot >= 0 ? version.Substring(0, dot) : null;
                    }

                    if (_productVersion == null)
                        _productVersion = Version.ToString(3);
                }

                return _productVersion;
            }
        }

        public static Version Version
        {
            get
            {
                if (_version == null)
                    _version = GetEntryAssembly().GetName().Version;

                return _version;
            }
        }

        public static string CommonAppDataPath
        {
            get
            {
                if (_commonAppDataPath == null)
                {
                    // macOS uses a fixed shared folder and other platforms the common application
                    // data folder; the product folder is created on first read.
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                        _commonAppDataPath = System.IO.Path.Combine("/Users/Shared", ProductName);
                    else
                        _commonAppDataPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ProductName);

                    if (!System.IO.Directory.Exists(_commonAppDataPath))
                        System.IO.Directory.CreateDirectory(_commonAppDataPath);
                }

                return _commonAppDataPath;
            }
        }

        public static string UserAppDataPath
        {
            get
            {
                if (_userAppDataPath == null)
                {
                    // On macOS this resolves under /Users/Shared like CommonAppDataPath; elsewhere
                    // it sits under the per-user application data folder.
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                        _userAppDataPath = System.IO.Path.Combine("/Users/Shared/", ProductName);
                    else
                        _userAppDataPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ProductName);

                    if (!System.IO.Directory.Exists(_userAppDataPath))
                        System.IO.Directory.CreateDirectory(_userAppDataPath);
                }

                return _userAppDataPath;
            }
        }

        /// <summary>
        /// Affects only values not yet cached, so call it before reading any property; values
        /// already computed keep their old result.
        /// </summary>
        public static void SetEntryAssembly(Assembly entryAssembly)
        {
            _entryAssembly = entryAssembly;
        }

        static Assembly GetEntryAssembly()
        {
            return _entryAssembly ?? (_entryAssembly = Assembly.GetEntryAssembly());
        }

        /// <summary>
        /// The type is cached on first success and is then returned whatever assembly is passed in.
        /// </summary>
        static Type GetAppMainType(Assembly assembly)
        {
            if (_mainType == null && assembly != null)
                _mainType = assembly.EntryPoint.ReflectedType;

            return _mainType;
        }
    }
}
