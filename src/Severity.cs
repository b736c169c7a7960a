/*
 * Finding severity levels, numbered from High as zero to Info as three.
 */
namespace ElneRen.ConfigAudit {
    internal enum Severity {
        High = 0,
        Medium = 1,
        Low = 2,
        Info = 3,
    }
}
