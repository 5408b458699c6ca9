/*
 * Unit tests of the static helpers in Utils: casing, splitting off abbreviations, keyboard
 * layouts, program folders, QR version tags, version comparison, Encode and Decode, dictionary
 * builders, and the report colour and species tables. These tests use no temporary folder, so
 * CreatesProgramFolders creates the real folders under the user's profile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using MigraDocCore.DocumentObjectModel;
using Xunit;

namespace VetLabUtils.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void CasesText()
        {
            // TitleCase lowers each word and capitalises its first letter, while FirstUpper
            // capitalises only the first character and leaves an empty string empty.
            Assert.Equal("Kiss János", Utils.TitleCase("kISS jÁNOS"));
            Assert.Equal("Kiss jános", Utils.FirstUpper("kiss jános"));
            Assert.Equal("", Utils.FirstUpper(""));
        }

        [Fact]
        public void SplitsNameAndAbbreviation()
        {
            // The text inside the parentheses is the abbreviation; RemoveAbbrev keeps the space
            // before the parenthesis, and without parentheses both methods return the whole text.
            Assert.Equal("PRA", Utils.GetAbbrev("Progressive retinal atrophy (PRA)"));
            Assert.Equal("Progressive retinal atrophy ", Utils.RemoveAbbrev("Progressive retinal atrophy (PRA)"));
            Assert.Equal("Degenerative myelopathy", Utils.GetAbbrev("Degenerative myelopathy"));
            Assert.Equal("Degenerative myelopathy", Utils.RemoveAbbrev("Degenerative myelopathy"));
        }

        [Fact]
        public void SetsKeyboardLayoutFoundByName()
        {
            InputLanguage invariant = Utils.GetInputLanguageByName("invariant");
            Assert.Equal("Invariant Language (Invariant Country)", invariant.Culture.EnglishName);
            // Null comes back when no installed layout matches the name.
            Assert.Null(Utils.GetInputLanguageByName("hungarian"));
            Utils.SetKeyboardLayout(invariant);
            Assert.Equal(invariant, InputLanguage.CurrentInputLanguage);
        }

        [Fact]
        public void CreatesProgramFolders()
        {
            // The two folder names differ in case, and both spellings are asserted exactly.
            Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelneNor"), Utils.localAppData);
            Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Velnenor"), Utils.myDirectory);
            Utils.ConditionallyCreateDirectories();
            Assert.True(Directory.Exists(Utils.localAppData));
            Assert.True(Directory.Exists(Utils.myDirectory));
        }

        [Fact]
        public void ReadsQRVersionTag()
        {
            // A tagged text carries its version after QR_v_ and before the first semicolon;
            // untagged text gives false and the default 1.0.
            Tuple<bool, int[]> tagged = Utils.CheckQRVersion("QR_v_2.1;KUTYA;123");
            Assert.True(tagged.Item1);
            Assert.Equal(new[] { 2, 1 }, tagged.Item2);
            Tuple<bool, int[]> untagged = Utils.CheckQRVersion("KUTYA;123");
            Assert.False(untagged.Item1);
            Assert.Equal(new[] { 1, 0 }, untagged.Item2);
        }

        [Fact]
        public void ComparesVersions()
        {
            // Parts are compared as numbers, so 10 beats 9, and equal versions are not newer.
            Assert.True(Utils.IsNewer(new[] { 1, 10 }, new[] { 1, 9 }));
            Assert.False(Utils.IsNewer(new[] { 1, 9 }, new[] { 2, 0 }));
            Assert.False(Utils.IsNewer(new List<int> { 1, 2 }, new List<int> { 1, 2 }));
            //only the parts both have count; a part that is not a number counts as 0
            Assert.False(Utils.IsNewer(new[] { "1", "2", "1" }, new[] { 1, 2 }));
            // 0 against 0 ties, then 1 against 2 loses, so the result is false.
            Assert.False(Utils.IsNewer(new[] { "beta", "1" }, new[] { 0, 2 }));
        }

        [Fact]
        public void EncodesAccentedLetters()
        {
            Assert.Equal("&X4$d&X5$m", Utils.Encode("Ádám"));
            // Decode reverses Encode, spaces included.
            Assert.Equal("Őz Ádám", Utils.Decode(Utils.Encode("Őz Ádám")));
            Assert.Equal("Ádám", Utils.Decode("&CSERE:4$d&X5$m"));
        }

        [Fact]
        public void BuildsDictionaries()
        {
            Dictionary<string, string> names = new Dictionary<string, string> { { "MDR1", "Drug sensitivity" } };
            // Reverse maps each value to its key, while KeyDic maps each key to itself.
            Assert.Equal("MDR1", Utils.Reverse(names)["Drug sensitivity"]);
            Assert.Equal("MDR1", Utils.KeyDic(names)["MDR1"]);
            Dictionary<string, string> extended = Utils.ExtendDic(names);
            // One entry grows to 8, and the asserted one has ":* " appended to both its key and
            // its value.
            Assert.Equal(8, extended.Count);
            Assert.Equal("Drug sensitivity:* ", extended["MDR1:* "]);
            Dictionary<string, string> merged = Utils.MergeDic(names, new Dictionary<string, string> { { "MDR1", "MDR1 gene" }, { "DM", "Myelopathy" } });
            // MergeDic writes into the first dictionary and returns it, and values from the second
            // overwrite equal keys.
            Assert.Same(names, merged);
            Assert.Equal("MDR1 gene", merged["MDR1"]);
            Assert.Equal("Myelopathy", merged["DM"]);
        }

        [Fact]
        public void NamesReportColoursAndSpecies()
        {
            // The keys are compared in order, and each name maps to a MigraDoc colour.
            Assert.Equal(new[] { "red", "green", "grey", "yellow", "black", "darkred" }, Utils.colorDictionary.Keys);
            Assert.Equal(Colors.Black, Utils.colorDictionary["black"]);
            Assert.Equal("dog", Utils.FajokSzotara["1"]);
        }
    }
}
