using System;
using System.IO;
using System.Globalization;
using LorveDor.Installer.CrashReporting;
using LorveDor.Installer.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;

namespace LorveDor.Installer
{
    public static class Program
    {
        /// <summary>
        /// Resolved in the static initializer, before Main runs; the inputs are the command-line
        /// arguments, the DDG_LANG variable and the current UI culture tag.
        /// </summary>
        private static readonly string languageTag = LorveDor.Installer.Installer.CommandLineProvider.ResolveLanguageTag(
            System.Environment.GetCommandLineArgs(),
            System.Environment.GetEnvironmentVariable("DDG_LANG"),
            CultureInfo.CurrentUICulture.IetfLanguageTag);

        const string ClassName = nameof(Program);

        // libSkiaSharp.dll is embedded as a resource and extracted to a temp dir on startup.
        // P/Invoke won't find it there, so we register the temp dir with the OS via SetDllDirectory
        // and pre-load it with LoadLibrary so P/Invoke finds the already-loaded module.
        private const string NativeLibResource = "LorveDor.Installer.libSkiaSharp.dll";

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetDllDirectory(string? lpPathName);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        private static string? nativeLibDir;

        [STAThread]
        public static void Main()
        {
            CrashReporter.Current.Register();
            var supportedLocalesProvider = new InstallerSupportedLocalesProvider();
            var localizationManager = new LocalizationManager(supportedLocalesProvider);
            // The requested tag is narrowed to the closest supported locale before it becomes the
            // UI culture.
            var culture = localizationManager.GetBestMatchForDesiredCulture(new CultureInfo(languageTag));
            // Both the default for new threads and the current thread are set, so later threads
            // and resource lookups use the same culture.
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            CultureInfo.CurrentUICulture = culture;

            // The resolver is hooked before App.Main so embedded dependencies and satellite
            // resources can load once the application starts.
            AppDomain.CurrentDomain.AssemblyResolve += OnResolveAssembly;
            ExtractNativeLibrary();
            // Runs after extraction so nativeLibDir already names this run's folder and is
            // skipped.
            CleanUpStaleNativeLibDirs();
            try
            {
                App.Main();
            }
            finally
            {
                // The folder is removed even when the application throws.
                CleanUpNativeLibDir();
            }
        }

        /// <summary>
        /// Returns null when no embedded resource matches, letting normal resolution fail as usual.
        /// </summary>
        private static Assembly? OnResolveAssembly(object sender, ResolveEventArgs args)
        {
            var name = new AssemblyName(args.Name);
            var culture = name.CultureName;

            // Non-localized dependency (e.g. LorveDor.Installer.SomeLib.dll)
            if (string.IsNullOrEmpty(culture))
            {
                return LoadEmbeddedAssembly($"{typeof(Program).Namespace}.{name.Name}.dll");
            }

            // Localized satellite assembly (e.g. LorveDor.Installer.resources.en-US)
            return LoadEmbeddedAssembly($"{typeof(Program).Namespace}.resources.{culture}");
        }

        private static Assembly? LoadEmbeddedAssembly(string resourceName)
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
            if (stream == null)
                return null;

            var data = new byte[stream.Length];
            // A single Read call is relied on to fill the whole buffer.
            stream.Read(data, 0, data.Length);
            return Assembly.Load(data);
        }

        private static void ExtractNativeLibrary()
        {
            // A fresh GUID-named subfolder per run keeps concurrent instances from overwriting
            // each other's DLL.
            nativeLibDir = Path.Combine(Path.Combine(Path.GetTempPath(), "LorveDor.Installer"), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(nativeLibDir!);

            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(NativeLibResource);
            if (stream == null)
            {
                // With no embedded library the empty folder stays and no search path is set.
                return;
            }

            var dllPath = Path.Combine(nativeLibDir!, "libSkiaSharp.dll");
            using (var fs = File.Create(dllPath))
                stream.CopyTo(fs);

            // Added to the DLL search path so the library's own dependencies in the same folder
            // can be found.
            SetDllDirectory(nativeLibDir);

            var handle = LoadLibrary(dllPath);
            if (handle == IntPtr.Zero)
            {
                var err = Marshal.GetLastWin32Error();
                // A load failure is only logged inside the temp folder; startup continues.
                File.AppendAllText(Path.Combine(nativeLibDir!, "lottie-error.log"),
                    $"[{DateTime.Now:HH:mm:ss}] LoadLibrary({dllPath}) failed: Win32 error {err}\r\n");
            }
        }

        private static void CleanUpNativeLibDir()
        {
            try
            {
                if (nativeLibDir != null) Directory.Delete(nativeLibDir, recursive: true);
            }
            catch { /* temp folder cleanup is best-effort */ }
        }

        /// <summary>
        /// Removes leftover {temp}\LorveDor.Installer\{guid}\ directories from previous runs
        /// that were not cleaned up (e.g. process crashed or was force-killed).
        /// Skips the current run's directory. Called after ExtractNativeLibrary so the current
        /// dir is already registered and excluded.
        /// </summary>
        private static void CleanUpStaleNativeLibDirs()
        {
            try
            {
                var benchDir = Path.Combine(Path.GetTempPath(), "LorveDor.Installer");
                // Throws if the parent folder is missing; the outer catch turns that into a no-op.
                foreach (var dir in Directory.EnumerateDirectories(benchDir))
                {
                    if (dir == nativeLibDir) continue; // skip current run's live dir

                    try
                    {
                        Directory.Delete(dir, recursive: true);
                    }
                    catch { /* another running instance may still own this dir */ }
                }
            }
            catch { /* best-effort */ }
        }
    }
}
