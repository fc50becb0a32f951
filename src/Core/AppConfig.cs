using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace CALVEDEX.Core
{
    /// <summary>
    /// Settings from appconfig.json beside the executable. Read anew on every Load, so an edited
    /// file takes effect without a restart.
    /// </summary>
    public sealed class AppConfig
    {
        public List<string> MasterHubUrls { get; set; } = new List<string>();

        public static AppConfig Load()
        {
            string path = Path.Combine(AppContext.BaseDirectory, "appconfig.json");
            if (!File.Exists(path)) return new AppConfig();

            var cfg = JsonConvert.DeserializeObject<AppConfig>(File.ReadAllText(path)) ?? new AppConfig();
            cfg.MasterHubUrls ??= new List<string>();
            return cfg;
        }
    }
}
