/*
 * Holds process-wide state in static fields and fills it in two steps. ReadPCPosConfigFile finds
 * or copies a P_POS.exe.config next to the program and reads two connection strings and the
 * ESZAMANLAMA flag from it. ErpSettingRead then loads user settings, company constants, this
 * machine's PC id and the LOKASYON table, and makes sure the LOKASYON_SEVK_ONAYLA stored procedure
 * exists. KullaniciId must be set before ErpSettingRead, because its first query filters on it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Xml;

namespace DepoSevk
{
    public static class Basic
    {
        /// <summary>
        /// Filled by ErpSettingRead from the KULLANICI_BILGILERI row whose ID equals KullaniciId;
        /// stays null until that call.
        /// </summary>
        public static Dictionary<string, object> ErpSetting;
        public static Dictionary<string, object> ErpFirmaSabitleri;
        /// <summary>
        /// Created on the first ErpSettingRead if still null, then passed by ref to TableFill with
        /// SELECT * FROM LOKASYON on every call.
        /// </summary>
        public static DataTable tbLokasyon;
        /// <summary>
        /// Set to true only when the config file exists and both sections parse without an
        /// exception; every other path sets it to false.
        /// </summary>
        public static bool IsReadConfig = false;
        /// <summary>
        /// Taken from the appSettings key ESZAMANLAMA; if that key is absent, the previous value
        /// stays.
        /// </summary>
        public static bool EsZamanlama = false;
        /// <summary>
        /// These stay empty unless a connectionStrings entry is named local or server, in any
        /// letter case.
        /// </summary>
        public static string PcPosLocalConnectionString = string.Empty;
        public static string PcPosServerConnectionString = string.Empty;

        /// <summary>
        /// The user ID spliced into the KULLANICI_BILGILERI query, so it must be assigned before
        /// ErpSettingRead runs.
        /// </summary>
        public static Int64 KullaniciId = 0;
        public static Int64 PosGeciciId = 0;
        public static Int64 PcId = 0;

        /// <summary>
        /// Reads config only from the program folder and never overwrites a copy already there.
        /// </summary>
        public static void ReadPCPosConfigFile()
        {
            // The three checks try C:, D: and E: in that order; once one copy succeeds, the later
            // checks find the local file and skip.
            if (!File.Exists(Program.appPath + "\\P_POS.exe.config"))
                if (File.Exists("C:\\ERP12\\P_POS.exe.config")) File.Copy("C:\\ERP12\\P_POS.exe.config", Program.appPath + "\\P_POS.exe.config");
            if (!File.Exists(Program.appPath + "\\P_POS.exe.config"))
                if (File.Exists("D:\\ERP12\\P_POS.exe.config")) File.Copy("D:\\ERP12\\P_POS.exe.config", Program.appPath + "\\P_POS.exe.config");
            if (!File.Exists(Program.appPath + "\\P_POS.exe.config"))
                if (File.Exists("E:\\ERP12\\P_POS.exe.config")) File.Copy("E:\\ERP12\\P_POS.exe.config", Program.appPath + "\\P_POS.exe.config");

            if (File.Exists(Program.appPath + "\\P_POS.exe.config"))
            {
                try
                {
                    XmlDocument LoadConfig = new XmlDocument();
                    LoadConfig.LoadXml(File.ReadAllText(Program.appPath + "\\P_POS.exe.config"));
                    // Any exception in this block, such as a missing section or a child without a
                    // name or key attribute, lands in the catch. Fields assigned before the
                    // failure keep their new values.
                    foreach (XmlNode i in LoadConfig["configuration"]["connectionStrings"].ChildNodes)
                    {
                        // If several entries share a name, the last one read wins.
                        if (i.Attributes["name"].Value.ToLower() == "local")
                        {
                            Basic.PcPosLocalConnectionString = i.Attributes["connectionString"].Value;
                        }
                        if (i.Attributes["name"].Value.ToLower() == "server")
                        {
                            Basic.PcPosServerConnectionString = i.Attributes["connectionString"].Value;
                        }
                    }
                    foreach (XmlNode i in LoadConfig["configuration"]["appSettings"].ChildNodes)
                    {
                        if (i.Attributes["key"].Value.ToUpper() == "ESZAMANLAMA")
                        {
                            // Uppercased before comparing, so "True" gives true, while "1" or
                            // "yes" give false.
                            Basic.EsZamanlama = i.Attributes["value"].Value.ToUpper().Equals("TRUE");
                        }
                    }
                    IsReadConfig = true;
                }
                catch (Exception )
                {
                    IsReadConfig = false;
                }
            }
            else
            {
                IsReadConfig = false;
                return;
            }
        }

        /// <summary>
        /// Runs four queries against Program.DBI in sequence and then checks for the stored
        /// procedure, so a fresh database gets LOKASYON_SEVK_ONAYLA on first use.
        /// </summary>
        public static void ErpSettingRead()
        {
            ErpSetting = Program.DL.GetStringReader("SELECT * FROM KULLANICI_BILGILERI WHERE ID=" + Basic.KullaniciId.ToString(), Program.DBI);
            ErpFirmaSabitleri = Program.DL.GetStringReader("SELECT ID,AD,VARSAYILANCARI FROM FIRMASABITLERI", Program.DBI);

            // Apostrophes in the machine name are doubled so it stays inside the SQL literal; a
            // name A'B becomes 'A''B'. ORDER BY ID DESC picks the newest row when the name appears
            // more than once.
            Basic.PcId = Program.DL.GetInt64("SELECT TOP 1 ID FROM PC_AD WHERE AD='" + Environment.MachineName.Replace("'", "''") + "' ORDER BY ID DESC", 0, Program.DBI);

            if (tbLokasyon == null)
                tbLokasyon = new DataTable();

            Program.DL.TableFill(ref tbLokasyon, "SELECT * FROM LOKASYON", Program.DBI);
            lokasyonSevk_ProcedureKontrolEt();
        }

        /// <summary>
        /// Creates the procedure only when sys.procedures has no row with that name, so an existing
        /// version is left unchanged. It returns true on both paths.
        /// </summary>
        public static bool lokasyonSevk_ProcedureKontrolEt()
        {
            if (Program.DL.GetInt64(@"SELECT TOP 1 1 FROM sys.procedures where name='LOKASYON_SEVK_ONAYLA'", 0, Program.DBI) == 0)
            {
                // Given an outgoing slip @ID, the procedure first checks
                // ONAYLANAN_LOKASYON_FISLERI, so approving the same slip twice returns the earlier
                // FIS_GIRIS and creates nothing new. Otherwise, in one transaction, it takes a new
                // ID from SEQUENS_VER and copies the header as FIS_TURU 14 dated now with
                // @PERSONEL. It copies detail rows at the header's KARSI_LOKASYON with
                // MIKTAR_GIRIS and MIKTAR_CIKIS swapped, records the pair, and logs the new detail
                // IDs in SEQUNCES and SEQUNCES_DEGISIKLIK. It selects GIRIS_ID, which is 0 after a
                // rollback.
                string sqlStr = @"CREATE PROCEDURE [dbo].[LOKASYON_SEVK_ONAYLA](@ID BIGINT,@PERSONEL BIGINT) AS
BEGIN
	Declare @IDTab Table(ID Bigint)
	Declare @FIS Bigint
	IF NOT EXISTS(SELECT TOP 1 ID FROM ONAYLANAN_LOKASYON_FISLERI WHERE FIS_CIKIS=@ID)
	BEGIN
		BEGIN TRAN
		BEGIN TRY
			DELETE FROM @IDTab
			Insert Into @IDTab(ID) EXEC SEQUENS_VER @TABLO = N'SIPARIS',	@KOD_PC = 1000000
			SELECT @FIS=ID FROM @IDTab

			INSERT INTO FIS (ID,FIS_TURU,LOKASYON,KARSI_LOKASYON,CARI,CARI_ADRES,PROJE,BELGENO,FIS_TARIHI,ISLEM_TARIHI,DOVIZ_AD,DOVIZ_KUR,CARI_PERSONEL,SATIR_TOPLAM,SATIR_ISKONTO_TOPLAM,FIS_ISKONTO_ORAN,FIS_ISKONTO_TOPLAM,YUVARLAMA,KDV_TOPLAM,OTV_TOPLAM,TEFKIFAT_TOPLAM,GENELTOPLAM,DURUM,VADE,VADE_SECENEKLERI,ACIKLAMA,YAZAR_KASA_NO,FIS_CARIYI_ETKILERMI,CARI_TAKIP_SEKLI,AKTIF,E_FATURA_GIDIS_KODU,SEVKIYAT_YAPILSIN,MOBIL_MI,ONAY_BEKLIYOR,MARKET_KASA_TERAZI_MARKALARI,FIS_OZEL_KOD_1,FIS_OZEL_KOD_2,FIS_OZEL_KOD_3,FIS_OZEL_KOD_4,FIS_OZEL_KOD_5,YAZILDI,EMAIL_GONDERILDI,E_FATURA_KABUL_DURUMU) 
			SELECT  @FIS,14,LOKASYON,KARSI_LOKASYON,CARI,CARI_ADRES,PROJE,BELGENO,GETDATE(),ISLEM_TARIHI,DOVIZ_AD,DOVIZ_KUR,@PERSONEL,SATIR_TOPLAM,SATIR_ISKONTO_TOPLAM,FIS_ISKONTO_ORAN,FIS_ISKONTO_TOPLAM,YUVARLAMA,KDV_TOPLAM,OTV_TOPLAM,TEFKIFAT_TOPLAM,GENELTOPLAM,DURUM,VADE,VADE_SECENEKLERI,ACIKLAMA,YAZAR_KASA_NO,FIS_CARIYI_ETKILERMI,CARI_TAKIP_SEKLI,AKTIF,E_FATURA_GIDIS_KODU,SEVKIYAT_YAPILSIN,MOBIL_MI,ONAY_BEKLIYOR,MARKET_KASA_TERAZI_MARKALARI,FIS_OZEL_KOD_1,FIS_OZEL_KOD_2,FIS_OZEL_KOD_3,FIS_OZEL_KOD_4,FIS_OZEL_KOD_5,YAZILDI,EMAIL_GONDERILDI,E_FATURA_KABUL_DURUMU FROM FIS WHERE ID=@ID

			INSERT INTO FIS_DETAY (ID,FIS,LOKASYON,STOK,STOK_CINSI,STOK_BIRIM,BARKOD,KOLI_BARKODU,DOVIZ_AD,CARPAN,KAB,MIKTAR_FIS,MIKTAR_BEDELSIZ,MIKTAR_GIRIS,MIKTAR_CIKIS,ANLASMA_FIYAT,FIYAT,DAHIL_FIYAT,TUTAR,DAHIL_TUTAR,ISKONTO,ISKONTO_HESAP,OTV_ORAN,OTV_TUTAR,KDV_TOPTAN,TEVKIF,KUR,PUAN,FIYAT_FARKI,SERINO_ZORUNLU,FK_PERSONEL,SATIR,YEREL_KARSI_FIYAT,BELGE_TARIHINDEKI_SON_ALIS_FIYATI,HK_MIKTAR_FIS,FATRALANDIRILMIS_IRSALIYEMI,URETILENMI,FK_VERGI_MUAFIYET_KODU,TOPLAM_SATIR_ISKONTOSU,TOPLAM_FIS_ISKONTOSU,TOPLAM_OTV,TOPLAM_KDV_MATRAHI,TOPLAM_KDV,TOPLAM_TEVKIF,HESAPLANAN_FIYAT,PRIM,FIS_DETAY_SATIR_TURU,LISTE_FIYATI,RECETE_MALIYET_ORANI,JOKER,RECETE,PARTINO,PARTINO_ZORUNLU,YEREL_FIYAT,FIS_TARIHI,ISLENDI,ACIKLAMA,KOD,BAGLI_SATIR,FIS_TURU,MASA,AMBALAJ_BIRIM,AMBALAJ_MIKTAR,AMBALAJ_CARPAN,GTIPNO,POS_PROMASYON,POS_PROMASYON_TOPLAM,FK_STOK_TEVKIF_LESTE)
			SELECT NEXT VALUE FOR ID ,@FIS,F.KARSI_LOKASYON,D.STOK,D.STOK_CINSI,D.STOK_BIRIM,D.BARKOD,D.KOLI_BARKODU,D.DOVIZ_AD,D.CARPAN,D.KAB,D.MIKTAR_FIS,D.MIKTAR_BEDELSIZ,D.MIKTAR_CIKIS,D.MIKTAR_GIRIS,D.ANLASMA_FIYAT,D.FIYAT,D.DAHIL_FIYAT,D.TUTAR,D.DAHIL_TUTAR,D.ISKONTO,D.ISKONTO_HESAP,D.OTV_ORAN,D.OTV_TUTAR,D.KDV_TOPTAN,D.TEVKIF,D.KUR,D.PUAN,D.FIYAT_FARKI,D.SERINO_ZORUNLU,@PERSONEL,D.SATIR,D.YEREL_KARSI_FIYAT,D.BELGE_TARIHINDEKI_SON_ALIS_FIYATI,D.HK_MIKTAR_FIS,D.FATRALANDIRILMIS_IRSALIYEMI,D.URETILENMI,D.FK_VERGI_MUAFIYET_KODU,D.TOPLAM_SATIR_ISKONTOSU,D.TOPLAM_FIS_ISKONTOSU,D.TOPLAM_OTV,D.TOPLAM_KDV_MATRAHI,D.TOPLAM_KDV,D.TOPLAM_TEVKIF,D.HESAPLANAN_FIYAT,D.PRIM,D.FIS_DETAY_SATIR_TURU,D.LISTE_FIYATI,D.RECETE_MALIYET_ORANI,D.JOKER,D.RECETE,D.PARTINO,D.PARTINO_ZORUNLU,D.YEREL_FIYAT,F.FIS_TARIHI,D.ISLENDI,D.ACIKLAMA,D.KOD,D.BAGLI_SATIR,D.FIS_TURU,D.MASA,D.AMBALAJ_BIRIM,D.AMBALAJ_MIKTAR,D.AMBALAJ_CARPAN,D.GTIPNO,D.POS_PROMASYON,D.POS_PROMASYON_TOPLAM,D.FK_STOK_TEVKIF_LESTE 
			FROM FIS_DETAY D LEFT JOIN FIS F ON F.ID=D.FIS WHERE D.FIS=@ID

			INSERT INTO ONAYLANAN_LOKASYON_FISLERI (FIS_CIKIS,FIS_GIRIS) VALUES (@ID,@FIS)

			INSERT INTO SEQUNCES (ID,TABLO,KOD_PC) SELECT ID,'FIS_DETAY',1000000 FROM FIS_DETAY WHERE FIS=@FIS
			INSERT INTO SEQUNCES_DEGISIKLIK (KOD_PC,SEQUNCES,KULLANICI,ISLEM,TARIH,TABLO) SELECT 1000000,D.ID,@PERSONEL,1,GETDATE(),'FIS_DETAY' FROM FIS_DETAY D INNER JOIN FIS F ON F.ID=D.FIS WHERE D.FIS=@FIS

		COMMIT TRAN
		SELECT @FIS GIRIS_ID
		END TRY
		BEGIN CATCH
			ROLLBACK TRAN
			SELECT 0 GIRIS_ID;
		END CATCH
	END
	ELSE 
	SELECT TOP 1 FIS_GIRIS FROM ONAYLANAN_LOKASYON_FISLERI WHERE FIS_CIKIS=@ID

END";

                Program.DL.ExeCute(sqlStr, Program.DBI);
                return true;
            }
            return true;
        }
    
    }
}
