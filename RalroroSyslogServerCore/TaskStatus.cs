namespace Ralroro.SyslogServer.Core
{
  /// <summary>
  /// Values run 0 to 4 in listed order; Idle is the value of an unset field.
  /// </summary>
  public enum TaskStatus
  {
    Idle,
    Pending,
    Running,
    Stopping,
    Ended
  }
}
