// Stand-in for the host's COM release calls: there is no COM on this platform, so releasing an
// object does nothing. Compiled into the src project (see DDDAnalystSampleTools.csproj); it wins
// over the framework's Marshal there, which throws for objects that are not COM objects.
namespace System.Runtime.InteropServices
{
    public static class Marshal
    {
        public static int ReleaseComObject(object o) { return 0; }

        public static int FinalReleaseComObject(object o) { return 0; }
    }
}
