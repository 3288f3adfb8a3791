using System;

namespace Ralroro.SyslogServer.Core
{
  /// <summary>
  /// This interface supports the conversion of Settings and Attributes to a JSONObject form
  /// </summary>
  public interface IJsonObjectConvertible
  {
    JsonObject ToJsonObject();
  }

  /// <summary>
  /// This interface supports the conversion of Settings and Attributes to a Json string
  /// </summary>
  public interface IJsonSerializable
  {
    string ToJson();
  }

  /// <summary>
  /// Member order fixes the underlying values, Unknown being 0, so reordering changes any stored or
  /// compared number.
  /// </summary>
  [Serializable]
  public enum JsonType
  {
    Unknown,
    Undefined,
    String,
    Number,
    Boolean,
    Array,
    Null,
    Object,
    Raw
  }
}
