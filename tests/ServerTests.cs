/*
 * Integration tests that run Utils against local SFTP and MySQL servers. Each test first gets a
 * new supply folder holding the example list, encrypted. Tests arrange the server's download
 * folder through the private SFTP client that Utils itself holds, read by reflection, so they go
 * through the same connection settings. Dispose resets that folder to a single empty
 * kutyasupply.etx after each test.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using MySql.Data.MySqlClient;
using Renci.SshNet;
using Xunit;

namespace VetLabUtils.Tests
{
    //against the servers that servers.sh starts on this machine (VETLAB_HOST=127.0.0.1)
    public class ServerTests : IDisposable
    {
        //the SFTP client that Utils holds
        static readonly FieldInfo sftpField = typeof(Utils).GetField("sftp", BindingFlags.NonPublic | BindingFlags.Static);

        public ServerTests()
        {
            // Any other value, or a missing variable, fails the test before any server is touched.
            Assert.Equal("127.0.0.1", Environment.GetEnvironmentVariable("VETLAB_HOST"));
            Supply.UseNewFolder();
            Supply.Write(Utils.supplyEtx, Supply.List);
        }

        static void OnServer(Action<SftpClient> work)
        {
            // The client is connected only for the work and is always disconnected, even when an
            // assertion inside the work throws.
            SftpClient sftp = (SftpClient)sftpField.GetValue(null);
            sftp.Connect();
            try
            {
                sftp.ChangeDirectory("download");
                work(sftp);
            }
            finally
            {
                sftp.Disconnect();
            }
        }

        //the download/ folder then holds only the files given by name and text
        static void Arrange(params string[] nameThenText)
        {
            OnServer(sftp =>
            {
                foreach (string name in Files(sftp))
                {
                    sftp.DeleteFile(name);
                }
                // Arguments come in pairs, a name at an even index and its text after it;
                // Arrange("a", "x", "b", "") leaves a holding x and b empty.
                for (int i = 0; i < nameThenText.Length; i += 2)
                {
                    sftp.UploadFile(new MemoryStream(Encoding.UTF8.GetBytes(nameThenText[i + 1])), nameThenText[i]);
                }
            });
        }

        //leaves download/ as servers.sh makes it
        public void Dispose()
        {
            Arrange("kutyasupply.etx", "");
        }

        static List<string> Files(SftpClient sftp)
        {
            // Ordinal sorting makes the comparison independent of the server's listing order.
            return sftp.ListDirectory(".").Where(file => !file.IsDirectory).Select(file => file.Name).OrderBy(name => name, StringComparer.Ordinal).ToList();
        }

        [Fact]
        public void OpensAndClosesDatabase()
        {
            Utils.InitSQLConnection();
            Utils.OpenSQL();
            Assert.Equal(ConnectionState.Open, Utils.myConnection.State);
            // SELECT DATABASE() returns the current schema, so this pins the database that the
            // connection string selects.
            Assert.Equal("kuponok", new MySqlCommand("SELECT DATABASE()", Utils.myConnection).ExecuteScalar());
            Utils.CloseSQL();
            Assert.Equal(ConnectionState.Closed, Utils.myConnection.State);
        }

        [Fact]
        public void UploadsSupplyWithNewStamp()
        {
            // Upload must replace the tests stamp in the marker name with the new one and
            // overwrite the old list.
            Arrange("goofyversion_1.2.3_staff_4.5.6_tests_20260101000000", "", "kutyasupply.etx", "old");
            // An empty title list means no dialog opened.
            Assert.Empty(Dialogs.Answer(() => Utils.UploadToSFTP("20261213120000")));
            OnServer(sftp =>
            {
                Assert.Equal(new[] { "goofyversion_1.2.3_staff_4.5.6_tests_20261213120000", "kutyasupply.etx" }, Files(sftp));
                //SSH.NET 2020.0.2's ReadAllText gave the bytes of the deleted file here; DownloadFile reads the new one
                MemoryStream uploaded = new MemoryStream();
                sftp.DownloadFile("kutyasupply.etx", uploaded);
                // The uploaded file must match the local encrypted file byte for byte.
                Assert.Equal(File.ReadAllBytes(Utils.supplyEtx), uploaded.ToArray());
            });
            //published again with the same stamp, the marker stays
            Assert.Empty(Dialogs.Answer(() => Utils.UploadToSFTP("20261213120000")));
            OnServer(sftp => Assert.Equal(new[] { "goofyversion_1.2.3_staff_4.5.6_tests_20261213120000", "kutyasupply.etx" }, Files(sftp)));
        }

        [Fact]
        public void UploadShowsErrorWhenServerIsUnreachable()
        {
            object sftp = sftpField.GetValue(null);
            //nothing listens on port 1
            sftpField.SetValue(null, new SftpClient("127.0.0.1", 1, "nobody", "nothing"));
            try
            {
                // The one error dialog is expected to be titled Hiba and is answered OK.
                Assert.Equal(new[] { "Hiba" }, Dialogs.Answer(() => Utils.UploadToSFTP("20261213120000"), Dialogs.Ok));
            }
            finally
            {
                sftpField.SetValue(null, sftp);
            }
        }

        [Fact]
        public void OffersAndDownloadsNewerInstaller()
        {
            // The marker's first version, 9.1, is newer than the running 9.0, so an update is
            // offered.
            Arrange("goofyversion_9.1_staff_1.0_tests_20000101000000", "", "VetLabMegrendelo_Installer.exe", "installer");
            string installer = Path.Combine(Path.GetDirectoryName(Utils.supplyEtx), "VetLabMegrendelo_Installer.exe");
            bool result = false;
            //the download is no program, so it can't be started: the user is told so, the download stays, and the program goes on
            Assert.Equal(new[] { "New version", "Save As", "Error" }, Dialogs.Answer(() => result = Utils.CheckNewVersion(new[] { 9, 0 }, false, true),
                Dialogs.Ok, Dialogs.SaveAs(installer), Dialogs.Ok));
            // True means the program goes on, which is the opposite of the installer-started case
            // in the example program.
            Assert.True(result);
            Assert.Equal("installer", File.ReadAllText(installer));
        }

        [Fact]
        public void OffersAndDownloadsNewerTestList()
        {
            // Only the date changes, to 2026-12-24, matching the marker stamp 20261224000000,
            // which is later than the local 2026-12-01 08:00:00.
            string newList = Encrypt.EncryptString(Supply.List.Replace("2026-12-01", "2026-12-24"), Utils.supplyJelszo);
            Arrange("goofyversion_1.0_staff_1.0_tests_20261224000000", "", "kutyasupply.etx", newList);
            string oldList = File.ReadAllText(Utils.supplyEtx);
            bool result = false;
            Assert.Equal(new[] { "Új tesztlista" }, Dialogs.Answer(() => result = Utils.CheckNewVersion(new[] { 1, 0 }), Dialogs.Ok));
            Assert.True(result);
            // The old encrypted text moves to the backup, and the new one is stored exactly as it
            // was uploaded.
            Assert.Equal(oldList, File.ReadAllText(Utils.saveSupply));
            Assert.Equal(newList, File.ReadAllText(Utils.supplyEtx));
        }

        [Fact]
        public void StaysQuietWhenNothingIsNewer()
        {
            //the ordering program reads the first version; the marker's stamp is the local list's date
            Arrange("goofyversion_1.0_staff_2.0_tests_20261201080000", "");
            bool result = false;
            // 1.0 is not newer than 1.0 and the stamp equals the local date, so no dialog opens
            // and the check returns true.
            Assert.Empty(Dialogs.Answer(() => result = Utils.CheckNewVersion(new[] { 1, 0 }, false)));
            Assert.True(result);
        }
    }
}
