/*
 * Sets the Windows lock screen from an image file. Prepare writes a downscaled, upright JPEG into
 * its own folder. Apply then opens that JPEG as a WinRT stream, hands it to the lock screen
 * activation factory and polls the returned action. Set, run off the calling thread by SetAsync,
 * keeps the JPEG and deletes older ones on success, deletes it on failure, and turns any exception
 * into false.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;

namespace LookAtThis.Services;

/// <summary>
/// Set the Windows lock screen through <c>Windows.System.UserProfile.LockScreen</c>.
/// </summary>
/// <remarks>
/// The activation factory is obtained by hand and the returned asynchronous action
/// is polled through <c>IAsyncInfo</c> until it completes, fails or times out.
/// </remarks>
public static class LockScreen
{
    /// <summary>
    /// Longest edge of the written JPEG; larger images are scaled down to it.
    /// </summary>
    private const int MaxEdge = 3840;
    private const string Prefix = "lockscreen-";

    /// <summary>
    /// Tidy deletes only files matching "lockscreen-*.jpg" in this folder.
    /// </summary>
    internal static string Folder { get; set; } =
        Path.Combine(ConfigService.ConfigDir, "lockscreen");

    /// <summary>Test seam: replaces the hand-over of the JPEG to Windows.</summary>
    internal static Func<string, bool>? Override { get; set; }

    [DllImport("combase.dll", EntryPoint = "WindowsCreateString", PreserveSig = false)]
    private static extern void WindowsCreateString(
        [MarshalAs(UnmanagedType.LPWStr)] string text, int length, out IntPtr hstring);

    [DllImport("combase.dll", EntryPoint = "WindowsDeleteString")]
    private static extern int WindowsDeleteString(IntPtr hstring);

    [DllImport("combase.dll", EntryPoint = "RoGetActivationFactory", PreserveSig = false)]
    private static extern void RoGetActivationFactory(
        IntPtr classId, ref Guid iid, out IntPtr factory);

    [DllImport("shcore.dll", EntryPoint = "CreateRandomAccessStreamOnFile", PreserveSig = false)]
    private static extern void CreateRandomAccessStreamOnFile(
        [MarshalAs(UnmanagedType.LPWStr)] string path, uint accessMode, ref Guid iid, out IntPtr stream);

    /// <summary>
    /// Method order must match the vtable after IUnknown, with the first three methods filling the
    /// IInspectable slots. With PreserveSig off, a failing HRESULT throws and the return value is
    /// the out parameter.
    /// </summary>
    [ComImport]
    [Guid("3EE9D3AD-B607-40AE-B426-7631D9821269")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ILockScreenStatics
    {
        void GetIids(out int count, out IntPtr iids);
        void GetRuntimeClassName(out IntPtr name);
        void GetTrustLevel(out int level);
        IntPtr get_OriginalImageFile();
        IntPtr GetImageStream();
        IntPtr SetImageFileAsync(IntPtr file);
        /// <summary>Returns the asynchronous action of the change.</summary>
        IntPtr SetImageStreamAsync(IntPtr stream);
    }

    /// <summary>
    /// Same layout rule as the interface above; only get_Status is used, polled by Wait.
    /// </summary>
    [ComImport]
    [Guid("00000036-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAsyncInfo
    {
        void GetIids(out int count, out IntPtr iids);
        void GetRuntimeClassName(out IntPtr name);
        void GetTrustLevel(out int level);
        uint get_Id();
        int get_Status();
        int get_ErrorCode();
        void Cancel();
        void Close();
    }

    public static Task<bool> SetAsync(string path) =>
        Task.Run(() => Set(path));

    private static bool Set(string path)
    {
        try
        {
            var jpeg = Prepare(path);
            var done = Override?.Invoke(jpeg) ?? Apply(jpeg);
            if (done)
                Tidy(jpeg);
            else
                // Refused by Windows: the JPEG is not kept.
                TryDelete(jpeg);
            return done;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>The image Windows displays, oriented as the eye sees it, in a JPEG.</summary>
    internal static string Prepare(string path)
    {
        // An unreadable file throws here, and Set turns that into false.
        var info = ImageProbe.Read(path);
        if (!info.IsValid)
            throw new InvalidDataException(path);

        var uri = new Uri(Path.GetFullPath(path));
        var source = new BitmapImage();
        source.BeginInit();
        source.UriSource = uri;
        // Only the longer stored edge is capped, and setting a single decode dimension keeps the
        // aspect ratio. A 6000x4000 image decodes at 3840x2560, and a 3000x5000 one at 2304x3840.
        if (info.StoredWidth >= info.StoredHeight)
        {
            if (info.StoredWidth > MaxEdge)
                source.DecodePixelWidth = MaxEdge;
        }
        else if (info.StoredHeight > MaxEdge)
        {
            source.DecodePixelHeight = MaxEdge;
        }
        source.CacheOption = BitmapCacheOption.OnLoad;
        source.EndInit();
        source.Freeze();

        // The frame is created without metadata, so the pixels themselves must be turned upright
        // before encoding.
        var oriented = ExifOrientation.Apply(source, info.Orientation);
        var encoder = new JpegBitmapEncoder { QualityLevel = 92 };
        encoder.Frames.Add(BitmapFrame.Create(oriented));

        Directory.CreateDirectory(Folder);
        // The millisecond timestamp gives each call its own file name.
        var target = Path.Combine(
            Folder,
            $"{Prefix}{DateTime.Now:yyyyMMdd-HHmmss-fff}.jpg");
        using (var stream = File.Create(target))
            encoder.Save(stream);
        return target;
    }

    private static void Tidy(string keep)
    {
        foreach (var file in Directory.EnumerateFiles(Folder, "lockscreen-*.jpg"))
            if (!string.Equals(file, keep, StringComparison.OrdinalIgnoreCase))
                TryDelete(file);
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch { }
    }

    private static bool Apply(string jpeg)
    {
        var iidStream = new Guid("905A0FE1-BC53-11DF-8C49-001E4FC686DA");
        // Access mode 0 opens the file read-only. The raw stream pointer carries a reference that
        // the finally block releases.
        CreateRandomAccessStreamOnFile(jpeg, 0, ref iidStream, out var stream);
        var action = IntPtr.Zero;
        try
        {
            var statics = Factory<ILockScreenStatics>(
                "Windows.System.UserProfile.LockScreen",
                new Guid("3EE9D3AD-B607-40AE-B426-7631D9821269"));
            // The action comes back as a raw pointer owned here and is released in finally,
            // whether or not Wait succeeds.
            action = statics.SetImageStreamAsync(stream);
            return Wait(action);
        }
        finally
        {
            if (action != IntPtr.Zero)
                Marshal.Release(action);
            Marshal.Release(stream);
        }
    }

    private static bool Wait(IntPtr action)
    {
        var status = (IAsyncInfo)Marshal.GetObjectForIUnknown(action);
        // Polls every 15 ms for at most 15 seconds. Status 0 keeps looping, and a timeout returns
        // false, so Set deletes the JPEG.
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (DateTime.UtcNow < deadline)
        {
            switch (status.get_Status())
            {
                case 1: // AsyncStatus.Completed
                    return true;
                case 2: // AsyncStatus.Canceled
                case 3: // AsyncStatus.Error
                    return false;
            }
            Thread.Sleep(15);
        }
        return false;
    }

    private static T Factory<T>(string className, Guid iid)
    {
        // The class name becomes an HSTRING for RoGetActivationFactory and is deleted in the outer
        // finally.
        WindowsCreateString(className, className.Length, out var name);
        try
        {
            RoGetActivationFactory(name, ref iid, out var factory);
            try
            {
                return (T)Marshal.GetObjectForIUnknown(factory);
            }
            finally
            {
                // The runtime-callable wrapper holds its own reference, so the raw factory pointer
                // is released right after wrapping.
                Marshal.Release(factory);
            }
        }
        finally
        {
            WindowsDeleteString(name);
        }
    }
}
