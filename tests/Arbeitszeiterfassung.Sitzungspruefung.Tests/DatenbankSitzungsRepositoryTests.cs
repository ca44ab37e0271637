/*
 * Integration tests run the repository against the MySQL test database. They cover updates to the
 * own row, listings that leave out the own instance and stale rows, the removal of rows older than
 * a day, and the detection of locks held by other employees. Each test first resets the tables
 * with Testdatenbank.Leeren, because the static ids below are shared across tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Arbeitszeiterfassung.Sitzungspruefung.Tests
{
    public sealed class DatenbankSitzungsRepositoryTests
    {
        private static readonly Guid Eigene = Guid.NewGuid();
        private static readonly Guid Andere = Guid.NewGuid();

        private static DatenbankSitzungsRepository Repository(ProgrammSitzungsOptionen optionen = null)
        {
            return new DatenbankSitzungsRepository(optionen ?? Testdatenbank.Optionen(ProgrammModule.Chefmodul()));
        }

        /// <summary>
        /// Ages a row by setting its signal to the current UTC time minus an interval. The interval
        /// is given as SQL text such as "3 HOUR".
        /// </summary>
        private static void SetzeLetztesSignal(Guid instanzId, string alter)
        {
            Testdatenbank.Ausfuehren("UPDATE `ProgrammSitzung` SET `LetztesSignalUtc` = DATE_SUB(UTC_TIMESTAMP(6), INTERVAL " + alter
                + ") WHERE `InstanzId` = '" + instanzId.ToString("D") + "';");
        }

        [Fact]
        public void Registrierung_aktualisiert_eigene_Zeile_und_listet_nur_andere()
        {
            Testdatenbank.Leeren();
            var repository = Repository();
            repository.RegistriereOderAktualisiere(Eigene, null, "alt", "W\\alt", "PC-1", 10, "1.0");
            // The second call with the same instance replaces the values, so the check below
            // expects one row with "1|3|neu|11|1.1".
            repository.RegistriereOderAktualisiere(Eigene, 3, "neu", "W\\neu", "PC-1", 11, "1.1");
            Repository(Testdatenbank.Optionen(ProgrammModule.Mitarbeitermodul()))
                .RegistriereOderAktualisiere(Andere, 5, "ma", "W\\ma", "PC-2", 20, "1.0");

            Assert.Equal("1|3|neu|11|1.1", Testdatenbank.Ausfuehren(
                "SELECT CONCAT(COUNT(*), '|', MAX(`MitarbeiterId`), '|', MAX(`AnwendungsBenutzer`), '|', MAX(`ProzessId`), '|', MAX(`ProgrammVersion`)) FROM `ProgrammSitzung` WHERE `InstanzId` = '" + Eigene.ToString("D") + "';"));

            // The module name in the listing comes from the options of the repository that
            // registered the row, here Mitarbeitermodul.
            var sitzung = Assert.Single(Repository().LadeAndereAktiveSitzungen(Eigene));
            Assert.Equal(("Mitarbeitermodul", 5, "ma", "W\\ma", "PC-2", 20),
                (sitzung.ModulName, sitzung.MitarbeiterId, sitzung.AnwendungsBenutzer, sitzung.WindowsBenutzer, sitzung.ComputerName, sitzung.ProzessId));
        }

        [Fact]
        public void Alte_Signale_werden_nicht_gelistet_und_nach_einem_Tag_geloescht()
        {
            Testdatenbank.Leeren();
            var repository = Repository();
            var stunden = Guid.NewGuid();
            var tage = Guid.NewGuid();
            repository.RegistriereOderAktualisiere(stunden, null, "a", "W\\a", "PC", 1, "1.0");
            repository.RegistriereOderAktualisiere(tage, null, "b", "W\\b", "PC", 2, "1.0");
            SetzeLetztesSignal(stunden, "3 HOUR");
            SetzeLetztesSignal(tage, "25 HOUR");

            // This registration happens after the aging. The 3-hour row then survives but is not
            // listed, while the 25-hour row is deleted.
            repository.RegistriereOderAktualisiere(Eigene, null, "c", "W\\c", "PC", 3, "1.0");

            Assert.Empty(repository.LadeAndereAktiveSitzungen(Eigene));
            Assert.Equal(1L, Testdatenbank.Ausfuehren("SELECT COUNT(*) FROM `ProgrammSitzung` WHERE `InstanzId` = '" + stunden.ToString("D") + "';"));
            Assert.Equal(0L, Testdatenbank.Ausfuehren("SELECT COUNT(*) FROM `ProgrammSitzung` WHERE `InstanzId` = '" + tage.ToString("D") + "';"));
        }

        [Fact]
        public void Belegte_Sperren_anderer_Mitarbeiter_werden_gelistet()
        {
            // Leeren gives the ids by position: Eigener 1, Registrierter 2, Gesperrter 3, Freier
            // 4.
            Testdatenbank.Leeren("Eigener", "Registrierter", "Gesperrter", "Freier");
            using (var sperre = Testdatenbank.OeffneEigeneVerbindung())
            {
                // A separate unpooled connection holds the locks for employees 1 to 3, and timeout
                // 0 returns at once.
                Testdatenbank.Ausfuehren("SELECT GET_LOCK('Arbeitszeiterfassung.Mitarbeitermodul.1', 0), GET_LOCK('Arbeitszeiterfassung.Mitarbeitermodul.2', 0), GET_LOCK('Arbeitszeiterfassung.Mitarbeitermodul.3', 0);", sperre);

                // Id 1 is the own id and 2 is registered, so only the locked and unregistered 3 is
                // reported. The unlocked 4 is not reported.
                var gefunden = Repository().LadeAktiveAlteMitarbeitermodulSitzungen(1, new HashSet<int> { 2 });

                Assert.Equal(new[] { "Gesperrter" }, gefunden.Select(x => x.AnzeigeName));
            }

            // Once the holding connection is closed, a new connection still gets lock 4 (result
            // 1). This shows that the check did not leave that lock held.
            Assert.Equal(1, Convert.ToInt32(Testdatenbank.Ausfuehren("SELECT GET_LOCK('Arbeitszeiterfassung.Mitarbeitermodul.4', 0);")));
        }

        [Fact]
        public void Ausgeschaltete_Sperrpruefung_liefert_nichts()
        {
            Testdatenbank.Leeren("Gesperrter");
            var optionen = Testdatenbank.Optionen(ProgrammModule.Chefmodul());
            optionen.AlteMitarbeitermodulSperrenPruefen = false;
            using (var sperre = Testdatenbank.OeffneEigeneVerbindung())
            {
                Testdatenbank.Ausfuehren("SELECT GET_LOCK('Arbeitszeiterfassung.Mitarbeitermodul.1', 0);", sperre);

                // The lock on employee 1 is held, yet the result is empty. Null arguments are
                // accepted here.
                Assert.Empty(Repository(optionen).LadeAktiveAlteMitarbeitermodulSitzungen(null, null));
            }
        }
    }
}
