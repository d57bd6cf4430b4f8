using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Galvanor.Models;

namespace Galvanor.Services;

/// <summary>Thrown when the keyring cannot be asked for the key.</summary>
public sealed class KeyringUnavailable : Exception;

/// <summary>
/// What Galvanor remembers between launches, written as one AES-256-GCM file whose key is kept
/// in the OS keyring.
/// </summary>
public sealed class SecureStore
{
    /// <summary>
    /// A larger file is treated as unreadable instead of being loaded.
    /// </summary>
    private const int MaxFile = 1024 * 1024;
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private readonly object sync = new();
    private readonly string file = Path.Combine(DataHome(), "galvanor-vpn", "account.dat");
    private byte[]? key;
    private SavedState state = Fresh();

    public SavedState State
    {
        get { lock (sync) return state; }
    }

    /// <summary>True while a file is there that this store cannot decrypt. The state then reads
    /// as empty and Change refuses to overwrite the file until Reset.</summary>
    public bool CannotRead { get; private set; }

    public SecureStore()
    {
        try
        {
            // The key is looked up even when no file exists, so Change reuses a key already in the
            // keyring instead of replacing it.
            var present = File.Exists(file);
            key = Keyring.Lookup();
            if (!present)
                // Nothing saved yet; the key is created by the first Change.
                return;
            if (key is null)
            {
                // The file is here but the key is not: it cannot be read.
                CannotRead = true;
                return;
            }
            var blob = File.ReadAllBytes(file);
            // 28 bytes is the smallest valid file: nonce and tag with an empty ciphertext.
            if (blob.Length > MaxFile || blob.Length < NonceSize + TagSize)
                throw new InvalidDataException();
            // The layout is nonce (12) | tag (16) | ciphertext, so a 128-byte file holds 100 bytes
            // of JSON.
            var plain = new byte[blob.Length - NonceSize - TagSize];
            try
            {
                using var aes = new AesGcm(key, TagSize);
                // A wrong key or an altered file fails the tag check here, which reaches the outer
                // catch and sets CannotRead.
                aes.Decrypt(blob.AsSpan(0, NonceSize), blob.AsSpan(NonceSize + TagSize),
                    blob.AsSpan(NonceSize, TagSize), plain);
                var read = JsonSerializer.Deserialize<SavedState>(plain, Wire.Json) ?? throw new InvalidDataException();
                // Fresh always sets a Guid, so a state without one is rejected and the state stays
                // empty.
                if (!Guid.TryParse(read.InstallationId, out _)) // a file we did not write
                    throw new InvalidDataException();
                state = read;
            }
            finally
            {
                // The plaintext holds the sign-in and is wiped whether or not parsing succeeded.
                CryptographicOperations.ZeroMemory(plain);
            }
        }
        catch (KeyringUnavailable)
        {
            // An unreachable keyring only makes an existing file unreadable. Without a file the
            // store starts fresh.
            CannotRead = File.Exists(file);
        }
        // A file this store cannot read is reported through CannotRead, never as a startup failure.
        catch
        {
            CannotRead = true;
        }
    }

    /// <summary>Apply a change to the state and persist it. Changes are serialized: each reads
    /// the state the previous one left behind.</summary>
    public void Change(Func<SavedState, SavedState> change)
    {
        lock (sync)
        {
            if (CannotRead)
                // Never silently replace a file that could not be read.
                throw new ServiceException("storage");
            // change runs while the lock is held, so other threads calling Change or State wait
            // for it.
            var next = change(state);
            try
            {
                // The key is created on the first write and kept for later ones.
                key ??= Keyring.Create();
            }
            catch (KeyringUnavailable)
            {
                // Without a keyring the state is kept for this session only.
                state = next;
                // The file on disk is left untouched.
                return;
            }
            var data = JsonSerializer.SerializeToUtf8Bytes(next, Wire.Json);
            // This uses the same layout as the read path: data plus 28 bytes.
            var blob = new byte[data.Length + NonceSize + TagSize];
            string temporary;
            try
            {
                // GCM must never see a nonce twice under one key, so every write draws a new
                // random one.
                RandomNumberGenerator.Fill(blob.AsSpan(0, NonceSize));
                using var aes = new AesGcm(key, TagSize);
                aes.Encrypt(blob.AsSpan(0, NonceSize), data, blob.AsSpan(NonceSize + TagSize),
                    blob.AsSpan(NonceSize, TagSize));
            }
            finally
            {
                CryptographicOperations.ZeroMemory(data);
            }
            // The temporary sits beside the target, so the Move below is a rename within one
            // directory and readers see either the old file or the new one.
            temporary = file + "." + Guid.NewGuid().ToString("N");
            try
            {
                // The owner-only mode applies only if the directory is created here.
                Directory.CreateDirectory(Path.GetDirectoryName(file)!,
                    UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
                // CreateNew refuses an existing name, and the file is created readable by the
                // owner only.
                using (var stream = new FileStream(temporary, new FileStreamOptions
                {
                    Mode = FileMode.CreateNew,
                    Access = FileAccess.Write,
                    Share = FileShare.None,
                    Options = FileOptions.WriteThrough,
                    UnixCreateMode = UnixFileMode.UserWrite | UnixFileMode.UserRead
                }))
                {
                    stream.Write(blob);
                    // The data reaches the disk before the rename, so a crash cannot leave a
                    // partly written account.dat.
                    stream.Flush(flushToDisk: true);
                }
                File.Move(temporary, file, overwrite: true);
                // State changes only after the file is replaced. On failure, memory keeps the
                // previous state.
                state = next;
            }
            catch
            {
                throw new ServiceException("storage");
            }
            finally
            {
                // After a successful Move the temporary is gone; this removes what a failed write
                // left behind.
                if (File.Exists(temporary))
                    File.Delete(temporary);
            }
        }
    }

    /// <summary>Forget the saved state and sign out.</summary>
    public void Reset()
    {
        lock (sync)
        {
            // The key stays in the keyring, and the next Change reuses it.
            File.Delete(file);
            state = Fresh();
            // This clears the refusal, so Change may write again.
            CannotRead = false;
        }
    }

    private static SavedState Fresh() =>
        new() { InstallationId = InstallationId.From(DeviceInfo.MachineId, DeviceInfo.UserId) };

    private static string DataHome()
    {
        var value = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // A relative XDG_DATA_HOME is ignored, as the XDG base directory rules require.
        return string.IsNullOrEmpty(value) || !Path.IsPathRooted(value)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share")
            : value;
    }
}

/// <summary>
/// The key in the freedesktop Secret Service, reached through libsecret.
/// </summary>
internal static class Keyring
{
    private const string Secret = "libsecret-1.so.0";
    private const string GLib = "libglib-2.0.so.0";
    private const string Label = "Galvanor VPN saved sign-in";

    [DllImport(Secret)]
    private static extern nint secret_password_lookupv_sync(nint schema, nint attributes, nint cancellable, out nint error);

    [DllImport(Secret)]
    private static extern int secret_password_storev_sync(nint schema, nint attributes,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string collection,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string label,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string password,
        nint cancellable, out nint error);

    [DllImport(Secret)]
    private static extern void secret_password_free(nint password);

    [DllImport(GLib)]
    private static extern nint g_hash_table_new(nint hash, nint equal);

    [DllImport(GLib)]
    private static extern int g_hash_table_insert(nint table, nint key, nint value);

    [DllImport(GLib)]
    private static extern void g_hash_table_unref(nint table);

    [DllImport(GLib)]
    private static extern void g_error_free(nint error);

    /// <summary>The key, or null if the keyring has none (yet). Throws KeyringUnavailable when
    /// it cannot be asked at all.</summary>
    public static byte[]? Lookup() => Use(static (schema, attributes) =>
    {
        var value = secret_password_lookupv_sync(schema, attributes, nint.Zero, out var error);
        if (error != nint.Zero)
        {
            g_error_free(error);
            throw new KeyringUnavailable();
        }
        if (value == nint.Zero)
            return null;
        try
        {
            var encoded = Marshal.PtrToStringUTF8(value);
            // Only a value that decodes to exactly 32 bytes (AES-256) counts. Anything else reads
            // as no key.
            return Convert.FromBase64String(encoded ?? "") is { Length: 32 } key ? key : null;
        }
        catch (FormatException)
        {
            return null;
        }
        finally
        {
            secret_password_free(value);
        }
    });

    /// <summary>Generate a key, store it in the keyring and return it.</summary>
    public static byte[] Create() => Use(static (schema, attributes) =>
    {
        // The key is stored as base64 text, because libsecret keeps passwords as strings.
        var generated = RandomNumberGenerator.GetBytes(32);
        // A null collection stores into the default collection.
        var stored = secret_password_storev_sync(schema, attributes, null, Label,
            Convert.ToBase64String(generated), nint.Zero, out var error);
        if (error != nint.Zero)
        {
            g_error_free(error);
            throw new KeyringUnavailable();
        }
        // A false result without an error is also treated as an unavailable keyring.
        if (stored == 0)
            throw new KeyringUnavailable();
        return generated;
    });

    private static byte[] Use(Func<nint, nint, byte[]> action)
    {
        var schema = nint.Zero;
        var name = nint.Zero;
        var purpose = nint.Zero;
        var key = nint.Zero;
        var attributes = nint.Zero;
        var glib = nint.Zero;
        try
        {
            // GLib is loaded only to resolve the g_str_hash and g_str_equal function pointers.
            glib = NativeLibrary.Load(GLib);
            // Size of SecretSchema on a 64-bit build.
            schema = Marshal.AllocHGlobal(592);
            for (var i = 0; i < 592; i++)
                Marshal.WriteByte(schema, i, 0);
            name = Marshal.StringToCoTaskMemUTF8("net.galvanor.vpn");
            purpose = Marshal.StringToCoTaskMemUTF8("purpose");
            key = Marshal.StringToCoTaskMemUTF8("saved-state-key");
            // The layout is name at offset 0, flags at 8, first attribute name at 16.
            Marshal.WriteIntPtr(schema, 0, name);        // gchar *name
            // The first attribute's type stays 0 (string) from the zero fill.
            Marshal.WriteIntPtr(schema, 16, purpose);    // .name

            // The attributes table: purpose = saved-state-key.
            attributes = g_hash_table_new(
                NativeLibrary.GetExport(glib, "g_str_hash"), NativeLibrary.GetExport(glib, "g_str_equal"));
            // The table was created without destroy functions, so it does not own these strings.
            // They are freed in finally, after the unref.
            g_hash_table_insert(attributes, purpose, key);
            return action(schema, attributes);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            // A missing or mismatched library is handled the same way as an unreachable keyring.
            throw new KeyringUnavailable();
        }
        finally
        {
            if (attributes != nint.Zero)
                g_hash_table_unref(attributes);
            // These frees accept zero, so a failure partway through allocation is covered.
            Marshal.FreeHGlobal(schema);
            Marshal.FreeCoTaskMem(name);
            Marshal.FreeCoTaskMem(purpose);
            Marshal.FreeCoTaskMem(key);
            // The table is gone, so GLib's load is released with it.
            if (glib != nint.Zero)
                NativeLibrary.Free(glib);
        }
    }
}
