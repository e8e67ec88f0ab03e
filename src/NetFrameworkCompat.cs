/*
 * Supplies, for .NET Framework 4.8 under Mono, the newer library calls that the other files use
 * (Math.Clamp, Task.WaitAsync, Convert hex, one-shot hashes, File.Move with overwrite and so on),
 * as C# extension members with the same names, so the call sites stay as written.
 */
namespace IxreVio;

using System.IO;
using System.Net.Security;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

internal static class NetFrameworkCompat
{
    private static readonly ConditionalWeakTable<TextBox, string> Placeholders = new();

    extension(Math)
    {
        internal static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    }

    extension(nint)
    {
        internal static nint Zero => IntPtr.Zero;
    }

    extension(Control.ControlCollection controls)
    {
        internal void AddRange(params Control[] items) => controls.AddRange(items);
    }

    extension(char)
    {
        internal static bool IsAsciiDigit(char c) => c is >= '0' and <= '9';
    }

    extension(Convert)
    {
        internal static string ToHexString(byte[] data) => BitConverter.ToString(data).Replace("-", "");
        // Odd lengths and non-hex characters throw FormatException, as the newer runtime does.
        internal static byte[] FromHexString(string hex)
        {
            if (hex.Length % 2 != 0 || !hex.All(Uri.IsHexDigit)) throw new FormatException("Invalid hex string");
            var data = new byte[hex.Length / 2];
            for (int i = 0; i < data.Length; i++) data[i] = System.Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return data;
        }
    }

    extension(SHA256)
    {
        internal static byte[] HashData(byte[] data) { using var sha = SHA256.Create(); return sha.ComputeHash(data); }
    }

    extension(HMACSHA256)
    {
        internal static byte[] HashData(byte[] key, byte[] data) { using var hmac = new HMACSHA256(key); return hmac.ComputeHash(data); }
    }

    extension(Rfc2898DeriveBytes)
    {
        internal static byte[] Pbkdf2(byte[] password, byte[] salt, int iterations, HashAlgorithmName hash, int length)
        { using var derive = new Rfc2898DeriveBytes(password, salt, iterations, hash); return derive.GetBytes(length); }
    }

    extension(RandomNumberGenerator)
    {
        internal static byte[] GetBytes(int count) { var data = new byte[count]; using var rng = RandomNumberGenerator.Create(); rng.GetBytes(data); return data; }
        // Rejection sampling keeps every value in [from, to) equally likely.
        internal static int GetInt32(int from, int to)
        {
            uint range = (uint)(to - from), limit = uint.MaxValue - uint.MaxValue % range, sample;
            do sample = BitConverter.ToUInt32(RandomNumberGenerator.GetBytes(4), 0); while (sample >= limit);
            return (int)(from + sample % range);
        }
    }

    /// <summary>
    /// Mono keeps named mutexes inside one process, so a second launch is also told apart by a
    /// byte-range lock on a file in this user's IxreVio folder; null when another process holds it.
    /// </summary>
    internal static FileStream? SingleInstanceLock()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxreVio");
        Directory.CreateDirectory(folder);
        var stream = new FileStream(Path.Combine(folder, "instance.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
        try { stream.Lock(0, 1); return stream; }
        catch (IOException) { stream.Dispose(); return null; }
    }

    extension(File)
    {
        internal static Task<byte[]> ReadAllBytesAsync(string path) => Task.Run(() => File.ReadAllBytes(path));
        internal static void Move(string source, string destination, bool overwrite)
        {
            if (overwrite && File.Exists(destination)) File.Delete(destination);
            File.Move(source, destination);
        }
    }

    extension(Task task)
    {
        internal async Task WaitAsync(TimeSpan timeout, CancellationToken cancellation = default)
        {
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            var finished = await Task.WhenAny(task, Task.Delay(timeout, stop.Token));
            stop.Cancel();
            cancellation.ThrowIfCancellationRequested();
            if (finished != task) throw new TimeoutException();
            await task;
        }
    }

    extension<T>(Task<T> task)
    {
        internal async Task<T> WaitAsync(TimeSpan timeout, CancellationToken cancellation = default)
        { await ((Task)task).WaitAsync(timeout, cancellation); return await task; }
    }

    extension(Stream stream)
    {
        internal Task<int> ReadAsync(byte[] buffer) => stream.ReadAsync(buffer, 0, buffer.Length);
        internal void Write(byte[] buffer) => stream.Write(buffer, 0, buffer.Length);
    }

    extension(TextBox box)
    {
        // Shown as the Windows cue banner; where user32 cannot be reached the text is only kept.
        internal string PlaceholderText
        {
            get => Placeholders.TryGetValue(box, out var text) ? text : "";
            set
            {
                Placeholders.Remove(box); Placeholders.Add(box, value);
                box.HandleCreated += (_, _) => { try { SendMessage(box.Handle, 0x1501, 1, value); } catch { } };
            }
        }
    }

    extension(ClientWebSocketOptions options)
    {
        // Mono's runtime has the property even though the 4.8 reference assemblies do not; the
        // .NET Framework itself only offers the process-wide ServicePointManager callback.
        internal RemoteCertificateValidationCallback? RemoteCertificateValidationCallback
        {
            get => (RemoteCertificateValidationCallback?)typeof(ClientWebSocketOptions).GetProperty("RemoteCertificateValidationCallback")?.GetValue(options);
            set
            {
                var property = typeof(ClientWebSocketOptions).GetProperty("RemoteCertificateValidationCallback");
                if (property is not null) property.SetValue(options, value);
                else System.Net.ServicePointManager.ServerCertificateValidationCallback = value;
            }
        }
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SendMessage(nint window, int message, int wParam, string lParam);
}

internal static class ApplicationConfiguration
{
    internal static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
