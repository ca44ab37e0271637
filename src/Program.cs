/*
 * Reads the database kind, connection string, module, optional employee id and optional
 * application user from the command line, then registers this process as a session row through the
 * repository. After registering, it prints the other active sessions, the old employee-module
 * sessions and the other local processes of the standard modules. A timer then repeats the
 * registration as a heartbeat while the program waits for a line on standard input. After that the
 * timer is disposed and the own row is removed. An exception on this path prints its message and
 * returns 1, and a failing heartbeat ends the process with code 1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Microsoft.Data.SqlClient;
using MySqlConnector;

namespace Arbeitszeiterfassung.Sitzungspruefung
{
    internal static class Program
    {
        private const string Aufruf = "Aufruf: Arbeitszeiterfassung.Sitzungspruefung <MySql|SqlServer> \"<Verbindungszeichenfolge>\" [Chefmodul|Mitarbeitermodul] [MitarbeiterId] [Anwendungsbenutzer]";

        public static int Main(string[] args)
        {
            // The values are cast to nullable so that FirstOrDefault yields null, not the first
            // member SqlServer, when nothing matches or no argument was given.
            var datenbankTyp = Enum.GetValues<ProgrammDatenbankTyp>().Cast<ProgrammDatenbankTyp?>()
                .FirstOrDefault(x => args.Length > 0 && string.Equals(x.ToString(), args[0], StringComparison.OrdinalIgnoreCase));
            // Without a third argument the module defaults to Chefmodul, and the name is matched
            // case-insensitively against the standard modules.
            var modulName = args.Length > 2 ? args[2] : "Chefmodul";
            var module = ProgrammModule.Standardmodule();
            var modul = module.FirstOrDefault(x => string.Equals(x.ModulName, modulName, StringComparison.OrdinalIgnoreCase));
            int mitarbeiterIdWert = 0;
            // Any of these cases prints the usage text and returns 1: fewer than two arguments, an
            // unknown database kind such as "Oracle", an unknown module, or a fourth argument that
            // is not an integer.
            if (args.Length < 2
                || datenbankTyp == null
                || modul == null
                || (args.Length > 3 && !int.TryParse(args[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out mitarbeiterIdWert)))
            {
                Console.Error.WriteLine(Aufruf);
                return 1;
            }

            var verbindungszeichenfolge = args[1];
            // Keeps an absent employee id as null and apart from 0, because mitarbeiterIdWert
            // stays 0 when TryParse never runs.
            var mitarbeiterId = args.Length > 3 ? mitarbeiterIdWert : (int?)null;
            var anwendungsBenutzer = args.Length > 4 ? args[4] : null;
            var optionen = new ProgrammSitzungsOptionen
            {
                DatenbankTyp = datenbankTyp.Value,
                VerbindungErstellen = () => datenbankTyp == ProgrammDatenbankTyp.MySql
                    ? new MySqlConnection(verbindungszeichenfolge)
                    : new SqlConnection(verbindungszeichenfolge),
                AktuellesModul = modul
            };
            var repository = new DatenbankSitzungsRepository(optionen);
            var prozessId = Environment.ProcessId;
            var prozessPruefung = new LokaleProzessPruefung(
                module,
                prozessId,
                Environment.MachineName,
                (ex, text) => Console.Error.WriteLine(text + " " + ex.Message));

            // A fresh id for each run marks the own row, which is left out of the listing and
            // deleted at the end.
            var instanzId = Guid.NewGuid();
            var windowsBenutzer = Environment.UserDomainName + "\\" + Environment.UserName;
            var programmVersion = typeof(Program).Assembly.GetName().Version?.ToString() ?? string.Empty;
            // The same closure with the same arguments serves the first registration and every
            // timer tick, so the tests show that repeated calls update one row and do not add new
            // ones.
            Action registrieren = () => repository.RegistriereOderAktualisiere(
                instanzId, mitarbeiterId, anwendungsBenutzer, windowsBenutzer, Environment.MachineName, prozessId, programmVersion);

            try
            {
                registrieren();

                var sitzungen = repository.LadeAndereAktiveSitzungen(instanzId);
                Ausgeben("Andere aktive Sitzungen:", sitzungen.Select(x =>
                    x.ModulName + ", Anwendungsbenutzer: " + x.AnwendungsBenutzer
                    + ", Windows-Benutzer: " + x.WindowsBenutzer
                    + ", Computer: " + x.ComputerName
                    + ", Prozess " + x.ProzessId.ToString(CultureInfo.InvariantCulture)
                    + (x.MitarbeiterId.HasValue ? ", Mitarbeiter " + x.MitarbeiterId.Value.ToString(CultureInfo.InvariantCulture) : string.Empty)));

                // The employee ids of the other sessions are passed on so that the old-session
                // check can skip them. The tests show that both the own id and these ids are
                // excluded.
                var registrierteMitarbeiterIds = new HashSet<int>(sitzungen.Where(x => x.MitarbeiterId.HasValue).Select(x => x.MitarbeiterId.Value));
                Ausgeben("Alte Mitarbeitermodul-Sitzungen:", repository
                    .LadeAktiveAlteMitarbeitermodulSitzungen(mitarbeiterId, registrierteMitarbeiterIds)
                    .Select(x => x.AnzeigeName));

                Ausgeben("Andere lokale Prozesse:", prozessPruefung.LadeAndereLokaleProzesse().Select(x => x.Benutzer));

                // With the default window of two minutes the interval is one minute, so the row
                // gets two refreshes in each window.
                var intervall = optionen.AktivZeitfenster / 2;
                // The first tick comes only after one interval, because the registration already
                // ran above.
                var timer = new Timer(_ => Aktualisieren(registrieren), null, intervall, intervall);
                // Returns on the first line or at the end of input. The tests supply an empty
                // reader, so it returns at once.
                Console.ReadLine();
                // Waiting for the disposal lets any running callback finish first, so no tick can
                // register the row again after it is removed below.
                timer.DisposeAsync().AsTask().Wait();

                repository.EntferneSitzung(instanzId);
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// Runs on a timer thread. A failed heartbeat ends the process with code 1 and leaves the
        /// own row in place.
        /// </summary>
        private static void Aktualisieren(Action registrieren)
        {
            try
            {
                registrieren();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// Prints the heading and each line indented by two spaces, or "keine" when the sequence
        /// yields nothing.
        /// </summary>
        private static void Ausgeben(string ueberschrift, IEnumerable<string> zeilen)
        {
            Console.WriteLine(ueberschrift);
            var leer = true;
            foreach (var zeile in zeilen)
            {
                Console.WriteLine("  " + zeile);
                leer = false;
            }
            if (leer)
                Console.WriteLine("  keine");
        }
    }
}
