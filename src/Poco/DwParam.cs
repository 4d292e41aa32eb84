namespace CydeRex.Biz.Dw.Poco
{
  /// <summary>
  /// A row of dw_param.
  /// </summary>
  public class DwParam
  {
    public string param_name { get; set; }
    public string param_value { get; set; }
  }
}
