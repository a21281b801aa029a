using System.Configuration;

namespace Quameno.Properties
{
    /// <summary>
    /// A programok beállításai (az exe melletti .config fájlból, alapértékek: a program által
    /// eredetileg használt címek).
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// Az utolsó sikeres kapcsolódás OLE DB formája; a TableAdapterek ezt használják.
        /// </summary>
        [ApplicationScopedSetting]
        [SpecialSetting(SpecialSetting.ConnectionString)]
        [DefaultSettingValue("")]
        public string QuamenoConnectionString
        {
            get { return (string)this["QuamenoConnectionString"]; }
        }

        /// <summary>
        /// NAV on-line számla szolgáltatás címe (éles)
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("https://api.onlineszamla.nav.gov.hu/invoiceService/v3/")]
        public string NavCim
        {
            get { return (string)this["NavCim"]; }
        }

        /// <summary>
        /// NAV on-line számla szolgáltatás címe (teszt)
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("https://api-test.onlineszamla.nav.gov.hu/invoiceService/v3/")]
        public string NavTesztCim
        {
            get { return (string)this["NavTesztCim"]; }
        }

        /// <summary>
        /// A hálózat elérhetőségének vizsgálatához pingelt két cím
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("8.8.4.4")]
        public string PingCim1
        {
            get { return (string)this["PingCim1"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("8.8.8.8")]
        public string PingCim2
        {
            get { return (string)this["PingCim2"]; }
        }

        /// <summary>
        /// A NAV hibaüzenetek levelezése: SMTP szerver, port, feladó és címzett (üres címzett: nincs levél)
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string SmtpServer
        {
            get { return (string)this["SmtpServer"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("25")]
        public int SmtpPort
        {
            get { return (int)this["SmtpPort"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string HibaEmailFelado
        {
            get { return (string)this["HibaEmailFelado"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string HibaEmailCimzett
        {
            get { return (string)this["HibaEmailCimzett"]; }
        }
    }
}
