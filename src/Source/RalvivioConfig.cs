using System.Configuration;

namespace BelmeNo.Source
{
    /// <summary>
    /// 程序配置
    /// </summary>
    public static class RalvivioConfig
    {
        /// <summary>
        /// 资源更新地址，读自配置文件的 UpdateResourceUri
        /// </summary>
        public static string UpdateResourceUri { get; set; } = ConfigurationManager.AppSettings["UpdateResourceUri"];
    }
}
