/*
 * Collects the shared static helpers for a desktop client that keeps an encrypted supply file in
 * local app data, talks to a MySQL database and to an SFTP server's "download" folder, and shows
 * its own WinForms dialogs. The supply file is read by ProcessSupply(bool), which decrypts it,
 * falls back to a backup copy, then hands the plain text to ProcessSupply(string), which splits it
 * into "#region" blocks of tab-separated rows. CheckNewVersion compares the local supply date and
 * the program version with the stamp and versions encoded in the remote "goofyversion_..." file
 * name. UploadToSFTP rewrites that file name and replaces the remote supply, and DownloadSupply
 * pulls the remote supply after backing up the local one. All SFTP work goes through the single
 * static client, which each method connects and disconnects itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Globalization;
using System.IO;
using MySql.Data.MySqlClient;
using System.Text.RegularExpressions;
using Renci.SshNet.Common;
using MigraDocCore.DocumentObjectModel;
using System.Security.Cryptography;

namespace VetLabUtils
{
    public class Utils
    {
        /// <summary>
        /// Character table for Encode/Decode: EncoderDictionary gives each character its position
        /// as a code, so the first character becomes "&amp;X0$". It must stay declared above
        /// PrivateEncoder, because static initializers run in text order.
        /// </summary>
        public static string extrachars = "ÄäÀàÁáÂâÃãÅåǍǎĄąĂăÆæĀāÇçĆćĈĉČčĎđĐďðÈèÉéÊêËëĚěĘęĖėĒēĜĝĢģĞğĤĥÌìÍíÎîÏïıĪīĮįĴĵĶķĹĺĻļŁłĽľÑñŃńŇňŅņÖöÒòÓóÔôÕõŐőØøŒœŔŕŘřẞßŚśŜŝŞşŠšȘșŤťŢţÞþȚțÜüÙùÚúÛûŰűŨũŲųŮůŪūŴŵÝýŸÿŶŷŹźŽžŻż";
        public static string extracharsBase = "AaAaAaAaAaAaAaAaAaAaAaCcCcCcCcDdDddEeEeEeEeEeEeEeEeGgGgGgHhIiIiIiIiiIiIiJjKkLlLlLlLlNnNnNnNnOoOoOoOoOoOoOoOoRrRrSsSsSsSsSsSsTtTtTtTtUuUuUuUuUuUuUuUuUuWwYyYyYyZzZzZz";
        /// <summary>
        /// Maps lowercase colour names to MigraDoc colours; a name not in the map throws
        /// KeyNotFoundException when indexed.
        /// </summary>
        public static Dictionary<string, MigraDocCore.DocumentObjectModel.Color> colorDictionary = new Dictionary<string, Color>()
        {
            { "red", Color.FromCmyk(0,67,80,2) },
            { "green", Color.FromCmyk(100,0,100,20) },
            { "grey", Color.FromCmyk(0,0,0,6) },
            { "yellow", Color.FromCmyk(0,0,100,0) },
            { "black", Colors.Black },
            { "darkred", Colors.Red }
        };
        
        /// <summary>
        /// Lowercases first because ToTitleCase leaves words that are all capitals unchanged;
        /// "BLACK LABRADOR" becomes "Black Labrador" only after ToLower. The current culture
        /// decides the casing rules, and null input throws.
        /// </summary>
        public static string TitleCase(string value)
        {
            //Metódus: http://msdn.microsoft.com/en-us/library/system.globalization.textinfo.totitlecase.aspx
            //System.Globalization benne van a "using" részeknél
            return CultureInfo.CurrentCulture.TextInfo.ToTitleCase(value.ToLower());
        }

        public static string FirstUpper(string text)
        {
            // Empty input is returned as is so text[0] is never read; null still throws on Length.
            if (text.Length < 1) return text;

            return char.ToUpper(text[0]) + text.Substring(1);
        }

        /// <summary>
        /// The culture's English name is lowercased but inputName is not, so the caller must pass
        /// lowercase text: "hungarian" matches "Hungarian (Hungary)", while "Hungarian" matches
        /// nothing.
        /// </summary>
        public static InputLanguage GetInputLanguageByName(string inputName)
        {
            // Returns the first match in the order the installed layouts are listed, so a short
            // prefix can match an unintended language.
            foreach (InputLanguage language in InputLanguage.InstalledInputLanguages)
            {
                if (language.Culture.EnglishName.ToLower().StartsWith(inputName))
                    return language;
            }
            // Null means no installed layout matched; callers must check before passing it to
            // SetKeyboardLayout.
            return null;
        }

        //SQL management
        public static string localAppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelneNor");
        /// <summary>
        /// Both folders are created by ConditionallyCreateDirectories, which must run before any
        /// supply file is written here.
        /// </summary>
        public static string myDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Velnenor");

        //CREDENTIALS!
        public static String supplyJelszo = "SUPPLY_PASSWORD_PLACEHOLDER";
        /// <summary>
        /// Plain file name of the supply; the same name is used for the remote file on the SFTP
        /// server and, with "_new" appended, for its temporary upload.
        /// </summary>
        private static String supplyEtxBase = "kutyasupply.etx";
        /// <summary>
        /// Main local supply path, built from localAppData, which is initialized earlier in the
        /// text and is therefore already set.
        /// </summary>
        public static String supplyEtx = Path.Combine(localAppData, supplyEtxBase);
        /// <summary>
        /// Backup path: DownloadSupply moves the old supply here, and ProcessSupply(bool) restores
        /// from it when the main file cannot be read or decrypted.
        /// </summary>
        public static String saveSupply = Path.Combine(localAppData, supplyEtxBase + "_save");
        private static string sqlusername = "SQL_USER_PLACEHOLDER";
        private static string sqlpasswd = "SQL_PASSWORD_PLACEHOLDER";
        /// <summary>
        /// The VETLAB_HOST environment variable overrides the fallback host; SFTP uses the same
        /// rule.
        /// </summary>
        private static string sqlhost = Environment.GetEnvironmentVariable("VETLAB_HOST") ?? "203.0.113.10";
        private static string sqldb = "kuponok";
        //SQL connections            
        public static MySqlConnectionStringBuilder conn_string = new MySqlConnectionStringBuilder();
        /// <summary>
        /// Holds a connection with no connection string until InitSQLConnection replaces it.
        /// </summary>
        public static MySqlConnection myConnection = new MySqlConnection();
        private static string sftpusername = "SFTP_USER_PLACEHOLDER";
        private static string sftppasswd = "SFTP_PASSWORD_PLACEHOLDER";
        private static string sftphost = Environment.GetEnvironmentVariable("VETLAB_HOST") ?? "203.0.113.10";
        private static int sftpport = 22;
        /// <summary>
        /// Built during type initialization from the fields above, which must stay declared before
        /// it; the constructor does not connect, so every method using it calls Connect and
        /// Disconnect itself.
        /// </summary>
        private static Renci.SshNet.SftpClient sftp = new Renci.SshNet.SftpClient(sftphost, sftpport, sftpusername, sftppasswd);
        public static Dictionary<string, string> FajokSzotara = new Dictionary<string, string> { { "1", "dog" } };


        /// <summary>
        /// InitSQLConnection must run first, or this opens the placeholder connection that has no
        /// connection string.
        /// </summary>
        public static void OpenSQL()
        {
            myConnection.Open();
        }

        public static void CloseSQL()
        {
            myConnection.Close();
        }

        //ha nem léteznek, létrehozzuk a szükséges mappákat
        public static void ConditionallyCreateDirectories()
        {
            //ha nem volt még ilyen mappa, csináljunk egyet (ebben több minden fog elhelyezkedni)
            if (!Directory.Exists(localAppData))
            {
                // localAppData holds supplyEtx and saveSupply, so file reads and moves there fail
                // until this folder exists.
                Directory.CreateDirectory(localAppData);
            }

            //dogs mappa létrehozása
            if (!Directory.Exists(myDirectory))
            {
                Directory.CreateDirectory(myDirectory);
            }
        }

        //inicializaljuk az SQL kapcsolatot
        public static void InitSQLConnection()
        {
            // Fills the shared builder from the static credential fields; the timeout is in
            // seconds.
            conn_string.Server = sqlhost;
            conn_string.UserID = sqlusername;
            conn_string.Password = sqlpasswd;
            conn_string.Database = sqldb;
            conn_string.ConnectionTimeout = 30;
            // Replaces the object in myConnection; any earlier connection object is not closed
            // here, so CloseSQL must be called on it first.
            myConnection = new MySqlConnection(conn_string.ToString());
        }

        /// <summary>
        /// Character-to-index table used by Encode; its initializer needs extrachars, which is
        /// declared earlier, to be already set.
        /// </summary>
        private static Dictionary<string, string> PrivateEncoder = EncoderDictionary();
        /// <summary>
        /// Index-to-character table used by Decode. It must follow PrivateEncoder, which would
        /// still be null if this line ran first.
        /// </summary>
        private static Dictionary<string, string> PrivateDecoder = Reverse(PrivateEncoder);

        //GUI Language management
        public static void SetKeyboardLayout(InputLanguage layout)
        {
            InputLanguage.CurrentInputLanguage = layout;
        }

        /// <summary>
        /// Returns whether the input carries the "QR_v_" tag, plus the major and minor numbers;
        /// untagged input yields (false, [1, 0]).
        /// </summary>
        public static Tuple<bool, int[]> CheckQRVersion(string bemenet)
        {
            bool vQRtag = false;
            int[] versionCode = { 1, 0 };
            if (bemenet.StartsWith("QR_v_"))
            {
                vQRtag = true;
                // Only the text before the first ';' holds the version, as in "QR_v_2.1;..."
                // giving "QR_v_2.1".
                string versionString = bemenet.Split(';')[0];
                // TrimStart removes any leading 'Q', 'R', '_' or 'v' characters, so "QR_v_2.1"
                // becomes "2.1".
                versionString = versionString.TrimStart("QR_v_".ToCharArray()); //TrimStart is easier to manage than StartsWith
                string[] stringArray = versionString.Split('.');
                for (int i = 0; i < 2; i++)
                {
                    // Needs at least two numeric dot-separated parts: "2" alone throws
                    // IndexOutOfRangeException, and "2.x" throws FormatException.
                    versionCode[i] = int.Parse(stringArray[i]);
                }
            }
            return Tuple.Create(vQRtag, versionCode);
        }

        /// <summary>
        /// Array form of the list comparison below, used to compare QR versions.
        /// </summary>
        public static bool IsNewer(int[] l1, int[] l2)
        {
            return IsNewer(l1.ToList(), l2.ToList());
        }

        //igénylésérősségtámogatás miatt
        public static bool IsNewer(string[] l1, int[] l2)
        {
            // Converts each dot-separated part, so "1.2.x" becomes [1, 2, 0]; CheckNewVersion uses
            // this on the version read from the remote file name.
            List<int> ints1 = new List<int>();
            List<int> ints2 = l2.ToList();
            foreach (string s in l1)
            {
                int number;
                if (int.TryParse(s, out number))
                {
                    ints1.Add(number);
                }
                else
                {
                    ints1.Add(0); //hátha valamikor lesz verzió, amelyben belső verziószámozás is lesz
                }
            }
            return IsNewer(ints1, ints2);
        }

        //ellenőrzi, hogy verziószámban l1 aktuálisabb-e, mint l2. Tfh mindkettő halmazbeli rendezett elemelőjelek alapján, "."-al tagolva
        public static bool IsNewer(List<int> l1, List<int> l2)
        {
            // Only the common prefix is compared: [1, 3] against [1, 2, 9] compares [1, 3] with
            // [1, 2] and returns true at the second element.
            int maxSignificance = Math.Min(l1.Count, l2.Count);
            if (maxSignificance == 0)
            {
                // Reached when the prefixes are equal all the way down, so equal versions, and [1,
                // 2, 1] against [1, 2], both return false.
                return false;
            }
            List<int> l1comparison = l1.Take(maxSignificance).ToList();
            List<int> l2comparison = l2.Take(maxSignificance).ToList();
            if (l1comparison[0] > l2comparison[0])
            {
                return true;
            }
            if (l1comparison[0] < l2comparison[0])
            {
                return false;
            }
            // Equal leading numbers defer to the next position by dropping the first element of
            // each list.
            return IsNewer(l1comparison.Skip(1).ToList(), l2comparison.Skip(1).ToList());
        }

        /// <summary>
        /// Cuts at the last '(', so "Foo (F)" becomes "Foo " with the trailing space kept; text
        /// without '(' is returned unchanged.
        /// </summary>
        public static string RemoveAbbrev(string s)
        {
            int stringIndex = s.LastIndexOf('(');
            if (stringIndex < 0) return s;
            return s.Substring(0, stringIndex);       
        }

        public static string GetAbbrev(string s)
        {
            if (s.Contains("("))
            {
                int stringIndex = s.LastIndexOf('(');
                // Takes the text from the last '(' and trims brackets from both ends, so "Foo (F)"
                // gives "F"; text without '(' is returned whole.
                return s.Substring(stringIndex).Trim('(', ')');
            }
            else
            {
                return s;
            }
        }

        /// <summary>
        /// Reverses Encode. It first expands "&amp;CSERE:key$" markers and then "&amp;Xn$" markers,
        /// both through PrivateDecoder, whose keys are index strings: "&amp;X0$" and
        /// "&amp;CSERE:0$" both become the first character of extrachars.
        /// </summary>
        public static string Decode(string text)
        {
            int pos = 0;
            int newpos;
            string txt = text;
            string key;
            string typ;
            // Each pass replaces every copy of one marker. A key missing from PrivateDecoder
            // throws KeyNotFoundException, and a marker with no closing '$' makes Substring throw.
            while (txt.Contains("&CSERE:"))
            {
                pos = txt.IndexOf("&CSERE:", pos);
                newpos = txt.IndexOf("$", pos);
                typ = "&CSERE:";
                key = txt.Substring((pos + typ.Length), (newpos - pos - typ.Length));
                // The empty entry added in EncoderDictionary makes "&CSERE:$" decode to nothing.
                txt = txt.Replace(typ + key + "$", PrivateDecoder[key]);
            }
            // Matches "&X", one or more digits, then "$"; the match is removed from every place it
            // occurs, then the search starts again until nothing is left.
            string pattern = "\\&X\\d+\\$";
            while (true)
            {
                Match ma = Regex.Match(txt, pattern);
                if (ma.Success)
                {
                    txt = txt.Replace(ma.Value, PrivateDecoder[ma.Value.Replace("&X","").Replace("$","")]);
                }
                else
                {
                    break;
                }
            }
            return txt;
        }

        /// <summary>
        /// Builds the character-to-index table. A character listed twice in extrachars keeps its
        /// later index, because each assignment overwrites the one before.
        /// </summary>
        private static Dictionary<string, string> EncoderDictionary()
        {
            Dictionary<string, string> retval = new Dictionary<string, string>();
            for (int i = 0; i < extrachars.Length; i++)
            {
                retval[extrachars[i].ToString()] = i.ToString();
            }
            // The empty key maps to the empty string so that Reverse gives PrivateDecoder[""] = ""
            // for empty "&CSERE:$" markers.
            retval[""] = "";
            return retval;
        }

        /// <summary>
        /// Replaces every character found in extrachars with "&amp;X&lt;index&gt;$", so "Ä1"
        /// becomes "&amp;X0$1".
        /// </summary>
        public static string Encode(string text)
        {
            string txt = text;
            for (int i = 0; i < text.Length; i++)
            {
                char me = text[i];
                if (PrivateEncoder.ContainsKey(me.ToString()))
                {
                    // Replace works on the whole string, so a repeated character is encoded the
                    // first time it is met, and later visits find nothing to replace. The inserted
                    // '&', 'X', digits and '$' are not in the table, so they are never encoded
                    // again.
                    txt = txt.Replace(me.ToString(), "&X" + PrivateEncoder[me.ToString()] + "$");
                }
            }
            return txt;
        }

        /// <summary>
        /// Swaps keys and values. When two keys share a value, the key enumerated later wins.
        /// </summary>
        public static Dictionary<string, string> Reverse(Dictionary<string,string> old_dic)
        {
            Dictionary<string, string> retval = new Dictionary<string, string>();
            foreach(string key in old_dic.Keys)
            {
                retval[old_dic[key]] = key;
            }
            return retval;
        }

        /// <summary>
        /// Maps each key to itself, producing a lookup with the same key set.
        /// </summary>
        public static Dictionary<string, string> KeyDic(Dictionary<string, string> old_dic)
        {
            Dictionary<string, string> retval = new Dictionary<string, string>();
            foreach (string key in old_dic.Keys)
            {
                retval[key] = key;
            }
            return retval;
        }

        /// <summary>
        /// Maps each value to itself; duplicate values collapse into one entry.
        /// </summary>
        private static Dictionary<string, string> ValueDic(Dictionary<string, string> old_dic)
        {
            Dictionary<string, string> retval = new Dictionary<string, string>();
            foreach (string key in old_dic.Keys)
            {
                retval[old_dic[key]] = old_dic[key];
            }
            return retval;
        }

        /// <summary>
        /// Adds seven suffixed variants per entry, applying the same suffix to key and value: {"a":
        /// "b"} also gets "a:"→"b:", "a*"→"b*", "a:*"→"b:*", "a "→"b ", "a: "→"b: ", "a:* "→"b:* "
        /// and "a* "→"b* ".
        /// </summary>
        public static Dictionary<string, string> ExtendDic(Dictionary<string,string> old_dic)
        {
            Dictionary<string, string> retval = new Dictionary<string, string>();
            foreach (string key in old_dic.Keys)
            {
                retval[key] = old_dic[key];
                retval[key+":"] = old_dic[key]+":";
                retval[key+"*"] = old_dic[key]+"*";
                retval[key + ":*"] = old_dic[key] + ":*";
                retval[key + " "] = old_dic[key] + " ";
                retval[key + ": "] = old_dic[key] + ": ";
                retval[key + ":* "] = old_dic[key] + ":* ";
                retval[key+"* "] = old_dic[key]+"* ";
            }
            return retval;
        }

        /// <summary>
        /// Writes d2 into d1 in place, with d2 winning on shared keys, and returns the same d1
        /// instance, so the caller's first dictionary is changed.
        /// </summary>
        public static Dictionary<string, string> MergeDic(Dictionary<string,string> d1, Dictionary<string,string> d2)
        {
            foreach (string key in d2.Keys)
            {
                d1[key] = d2[key];
            }
            return d1;
        }

        //Get date of goofy supply
        private static DateTime GetDateTimeFromSupply(string supplyEtx, string jelszo)
        {
            String beolvasSTR = File.ReadAllText(supplyEtx); //ha olvashatatlan, akkor Raise -> 0
            String decryptedSTR = Encrypt.DecryptString(beolvasSTR, jelszo);
            // Dropping '\r' lets files with either line ending split cleanly on '\n'.
            decryptedSTR = decryptedSTR.Replace("\r", "");
            String[] splitResult = decryptedSTR.Split('\n');
            bool regionTagEncountered = false;
            foreach (String line in splitResult)
            {
                // The date is the first line after the "#region DÁTUM" tag; read, decrypt and
                // parse errors are not caught here and reach the caller.
                if (line.StartsWith("#region DÁTUM"))
                {
                    regionTagEncountered = true;
                }
                else if (regionTagEncountered)
                {
                    return DateTime.ParseExact(line, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                }
            }
            // MinValue means the tag was missing or was the last line, so any remote date counts
            // as newer.
            return DateTime.MinValue;
        }


        /// <summary>
        /// Reads the default local supply with the built-in key.
        /// </summary>
        public static DateTime GetDateTimeFromSupply()
        {
            return GetDateTimeFromSupply(supplyEtx, supplyJelszo);
        }

        /// <summary>
        /// Writes the given text with File.Create, which truncates an existing file, using UTF-8;
        /// cancelling the dialog writes nothing.
        /// </summary>
        public static void ExportTestList(string supplyFileLines)
        {
            SaveFileDialog ofd = new SaveFileDialog
            {
                AddExtension = true,
                DefaultExt = "csv",
                Filter = "Csv files|*.csv|All files|*.*"
            };
            if (ofd.ShowDialog() == DialogResult.OK)
            {
                using (var outfile = new StreamWriter(File.Create(ofd.FileName),System.Text.Encoding.UTF8))
                {
                    outfile.Write(supplyFileLines);
                }
                MessageBox.Show("A tesztlistát elmentettem az alábbi néven:\r\n" + ofd.FileName);
            }
        }

        //SFTP upload: overwriting the goofyversion file and the supply
        public static void UploadToSFTP(string datumbelyegzo)
        {
            // Stays null until the name is built, so the cleanup in catch can call File.Exists
            // safely, since that returns false for null.
            string versiofileString = null;
            try
            {
                // Everything below works inside the remote "download" folder.
                sftp.Connect();
                sftp.ChangeDirectory("download");
                IEnumerable<Renci.SshNet.Sftp.SftpFile> ls = sftp.ListDirectory(".");
                string verziostringCURRENT = "0.0.0";
                string verziostringCURRENTstaff = "0.0.0"; //the other legacy compatibility reason
                Renci.SshNet.Sftp.SftpFile deletableGoofyversionFile = null;
                foreach (Renci.SshNet.Sftp.SftpFile fajl in ls)
                {
                    if (fajl.Name.StartsWith("goofyversion"))
                    {
                        // Version file names split on '_' as
                        // "goofyversion_1.2.3_staff_1.4.0_tests_<stamp>", giving [goofyversion,
                        // 1.2.3, staff, 1.4.0, tests, <stamp>]; part 1 is the client version and
                        // part 3 is the staff version. If several files match, the last one listed
                        // wins.
                        verziostringCURRENT = fajl.Name.Split('_')[1];
                        verziostringCURRENTstaff = fajl.Name.Split('_')[3];
                        deletableGoofyversionFile = fajl;
                    }
                }
                // Keeps both version numbers and replaces only the stamp. CheckNewVersion parses
                // part 5 as yyyyMMddHHmmss, so datumbelyegzo must be in that format for clients to
                // see the new supply.
                versiofileString = "goofyversion_" + verziostringCURRENT + "_staff_" + verziostringCURRENTstaff + "_tests_" + datumbelyegzo; //for legacy reasons
                // Creates an empty marker file with that name in the current working directory;
                // only its name carries information.
                File.Create(versiofileString).Dispose();

                using (FileStream fs = new FileStream(versiofileString, FileMode.Open))
                {
                    // The last argument allows overwriting, so uploading the same name twice does
                    // not fail.
                    sftp.UploadFile(fs, versiofileString, true);
                }
                //Forcing goofy to accept great new update process
                if (deletableGoofyversionFile != null && deletableGoofyversionFile.Name != versiofileString)
                {
                    // Removing the old version file leaves a single "goofyversion" file for
                    // CheckNewVersion to read.
                    sftp.Delete(deletableGoofyversionFile.Name);
                }
                //supply upload
                Renci.SshNet.Sftp.SftpFileAttributes supplyAttributes = sftp.GetAttributes(supplyEtxBase);
                // The remote supply's attributes were read before this upload so they can be
                // restored after the replacement; if the remote file does not exist, GetAttributes
                // throws and the catch block runs.
                using (FileStream fs = new FileStream(supplyEtx, FileMode.Open))
                {
                    // Uploading under a temporary name means the remote supply is only deleted
                    // after the whole new copy has arrived.
                    sftp.UploadFile(fs, supplyEtxBase + "_new");
                }
                sftp.DeleteFile(supplyEtxBase);
                sftp.RenameFile(supplyEtxBase + "_new", supplyEtxBase);
                // The renamed file gets the old file's attributes, such as permissions, back.
                sftp.SetAttributes(supplyEtxBase, supplyAttributes);
                sftp.Disconnect();
                // Removes the local marker only after every remote step has succeeded; the catch
                // block does the same on failure.
                File.Delete(versiofileString);
            }
            catch
            {
                sftp.Disconnect();
                if (File.Exists(versiofileString))
                {
                    File.Delete(versiofileString);
                }
                MessageBox.Show("A feltöltés során hiba történt. Valószínűleg nem működik a netkapcsolat. Amennyiben mégis van internet, jelezd a hibát a programozónak.", "Hiba", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Returns false only after the installer was started, and true otherwise. staff chooses
        /// which version in the file name counts and which installer is fetched, and angol switches
        /// the messages to English.
        /// </summary>
        public static bool CheckNewVersion(int[] version, bool staff = true, bool angol = false)
        {
            bool retval = true;
            // Loads the local supply first (!angol selects Hungarian error text there), so a
            // broken supply shows its error before any network work.
            DateTime localDateTime = Utils.ProcessSupply(!angol).SupplyDatum;
            try
            {
                sftp.Connect();
                sftp.ChangeDirectory("download");
                DateTime remoteDateTime = new DateTime();
                string verziosSTRING = string.Join(".", version);
                foreach (Renci.SshNet.Sftp.SftpFile fajl in sftp.ListDirectory("."))
                {
                    if (fajl.Name.StartsWith("goofyversion"))
                    {
                        try
                        {
                            // Part 5 of the name is the remote supply stamp. If parsing fails,
                            // remoteDateTime keeps its default and verziosSTRING keeps the local
                            // version, so neither prompt appears.
                            remoteDateTime = DateTime.ParseExact(fajl.Name.Split('_')[5], "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                            // Part 3 holds the staff version and part 1 the client version.
                            verziosSTRING = fajl.Name.Split('_')[staff ? 3 : 1];
                        }
                        catch
                        {
                            //default: no update available. Maybe message so that user might report it.
                        }
                    }
                }
                //update check
                if (IsNewer(verziosSTRING.Split('.'), version))
                {
                    // Only a strictly higher remote version reaches this prompt; equal versions
                    // return false from IsNewer.
                    DialogResult dret = MessageBox.Show((angol ? "A new version of the application is available. Please, do not use the former version.\r\nBy clicking button OK, you can download and install the new version.\r\nNew version number is " : "Elérhető a program új verziója. Kérjük, többé ne használja a korábbi verziót.\r\nAz OK gombra kattintva megkezdheti a program letöltését és telepítését.\r\nAz új verziószám: ")
                        + verziosSTRING,
                        angol ? "New version" : "Új verzió",
                        MessageBoxButtons.OKCancel,
                        MessageBoxIcon.Information,
                        MessageBoxDefaultButton.Button1);
                    if (dret == DialogResult.OK)
                    {
                        // The installer is downloaded from the "download" folder, which the client
                        // is still in from the listing above.
                        string executableName = staff ? "GoofyStaffEdition_Installer.exe" : "VetLabMegrendelo_Installer.exe";
                        SaveFileDialog saveSetup = new SaveFileDialog
                        {
                            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                            DefaultExt = "exe",
                            AddExtension = true,
                            Filter = angol ? "Executable files (*.exe) | *.exe" : "Futtatható fájlok (*.exe) | *.exe",
                            FileName = executableName
                        };
                        if (saveSetup.ShowDialog() == DialogResult.OK)
                        {
                            string fileName = saveSetup.FileName;
                            bool successfulDownload = true;
                            // An existing file is deleted first, because OpenWrite does not
                            // truncate and leftover bytes from a longer old file would remain.
                            if (File.Exists(fileName))
                            {
                                File.Delete(fileName);
                            }
                            using (FileStream fs = File.OpenWrite(fileName))
                            {
                                try
                                {
                                    sftp.DownloadFile(executableName, fs);
                                }
                                catch
                                {
                                    MessageBox.Show(angol ? "Error while downloading. Please, use the earlier version." : "Hiba a letöltés során. Kérjük, használja a korábbi verziót.", angol ? "Error" : "Hiba", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                    // After a failed download the installer is not started, and
                                    // retval stays true.
                                    successfulDownload = false;
                                }
                            }
                            //execute setup, close application
                            if (successfulDownload)
                            {
                                try
                                {
                                    Process.Start(fileName);
                                    // false tells the caller that the installer is running; it
                                    // also skips the supply prompt below.
                                    retval = false;
                                }
                                catch
                                {
                                    MessageBox.Show(angol ? "The new version was downloaded, but was not installed.\r\nPlease, continue the installation manually for using the updated application.\r\nYou can still use the former version."
                                        : "A programot letöltötte, de nem telepítette.\r\nKérjük, az új program használatához fejezze be a telepítést!\r\nA régi program továbbra is használható.", angol ? "Error" : "Hiba", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                }
                                try
                                {
                                    if (!retval) //only the started installer: after a failed start the user installs the download by hand
                                    {
                                        File.Delete(fileName);
                                    }
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }
                // Disconnects before DownloadSupply, which opens its own connection.
                try
                {
                    sftp.Disconnect();
                }
                catch
                {
                }
                if (retval) //if user does not download new program, then run if have new supply
                {
                    // The remote stamp must be later than the DÁTUM line of the local supply; an
                    // unreadable local supply gives MinValue, so any parsed remote stamp triggers
                    // the prompt.
                    if (remoteDateTime > localDateTime)
                    {
                        //display the message + datetime of current test list
                        string message = "Az elérhető tesztek listája frissült. A legutóbbi verzió kelte: " + remoteDateTime.ToString("yyyy.MM.dd HH:mm:ss")
                            + "\r\nKérjük, az OK gombra kattintva töltsd le az új fájlt!";
                        string title = "Új tesztlista";
                        if (MessageBox.Show(message, title, MessageBoxButtons.OKCancel, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1) == DialogResult.OK)
                        {
                            DownloadSupply();
                        }
                    }
                }
            }
            catch
            {
                sftp.Disconnect();
            }
            return retval;
        }
        //If user wants update
        //backup old supply, write new supply
        private static void DownloadSupply()
        {
            // Any failure is swallowed here; CheckNewVersion shows no result message.
            try
            {
                sftp.Connect();
                sftp.ChangeDirectory("download");
                // File.Move cannot overwrite, so an older backup is deleted before the current
                // supply is moved into its place.
                if (File.Exists(saveSupply))
                {
                    File.Delete(saveSupply);
                }
                File.Move(supplyEtx, saveSupply); //yeah, overwrite works worse
                // If the download fails, the main file may be empty or partial;
                // ProcessSupply(bool) then falls back to saveSupply on the next load.
                using (FileStream fs = File.OpenWrite(supplyEtx))
                {
                    sftp.DownloadFile(supplyEtxBase, fs);
                }
                sftp.Disconnect();
            }
            catch
            {
                sftp.Disconnect();
            }
        }

        /// <summary>
        /// Parses decrypted supply text into a SupplyTuple. A "#region NAME" line selects how the
        /// following tab-separated rows are read, and a "#section NAME" line labels INTERPRETATION
        /// rows.
        /// </summary>
        private static SupplyTuple ProcessSupply(string supplyFileLines)
        {
            // Empty text, including the "" left when decryption failed, gives an empty
            // SupplyTuple.
            if (!supplyFileLines.StartsWith("#region"))
            {
                //clean supply used if supply is not legible.
                return new SupplyTuple();
            }
            // Drops '\r' so Windows and Unix line endings split the same way.
            String[] splitResult = supplyFileLines.Replace("\r","").Split('\n');
            String region = "";
            String section = "";
            DateTime creationDate = DateTime.MinValue;
            Dictionary<string, GenetikaiTeszt> date_sensitive_tests = new Dictionary<string, GenetikaiTeszt>(); ;
            Dictionary<string, GenetikaiTeszt> date_insensitive_tests = new Dictionary<string, GenetikaiTeszt>(); ;
            Dictionary<string, string> extranotes = new Dictionary<string, string>(); //supply content
            Dictionary<string, List<string>> geno = new Dictionary<string, List<string>>(); ;
            Dictionary<string, Klub> allClubs = new Dictionary<string, Klub>(); ;
            Dictionary<string, List<Interpretation>> interpretations = new Dictionary<string, List<Interpretation>>();
            Dictionary<string, Country> countries = new Dictionary<string, Country>();
            Dictionary<string, List<string>> Range_dict = new Dictionary<string, List<string>>();
            int maxKlubszam = 0;
            List<HeaderFooterString> header_table_data = new List<HeaderFooterString>();
            List<HeaderFooterString> footer_table_data = new List<HeaderFooterString>();
            
            foreach (String sor in splitResult)
            {
                String trimmedLine = sor.Trim();
                // Region and section stay set until the next tag of the same kind; "#endregion"
                // and "#endsection" lines are only skipped and do not reset them.
                if (trimmedLine.StartsWith("#region"))
                {
                    region = trimmedLine.Replace("#region ", "");
                    continue;
                }
                else if (trimmedLine.StartsWith("#section"))
                {
                    section = trimmedLine.Replace("#section ", "");
                    continue;
                }
                else if (trimmedLine.StartsWith("#endregion") || trimmedLine.StartsWith("#endsection") || trimmedLine == "")
                {
                    continue;
                }
                // Every data row is split on tabs; each region's handler decides which columns it
                // needs.
                List<string> columns = trimmedLine.Split('\t').ToList();
                switch (region)
                {
                    case "DÁTUM":
                        // Each DÁTUM line overwrites the date, so the last one wins; a line in any
                        // other format throws FormatException.
                        creationDate = DateTime.ParseExact(trimmedLine, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                        break;
                    case "TESZTEK":
                        {
                            GenetikaiTeszt newtest = new GenetikaiTeszt(columns);
                            // Tests are keyed by rovid, so a repeated key keeps the last row;
                            // clubs, legacy tests and countries follow the same rule.
                            date_sensitive_tests[newtest.rovid] = newtest; //rovid = test key
                        }
                        break;
                    case "KLUBOK":
                        {
                            Klub club = new Klub(columns);
                            allClubs[club.key] = club;
                        }
                        break;
                    case "MAXKLUBSZAM":
                        {
                            // A failed parse sets maxKlubszam to 0, and a later line overwrites an
                            // earlier one.
                            int.TryParse(trimmedLine, out maxKlubszam);
                        }
                        break;
                    case "EXTRA_NOTES":
                        {
                            // Padding with two empty strings lets a row with only a key read
                            // columns[1] as "": "note1" gives extranotes["note1"] = "".
                            columns.AddRange(new string[] { "", "" });
                            extranotes[columns[0]] = columns[1];
                        }
                        break;
                    case "GENOTYPES":
                        {
                            columns.AddRange(new string[] { "", "" });
                            // "X\tA,B" gives geno["X"] = ["A", "B"]; a row with only a key gives
                            // [""].
                            geno[columns[0]] = columns[1].Split(',').ToList();
                        }
                        break;
                    case "INTERPRETATION":
                        {
                            // Interpretations are grouped under the current section name, which is
                            // "" before any "#section" line.
                            if (!interpretations.ContainsKey(section))
                            {
                                interpretations[section] = new List<Interpretation>();
                            }
                            interpretations[section].Add(new Interpretation(columns));
                        }
                        break;
                    case "TESZTEK_LEGACY":
                        {
                            GenetikaiTeszt newtest = new GenetikaiTeszt(columns);
                            date_insensitive_tests[newtest.rovid] = newtest;
                        }
                        break;
                    case "ORSZÁG":
                        {
                            Country newCountry = new Country(columns);
                            countries[newCountry.code] = newCountry;
                        }
                        break;
                    case "HEADER":
                        {
                            header_table_data.Add(new HeaderFooterString(columns));
                            break;
                        }
                    case "FOOTER":
                        {
                            footer_table_data.Add(new HeaderFooterString(columns));
                            break;
                        }
                    case "IRANYITOSZAM":
                        {
                            // Groups rows by their first column: "1000\tA" followed by "1000\tB"
                            // gives ["A", "B"]. A row without a tab throws on columns[1].
                            if (!Range_dict.ContainsKey(columns[0]))
                            {
                                Range_dict[columns[0]] = new List<string>() { columns[1] };
                            }
                            else
                            {
                                Range_dict[columns[0]].Add(columns[1]);
                            }
                            break;
                        }
                }
            }
            // The raw text is passed along too, so it can be exported later through
            // ExportTestList.
            return new SupplyTuple(date_sensitive_tests, date_insensitive_tests, extranotes, geno, allClubs, countries, interpretations, maxKlubszam, creationDate, supplyFileLines, Range_dict, header_table_data, footer_table_data);
        }

        /// <summary>
        /// Loads the local supply, falling back to the backup, and always returns a SupplyTuple,
        /// which is empty if both copies fail; magyar selects Hungarian or English for the error
        /// message.
        /// </summary>
        public static SupplyTuple ProcessSupply(bool magyar)
        {
            String beolvasSTR = "";
            String decryptedSTR = "";
            bool successfulRead = false;
            
            try
            {
                // Reading and decrypting share one try, so a missing file and a failed decryption
                // both go to the backup path.
                beolvasSTR = File.ReadAllText(supplyEtx); //ha olvashatatlan, akkor Raise -> 0
                decryptedSTR = Encrypt.DecryptString(beolvasSTR, supplyJelszo);
                successfulRead = true;
            }
            catch
            {
                //someone tampered supply or did not generate properly
                //try to load supply from backup
                if (File.Exists(saveSupply))
                {
                    // With no backup, beolvasSTR keeps whatever was read before, or "" if the read
                    // itself failed.
                    beolvasSTR = File.ReadAllText(saveSupply);
                }
                try
                {
                    // Runs even when no backup exists, in which case the main file's content is
                    // decrypted again.
                    decryptedSTR = Encrypt.DecryptString(beolvasSTR, supplyJelszo);
                    successfulRead = true;
                    if (File.Exists(supplyEtx))
                    {
                        File.Delete(supplyEtx);
                    }
                    // After the backup decrypts, it replaces the main file, so saveSupply no
                    // longer exists until the next DownloadSupply.
                    File.Move(saveSupply, supplyEtx);
                }
                catch
                {
                    //currently, no corrective action
                    //if both supply and back is corrupted, then can only be handled by wrting a new supply via login screen.
                }
            }
            // Parsing runs even after a failed read; decryptedSTR is then "" and the result is an
            // empty SupplyTuple.
            SupplyTuple supply = ProcessSupply(decryptedSTR);
            // The error dialog appears after parsing, and the empty supply is still returned so
            // callers keep running.
            if (!successfulRead)
            {
                MessageBox.Show(magyar ? "Sajnos, végzetes hiba lépett fel. A kutyasupply.etx fájlt nem tudtuk betölteni. Kérjük, lépjen kapcsolatba munkatársainkkal, hogy gondoskodjanak a hiba kijavításáról.\r\n+36 30 000 0000 / info@lab.example"
                    : "Unfortunately, a fatal error occurred. We could not load the file kutyasupply.etx. Please, contact our team, so that we can solve the problem.\r\n+36 30 000 0000 / info@lab.example", magyar ? "Végzetes hiba" : "Fatal error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return supply;
        }
    }
}
