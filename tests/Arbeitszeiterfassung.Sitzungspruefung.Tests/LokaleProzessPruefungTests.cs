/*
 * Gives two processes the employee module's process name by copying /bin/sleep under that name. It
 * then checks that the local process check reports only the process not passed as its own id, with
 * the expected user text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Arbeitszeiterfassung.Sitzungspruefung.Tests
{
    public sealed class LokaleProzessPruefungTests
    {
        [Fact]
        public void Andere_Prozesse_des_Mitarbeitermoduls_werden_ohne_eigenen_gelistet()
        {
            var ordner = Directory.CreateTempSubdirectory();
            var programm = Path.Combine(ordner.FullName, "ArbeitszeiterfassungMA");
            // The copy makes the started processes appear as ArbeitszeiterfassungMA. This needs a
            // Unix-like system with /bin/sleep.
            File.Copy("/bin/sleep", programm);
            using (var eigener = Process.Start(programm, "30"))
            using (var anderer = Process.Start(programm, "30"))
            {
                try
                {
                    var pruefung = new LokaleProzessPruefung(ProgrammModule.Standardmodule(), eigener.Id, "PC", null);

                    // The result is narrowed to the two started processes, since other processes
                    // with that name may run on the machine.
                    var gefunden = pruefung.LadeAndereLokaleProzesse().Where(x => x.ProzessId == eigener.Id || x.ProzessId == anderer.Id);

                    var instanz = Assert.Single(gefunden);
                    Assert.Equal(anderer.Id, instanz.ProzessId);
                    Assert.Equal("Unbekannter Benutzer (lokaler Prozess " + anderer.Id + ") – Mitarbeitermodul", instanz.Benutzer);
                }
                finally
                {
                    // Both processes are killed and the folder is deleted even when an assertion
                    // fails.
                    eigener.Kill();
                    anderer.Kill();
                    ordner.Delete(true);
                }
            }
        }
    }
}
