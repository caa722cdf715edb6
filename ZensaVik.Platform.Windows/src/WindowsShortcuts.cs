/*
 * Writes Windows shortcut (.lnk) files byte for byte in the Shell Link format, so they are made the
 * same way wherever this runs: a header, the target as a local path (ANSI and Unicode), the
 * description, working folder and arguments, and a property store carrying the AppUserModelID that
 * ties the Start menu entry to the app's notifications.
 */
using System.Text;
using ZensaVik.Core;

namespace ZensaVik.Platform.Windows;

/// <summary>The Start menu and Desktop shortcuts.</summary>
public sealed class WindowsShortcuts : IShortcuts
{
    static readonly Guid ShellLink = new("00021401-0000-0000-C000-000000000046");
    /// <summary>The property set of System.AppUserModel.ID, which is property 5 in it.</summary>
    static readonly Guid AppUserModel = new("9F4C2855-9F79-4B39-A8D0-E1D42DE1D5F3");

    public void Create(Shortcut shortcut)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(shortcut.Path)!);
        using var w = new BinaryWriter(File.Create(shortcut.Path));
        // Header: size, class id, flags (link info, name, working folder, arguments, Unicode),
        // attributes, three file times, file size, icon index, show normal, hot key and reserved.
        w.Write(0x4C);
        w.Write(ShellLink.ToByteArray());
        w.Write(0x02 | 0x04 | 0x10 | 0x20 | 0x80);
        w.Write(0);
        w.Write(new byte[24]);
        w.Write(0);
        w.Write(0);
        w.Write(1);
        w.Write(new byte[12]);

        // Link info: the target on a fixed drive, its path in ANSI and in Unicode, each followed by
        // an empty suffix. Offsets count from the start of this block.
        var ansi = Encoding.ASCII.GetBytes(shortcut.Target + "\0");
        var unicode = Encoding.Unicode.GetBytes(shortcut.Target + "\0");
        const int header = 0x24, volume = 0x11;
        int path = header + volume, suffix = path + ansi.Length, pathUnicode = suffix + 1, suffixUnicode = pathUnicode + unicode.Length;
        foreach (var n in new[] { suffixUnicode + 2, header, 1, header, path, 0, suffix, pathUnicode, suffixUnicode }) w.Write(n);
        foreach (var n in new[] { volume, 3, 0, 0x10 }) w.Write(n);
        w.Write((byte)0);
        w.Write(ansi);
        w.Write((byte)0);
        w.Write(unicode);
        w.Write((short)0);

        // Strings, each as its length in characters and then UTF-16 without a terminator.
        foreach (var text in new[] { shortcut.Description, shortcut.WorkingFolder, shortcut.Arguments })
        {
            w.Write((ushort)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }

        // Property store block holding one storage with one value: the id as a VT_LPWSTR string,
        // counted with its terminator and padded to four bytes.
        var id = Encoding.Unicode.GetBytes(shortcut.AppUserModelId + "\0");
        var padded = (id.Length + 3) & ~3;
        var valueSize = 17 + padded;
        var storageSize = 24 + valueSize + 4;
        w.Write(8 + storageSize + 4);
        w.Write(unchecked((int)0xA0000009));
        w.Write(storageSize);
        w.Write(0x53505331);
        w.Write(AppUserModel.ToByteArray());
        w.Write(valueSize);
        w.Write(5);
        w.Write((byte)0);
        w.Write((short)0x1F);
        w.Write((short)0);
        w.Write(shortcut.AppUserModelId.Length + 1);
        w.Write(id);
        w.Write(new byte[padded - id.Length]);
        w.Write(0);
        w.Write(0);
        // The terminal block.
        w.Write(0);
    }

    public bool Exists(string path) => File.Exists(path);

    public void Delete(string path)
    {
        if (File.Exists(path)) File.Delete(path);
    }
}
