/*
 * Checks how address lines from a letter are split into a seven-line postal form and validated
 * against a country table. Program builds a MainProgram without running its constructor, then sets
 * by reflection only the country dictionary and the static instance that
 * MainProgram.IsValidCountry reads. Each call replaces that instance, so static checks always see
 * the table from the latest call. SaisieAdresse is then built from raw lines and that table. The
 * last test instead starts a whole Resident, fixes a missing postcode in the address dialog
 * through Dialogs.Answer, and reads the address back from the package written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml;
using ResidentSpooler;
using Xunit;

namespace Tests
{
    public class AddressTests
    {
        /// <summary>
        /// The program's address calls without a whole start: a MainProgram that only holds the
        /// countries, read from countries.xml when given, through its own FillCountries.
        /// </summary>
        static MainProgram Program(string countriesXml)
        {
            // GetUninitializedObject skips the constructor, so every field stays at its default
            // until set below.
            MainProgram m = (MainProgram)FormatterServices.GetUninitializedObject(typeof(MainProgram));
            // Keeps any finalizer from running on an object whose constructor never ran.
            GC.SuppressFinalize(m);
            // The dictionary must exist before FillCountries fills it or GetCountries hands it
            // out; with no XML it stays empty.
            typeof(MainProgram).GetField("m_countries", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(m, new Dictionary<string, string>());
            // Installs this object as the one the static IsValidCountry consults.
            typeof(MainProgram).GetField("s_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, m);
            if (countriesXml != null)
            {
                string file = Path.Combine(Helpers.TempDir(), "countries.xml");
                File.WriteAllText(file, countriesXml);
                // A failure inside FillCountries reaches the test wrapped in a
                // TargetInvocationException, as Invoke does.
                typeof(MainProgram).GetMethod("FillCountries", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(m, new object[] { file });
            }
            return m;
        }

        const string Countries = "<countries><country name=\"FRANCE\" code=\"FR\"/><country name=\"ESPAGNE\" code=\"ES\"/></countries>";

        /// <summary>
        /// Lines are passed as given, empty ones included, with the current country table.
        /// </summary>
        static SaisieAdresse Address(MainProgram m, params string[] lines)
        {
            return new SaisieAdresse(lines, m.GetCountries());
        }

        [Fact]
        public void LinesArePlacedInTheSevenLinesOfThePostalForm()
        {
            MainProgram m = Program(Countries);

            SaisieAdresse french = Address(m, "M. Alain Morel", "", "1 rue Neuve", "Batiment B", "75001 PARIS");
            // The empty second line is dropped, the street lines follow the name, the postcode
            // line goes to index 5 and index 6, the country, stays empty.
            Assert.Equal(new[] { "M. Alain Morel", "1 rue Neuve", "Batiment B", "", "", "75001 PARIS", "" }, french.LignesAdresse);
            Assert.True(french.IsValid());

            SaisieAdresse spanish = Address(m, "Sr Bruno Diaz", "Calle Mayor 1", "28001 MADRID", "ESPAGNE");
            // ESPAGNE is a known country, so it lands at index 6 and leaves index 5 to the
            // postcode line.
            Assert.Equal(new[] { "Sr Bruno Diaz", "Calle Mayor 1", "", "", "", "28001 MADRID", "ESPAGNE" }, spanish.LignesAdresse);
            Assert.True(spanish.IsValid());

            SaisieAdresse france = Address(m, "Mme Claire Roy", "LYON", "FRANCE");
            Assert.Equal("FRANCE", france.LignesAdresse[6]);
            // FRANCE is placed as the country, but "LYON" has no postcode, so the form is refused.
            Assert.False(france.IsValid());
        }

        [Fact]
        public void UnknownCountryOrMissingPostcodeIsInvalid()
        {
            MainProgram m = Program(Countries);

            SaisieAdresse unknown = Address(m, "Mr Dan Hill", "1 Main Street", "NY 10001", "ATLANTIDE");
            // An unknown country is not taken as one; it stays last, at index 5, where the
            // postcode line should be.
            Assert.Equal("ATLANTIDE", unknown.LignesAdresse[5]);
            Assert.False(unknown.IsValid());
            Assert.False(Address(m, "Mme Eve Blanc", "PARIS").IsValid());
            Assert.False(Address(m, "75001 PARIS").IsValid());
        }

        [Fact]
        public void CountriesComeFromCountriesXml()
        {
            MainProgram m = Program(Countries);
            Assert.True(MainProgram.IsValidCountry("ESPAGNE"));
            Assert.False(MainProgram.IsValidCountry("ATLANTIDE"));
            Assert.Equal("ES", m.GetCountryCode("ESPAGNE"));
            // Asking the code of an unknown name throws, with no default value.
            Assert.Throws<KeyNotFoundException>(() => m.GetCountryCode("ATLANTIDE"));

            // Names are kept without their accents, as addresses write them; a name met twice
            // that way does not stop the load.
            Program("<countries><country name=\"RÉPUBLIQUE TCHÈQUE\" code=\"CZ\"/><country name=\"PÉROU\" code=\"PE\"/><country name=\"PEROU\" code=\"PE\"/></countries>");
            Assert.True(MainProgram.IsValidCountry("REPUBLIQUE TCHEQUE"));
            Assert.True(MainProgram.IsValidCountry("PEROU"));

            // With no countries file the table is empty, and then any name passes as a country.
            Program(null);
            Assert.True(MainProgram.IsValidCountry("ATLANTIDE"));
        }

        [Fact]
        public void AnAddressWithoutPostcodeIsCorrectedInTheDialog()
        {
            using (Resident r = new Resident(string.Format(Resident.Ini, 0, Helpers.TempDir(), 0), null, false))
            {
                // Turns on mail merge for this install, with COURRIER as separator, before the
                // resident starts.
                File.WriteAllText(Path.Combine(r.Install, "plugins", "publipostage.ini"), MailMergeTests.Publipostage);
                r.Start();
                // Started before the drop so that it waits for the window; five Tabs reach the
                // sixth field, Home puts the caret before "LYON", and typing gives "69002 LYON".
                var dialog = Dialogs.Answer("Adresse du destinataire", "Tab", "Tab", "Tab", "Tab", "Tab", "Home", "69002 ", "Return");
                r.Drop("letter.tm", Resident.Job("Courrier", MailMergeTests.Letter("COURRIER", "E. Blanc", "5 place Bellecour", "LYON")));

                // True only if the dialog came up and then closed.
                Assert.True(dialog.Result);
                XmlElement options = MailMergeTests.Adresses(r, 1).Single();
                XmlElement adresse = (XmlElement)options.SelectSingleNode("adresse");
                Assert.Equal("5 place Bellecour", adresse.GetAttribute("ligne2"));
                Assert.Equal("69002 LYON", adresse.GetAttribute("ligne6"));
                // ZipCode is taken from the corrected sixth line.
                Assert.Equal("69002", options.GetAttribute("ZipCode"));
            }
        }
    }
}
