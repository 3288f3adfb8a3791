namespace Ralroro.SyslogServer.Core
{
  /// <summary>
  /// The facility codes of RFC 5424, 0 to 23 in listed order; inserting or reordering shifts the
  /// values.
  /// </summary>
  public enum Facility
  {
    KernelMessages,
    UserLevelMessages,
    MailSystem,
    SystemDaemons,
    SecurityOrAuthorizationMessages,
    InternalSyslogdMessages,
    LinePrinterSubsystem,
    NetworkNewsSubsystem,
    UUCPSubsystem,
    ClockDaemon,
    SecurityOrAuthorizationMessages2,
    FTPDaemon,
    NTPSubsystem,
    LogAudit,
    LogAlert,
    ClockDaemon2,
    LocalUse0,
    LocalUse1,
    LocalUse2,
    LocalUse3,
    LocalUse4,
    LocalUse5,
    LocalUse6,
    LocalUse7,
  }
}
