/*
 * Exits at once if another instance is already running. Otherwise it names the UI thread, sets up
 * logging and crash handlers, initializes the streamer and hands control to the AppKit run loop.
 * Any exception reaching a handler is logged as fatal and the process is killed.
 */
using System;
using System.Reflection;
using System.Threading;
using AppKit;
using Foundation;
using NLog;
using ObjCRuntime;
using CyveRel.Core;

namespace CyveRel.Streamer;

public class Program
{
    private static readonly NLog.Logger Logger = LogManager.GetLogger("AppDelegate");

    private static void Main(string[] args)
    {
        if (!CurrentProcess.IsAlreadyRunning())
        {
            Thread.CurrentThread.Name = "UI Thread";
            AssemblyHelper.SetEntryAssembly(Assembly.GetExecutingAssembly());
            NLogManager.Initialize("StreamerLog.txt");
            // Handlers are attached before StreamerManager.Initialize so failures during startup
            // are logged too.
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            Runtime.MarshalManagedException += OnMarshalManagedException;
            Runtime.MarshalObjectiveCException += OnMarshalObjectiveCException;
            StreamerManager.Initialize();
            NSApplication.Init();
            // Runs the Cocoa event loop until the app terminates.
            NSApplication.Main(args);
        }
    }

    private static void HandleException(Exception exception)
    {
        try
        {
            Logger.Fatal(exception);
        }
        finally
        {
            // In finally, so the process is killed even if logging throws.
            CurrentProcess.Kill();
        }
    }

    private static void OnUnhandledException(object? sender, UnhandledExceptionEventArgs e)
    {
        HandleException((Exception)e.ExceptionObject);
    }

    private static void OnMarshalManagedException(object? sender, MarshalManagedExceptionEventArgs e)
    {
        // The unwind mode is set before the process is killed by HandleException.
        e.ExceptionMode = MarshalManagedExceptionMode.UnwindNativeCode;
        HandleException(e.Exception);
    }

    private static void OnMarshalObjectiveCException(object? sender, MarshalObjectiveCExceptionEventArgs e)
    {
        e.ExceptionMode = MarshalObjectiveCExceptionMode.UnwindManagedCode;
        HandleException(new Exception(e.Exception.Description));
    }
}
