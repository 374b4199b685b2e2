/*
 * Holds the process-wide settings and engine, creating them once under a lock, and guards engine
 * start-up with an elevation check and an exclusive lock file so only one process runs the engine
 * at a time. Start takes the lock file, while Stop and Shutdown release it. Pause and
 * RestoreDesktop run without taking Sync.
 */
using System;
using System.IO;

namespace Obtetec.Core;

public static class AurkynRuntime
{
	public const string ProductVersion = "v1.4.0";

	public const string Copyright = "© 2026 Example Author";

	private static readonly object Sync = new();

	/// <summary>
	/// An exclusive handle on engine.lock, held while the engine runs; disposing it lets another
	/// process take the file.
	/// </summary>
	private static FileStream? _engineLock;

	private static bool _initialized;

	public static AurkynSettings Settings { get; private set; } = null!;

	public static AurkynEngine Engine { get; private set; } = null!;

	/// <summary>
	/// Returns false before Initialize has run, while Engine is still null.
	/// </summary>
	public static bool IsRunning => Engine?.IsRunning ?? false;

	/// <summary>
	/// ElevationDeclined: browse-only mode (elevation was declined or a read-only preview);
	/// ElevationFailed: the process is not elevated for another reason.
	/// </summary>
	public enum StartResult { Started = 0, AlreadyRunning = 1, AnotherInstance = 2, Failed = 3, ElevationDeclined = 4, ElevationFailed = 5 }

	/// <summary>
	/// Runs only once; later calls return immediately because of the _initialized flag, checked
	/// under Sync.
	/// </summary>
	public static void Initialize()
	{
		lock (Sync)
		{
			if (_initialized) return;
			Settings = AurkynSettings.Load();
			Engine = new AurkynEngine(Settings);
			_initialized = true;
		}
	}

	/// <summary>
	/// The checks run in this order: already running, then elevation, then the lock file. A refused
	/// elevation therefore never creates the lock file.
	/// </summary>
	public static StartResult Start()
	{
		lock (Sync)
		{
			Initialize();
			if (Engine.IsRunning) return StartResult.AlreadyRunning;
			// Switching display modes is a system write, so it follows RequireAdmin like the others.
			if (!Admin.RequireAdmin("启动分辨率巡航"))
			{
				AurkynSettings.Log("需要管理员权限，巡航未启动");
				return Admin.BrowseOnly ? StartResult.ElevationDeclined : StartResult.ElevationFailed;
			}
			// The file is opened with FileShare.None, so a second process fails here and gets
			// AnotherInstance.
			if (!AcquireEngineLock()) return StartResult.AnotherInstance;
			try
			{
				Engine.Start();
				if (!Engine.IsRunning) throw new InvalidOperationException("监听线程未启动");
				return StartResult.Started;
			}
			catch
			{
				// Gives up the lock file if Engine.Start throws or the engine does not report that
				// it is running.
				ReleaseEngineLock();
				return StartResult.Failed;
			}
		}
	}

	/// <summary>
	/// The lock file is released even when Engine.Stop throws.
	/// </summary>
	public static bool Stop()
	{
		lock (Sync)
		{
			Initialize();
			try
			{
				Engine.Stop();
				return true;
			}
			catch
			{
				return false;
			}
			finally
			{
				ReleaseEngineLock();
			}
		}
	}

	/// <summary>
	/// Saves to disk first; if saving fails, the in-memory Settings and the engine keep the old
	/// configuration.
	/// </summary>
	public static bool Apply(AurkynSettings cfg)
	{
		lock (Sync)
		{
			Initialize();
			if (!cfg.Save()) return false;
			Settings = cfg;
			Engine.ApplySettings(cfg);
			return true;
		}
	}

	public static bool Pause(bool paused)
	{
		Initialize();
		if (!Engine.IsRunning) return false;
		Engine.SetPaused(paused);
		return true;
	}

	public static bool RestoreDesktop()
	{
		Initialize();
		try { Engine.ForceRestore(); return true; }
		catch { return false; }
	}

	/// <summary>
	/// Uses ?. because Shutdown can run before Initialize has created the engine.
	/// </summary>
	public static void Shutdown()
	{
		lock (Sync)
		{
			try { Engine?.Stop(); } catch { }
			ReleaseEngineLock();
		}
	}

	private static bool AcquireEngineLock()
	{
		try
		{
			// Closes any handle still held from an earlier start, so the field never holds two
			// handles.
			ReleaseEngineLock();
			Directory.CreateDirectory(AurkynSettings.RootDir);
			_engineLock = new FileStream(
				Path.Combine(AurkynSettings.RootDir, "engine.lock"),
				FileMode.OpenOrCreate,
				FileAccess.ReadWrite,
				FileShare.None);
			return true;
		}
		catch
		{
			ReleaseEngineLock();
			return false;
		}
	}

	private static void ReleaseEngineLock()
	{
		try { _engineLock?.Dispose(); }
		catch { }
		_engineLock = null;
	}
}
