// Stand-in for OBS Studio: SetupEngine only looks for bin\64bit\obs64.exe and reads its file version.
static class Program
{
    static void Main() { }
}
