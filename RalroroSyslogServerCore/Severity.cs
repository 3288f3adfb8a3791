/*
 * Syslog severities, implicitly numbered from Emergency 0 to Debug 7.
 */
namespace Ralroro.SyslogServer.Core
{
  public enum Severity
  {
    Emergency,
    Alert,
    Critical,
    Error,
    Warning,
    Notice,
    Informational,
    Debug,
  }
}
