/*
 * Tests of Encrypt and of how Utils reads, restores and exports the supply file. xUnit makes a new
 * class instance for each test, so each one starts with a new, empty supply folder. The cases
 * cover the encryption round trip, the list's date, every region of the example list, fallback to
 * the backup, a fatal error when nothing is readable, and exporting over a longer file.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace VetLabUtils.Tests
{
    public class SupplyTests
    {
        public SupplyTests()
        {
            Supply.UseNewFolder();
        }

        [Fact]
        public void EncryptsForThePasswordOnly()
        {
            string encrypted = Encrypt.EncryptString(Supply.List, "jelszó");
            Assert.Equal(Supply.List, Encrypt.DecryptString(encrypted, "jelszó"));
            // The password differs by one accented letter.
            Assert.ThrowsAny<CryptographicException>(() => Encrypt.DecryptString(encrypted, "jelszo"));
            byte[] tampered = Convert.FromBase64String(encrypted);
            // Byte 40 lies in the ciphertext, after the 32 bytes of salt and IV, so one flipped
            // bit must fail the MAC check.
            tampered[40] ^= 1;
            Assert.ThrowsAny<CryptographicException>(() => Encrypt.DecryptString(Convert.ToBase64String(tampered), "jelszó"));
            // An empty string decodes to zero bytes and fails the length check.
            Assert.ThrowsAny<Exception>(() => Encrypt.DecryptString("", "jelszó"));
        }

        [Fact]
        public void ReadsDateOfSupply()
        {
            Supply.Write(Utils.supplyEtx, Supply.List);
            Assert.Equal(new DateTime(2026, 12, 1, 8, 0, 0), Utils.GetDateTimeFromSupply());
        }

        [Fact]
        public void LoadsEveryRegion()
        {
            Supply.Write(Utils.supplyEtx, Supply.List);
            SupplyTuple supply = Utils.ProcessSupply(true);
            Assert.Equal(new DateTime(2026, 12, 1, 8, 0, 0), supply.SupplyDatum);
            Assert.Equal(Supply.List, supply.SupplyText);
            // Assert.Equal compares in enumeration order, so the order MDR1 then DM is checked
            // too.
            Assert.Equal(new[] { "MDR1", "DM" }, supply.Tesztek.Keys);
            Assert.Equal(new[] { "DM", "Degenerative myelopathy", "1" }, supply.Tesztek["DM"].columns);
            Assert.Equal(new[] { "CEA" }, supply.TesztekLegacy.Keys);
            Assert.Equal("Magyar Ebtenyésztők Országos Egyesülete", supply.Klubok["MEOE"].columns[1]);
            Assert.Equal(3, supply.MaxKlubszam);
            Assert.Equal("Drug sensitivity", supply.ExtraNotes["MDR1"]);
            Assert.Equal(new[] { "N/N", "N/M", "M/M" }, supply.Genotypes["MDR1"]);
            Assert.Equal(new[] { "Clear", "Affected" }, supply.Interpretations["MDR1"].Select(row => row.columns[1]));
            Assert.Equal("Magyarország", supply.Orszagok["HU"].columns[1]);
            Assert.Equal("Genetic test results", supply.Header.Single().columns[1]);
            Assert.Equal("info@lab.example", supply.Footer.Single().columns[0]);
            Assert.Equal(new[] { "1000-9999" }, supply.Iranyitoszamok["HU"]);
        }

        [Fact]
        public void GivesCleanSupplyForTextWithoutRegions()
        {
            // A date line alone, outside the list's regions, still gives a clean supply.
            Supply.Write(Utils.supplyEtx, "DÁTUM\n2026-12-01 08:00:00");
            SupplyTuple supply = Utils.ProcessSupply(true);
            Assert.Equal(DateTime.MinValue, supply.SupplyDatum);
            Assert.Empty(supply.Tesztek);
        }

        [Fact]
        public void RestoresUnreadableSupplyFromBackup()
        {
            // The main file uses another password, while the backup uses the right one.
            File.WriteAllText(Utils.supplyEtx, Encrypt.EncryptString(Supply.List, "another password"));
            Supply.Write(Utils.saveSupply, Supply.List);
            string backup = File.ReadAllText(Utils.saveSupply);
            SupplyTuple supply = null;
            Assert.Empty(Dialogs.Answer(() => supply = Utils.ProcessSupply(true)));
            Assert.Equal(new[] { "MDR1", "DM" }, supply.Tesztek.Keys);
            // The backup's encrypted text is restored unchanged, and the backup file is then
            // removed.
            Assert.Equal(backup, File.ReadAllText(Utils.supplyEtx));
            Assert.False(File.Exists(Utils.saveSupply));
        }

        [Fact]
        public void ShowsFatalErrorWhenNoSupplyIsReadable()
        {
            // No backup exists in the new folder, so after the single fatal-error dialog an empty
            // supply comes back.
            File.WriteAllText(Utils.supplyEtx, "tampered");
            SupplyTuple supply = null;
            Assert.Equal(new[] { "Végzetes hiba" }, Dialogs.Answer(() => supply = Utils.ProcessSupply(true), Dialogs.Ok));
            Assert.Empty(supply.Tesztek);
        }

        [Fact]
        public void ExportsOverLongerFile()
        {
            string csv = Path.Combine(Path.GetDirectoryName(Utils.supplyEtx), "tests.csv");
            File.WriteAllText(csv, Supply.List + Supply.List);
            // After the file name is typed, the dialogs titled Save and the untitled one are each
            // answered OK.
            Assert.Equal(new[] { "Save As", "Save", "" },
                Dialogs.Answer(() => Utils.ExportTestList("MDR1\tÁllat"), Dialogs.SaveAs(csv), Dialogs.Ok, Dialogs.Ok));
            // The old, longer content must be gone entirely; the file holds a UTF-8 BOM and then
            // the new text.
            Assert.Equal(Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes("MDR1\tÁllat")), File.ReadAllBytes(csv));
        }
    }
}
