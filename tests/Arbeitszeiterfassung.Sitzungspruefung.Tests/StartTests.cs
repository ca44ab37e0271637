/*
 * Runs Program.Main in the test process with the console streams redirected. It checks the printed
 * sessions, locks and removal of the own row, and the usage message for an unknown database kind.
 */
using System;
using System.IO;
using Xunit;

namespace Arbeitszeiterfassung.Sitzungspruefung.Tests
{
    public sealed class StartTests
    {
        /// <summary>
        /// The empty input lets Main's ReadLine return at once, so Main goes straight to cleanup.
        /// The finally block restores the streams and captures the output even when Main throws.
        /// </summary>
        private static int Starte(out string ausgabe, out string fehler, params string[] args)
        {
            var alteAusgabe = Console.Out;
            var alterFehler = Console.Error;
            var alteEingabe = Console.In;
            var ausgabeSchreiber = new StringWriter();
            var fehlerSchreiber = new StringWriter();
            try
            {
                Console.SetOut(ausgabeSchreiber);
                Console.SetError(fehlerSchreiber);
                Console.SetIn(new StringReader(string.Empty));
                return Program.Main(args);
            }
            finally
            {
                Console.SetOut(alteAusgabe);
                Console.SetError(alterFehler);
                Console.SetIn(alteEingabe);
                ausgabe = ausgabeSchreiber.ToString();
                fehler = fehlerSchreiber.ToString();
            }
        }

        [Fact]
        public void Start_zeigt_andere_Sitzung_und_alte_Sperre_und_entfernt_eigene_Sitzung()
        {
            // "Anna Alt" gets employee id 1, the id whose lock is held below.
            Testdatenbank.Leeren("Anna Alt");
            var fremdeInstanz = Guid.NewGuid();
            new DatenbankSitzungsRepository(Testdatenbank.Optionen(ProgrammModule.Mitarbeitermodul()))
                .RegistriereOderAktualisiere(fremdeInstanz, 7, "bernd", "DOMAENE\\bernd", "PC-7", 4711, "1.0");

            using (var sperre = Testdatenbank.OeffneEigeneVerbindung())
            {
                Testdatenbank.Ausfuehren("SELECT GET_LOCK('Arbeitszeiterfassung.Mitarbeitermodul.1', 0);", sperre);

                // No employee id is passed, so the locked employee 1 is reported as an old
                // session.
                var code = Starte(out var ausgabe, out var fehler, "MySql", Testdatenbank.Verbindungszeichenfolge, "Chefmodul");

                Assert.True(code == 0, fehler);
                Assert.Contains("Mitarbeitermodul, Anwendungsbenutzer: bernd, Windows-Benutzer: DOMAENE\\bernd, Computer: PC-7, Prozess 4711, Mitarbeiter 7", ausgabe);
                Assert.Contains("Alte Mitarbeitermodul-Sitzungen:" + Environment.NewLine + "  Anna Alt", ausgabe);
                Assert.Contains("Andere lokale Prozesse:", ausgabe);
            }

            // Only the foreign row is left, which shows that Main removed its own row before
            // returning.
            Assert.Equal(fremdeInstanz.ToString("D"), Testdatenbank.Ausfuehren("SELECT GROUP_CONCAT(`InstanzId`) FROM `ProgrammSitzung`;"));
        }

        [Fact]
        public void Start_mit_unbekanntem_Datenbanktyp_zeigt_Aufruf()
        {
            // "Oracle" is no database kind, so the usage text goes to standard error and nothing
            // goes to standard output.
            var code = Starte(out var ausgabe, out var fehler, "Oracle", Testdatenbank.Verbindungszeichenfolge);

            Assert.Equal(1, code);
            Assert.StartsWith("Aufruf: ", fehler);
            Assert.Equal(string.Empty, ausgabe);
        }
    }
}
