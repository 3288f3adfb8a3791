/*
 * Enumerates two archive format choices: ZIP and GZ.
 */
namespace Ralroro.SyslogServer.Core
{
  public enum ArchiveFormat
  {
    ZIP,
    GZ
  }
}
