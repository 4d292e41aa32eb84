/*
 * Deserializes DwLoad.json beside the executable into any type asked for; Licensing parses it once
 * and keeps the result.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CydeRex.Shared.Biz
{
  [JsonConverter(typeof(JsonStringEnumConverter<StoreType>))]
  public enum StoreType
  {
    Store,
    Hq,
    ChainStore
  }

  public class LicenseInfo
  {
    public StoreType StoreType { get; set; }
  }

  /// <summary>
  /// Settings from DwLoad.json beside the executable.
  /// </summary>
  public static class Settings
  {
    private static readonly Lazy<LicenseInfo> licensing = new Lazy<LicenseInfo>(Read<LicenseInfo>);

    /// <summary>
    /// The install type, read once.
    /// </summary>
    public static LicenseInfo Licensing
    {
      get { return licensing.Value; }
    }

    public static T Read<T>()
    {
      // Every call reads the file again; a missing file or bad JSON throws here, and Lazy keeps
      // rethrowing such a failure for Licensing.
      return JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "DwLoad.json")));
    }
  }
}
