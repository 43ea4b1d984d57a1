using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using SkiaSharp;

namespace LorveDor.Installer.Controls
{
    /// <summary>
    /// A Lottie animation loaded by the skottie functions that the native libSkiaSharp exports.
    /// SkiaSharp.Skottie is not used. The build embeds no native library, so Program.cs's
    /// extraction returns early and these P/Invokes find libSkiaSharp through SkiaSharp's runtime
    /// assets. An animation that could not be loaded is simply not valid: it has an empty Size,
    /// a zero Duration and Fps, and Seek and Render do nothing.
    /// </summary>
    public class LottieAnimation : IDisposable
    {
        private const string SkiaLibrary = "libSkiaSharp";

        private object? source;
        private IntPtr handle;

        ~LottieAnimation()
        {
            Release();
        }

        /// <summary>
        /// A "pack://" URI string is read with Application.GetResourceStream, and a string that
        /// starts with '{' is taken as the JSON itself. Null, any other string, any other type and
        /// a document that skottie rejects all leave the animation not valid.
        /// </summary>
        public object? Source
        {
            get => source;
            set
            {
                source = value;
                Release();
                byte[]? json = Read(value);
                if (json != null && json.Length > 0)
                {
                    handle = MakeFromString(json);
                }
                Size = SKSize.Empty;
                Duration = TimeSpan.Zero;
                Fps = 0;
                if (handle != IntPtr.Zero)
                {
                    skottie_animation_get_size(handle, out SKSize size);
                    Size = size;
                    Duration = TimeSpan.FromSeconds(skottie_animation_get_duration(handle));
                    Fps = skottie_animation_get_fps(handle);
                }
            }
        }

        public bool IsValid => handle != IntPtr.Zero;

        /// <summary>
        /// The animation's own width and height, from the "w" and "h" of the document.
        /// </summary>
        public SKSize Size { get; private set; }

        public TimeSpan Duration { get; private set; }

        public double Fps { get; private set; }

        /// <summary>
        /// Moves to a fraction of the animation, from 0 at the start to 1 at the end; skottie
        /// multiplies it by the duration.
        /// </summary>
        public void Seek(double position)
        {
            if (handle != IntPtr.Zero)
            {
                skottie_animation_seek(handle, (float)Math.Clamp(position, 0.0, 1.0), IntPtr.Zero);
            }
        }

        /// <summary>
        /// Draws the current frame scaled into dst on the canvas.
        /// </summary>
        public void Render(SKCanvas canvas, SKRect dst)
        {
            if (handle != IntPtr.Zero && canvas != null)
            {
                skottie_animation_render(handle, canvas.Handle, ref dst);
            }
        }

        public void Dispose()
        {
            Release();
            GC.SuppressFinalize(this);
        }

        private void Release()
        {
            if (handle != IntPtr.Zero)
            {
                skottie_animation_unref(handle);
                handle = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Returns the UTF-8 bytes of the document, or null when value names none. Like a missing
        /// native library, a missing resource or a bad URI only makes the animation invalid,
        /// because the animation is background art.
        /// </summary>
        private static byte[]? Read(object? value)
        {
            if (!(value is string text))
            {
                return null;
            }
            if (text.TrimStart().StartsWith("{", StringComparison.Ordinal))
            {
                return Encoding.UTF8.GetBytes(text);
            }
            if (!text.StartsWith("pack://", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            try
            {
                return ReadResource(text);
            }
            catch (Exception ex) when (ex is IOException || ex is UriFormatException)
            {
                return null;
            }
        }

        private static byte[]? ReadResource(string uri)
        {
            using Stream? stream = System.Windows.Application.GetResourceStream(new Uri(uri))?.Stream;
            if (stream == null)
            {
                return null;
            }
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            return memory.ToArray();
        }

        private static IntPtr MakeFromString(byte[] json)
        {
            try
            {
                return skottie_animation_make_from_string(json, (nuint)json.Length);
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                return IntPtr.Zero;
            }
        }

        // skottie_animation_t* (const char* data, size_t length); null when the JSON is rejected.
        [DllImport(SkiaLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr skottie_animation_make_from_string(byte[] data, nuint length);

        // void (skottie_animation_t*, float t, sksg_invalidation_controller_t*); t is 0..1.
        [DllImport(SkiaLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void skottie_animation_seek(IntPtr animation, float t, IntPtr invalidationController);

        // void (const skottie_animation_t*, sk_canvas_t*, const sk_rect_t* dst)
        [DllImport(SkiaLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void skottie_animation_render(IntPtr animation, IntPtr canvas, ref SKRect dst);

        // void (const skottie_animation_t*, sk_size_t* size)
        [DllImport(SkiaLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void skottie_animation_get_size(IntPtr animation, out SKSize size);

        // double (const skottie_animation_t*), in seconds
        [DllImport(SkiaLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern double skottie_animation_get_duration(IntPtr animation);

        // double (const skottie_animation_t*)
        [DllImport(SkiaLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern double skottie_animation_get_fps(IntPtr animation);

        // void (skottie_animation_t*)
        [DllImport(SkiaLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void skottie_animation_unref(IntPtr animation);
    }
}
