namespace TelteRex.Models;

/// <summary>
/// 程序信息类
/// </summary>
public class AppInfo
{
    /// <summary>
    /// 应用程序名称
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// 应用程序大小
    /// </summary>
    public string Size { get; set; } = string.Empty;

    /// <summary>
    /// 安装时间
    /// </summary>
    public string InstallDate { get; set; } = string.Empty;
}
