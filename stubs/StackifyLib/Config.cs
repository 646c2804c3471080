// Stand-in for the monitoring library's static settings (StackifyLib.Config): it only holds the
// values that Program.cs assigns before the logger is built.
namespace StackifyLib
{
    public static class Config
    {
        public static string? ApiKey { get; set; }
        public static string? AppName { get; set; }
        public static string? Environment { get; set; }
    }
}
