/*
 * Nine logging levels, explicitly numbered from Fatal 0 to Loquacious 8.
 */
using System.Diagnostics;

namespace Ralroro.SyslogServer.Core
{
  public enum LogLevel
  {
    Fatal = 0,
    Critical = 1,
    Error = 2,
    Warning = 3,
    Notice = 4,
    Information = 5,
    Debug = 6,
    Verbose = 7,
    Loquacious = 8
  }
}
