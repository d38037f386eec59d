namespace NetUpload.Properties {
    /// <summary>
    ///   Une classe de paramètres fortement typés avec prise en charge de la liaison des événements de modification des paramètres (INotifyPropertyChanged).
    ///   Pour ajouter des gestionnaires d'événements pour l'enregistrement de valeurs de paramètres personnalisées, l'enregistrement avant modification et/ou après changement,
    ///   gérez les événements SettingChanging et/ou SettingsSaving.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "9.0.0.0")]
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://fileupload.localhost/upload/upload.php")]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        public string NetUpload_localhost_fileupload_upload {
            get {
                return ((string)(this["NetUpload_localhost_fileupload_upload"]));
            }
        }
    }
}
