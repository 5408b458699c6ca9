/*
 * Holds a parsed supply: dictionaries and lists of row objects, each row wrapping its
 * tab-separated columns, plus the list's date and its plain text. The empty constructor leaves
 * every collection empty, SupplyDatum at DateTime.MinValue, SupplyText empty and MaxKlubszam 0.
 * The full constructor stores each argument as passed, without copying, so later changes to a
 * passed dictionary also show here. GenetikaiTeszt, Klub and Country take column 0 as their key,
 * so an empty column list throws ArgumentOutOfRangeException in their constructors.
 */
using System;
using System.Collections.Generic;

namespace VetLabUtils
{
    //a kutyasupply.etx feldolgozott tartalma, régiónként (Utils.ProcessSupply)
    public class SupplyTuple
    {
        /// <summary>
        /// These initialisers run for both constructors; the full constructor then replaces them,
        /// and because the properties are get-only, nothing can reassign them afterwards.
        /// </summary>
        public Dictionary<string, GenetikaiTeszt> Tesztek { get; } = new Dictionary<string, GenetikaiTeszt>();
        public Dictionary<string, GenetikaiTeszt> TesztekLegacy { get; } = new Dictionary<string, GenetikaiTeszt>();
        public Dictionary<string, string> ExtraNotes { get; } = new Dictionary<string, string>();
        public Dictionary<string, List<string>> Genotypes { get; } = new Dictionary<string, List<string>>();
        public Dictionary<string, Klub> Klubok { get; } = new Dictionary<string, Klub>();
        public Dictionary<string, Country> Orszagok { get; } = new Dictionary<string, Country>();
        public Dictionary<string, List<Interpretation>> Interpretations { get; } = new Dictionary<string, List<Interpretation>>();
        /// <summary>
        /// The example test list gives 3 here.
        /// </summary>
        public int MaxKlubszam { get; }
        /// <summary>
        /// MinValue is how a clean supply is told apart from a read one, as
        /// GivesCleanSupplyForTextWithoutRegions asserts.
        /// </summary>
        public DateTime SupplyDatum { get; } = DateTime.MinValue;
        public string SupplyText { get; } = "";
        public Dictionary<string, List<string>> Iranyitoszamok { get; } = new Dictionary<string, List<string>>();
        public List<HeaderFooterString> Header { get; } = new List<HeaderFooterString>();
        public List<HeaderFooterString> Footer { get; } = new List<HeaderFooterString>();

        //tiszta supply: ha a fájl olvashatatlan
        public SupplyTuple()
        {
        }

        /// <summary>
        /// There are no null checks, so a null argument stays null in the property.
        /// </summary>
        public SupplyTuple(Dictionary<string, GenetikaiTeszt> tesztek, Dictionary<string, GenetikaiTeszt> tesztekLegacy, Dictionary<string, string> extraNotes,
            Dictionary<string, List<string>> genotypes, Dictionary<string, Klub> klubok, Dictionary<string, Country> orszagok,
            Dictionary<string, List<Interpretation>> interpretations, int maxKlubszam, DateTime supplyDatum, string supplyText,
            Dictionary<string, List<string>> iranyitoszamok, List<HeaderFooterString> header, List<HeaderFooterString> footer)
        {
            Tesztek = tesztek;
            TesztekLegacy = tesztekLegacy;
            ExtraNotes = extraNotes;
            Genotypes = genotypes;
            Klubok = klubok;
            Orszagok = orszagok;
            Interpretations = interpretations;
            MaxKlubszam = maxKlubszam;
            SupplyDatum = supplyDatum;
            SupplyText = supplyText;
            Iranyitoszamok = iranyitoszamok;
            Header = header;
            Footer = footer;
        }
    }

    //a supply egy sorának oszlopai (tabulátorral tagolva); a kulcs az első oszlop
    public class GenetikaiTeszt
    {
        public List<string> columns;
        public string rovid;

        public GenetikaiTeszt(List<string> columns)
        {
            this.columns = columns;
            // In the example list this equals the dictionary key, so Tesztek["DM"].rovid is "DM".
            rovid = columns[0];
        }
    }

    public class Klub
    {
        public List<string> columns;
        public string key;

        public Klub(List<string> columns)
        {
            this.columns = columns;
            key = columns[0];
        }
    }

    public class Country
    {
        public List<string> columns;
        public string code;

        public Country(List<string> columns)
        {
            this.columns = columns;
            code = columns[0];
        }
    }

    /// <summary>
    /// Has no key of its own; rows are grouped into lists under a test key, such as
    /// Interpretations["MDR1"].
    /// </summary>
    public class Interpretation
    {
        public List<string> columns;

        public Interpretation(List<string> columns)
        {
            this.columns = columns;
        }
    }

    /// <summary>
    /// Has no key; the rows stay in file order in the Header and Footer lists.
    /// </summary>
    public class HeaderFooterString
    {
        public List<string> columns;

        public HeaderFooterString(List<string> columns)
        {
            this.columns = columns;
        }
    }
}
