using System;
using System.IO;
using SqlServer;

// The tests share Basic's and Program's static state and the working folder.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DepoSevk.Tests
{
    /// <summary>
    /// The stand-in SQL Server on free loopback ports, each with a new data file, and the working
    /// folders that ReadPCPosConfigFile reads.
    /// </summary>
    static class Ortak
    {
        public const string C = "C:\\ERP12\\P_POS.exe.config";
        public static readonly DataBaseInfo DBI = Baglanti(YeniSunucu());

        public static int YeniSunucu()
        {
            var server = new TdsServer(0, Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db"));
            server.Start();
            return server.Port;
        }

        public static DataBaseInfo Baglanti(int port)
        {
            return new DataBaseInfo("Server", "Data Source=127.0.0.1," + port + ";Initial Catalog=DEPO;User ID=sa;Password=depo");
        }

        /// <summary>
        /// The sample config of stubs/, pointed at the given port.
        /// </summary>
        public static string OrnekConfig(int port)
        {
            return File.ReadAllText(Path.Combine(Program.appPath, "ornek.config")).Replace("14330", port.ToString());
        }

        /// <summary>
        /// A new temp working folder with the given files, and no config in the program folder.
        /// </summary>
        public static void CalismaKlasoru(params (string Ad, string Icerik)[] dosyalar)
        {
            File.Delete(Program.appPath + "\\P_POS.exe.config");
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
            foreach (var dosya in dosyalar) File.WriteAllText(dosya.Ad, dosya.Icerik);
        }
    }
}
