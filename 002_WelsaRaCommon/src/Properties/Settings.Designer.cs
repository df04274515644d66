using System.Configuration;

namespace WelsaRa.Common.Properties {
    public sealed class Settings {
        
        public Settings() {
        }
        
        private void SettingsSavingEventHandler(object sender, System.ComponentModel.CancelEventArgs e) {
        }
    }
}
