/*
 * Helpers for the integration tests, which all share one MySQL database named by the environment
 * variable SITZUNGSPRUEFUNG_MYSQL. The assembly attribute turns off parallel test runs, because
 * every test empties and fills the same tables.
 */
using System;
using System.IO;
using MySqlConnector;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Arbeitszeiterfassung.Sitzungspruefung.Tests
{
    internal static class Testdatenbank
    {
        /// <summary>
        /// Read on each access, and throws when the variable is not set.
        /// </summary>
        public static string Verbindungszeichenfolge =>
            Environment.GetEnvironmentVariable("SITZUNGSPRUEFUNG_MYSQL")
            ?? throw new InvalidOperationException("SITZUNGSPRUEFUNG_MYSQL ist nicht gesetzt.");

        public static ProgrammSitzungsOptionen Optionen(ProgrammModulDefinition modul)
        {
            return new ProgrammSitzungsOptionen
            {
                DatenbankTyp = ProgrammDatenbankTyp.MySql,
                VerbindungErstellen = () => new MySqlConnection(Verbindungszeichenfolge),
                AktuellesModul = modul
            };
        }

        /// <summary>Eigene Verbindung ohne Pool, z. B. um eine Sperre zu halten.</summary>
        public static MySqlConnection OeffneEigeneVerbindung()
        {
            // Pooling is off so that disposing the connection really ends the server session and
            // releases its GET_LOCK locks.
            var connection = new MySqlConnection(Verbindungszeichenfolge + ";Pooling=false");
            connection.Open();
            return connection;
        }

        public static object Ausfuehren(string sql, MySqlConnection connection = null)
        {
            // A connection of its own is opened and disposed only when none is given, and a null
            // in a using statement is allowed.
            using (var eigene = connection == null ? OeffneEigeneVerbindung() : null)
            using (var command = (connection ?? eigene).CreateCommand())
            {
                command.CommandText = sql;
                return command.ExecuteScalar();
            }
        }

        public static void Leeren(params string[] mitarbeiter)
        {
            // Drops the whole session table, so every test starts with no session rows.
            Ausfuehren("DROP TABLE IF EXISTS `ProgrammSitzung`;");
            Ausfuehren(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Mitarbeiter.MySql.sql")));
            Ausfuehren("DELETE FROM `Mitarbeiter`;");
            for (var i = 0; i < mitarbeiter.Length; i++)
                Ausfuehren("INSERT INTO `Mitarbeiter` (`Id`, `Name`) VALUES (" + (i + 1) + ", '" + mitarbeiter[i] + "');");
        }
    }
}
