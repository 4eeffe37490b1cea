/*
 * Stand-in for Windows Script Host's WScript.Shell COM object, which Mono cannot create: just the
 * CreateShortcut / TargetPath / WorkingDirectory / Save that Register calls. Save writes a shell
 * link (.lnk) file that points at TargetPath, with LinkInfo holding the local path and the working
 * directory as string data.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace QuavoTia.Setup;

[ProgId("WScript.Shell")]
internal sealed class WScriptShell
{
    public WshShortcut CreateShortcut(string path) => new(path);
}

internal sealed class WshShortcut(string path)
{
    public string TargetPath { get; set; } = "";
    public string WorkingDirectory { get; set; } = "";

    public void Save()
    {
        using var writer = new BinaryWriter(File.Create(path));
        // ShellLinkHeader: size, LinkCLSID, flags HasLinkInfo | HasWorkingDir | IsUnicode, then
        // attributes, three times, file size, icon index, show command, hot key and reserved fields.
        writer.Write(0x4C);
        writer.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
        writer.Write(0x02 | 0x10 | 0x80);
        writer.Write(new byte[4 + 24 + 4 + 4]);
        writer.Write(1);
        writer.Write(new byte[2 + 2 + 8]);
        // LinkInfo with a VolumeID (fixed drive, empty label) and the target as LocalBasePath.
        var basePath = Encoding.Default.GetBytes(TargetPath + "\0");
        const int header = 0x1C, volume = 0x11;
        writer.Write(header + volume + basePath.Length + 1);
        writer.Write(header);
        writer.Write(1);
        writer.Write(header);
        writer.Write(header + volume);
        writer.Write(0);
        writer.Write(header + volume + basePath.Length);
        writer.Write(volume);
        writer.Write(3);
        writer.Write(0);
        writer.Write(0x10);
        writer.Write((byte)0);
        writer.Write(basePath);
        writer.Write((byte)0);
        // WORKING_DIR string data: a character count, then UTF-16 text; a terminal block ends it.
        writer.Write((ushort)WorkingDirectory.Length);
        writer.Write(Encoding.Unicode.GetBytes(WorkingDirectory));
        writer.Write(0);
    }
}
