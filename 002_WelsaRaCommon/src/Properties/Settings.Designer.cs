using System.Configuration;

namespace WelsaRa.Common.Properties {
    public sealed class Settings : ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(ApplicationSettingsBase.Synchronized(new Settings())));
        
        public Settings() {
        }
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        /// <summary>
        /// Where Utility.GetExternalIP asks for this machine's external address.
        /// </summary>
        [UserScopedSetting()]
        [DefaultSettingValue("http://myip.example/ip.php")]
        public string ExternalIPAddressUrl {
            get {
                return ((string)(this["ExternalIPAddressUrl"]));
            }
            set {
                this["ExternalIPAddressUrl"] = value;
            }
        }
        
        private void SettingsSavingEventHandler(object sender, System.ComponentModel.CancelEventArgs e) {
        }
    }
}
