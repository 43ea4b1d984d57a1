using System.Collections.Concurrent;
using System.Diagnostics;
using LorveDor.Installer.Installer;
using LorveDor.Installer.Installer.Browsers;
using LorveDor.Installer.Installer.Elevation;
using LorveDor.Installer.Installer.Windows;
using LorveDor.Installer.Launch;
using LorveDor.Installer.Pixels;
using Microsoft.Win32;
using Windows.Management.Deployment;

namespace LorveDor.Installer.Tests.Support;

/// <summary>
/// Failure puts the HRESULT on ExtendedErrorCode, where the installer reads error codes.
/// </summary>
public sealed record FakeDeploymentResult(bool IsRegistered, string ErrorText = "", Exception? ExtendedErrorCode = null) : IDeploymentResult
{
    public static FakeDeploymentResult Failure(int hresult) => new(false, "failed", new Exception("failed") { HResult = hresult });
}

public sealed record FakePackage(string Name, Version Version) : IPackage
{
    public string FullName => $"{Name}_{Version}";
    public global::Windows.System.ProcessorArchitecture Architecture => global::Windows.System.ProcessorArchitecture.X64;
}

/// <summary>
/// Stands in for the Windows PackageManager: answers from queued results, records every call.
/// </summary>
public sealed class FakePackageManager : IPackageManager
{
    /// <summary>
    /// Each install call takes one queued result. When the queue is empty, the call succeeds.
    /// </summary>
    public ConcurrentQueue<IDeploymentResult> AppInstallerResults { get; } = new();
    public List<IPackage> InstalledPackages { get; } = new();
    public List<Uri> AppInstallerFileCalls { get; } = new();
    public List<Uri> PackageCalls { get; } = new();
    public List<string> AppInstallerUris { get; } = new();
    /// <summary>When set, InstallAppInstallerFile waits for cancellation instead of answering.</summary>
    public bool HangUntilCancelled { get; set; }
    /// <summary>
    /// Lets a test wait until an install has begun before cancelling it. It uses TrySetResult
    /// because later calls find it already set.
    /// </summary>
    public TaskCompletionSource Started { get; } = new();

    public async Task<IDeploymentResult> InstallAppInstallerFile(Uri appInstallerFileUri, IProgress<DeploymentProgress>? progress, CancellationToken cancellationToken)
    {
        AppInstallerFileCalls.Add(appInstallerFileUri);
        Started.TrySetResult();
        if (HangUntilCancelled)
        {
            // Completes only by throwing TaskCanceledException when the token is cancelled.
            await Task.Delay(Timeout.Infinite, cancellationToken);
        }

        return AppInstallerResults.TryDequeue(out var result) ? result : new FakeDeploymentResult(true);
    }

    public Task<IDeploymentResult> InstallPackage(Uri packageUri, IProgress<DeploymentProgress>? progress, CancellationToken cancellationToken)
    {
        PackageCalls.Add(packageUri);
        // Succeeds only if a file exists at the URI's local path, so tests decide the outcome by
        // writing the file.
        return Task.FromResult<IDeploymentResult>(new FakeDeploymentResult(System.IO.File.Exists(packageUri.LocalPath)));
    }

    /// <summary>
    /// Both overloads ignore user, family and type and return every package.
    /// </summary>
    public IEnumerable<IPackage> FindPackagesForUserWithPackageTypes(string userSecurityId, PackageTypes packageTypes) => InstalledPackages;

    public IEnumerable<IPackage> FindPackagesForUserWithPackageTypes(string userSecurityId, string packageFamilyName, PackageTypes packageTypes) => InstalledPackages;

    public void SetAppInstallerUri(string packageFamilyName, Uri appInstallerUri) => AppInstallerUris.Add($"{packageFamilyName} {appInstallerUri}");
}

public sealed class RecordingPixelService : IPixelService
{
    /// <summary>
    /// A concurrent queue, since pixels may be sent from several tasks at once.
    /// </summary>
    public ConcurrentQueue<Pixel> Pixels { get; } = new();

    public IEnumerable<string> Names => Pixels.Select(p => p.Name);

    public Task SendPixelAsync(Pixel pixel)
    {
        Pixels.Enqueue(pixel);
        return Task.CompletedTask;
    }
}

public sealed class FakeStartProcess : IStartProcess
{
    public bool BrowserRunning { get; set; }
    /// <summary>
    /// Both default to true, so a plain launch succeeds with no setup.
    /// </summary>
    public bool WindowAppears { get; set; } = true;
    public bool ProcessStarts { get; set; } = true;
    public List<ProcessStartInfo> Started { get; } = new();
    public List<string> BroughtToFront { get; } = new();

    public bool BringWindowToFront(string packageNamePattern)
    {
        BroughtToFront.Add(packageNamePattern);
        return true;
    }

    public bool IsBrowserAlreadyRunning(string packageNamePattern) => BrowserRunning;

    public bool WaitForBrowserWindow(string packageNamePattern, int timeoutMs) => WindowAppears;

    public Process? Start(ProcessStartInfo processStartInfo)
    {
        Started.Add(processStartInfo);
        // Hands back the test's own process as a non-null handle; nothing is actually started.
        return ProcessStarts ? Process.GetCurrentProcess() : null;
    }

    /// <summary>
    /// Routed through the other overload so Started records both forms.
    /// </summary>
    public Process? Start(string fileName) => Start(new ProcessStartInfo(fileName));
}

public sealed class FakeEnvironmentProvider : IEnvironmentProvider
{
    public string[] Arguments { get; set; } = ["installer.exe"];

    public string[] GetCommandLineArgs() => Arguments;

    /// <summary>
    /// For example, LocalApplicationData gives "/users/test/LocalApplicationData".
    /// </summary>
    public string GetFolderPath(Environment.SpecialFolder folder) => Path.Combine("/users/test", folder.ToString());
}

public sealed class FakeSplashView : ISplashView
{
    public List<string> Calls { get; } = new();
    public void Show() => Calls.Add(nameof(Show));
    public void ShowError() => Calls.Add(nameof(ShowError));
    public void Close() => Calls.Add(nameof(Close));
}

public sealed class FakeSplashViewFactory : ISplashViewFactory
{
    public List<FakeSplashView> Created { get; } = new();

    public ISplashView Create(bool postInstall = false)
    {
        var view = new FakeSplashView();
        Created.Add(view);
        return view;
    }
}

public sealed class FakeOperatingSystemProvider : IOperatingSystemProvider
{
    public Version Version { get; set; } = new(10, 0, 19041, 0);
    /// <summary>
    /// A function, so a test can make the architecture read throw or change between reads.
    /// </summary>
    public Func<System.Runtime.InteropServices.Architecture> ReadArchitecture { get; set; } = () => System.Runtime.InteropServices.Architecture.X64;
    public System.Runtime.InteropServices.Architecture Architecture => ReadArchitecture();
}

public sealed class FakeFile : IFile
{
    public HashSet<string> Existing { get; } = new();
    /// <summary>
    /// long.MaxValue makes every free-space check pass unless a test lowers it.
    /// </summary>
    public long FreeSpace { get; set; } = long.MaxValue;
    /// <summary>
    /// Paths not listed fall back to the real disk, where the tests write real files.
    /// </summary>
    public bool Exists(string path) => Existing.Contains(path) || System.IO.File.Exists(path);
    public void Delete(string path) => System.IO.File.Delete(path);
    public long GetAvailableFreeSpace(string path) => FreeSpace;
}

public sealed class FakeDirectory : IDirectory
{
    public HashSet<string> Existing { get; } = new();
    public bool Exists(string path) => Existing.Contains(path);
    /// <summary>
    /// Only direct children match, and the parent string must be equal exactly, with the same
    /// separators and case.
    /// </summary>
    public string[] GetDirectories(string path) => Existing.Where(d => Path.GetDirectoryName(d) == path).ToArray();
}

/// <summary>
/// A registry held in memory: each key is "HIVE\path" with its values.
/// </summary>
public sealed class FakeRegistry : IRegistry
{
    /// <summary>
    /// Key paths ignore case, as Windows registry paths do.
    /// </summary>
    public Dictionary<string, Dictionary<string, object>> Keys { get; } = new(StringComparer.OrdinalIgnoreCase);

    public void Set(RegistryHive hive, string path, string name, object value)
    {
        // For example, LocalMachine with "Software\X" is stored under "LocalMachine\Software\X".
        var key = $"{hive}\\{path}";
        if (!Keys.TryGetValue(key, out var values))
        {
            Keys[key] = values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }

        values[name] = value;
    }

    /// <summary>
    /// Every hive opens, whatever the view, so this never returns null.
    /// </summary>
    public IRegistryKey? TryOpenBaseKey(RegistryHive hive, RegistryView view) => new Key(this, hive.ToString());

    /// <summary>
    /// Only the 64-bit view, so code that loops over views reads each key once.
    /// </summary>
    public RegistryView[] EnumerateRegistryViews() => [RegistryView.Registry64];

    private sealed class Key(FakeRegistry registry, string path) : IRegistryKey
    {
        public IRegistryKey? OpenSubKey(string name)
        {
            var subPath = $"{path}\\{name}";
            // A subkey exists if it is stored or has a stored key below it. The trailing "\" stops
            // "Soft" from matching "Software".
            return registry.Keys.Keys.Any(k => k.Equals(subPath, StringComparison.OrdinalIgnoreCase) || k.StartsWith(subPath + "\\", StringComparison.OrdinalIgnoreCase))
                ? new Key(registry, subPath)
                : null;
        }

        public string[] GetSubKeyNames() => registry.Keys.Keys
            .Where(k => k.StartsWith(path + "\\", StringComparison.OrdinalIgnoreCase))
            .Select(k => k[(path.Length + 1)..].Split('\\')[0])
            .Distinct()
            .ToArray();

        /// <summary>
        /// Values exist only on stored keys; a key that exists only because of its children returns
        /// null.
        /// </summary>
        public object? GetValue(string name) => registry.Keys.TryGetValue(path, out var values) && values.TryGetValue(name, out var value) ? value : null;

        public void Dispose()
        {
        }
    }
}

/// <summary>
/// Records registry writes; writes to a denied scope throw as Windows does for a non-admin.
/// </summary>
public sealed class FakeRegistryWriter : IRegistryWriter
{
    public HashSet<RegistryScope> DeniedScopes { get; } = new();
    public List<string> Writes { get; } = new();

    public IRegistryKey? CreateSubKey(RegistryScope scope, string subKeyPath)
        => DeniedScopes.Contains(scope) ? throw new UnauthorizedAccessException() : new WrittenKey($"{scope.ToRootKeyName()}\\{subKeyPath}");

    /// <summary>
    /// Accepts only keys from CreateSubKey here; any other key fails the cast. Writes record
    /// "root\path name=value", and the value kind is not kept.
    /// </summary>
    public void SetValue(IRegistryKey key, string name, object value, RegistryValueKind kind) => Writes.Add($"{((WrittenKey)key).Path} {name}={value}");

    private sealed record WrittenKey(string Path) : IRegistryKey
    {
        public IRegistryKey? OpenSubKey(string name) => null;
        public string[] GetSubKeyNames() => [];
        public object? GetValue(string name) => null;
        public void Dispose()
        {
        }
    }
}

public sealed class FakeElevatedProcessExecutor : IElevatedProcessExecutor
{
    public int? ExitCode { get; set; } = 0;
    public List<string> Calls { get; } = new();

    public int? ExecuteElevated(string fileName, string arguments, int timeoutMilliseconds)
    {
        Calls.Add($"{fileName} {arguments}");
        return ExitCode;
    }
}
