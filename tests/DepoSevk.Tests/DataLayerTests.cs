/*
 * Tests of DataLayer, run through the shared Program.DL instance and the connection in Ortak.DBI,
 * and of the way DataBaseInfo parses and builds connection strings. Several tests create their own
 * tables (T1, T2, T3) and check what they wrote by reading it back through the same layer's
 * readers. Failures are checked through the exception that ErrorMessage returns and through the
 * DepoSevk.log file in the program folder.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace DepoSevk.Tests
{
    public class DataLayerTests
    {
        readonly DataLayer DL = Program.DL;
        readonly DataBaseInfo DBI = Ortak.DBI;

        [Fact]
        public void ConnectionTestIsTrueAgainstTheServerAndFalseAgainstAClosedPort()
        {
            Assert.True(DL.ConnectionTest(DBI));
            // Binding port 0 lets the system pick a free port, and stopping the listener right
            // away leaves a port on which nothing accepts, so the connection attempt is refused.
            var kapali = new TcpListener(IPAddress.Loopback, 0);
            kapali.Start();
            int port = ((IPEndPoint)kapali.LocalEndpoint).Port;
            kapali.Stop();
            Assert.False(DL.ConnectionTest(Ortak.Baglanti(port)));
            Assert.NotNull(DL.ErrorMessage());
        }

        [Fact]
        public void ExeCuteCommitsAndAFailureRollsBackAndIsLogged()
        {
            Assert.True(DL.ExeCute("CREATE TABLE T1 (ID INT); INSERT INTO T1 VALUES (1)", DBI));
            // The first insert of this call succeeds before the second one fails. A count of 1
            // afterwards shows that the whole call was rolled back, not only the failing
            // statement.
            Assert.False(DL.ExeCute("INSERT INTO T1 VALUES (2); INSERT INTO YOK1 VALUES (3)", DBI));
            Assert.IsType<SqlException>(DL.ErrorMessage());
            Assert.Equal(1, DL.GetInt64("SELECT COUNT(*) FROM T1", -1, DBI));
            Assert.Contains("no such table: YOK1", File.ReadAllText(Path.Combine(Program.appPath, "DepoSevk.log")));
        }

        [Fact]
        public void ExeCuteListCommitsInBatchesOfHundred()
        {
            DL.ExeCute("CREATE TABLE T2 (ID INT)", DBI);
            // Worked example: 149 good inserts and a failing 150th give 100 rows. So the first
            // hundred were committed as one batch, and the last fifty, the failing one included,
            // were rolled back together.
            var komutlar = Enumerable.Range(1, 149).Select(i => "INSERT INTO T2 VALUES (" + i + ")").ToList();
            komutlar.Add("INSERT INTO YOK VALUES (150)");
            Assert.False(DL.ExeCute(komutlar, DBI));
            Assert.Equal(100, DL.GetInt64("SELECT COUNT(*) FROM T2", -1, DBI));
        }

        [Fact]
        public void ExeCuteWithParametersStoresTypedValues()
        {
            DL.ExeCute("CREATE TABLE T3 (A INT, B NVARCHAR(20), C DECIMAL(9,2), D DATETIME, E BIT, F BIGINT, G FLOAT, H VARCHAR(9))", DBI);
            var parametreler = new List<DataBaseParametre>
            {
                new DataBaseParametre("@A", "Int", "42"), new DataBaseParametre("@B", "NVarChar", "Şube", 20),
                new DataBaseParametre("@C", "Decimal", "12.75"), new DataBaseParametre("@D", "DateTime", "2026-03-04 05:06:07"),
                new DataBaseParametre("@E", "Bit", "true"), new DataBaseParametre("@F", "BigInt", "9000000000"),
                new DataBaseParametre("@G", "Float", "0.5"), new DataBaseParametre("@H", "VarChar", "depo", 9)
            };
            Assert.True(DL.ExeCute("INSERT INTO T3 VALUES (@A, @B, @C, @D, @E, @F, @G, @H)", parametreler, DBI));
            var satir = DL.GetStringReader("SELECT * FROM T3", DBI);
            // Each value comes back in its column's CLR type: INT as int, DECIMAL as decimal, BIT
            // as bool, BIGINT as long and FLOAT as double.
            Assert.Equal(new object[] { 42, "Şube", 12.75m, new DateTime(2026, 3, 4, 5, 6, 7), true, 9000000000L, 0.5, "depo" }, satir.Values);

            var kultur = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("tr-TR");
            try { Assert.Equal((SqlDbType.Int, SqlDbType.DateTime), (DL.GetDBType("INT"), DL.GetDBType("DATETIME"))); }
            finally { CultureInfo.CurrentCulture = kultur; }
        }

        [Fact]
        public void ReadersGiveTheSeededValues()
        {
            Assert.True(DL.GetBoolean("SELECT AKTIF FROM KULLANICI_BILGILERI WHERE ID=1", false, DBI));
            Assert.Equal(new DateTime(2026, 1, 15, 8, 30, 0), DL.GetDateTime("SELECT KAYIT_TARIHI FROM KULLANICI_BILGILERI", DateTime.MinValue, DBI));
            Assert.Equal(100, DL.GetInt64("SELECT VARSAYILANCARI FROM FIRMASABITLERI", 0, DBI));
            Assert.Equal(12.5m, DL.GetDecimal("SELECT ISKONTO_ORANI FROM KULLANICI_BILGILERI", 0, DBI));
            Assert.Equal("Merkez Depo", DL.GetString("SELECT AD FROM FIRMASABITLERI", null, DBI));
            Assert.Equal("ID,AD,VARSAYILANCARI", DL.GetColumnList("SELECT * FROM FIRMASABITLERI", null, DBI));
            Assert.Equal(new object[] { 1L, 2L }, DL.GetList("SELECT ID FROM LOKASYON ORDER BY ID", DBI));
            Assert.Equal(new[] { "1 Merkez", "2 Sube" }, DL.GetErpItemList("SELECT ID, AD FROM LOKASYON ORDER BY ID", DBI).Select(i => i.ID + " " + i));
            Assert.Equal("Depo Sorumlusu", DL.GetStringReader("SELECT * FROM KULLANICI_BILGILERI WHERE ID=1", DBI)["AD"]);
        }

        [Fact]
        public void ReadersGiveTheDefaultValueOnAWrongTypeOrNoRow()
        {
            // ID is an integer column, so the decimal reader gives back the default -1 and records
            // an InvalidCastException instead of converting.
            Assert.Equal(-1m, DL.GetDecimal("SELECT ID FROM LOKASYON", -1m, DBI));
            Assert.IsType<InvalidCastException>(DL.ErrorMessage());
            Assert.Null(DL.GetStringReader("SELECT * FROM LOKASYON WHERE ID=0", DBI));
        }

        [Fact]
        public void TableFillAndTableFillSPFillAndAFailureNullsTheTable()
        {
            var tablo = new DataTable();
            DL.TableFill(ref tablo, "SELECT * FROM LOKASYON", DBI);
            Assert.Equal(2, tablo.Rows.Count);
            // A failing fill replaces the passed table with null, which is why tablo is passed by
            // ref.
            DL.TableFill(ref tablo, "SELECT * FROM YOK", DBI);
            Assert.Null(tablo);

            var sira = new DataTable();
            DL.TableFillSP(ref sira, "SEQUENS_VER", new List<DataBaseParametre>
                { new DataBaseParametre("@TABLO", "NVarChar", "FIS"), new DataBaseParametre("@KOD_PC", "BigInt", "5") }, DBI);
            // The row's ID is looked up in SEQUNCES to show that the procedure stored the TABLO
            // argument.
            Assert.Equal("FIS", DL.GetString("SELECT TABLO FROM SEQUNCES WHERE ID=" + sira.Rows[0]["ID"], null, DBI));
        }

        [Fact]
        public void GetSequencesGivesIncreasingIds()
        {
            long ilk = DL.GetSequences("FIS_DETAY", DBI);
            Assert.True(ilk > 0);
            // Two calls in a row for the same table name are expected to differ by exactly 1.
            Assert.Equal(ilk + 1, DL.GetSequences("FIS_DETAY", DBI));
        }

        [Fact]
        public void ImageFiletoBase64StringEncodesTheFileBytes()
        {
            string dosya = Path.GetTempFileName();
            File.WriteAllBytes(dosya, new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x00 });
            // Worked example: five bytes make one full three-byte group (four characters) and a
            // two-byte remainder (three characters plus one '='), eight characters in all.
            Assert.Equal("iVBORwA=", DL.ImageFiletoBase64String(dosya));
        }
    }

    public class DataBaseInfoTests
    {
        [Fact]
        public void BuiltStringParsesBackIntoTheSameParts()
        {
            var kurulan = new DataBaseInfo("Server", "127.0.0.1,1433", "sa", "gizli", "DEPO");
            // A string built from parts and parsed again must give back the same host, user,
            // password and catalog, with integrated security off.
            var okunan = new DataBaseInfo("Server", kurulan.ConnectionString());
            Assert.Equal(("127.0.0.1,1433", "sa", "gizli", "DEPO", false),
                (okunan.HostName(), okunan.UserId(), okunan.Password(), okunan.DatabaseCatalog(), okunan.IntegratedSecurity));
        }

        [Fact]
        public void ChangeFromIntegratedSecurityToABareKeyAndSqlLoginClearsTheFlag()
        {
            var dbi = new DataBaseInfo("Server", "Data Source=A;Initial Catalog=B;Integrated Security=True");
            Assert.True(dbi.IntegratedSecurity);
            // A bare key with no value, such as "Data Source", yields an empty host, and supplying
            // User ID and Password turns IntegratedSecurity off.
            dbi.ConnectionStringChange("Data Source;Initial Catalog=C;User ID=u;Password=p");
            Assert.Equal((false, "", "C", "u", "p"),
                (dbi.IntegratedSecurity, dbi.HostName(), dbi.DatabaseCatalog(), dbi.UserId(), dbi.Password()));
        }
    }
}
