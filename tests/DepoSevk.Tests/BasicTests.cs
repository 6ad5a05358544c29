/*
 * Tests that drive Basic and Program.Main through their static state. Ortak.CalismaKlasoru lays
 * out the config files before each ReadPCPosConfigFile call, and a port from Ortak.YeniSunucu
 * backs the checks on the ERP settings. Basic's fields and Program.DBI are static and shared
 * between tests, so each test sets the ones it reads (IsReadConfig, KullaniciId, tbLokasyon, DBI)
 * before calling in.
 */
using System;
using System.IO;
using Xunit;

namespace DepoSevk.Tests
{
    public class BasicTests
    {
        /// <summary>
        /// The values are spliced into the XML unescaped, so callers pass only text with no quotes,
        /// ampersands or angle brackets.
        /// </summary>
        static string Config(string server, string esZamanlama)
        {
            return "<configuration><connectionStrings><add name=\"LOCAL\" connectionString=\"L\" />"
                + "<add name=\"server\" connectionString=\"" + server + "\" /></connectionStrings>"
                + "<appSettings><add key=\"EsZamanlama\" value=\"" + esZamanlama + "\" /></appSettings></configuration>";
        }

        [Fact]
        public void ConfigFromCWinsAndIsCopiedOnlyWhenTheProgramFolderHasNone()
        {
            Ortak.CalismaKlasoru(("E:\\ERP12\\P_POS.exe.config", Config("E", "true")),
                ("D:\\ERP12\\P_POS.exe.config", Config("D", "true")), (Ortak.C, Config("C", "TRUE")));
            Basic.ReadPCPosConfigFile();
            Assert.True(Basic.IsReadConfig);
            Assert.Equal(("L", "C", true), (Basic.PcPosLocalConnectionString, Basic.PcPosServerConnectionString, Basic.EsZamanlama));

            // Rewriting C and reading again still gives "C": the read keeps using the copy already
            // in the program folder. Only after that copy is deleted does C2 come through, and the
            // EsZamanlama value "1" is then read as false.
            File.WriteAllText(Ortak.C, Config("C2", "1"));
            Basic.ReadPCPosConfigFile();
            Assert.Equal("C", Basic.PcPosServerConnectionString);

            File.Delete(Program.appPath + "\\P_POS.exe.config");
            Basic.ReadPCPosConfigFile();
            Assert.Equal(("C2", false), (Basic.PcPosServerConnectionString, Basic.EsZamanlama));
        }

        [Fact]
        public void MissingOrMalformedConfigLeavesIsReadConfigFalse()
        {
            Ortak.CalismaKlasoru();
            // Set to true first, so the assertion shows that the failed read itself resets the
            // flag.
            Basic.IsReadConfig = true;
            Basic.ReadPCPosConfigFile();
            Assert.False(Basic.IsReadConfig);

            Ortak.CalismaKlasoru((Ortak.C, "<configuration><connectionStrings>"));
            Basic.IsReadConfig = true;
            Basic.ReadPCPosConfigFile();
            Assert.False(Basic.IsReadConfig);
        }

        [Fact]
        public void ErpSettingReadLoadsTheUserFirmPcAndLocationsAndCreatesTheProcedureOnce()
        {
            Program.DBI = Ortak.Baglanti(Ortak.YeniSunucu());
            string pc = Environment.MachineName.Replace("'", "''");
            // Ids 5 and 7 both carry this machine's name and 9 does not, and the test expects PcId
            // 7, not 5. The apostrophes doubled in pc keep the name a valid SQL literal.
            Assert.True(Program.DL.ExeCute("INSERT INTO PC_AD VALUES (5, '" + pc + "'), (7, '" + pc + "'), (9, 'BASKA')", Program.DBI));
            Basic.KullaniciId = 1;
            Basic.ErpSettingRead();
            Assert.Equal(1L, Basic.ErpSetting["ID"]);
            Assert.Equal("Merkez Depo", Basic.ErpFirmaSabitleri["AD"]);
            Assert.Equal(7, Basic.PcId);
            Assert.Equal("Merkez", Basic.tbLokasyon.Rows[0]["AD"]);

            // A second load must leave no error and still exactly one LOKASYON_SEVK_ONAYLA
            // procedure.
            Basic.ErpSettingRead();
            Assert.Null(Program.DL.ErrorMessage());
            Assert.Equal(1, Program.DL.GetInt64("SELECT COUNT(*) FROM sys.procedures WHERE name='LOKASYON_SEVK_ONAYLA'", 0, Program.DBI));
        }
    }

    public class ProgramTests
    {
        [Fact]
        public void MainLoadsBasicFromTheSampleConfigAndExitsOneWithoutAConfig()
        {
            Ortak.CalismaKlasoru();
            Assert.Equal(1, Program.Main(new[] { "1" }));

            int port = Ortak.YeniSunucu();
            Program.DL.ExeCute("INSERT INTO PC_AD VALUES (3, '" + Environment.MachineName.Replace("'", "''") + "')", Ortak.Baglanti(port));
            Ortak.CalismaKlasoru((Ortak.C, Ortak.OrnekConfig(port)));
            // Cleared so that LOKASYON=2 in the printed line comes from this Main run, not from a
            // table left by an earlier test.
            Basic.tbLokasyon = null;
            var cikti = new StringWriter();
            Console.SetOut(cikti);
            Assert.Equal(0, Program.Main(new[] { "1" }));
            Assert.Equal("KullaniciId=1 KULLANICI_BILGILERI=found FIRMASABITLERI=found PcId=3 LOKASYON=2", cikti.ToString().Trim());
            Assert.Equal("Depo Sorumlusu", Basic.ErpSetting["AD"]);
            Assert.Equal(1, Program.DL.GetInt64("SELECT TOP 1 1 FROM sys.procedures WHERE name='LOKASYON_SEVK_ONAYLA'", 0, Program.DBI));
        }
    }
}
