using System;

namespace DepoSevk
{
    /// <summary>
    /// Start of the program: reads the POS config file, tests the server connection, loads the
    /// ERP settings of the user whose id is the first argument and prints one line of what it
    /// loaded. Exits 1 when the config cannot be read or the server cannot be reached.
    /// </summary>
    public static class Program
    {
        public static string appPath = AppDomain.CurrentDomain.BaseDirectory;
        public static DataLayer DL = new DataLayer();
        public static DataBaseInfo DBI;

        public static int Main(string[] args)
        {
            Basic.ReadPCPosConfigFile();
            if (!Basic.IsReadConfig)
            {
                Console.WriteLine("P_POS.exe.config could not be read.");
                return 1;
            }

            DBI = new DataBaseInfo("Server", Basic.PcPosServerConnectionString);
            if (!DL.ConnectionTest(DBI))
            {
                Console.WriteLine(DL.ErrorMessage().Message);
                return 1;
            }

            // No login screen is in this program, so the user id comes as the first argument.
            if (args.Length > 0) Int64.TryParse(args[0], out Basic.KullaniciId);
            Basic.ErpSettingRead();

            Console.WriteLine("KullaniciId=" + Basic.KullaniciId
                + " KULLANICI_BILGILERI=" + (Basic.ErpSetting != null ? "found" : "missing")
                + " FIRMASABITLERI=" + (Basic.ErpFirmaSabitleri != null ? "found" : "missing")
                + " PcId=" + Basic.PcId
                + " LOKASYON=" + (Basic.tbLokasyon != null ? Basic.tbLokasyon.Rows.Count : 0));
            return 0;
        }
    }
}
