using CydeRex.Shared.Biz;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace CTS.Data
{
  public enum ConnectionType
  {
    Main,
    Store
  }

  public class ConnectionInfo
  {
    public string ConnectString { get; set; }
  }

  public class ConnectionProfile
  {
    public Dictionary<string, ConnectionInfo> Connections { get; set; }
  }

  public static class DataController
  {
    private static readonly Lazy<ConnectionProfile> connectionProfile = new Lazy<ConnectionProfile>(Settings.Read<ConnectionProfile>);

    /// <summary>
    /// The connections Main, Store, Hq and Dw from the settings file, read once.
    /// </summary>
    public static ConnectionProfile ConnectionProfile
    {
      get { return connectionProfile.Value; }
    }
  }

  public static class Utils
  {
    /// <summary>
    /// Opens a connection with the profile entry named like the connection type.
    /// </summary>
    public static SqlConnection NewConnection(ConnectionType type)
    {
      SqlConnection cn = new SqlConnection(DataController.ConnectionProfile.Connections[type.ToString()].ConnectString);
      cn.Open();
      return cn;
    }
  }
}
