namespace EM.Common
{
    /// <summary>
    /// The appSettings of the config file that Main loads.
    /// </summary>
    public class AppConfiguration
    {
        private string _configPath = string.Empty;

        /// <summary>
        /// True when the file exists and loads; only then are its settings used.
        /// </summary>
        public bool InitConfiguration(string path)
        {
            if (AppHostSupport.LoadConfig(path) == null) return false;
            _configPath = path;
            return true;
        }

        /// <summary>
        /// The appSettings value of key, "" when there is none.
        /// </summary>
        public string GetAppConfig(string key)
        {
            string value = string.Empty;
            AppHostSupport.GetFromAppConfig("appSettings", key, string.Empty, ref value, _configPath);
            return value;
        }
    }//C
}//NS
