using System;
using System.IO;
using System.Linq;
using VetLabUtils;

//A hívó programok része, és nem több:
//  publish FILE STAMP: a staff edition; a FILE tesztlistát titkosítva a supplyEtx-be írja, majd feltölti (STAMP: yyyyMMddHHmmss)
//  start VERSION: a megrendelő program indulása (pl. start 1.0)
static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        if (args.Length == 3 && args[0] == "publish")
        {
            Utils.ConditionallyCreateDirectories();
            File.WriteAllText(Utils.supplyEtx, Encrypt.EncryptString(File.ReadAllText(args[1]), Utils.supplyJelszo));
            Utils.UploadToSFTP(args[2]);
            return 0;
        }
        if (args.Length == 2 && args[0] == "start")
        {
            Utils.ConditionallyCreateDirectories();
            Utils.InitSQLConnection();
            Utils.OpenSQL();
            Console.WriteLine("Database: " + Utils.myConnection.State);
            Utils.CloseSQL();
            //false: the installer of the new version was started, so the program closes
            if (!Utils.CheckNewVersion(args[1].Split('.').Select(int.Parse).ToArray(), false))
            {
                return 0;
            }
            SupplyTuple supply = Utils.ProcessSupply(true);
            Console.WriteLine("Test list of " + supply.SupplyDatum.ToString("yyyy-MM-dd HH:mm:ss"));
            Console.WriteLine("Tests: " + string.Join(", ", supply.Tesztek.Keys));
            Utils.ExportTestList(supply.SupplyText);
            return 0;
        }
        Console.Error.WriteLine("usage: Example publish FILE STAMP | Example start VERSION");
        return 2;
    }
}
