/*
 * Tracks running instances of the two time-tracking modules in a shared database table (SQL Server
 * or MySQL) and finds other local processes of those modules, so a caller can tell who else is
 * working with the program. DatenbankSitzungsRepository opens a fresh connection per public call,
 * creates the session table if needed, upserts this instance's heartbeat row, lists other rows
 * with a recent signal and deletes old ones. For older employee-module sessions that leave no row,
 * it probes one named database lock per employee and reports the locks it cannot get.
 * LokaleProzessPruefung enumerates processes by module name and labels each with its Windows
 * session user. ProgrammModule supplies the module definitions both checks work from.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;

namespace Arbeitszeiterfassung.Sitzungspruefung
{
    /// <summary>
    /// Every SQL statement exists in two dialects, chosen by _optionen.DatenbankTyp: anything that
    /// is not MySql takes the SQL Server branch with the dbo schema.
    /// </summary>
    internal sealed class DatenbankSitzungsRepository
    {
        /// <summary>
        /// Supplies the connection factory, database type, activity window, current module, lock
        /// prefix and the switch for the legacy lock check.
        /// </summary>
        private readonly ProgrammSitzungsOptionen _optionen;

        public DatenbankSitzungsRepository(ProgrammSitzungsOptionen optionen)
        {
            _optionen = optionen ?? throw new ArgumentNullException(nameof(optionen));
        }

        /// <summary>
        /// Heartbeat for this instance: creates the table if needed, inserts or refreshes the row
        /// for instanzId, then deletes rows whose last signal is long past, all on one connection
        /// that is disposed at the end. The module name is not a parameter and always comes from
        /// _optionen.AktuellesModul.
        /// </summary>
        public void RegistriereOderAktualisiere(
            Guid instanzId,
            int? mitarbeiterId,
            string anwendungsBenutzer,
            string windowsBenutzer,
            string computerName,
            int prozessId,
            string programmVersion)
        {
            using (var connection = OeffneVerbindung())
            {
                StelleTabelleSicher(connection);

                if (_optionen.DatenbankTyp == ProgrammDatenbankTyp.MySql)
                    RegistriereOderAktualisiereMySql(connection, instanzId, mitarbeiterId, anwendungsBenutzer, windowsBenutzer, computerName, prozessId, programmVersion);
                else
                    RegistriereOderAktualisiereSqlServer(connection, instanzId, mitarbeiterId, anwendungsBenutzer, windowsBenutzer, computerName, prozessId, programmVersion);

                // Pruning runs after the upsert, so the row just refreshed is too new to be
                // deleted.
                LoescheVeralteteSitzungen(connection);
            }
        }

        /// <summary>
        /// Returns every other instance whose LetztesSignalUtc lies within the activity window,
        /// sorted by module, application user, Windows user and computer. The caller's own row is
        /// excluded through instanzId.
        /// </summary>
        public IReadOnlyList<ProgrammSitzungEintrag> LadeAndereAktiveSitzungen(Guid instanzId)
        {
            using (var connection = OeffneVerbindung())
            {
                StelleTabelleSicher(connection);

                using (var command = connection.CreateCommand())
                {
                    // Whole seconds of the window, at least 1: a 90 s window gives 90, a 500 ms
                    // window truncates to 0 and is raised to 1.
                    var aktivSekunden = Math.Max(1, (int)_optionen.AktivZeitfenster.TotalSeconds);
                    // MySQL gets the interval as invariant integer text inside the SQL. SQL Server
                    // takes it as the @aktivSekunden parameter, which DATEADD negates.
                    command.CommandText = _optionen.DatenbankTyp == ProgrammDatenbankTyp.MySql
                        ? @"
SELECT `ModulName`, `MitarbeiterId`, `AnwendungsBenutzer`, `WindowsBenutzer`, `ComputerName`, `ProzessId`
FROM `ProgrammSitzung`
WHERE `InstanzId` <> @instanzId
  AND `LetztesSignalUtc` >= DATE_SUB(UTC_TIMESTAMP(6), INTERVAL " + aktivSekunden.ToString(CultureInfo.InvariantCulture) + @" SECOND)
ORDER BY `ModulName`, `AnwendungsBenutzer`, `WindowsBenutzer`, `ComputerName`;"
                        : @"
SELECT ModulName, MitarbeiterId, AnwendungsBenutzer, WindowsBenutzer, ComputerName, ProzessId
FROM dbo.ProgrammSitzung
WHERE InstanzId <> @instanzId
  AND LetztesSignalUtc >= DATEADD(SECOND, -@aktivSekunden, SYSUTCDATETIME())
ORDER BY ModulName, AnwendungsBenutzer, WindowsBenutzer, ComputerName;";

                    // MySQL stores InstanzId as CHAR(36), so the Guid is sent as hyphenated "D"
                    // text. SQL Server takes it as a native UNIQUEIDENTIFIER.
                    AddParameter(command, "@instanzId", _optionen.DatenbankTyp == ProgrammDatenbankTyp.MySql
                        ? instanzId.ToString("D")
                        : instanzId,
                        _optionen.DatenbankTyp == ProgrammDatenbankTyp.MySql ? DbType.String : DbType.Guid);
                    if (_optionen.DatenbankTyp != ProgrammDatenbankTyp.MySql)
                        AddParameter(command, "@aktivSekunden", aktivSekunden, DbType.Int32);

                    var result = new List<ProgrammSitzungEintrag>();
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Column order must match the SELECT list. NULL text becomes an empty
                            // string and a NULL process id becomes 0, while a NULL MitarbeiterId
                            // stays null.
                            result.Add(new ProgrammSitzungEintrag(
                                GetString(reader, 0),
                                GetNullableInt32(reader, 1),
                                GetString(reader, 2),
                                GetString(reader, 3),
                                GetString(reader, 4),
                                GetInt32(reader, 5)));
                        }
                    }

                    return result;
                }
            }
        }

        /// <summary>
        /// Finds employees whose session lock is held elsewhere, for employee-module sessions that
        /// write no row into ProgrammSitzung. The lock itself is the signal, so the session table
        /// is neither created nor read. Returns an empty list when the option is off.
        /// </summary>
        public IReadOnlyList<MitarbeitermodulSitzungEintrag> LadeAktiveAlteMitarbeitermodulSitzungen(
            int? auszuschliessenderMitarbeiterId,
            ISet<int> bereitsRegistrierteMitarbeiterIds)
        {
            var result = new List<MitarbeitermodulSitzungEintrag>();
            if (!_optionen.AlteMitarbeitermodulSperrenPruefen)
                return result;

            using (var connection = OeffneVerbindung())
            {
                // Loads every employee, then probes each one in turn with its own command on this
                // connection, so the cost grows with the number of employees.
                var mitarbeiter = LadeMitarbeiter(connection);
                foreach (var kandidat in mitarbeiter)
                {
                    // Skips the employee the caller wants to exclude, and anyone already visible
                    // through a registered session row, so no one is reported twice.
                    if (auszuschliessenderMitarbeiterId.HasValue && kandidat.Id == auszuschliessenderMitarbeiterId.Value)
                        continue;

                    if (bereitsRegistrierteMitarbeiterIds != null && bereitsRegistrierteMitarbeiterIds.Contains(kandidat.Id))
                        continue;

                    // Each probe tries to take the lock without waiting. If it succeeds, the lock
                    // is released again at once, so a successful check leaves no lock behind.
                    var sperreBelegt = _optionen.DatenbankTyp == ProgrammDatenbankTyp.MySql
                        ? IstMySqlSperreBelegt(connection, kandidat)
                        : IstSqlServerSperreBelegt(connection, kandidat);

                    if (sperreBelegt)
                        result.Add(kandidat);
                }
            }

            return result;
        }

        /// <summary>
        /// Deletes this instance's row. On SQL Server, OBJECT_ID guards the DELETE so it does
        /// nothing if the table was never created. The MySQL statement runs without such a guard.
        /// </summary>
        public void EntferneSitzung(Guid instanzId)
        {
            using (var connection = OeffneVerbindung())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = _optionen.DatenbankTyp == ProgrammDatenbankTyp.MySql
                    ? "DELETE FROM `ProgrammSitzung` WHERE `InstanzId` = @instanzId;"
                    : "IF OBJECT_ID(N'dbo.ProgrammSitzung', N'U') IS NOT NULL DELETE FROM dbo.ProgrammSitzung WHERE InstanzId = @instanzId;";
                AddParameter(command, "@instanzId", _optionen.DatenbankTyp == ProgrammDatenbankTyp.MySql
                    ? instanzId.ToString("D")
                    : instanzId,
                    _optionen.DatenbankTyp == ProgrammDatenbankTyp.MySql ? DbType.String : DbType.Guid);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The factory may return a connection that is already open, so Open is called only when
        /// needed. The caller owns the connection and disposes it.
        /// </summary>
        private DbConnection OeffneVerbindung()
        {
            var connection = _optionen.VerbindungErstellen();
            if (connection == null)
                throw new InvalidOperationException("Die Verbindungsfactory hat keine Datenbankverbindung zurückgegeben.");

            if (connection.State != ConnectionState.Open)
                connection.Open();

            return connection;
        }

        /// <summary>
        /// Idempotent table creation, run before each session read or write. MySQL relies on IF NOT
        /// EXISTS. SQL Server checks OBJECT_ID, and if two clients race to create the table, the
        /// CATCH block ignores only error 2714 and rethrows every other error.
        /// </summary>
        private void StelleTabelleSicher(DbConnection connection)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = _optionen.DatenbankTyp == ProgrammDatenbankTyp.MySql
                    ? @"
CREATE TABLE IF NOT EXISTS `ProgrammSitzung` (
    `InstanzId` CHAR(36) NOT NULL,
    `ModulName` VARCHAR(40) NOT NULL,
    `MitarbeiterId` INT NULL,
    `AnwendungsBenutzer` VARCHAR(160) NULL,
    `WindowsBenutzer` VARCHAR(260) NULL,
    `ComputerName` VARCHAR(160) NOT NULL,
    `ProzessId` INT NOT NULL,
    `ProgrammVersion` VARCHAR(40) NULL,
    `GestartetAmUtc` DATETIME(6) NOT NULL,
    `LetztesSignalUtc` DATETIME(6) NOT NULL,
    PRIMARY KEY (`InstanzId`),
    INDEX `IX_ProgrammSitzung_LetztesSignalUtc` (`LetztesSignalUtc`)
);"
                    : @"
IF OBJECT_ID(N'dbo.ProgrammSitzung', N'U') IS NULL
BEGIN
    BEGIN TRY
        CREATE TABLE dbo.ProgrammSitzung (
            InstanzId UNIQUEIDENTIFIER NOT NULL CONSTRAINT PK_ProgrammSitzung PRIMARY KEY,
            ModulName NVARCHAR(40) NOT NULL,
            MitarbeiterId INT NULL,
            AnwendungsBenutzer NVARCHAR(160) NULL,
            WindowsBenutzer NVARCHAR(260) NULL,
            ComputerName NVARCHAR(160) NOT NULL,
            ProzessId INT NOT NULL,
            ProgrammVersion NVARCHAR(40) NULL,
            GestartetAmUtc DATETIME2(0) NOT NULL,
            LetztesSignalUtc DATETIME2(0) NOT NULL
        );
        CREATE INDEX IX_ProgrammSitzung_LetztesSignalUtc
            ON dbo.ProgrammSitzung (LetztesSignalUtc);
    END TRY
    BEGIN CATCH
        IF ERROR_NUMBER() <> 2714
            THROW;
    END CATCH
END;";
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// UPDATE first and INSERT only when no row matched, so GestartetAmUtc is set once on the
        /// first registration and later calls refresh only the other columns and LetztesSignalUtc.
        /// </summary>
        private void RegistriereOderAktualisiereSqlServer(
            DbConnection connection,
            Guid instanzId,
            int? mitarbeiterId,
            string anwendungsBenutzer,
            string windowsBenutzer,
            string computerName,
            int prozessId,
            string programmVersion)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
UPDATE dbo.ProgrammSitzung
SET ModulName = @modulName,
    MitarbeiterId = @mitarbeiterId,
    AnwendungsBenutzer = @anwendungsBenutzer,
    WindowsBenutzer = @windowsBenutzer,
    ComputerName = @computerName,
    ProzessId = @prozessId,
    ProgrammVersion = @programmVersion,
    LetztesSignalUtc = SYSUTCDATETIME()
WHERE InstanzId = @instanzId;

IF @@ROWCOUNT = 0
BEGIN
    INSERT INTO dbo.ProgrammSitzung
        (InstanzId, ModulName, MitarbeiterId, AnwendungsBenutzer, WindowsBenutzer,
         ComputerName, ProzessId, ProgrammVersion, GestartetAmUtc, LetztesSignalUtc)
    VALUES
        (@instanzId, @modulName, @mitarbeiterId, @anwendungsBenutzer, @windowsBenutzer,
         @computerName, @prozessId, @programmVersion, SYSUTCDATETIME(), SYSUTCDATETIME());
END;";

                AddSitzungsParameter(command, instanzId, mitarbeiterId, anwendungsBenutzer, windowsBenutzer, computerName, prozessId, programmVersion, false);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// ON DUPLICATE KEY UPDATE on the InstanzId primary key leaves GestartetAmUtc untouched, so
        /// the start time survives later heartbeats, as in the SQL Server variant.
        /// </summary>
        private void RegistriereOderAktualisiereMySql(
            DbConnection connection,
            Guid instanzId,
            int? mitarbeiterId,
            string anwendungsBenutzer,
            string windowsBenutzer,
            string computerName,
            int prozessId,
            string programmVersion)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
INSERT INTO `ProgrammSitzung`
    (`InstanzId`, `ModulName`, `MitarbeiterId`, `AnwendungsBenutzer`, `WindowsBenutzer`,
     `ComputerName`, `ProzessId`, `ProgrammVersion`, `GestartetAmUtc`, `LetztesSignalUtc`)
VALUES
    (@instanzId, @modulName, @mitarbeiterId, @anwendungsBenutzer, @windowsBenutzer,
     @computerName, @prozessId, @programmVersion, UTC_TIMESTAMP(6), UTC_TIMESTAMP(6))
ON DUPLICATE KEY UPDATE
    `ModulName` = VALUES(`ModulName`),
    `MitarbeiterId` = VALUES(`MitarbeiterId`),
    `AnwendungsBenutzer` = VALUES(`AnwendungsBenutzer`),
    `WindowsBenutzer` = VALUES(`WindowsBenutzer`),
    `ComputerName` = VALUES(`ComputerName`),
    `ProzessId` = VALUES(`ProzessId`),
    `ProgrammVersion` = VALUES(`ProgrammVersion`),
    `LetztesSignalUtc` = UTC_TIMESTAMP(6);";

                AddSitzungsParameter(command, instanzId, mitarbeiterId, anwendungsBenutzer, windowsBenutzer, computerName, prozessId, programmVersion, true);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// instanzIdAlsText selects the Guid encoding, true for MySQL's CHAR(36) column. Blank user
        /// names and version are trimmed or sent as NULL. A null computer name becomes an empty
        /// string because ComputerName is NOT NULL.
        /// </summary>
        private void AddSitzungsParameter(
            DbCommand command,
            Guid instanzId,
            int? mitarbeiterId,
            string anwendungsBenutzer,
            string windowsBenutzer,
            string computerName,
            int prozessId,
            string programmVersion,
            bool instanzIdAlsText)
        {
            AddParameter(command, "@instanzId", instanzIdAlsText ? instanzId.ToString("D") : instanzId, instanzIdAlsText ? DbType.String : DbType.Guid);
            AddParameter(command, "@modulName", _optionen.AktuellesModul.ModulName, DbType.String);
            AddParameter(command, "@mitarbeiterId", mitarbeiterId ?? (object)DBNull.Value, DbType.Int32);
            AddParameter(command, "@anwendungsBenutzer", NullWennLeer(anwendungsBenutzer), DbType.String);
            AddParameter(command, "@windowsBenutzer", NullWennLeer(windowsBenutzer), DbType.String);
            AddParameter(command, "@computerName", computerName ?? string.Empty, DbType.String);
            AddParameter(command, "@prozessId", prozessId, DbType.Int32);
            AddParameter(command, "@programmVersion", NullWennLeer(programmVersion), DbType.String);
        }

        /// <summary>
        /// Deletes rows whose last signal is older than twenty activity windows, but never fewer
        /// than one day: a 30 s window gives max(600, 86400) = 86400 s, and a 2 h window gives
        /// 144000 s.
        /// </summary>
        private void LoescheVeralteteSitzungen(DbConnection connection)
        {
            using (var command = connection.CreateCommand())
            {
                var sekunden = Math.Max((int)_optionen.AktivZeitfenster.TotalSeconds * 20, 24 * 60 * 60);
                command.CommandText = _optionen.DatenbankTyp == ProgrammDatenbankTyp.MySql
                    ? "DELETE FROM `ProgrammSitzung` WHERE `LetztesSignalUtc` < DATE_SUB(UTC_TIMESTAMP(6), INTERVAL " + sekunden.ToString(CultureInfo.InvariantCulture) + " SECOND);"
                    : "DELETE FROM dbo.ProgrammSitzung WHERE LetztesSignalUtc < DATEADD(SECOND, -@sekunden, SYSUTCDATETIME());";
                if (_optionen.DatenbankTyp != ProgrammDatenbankTyp.MySql)
                    AddParameter(command, "@sekunden", sekunden, DbType.Int32);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Id and Name of all employees, ordered by name and then id. A NULL Id would become 0
        /// through GetInt32.
        /// </summary>
        private IReadOnlyList<MitarbeitermodulSitzungEintrag> LadeMitarbeiter(DbConnection connection)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = _optionen.DatenbankTyp == ProgrammDatenbankTyp.MySql
                    ? "SELECT `Id`, `Name` FROM `Mitarbeiter` ORDER BY `Name`, `Id`;"
                    : "SELECT Id, Name FROM dbo.Mitarbeiter ORDER BY Name, Id;";

                var result = new List<MitarbeitermodulSitzungEintrag>();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                        result.Add(new MitarbeitermodulSitzungEintrag(GetInt32(reader, 0), GetString(reader, 1)));
                }
                return result;
            }
        }

        /// <summary>
        /// Tries an exclusive, session-owned application lock with a zero timeout. A non-negative
        /// result means it was granted, so it is released at once and the employee counts as free.
        /// Results -1, -2 and -3 count as held elsewhere. Any other value, including the -999 used
        /// when no value came back, throws.
        /// </summary>
        private bool IstSqlServerSperreBelegt(DbConnection connection, MitarbeitermodulSitzungEintrag mitarbeiter)
        {
            var lockName = ErstelleMitarbeitermodulLockName(mitarbeiter.Id);
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
DECLARE @result int;
EXEC @result = sp_getapplock
    @Resource = @lockName,
    @LockMode = 'Exclusive',
    @LockOwner = 'Session',
    @LockTimeout = 0;
SELECT @result;";
                AddParameter(command, "@lockName", lockName, DbType.String);
                var wert = command.ExecuteScalar();
                var result = wert == null || wert == DBNull.Value
                    ? -999
                    : Convert.ToInt32(wert, CultureInfo.InvariantCulture);

                if (result >= 0)
                {
                    // The lock is owned by the session, so it must be released on this same
                    // connection. Otherwise it would stay held until the connection closes and
                    // would block the real employee module.
                    FreigebenSqlServerSperre(connection, lockName);
                    return false;
                }

                if (result == -1 || result == -2 || result == -3)
                    return true;

                throw new InvalidOperationException("Die Sitzungssperre des Mitarbeitermoduls konnte für '" + mitarbeiter.AnzeigeName + "' nicht geprüft werden (SQL-Fehlercode " + result.ToString(CultureInfo.InvariantCulture) + ").");
            }
        }

        /// <summary>
        /// The return value of sp_releaseapplock is read but not checked.
        /// </summary>
        private static void FreigebenSqlServerSperre(DbConnection connection, string lockName)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
DECLARE @result int;
EXEC @result = sp_releaseapplock
    @Resource = @lockName,
    @LockOwner = 'Session';
SELECT @result;";
                AddParameter(command, "@lockName", lockName, DbType.String);
                command.ExecuteScalar();
            }
        }

        /// <summary>
        /// GET_LOCK with timeout 0 returns 1 when acquired (released immediately, so the employee
        /// is free) or 0 when another connection holds it (reported as active). A NULL result or
        /// any other value throws.
        /// </summary>
        private bool IstMySqlSperreBelegt(DbConnection connection, MitarbeitermodulSitzungEintrag mitarbeiter)
        {
            var lockName = ErstelleMitarbeitermodulLockName(mitarbeiter.Id);
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT GET_LOCK(@lockName, 0);";
                AddParameter(command, "@lockName", lockName, DbType.String);
                var wert = command.ExecuteScalar();
                if (wert == null || wert == DBNull.Value)
                    throw new InvalidOperationException("Die Sitzungssperre des Mitarbeitermoduls konnte für '" + mitarbeiter.AnzeigeName + "' nicht geprüft werden.");

                var result = Convert.ToInt32(wert, CultureInfo.InvariantCulture);
                if (result == 1)
                {
                    FreigebenMySqlSperre(connection, lockName);
                    return false;
                }

                if (result == 0)
                    return true;

                throw new InvalidOperationException("Die Sitzungssperre des Mitarbeitermoduls lieferte für '" + mitarbeiter.AnzeigeName + "' einen ungültigen Wert (" + result.ToString(CultureInfo.InvariantCulture) + ").");
            }
        }

        private static void FreigebenMySqlSperre(DbConnection connection, string lockName)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT RELEASE_LOCK(@lockName);";
                AddParameter(command, "@lockName", lockName, DbType.String);
                command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Lock name is the configured prefix followed by the invariant decimal id, so prefix "MA_"
        /// and id 42 give "MA_42". The employee module must build the same name for the probe to
        /// see its lock.
        /// </summary>
        private string ErstelleMitarbeitermodulLockName(int mitarbeiterId)
        {
            return _optionen.MitarbeitermodulSperrPraefix + mitarbeiterId.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Central parameter builder. A null value is sent as DBNull, so callers can pass null
        /// directly.
        /// </summary>
        private static DbParameter AddParameter(DbCommand command, string name, object value, DbType dbType)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.DbType = dbType;
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
            return parameter;
        }

        /// <summary>
        /// Null, empty or whitespace text becomes DBNull; anything else is stored trimmed.
        /// </summary>
        private static object NullWennLeer(string wert)
        {
            return string.IsNullOrWhiteSpace(wert) ? DBNull.Value : wert.Trim();
        }

        private static string GetString(DbDataReader reader, int ordinal)
        {
            // NULL reads as an empty string, and other types are converted with the invariant
            // culture.
            return reader.IsDBNull(ordinal) ? string.Empty : Convert.ToString(reader.GetValue(ordinal), CultureInfo.InvariantCulture) ?? string.Empty;
        }

        private static int GetInt32(DbDataReader reader, int ordinal)
        {
            // NULL reads as 0.
            return reader.IsDBNull(ordinal) ? 0 : Convert.ToInt32(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
        }

        private static int? GetNullableInt32(DbDataReader reader, int ordinal)
        {
            return reader.IsDBNull(ordinal) ? null : Convert.ToInt32(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Read-only view of another instance's row. Null texts are replaced by empty strings so
    /// consumers never need null checks.
    /// </summary>
    internal sealed class ProgrammSitzungEintrag
    {
        public ProgrammSitzungEintrag(
            string modulName,
            int? mitarbeiterId,
            string anwendungsBenutzer,
            string windowsBenutzer,
            string computerName,
            int prozessId)
        {
            ModulName = modulName ?? string.Empty;
            MitarbeiterId = mitarbeiterId;
            AnwendungsBenutzer = anwendungsBenutzer ?? string.Empty;
            WindowsBenutzer = windowsBenutzer ?? string.Empty;
            ComputerName = computerName ?? string.Empty;
            ProzessId = prozessId;
        }

        public string ModulName { get; }
        public int? MitarbeiterId { get; }
        public string AnwendungsBenutzer { get; }
        public string WindowsBenutzer { get; }
        public string ComputerName { get; }
        public int ProzessId { get; }
    }

    /// <summary>
    /// Employee id and name, used both as a lock-probe candidate and as a result of that probe.
    /// </summary>
    internal sealed class MitarbeitermodulSitzungEintrag
    {
        public MitarbeitermodulSitzungEintrag(int id, string name)
        {
            Id = id;
            Name = name ?? string.Empty;
        }

        public int Id { get; }
        public string Name { get; }
        /// <summary>
        /// Fallback label when the name is blank: id 7 gives "Mitarbeiter 7". Otherwise the trimmed
        /// name is shown.
        /// </summary>
        public string AnzeigeName => string.IsNullOrWhiteSpace(Name)
            ? "Mitarbeiter " + Id.ToString(CultureInfo.InvariantCulture)
            : Name.Trim();
    }

    /// <summary>
    /// Finds other processes of the configured modules on this machine, independent of the
    /// database, and labels each with the Windows user of its logon session.
    /// </summary>
    internal sealed class LokaleProzessPruefung
    {
        private readonly IReadOnlyList<ProgrammModulDefinition> _module;
        private readonly int _eigeneProzessId;
        private readonly string _computerName;
        /// <summary>
        /// Optional log callback. Its own exceptions are swallowed in Protokolliere.
        /// </summary>
        private readonly Action<Exception, string> _fehlerProtokollieren;

        public LokaleProzessPruefung(
            IReadOnlyList<ProgrammModulDefinition> module,
            int eigeneProzessId,
            string computerName,
            Action<Exception, string> fehlerProtokollieren)
        {
            _module = module ?? Array.Empty<ProgrammModulDefinition>();
            _eigeneProzessId = eigeneProzessId;
            _computerName = computerName ?? string.Empty;
            _fehlerProtokollieren = fehlerProtokollieren;
        }

        /// <summary>
        /// Results are keyed by process id, so a process matched through two modules appears once,
        /// labelled by the module handled last. Failures are logged per module or per process and
        /// never stop the scan.
        /// </summary>
        public IReadOnlyList<LokaleProgrammInstanz> LadeAndereLokaleProzesse()
        {
            var result = new Dictionary<int, LokaleProgrammInstanz>();

            foreach (var modul in _module)
            {
                Process[] prozesse;
                try
                {
                    prozesse = Process.GetProcessesByName(modul.ProzessName);
                }
                catch (Exception ex)
                {
                    Protokolliere(ex, "Lokale Prozesse für " + modul.ModulName + " konnten nicht gelesen werden.");
                    continue;
                }

                foreach (var prozess in prozesse)
                {
                    // Every Process returned is disposed, including the caller's own process,
                    // which is skipped through continue inside the using block.
                    using (prozess)
                    {
                        try
                        {
                            if (prozess.Id == _eigeneProzessId)
                                continue;

                            var benutzer = ErmittleSitzungsBenutzer(prozess);
                            if (string.IsNullOrWhiteSpace(benutzer))
                                benutzer = "Unbekannter Benutzer (lokaler Prozess " + prozess.Id.ToString(CultureInfo.InvariantCulture) + ")";
                            else if (!string.IsNullOrWhiteSpace(_computerName))
                                benutzer += " auf " + _computerName;

                            result[prozess.Id] = new LokaleProgrammInstanz(prozess.Id, benutzer + " – " + modul.ModulName);
                        }
                        catch (Exception ex)
                        {
                            Protokolliere(ex, "Ein lokaler Prozess von " + modul.ModulName + " konnte nicht ausgewertet werden.");

                            // Even when evaluation fails, the process is still listed with an
                            // unknown user if its id can be read, so a running instance is never
                            // silently dropped.
                            var prozessId = SicherProzessId(prozess);
                            if (prozessId > 0 && prozessId != _eigeneProzessId)
                            {
                                result[prozessId] = new LokaleProgrammInstanz(
                                    prozessId,
                                    "Unbekannter Benutzer (lokaler Prozess " + prozessId.ToString(CultureInfo.InvariantCulture) + ") – " + modul.ModulName);
                            }
                        }
                    }
                }
            }

            // Sorted by label, case-insensitive in the current culture.
            return result.Values
                .OrderBy(x => x.Benutzer, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// Returns 0 when the id cannot be read, e.g. for an exited process. The caller treats 0 as
        /// unusable.
        /// </summary>
        private static int SicherProzessId(Process process)
        {
            try { return process.Id; }
            catch { return 0; }
        }

        /// <summary>
        /// Resolves the logon session of the process and then its user and domain names. An
        /// inaccessible SessionId or a missing user name yields an empty string. The result is
        /// "domain\name", or just the name when no domain is known.
        /// </summary>
        private static string ErmittleSitzungsBenutzer(Process process)
        {
            int sessionId;
            try
            {
                sessionId = process.SessionId;
            }
            catch
            {
                return string.Empty;
            }

            var name = LeseSitzungsInformation(sessionId, WtsInfoClass.WTSUserName);
            if (string.IsNullOrWhiteSpace(name))
                return string.Empty;

            var domain = LeseSitzungsInformation(sessionId, WtsInfoClass.WTSDomainName);
            return string.IsNullOrWhiteSpace(domain) ? name.Trim() : domain.Trim() + "\\" + name.Trim();
        }

        [DllImport("Wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool WTSQuerySessionInformation(
            IntPtr hServer,
            int sessionId,
            WtsInfoClass wtsInfoClass,
            out IntPtr ppBuffer,
            out int pBytesReturned);

        [DllImport("Wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr memory);

        /// <summary>
        /// Values are passed as integers to WTSQuerySessionInformation, so member order must match
        /// the Windows WTS_INFO_CLASS numbering: WTSUserName is 5 and WTSDomainName is 7. Do not
        /// reorder or insert members.
        /// </summary>
        private enum WtsInfoClass
        {
            WTSInitialProgram,
            WTSApplicationName,
            WTSWorkingDirectory,
            WTSOEMId,
            WTSSessionId,
            WTSUserName,
            WTSWinStationName,
            WTSDomainName
        }

        /// <summary>
        /// IntPtr.Zero addresses the local server. A failed call, a null buffer or one byte or
        /// fewer of data all give an empty string. The buffer allocated by the API is freed in
        /// finally on every path, including exceptions.
        /// </summary>
        private static string LeseSitzungsInformation(int sessionId, WtsInfoClass infoClass)
        {
            var buffer = IntPtr.Zero;
            try
            {
                if (!WTSQuerySessionInformation(IntPtr.Zero, sessionId, infoClass, out buffer, out var bytesReturned)
                    || buffer == IntPtr.Zero
                    || bytesReturned <= 1)
                {
                    return string.Empty;
                }

                return Marshal.PtrToStringUni(buffer) ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
            finally
            {
                if (buffer != IntPtr.Zero)
                    WTSFreeMemory(buffer);
            }
        }

        private void Protokolliere(Exception ex, string text)
        {
            try { _fehlerProtokollieren?.Invoke(ex, text); }
            catch { /* Eine defekte Protokollierung darf die Sitzungsprüfung nicht stoppen. */ }
        }
    }

    internal sealed class LokaleProgrammInstanz
    {
        public LokaleProgrammInstanz(int prozessId, string benutzer)
        {
            ProzessId = prozessId;
            Benutzer = benutzer ?? string.Empty;
        }

        public int ProzessId { get; }
        public string Benutzer { get; }
    }
    /// <summary>
    /// Trims both names and strips a trailing ".exe" in any case, because
    /// Process.GetProcessesByName expects the bare name: "App.EXE" becomes "App". Blank names are
    /// rejected.
    /// </summary>
    public sealed class ProgrammModulDefinition
    {
        public ProgrammModulDefinition(string modulName, string prozessName)
        {
            if (string.IsNullOrWhiteSpace(modulName))
                throw new ArgumentException("Der Modulname darf nicht leer sein.", nameof(modulName));
            if (string.IsNullOrWhiteSpace(prozessName))
                throw new ArgumentException("Der Prozessname darf nicht leer sein.", nameof(prozessName));

            ModulName = modulName.Trim();
            var normalisiert = prozessName.Trim();
            if (normalisiert.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                normalisiert = normalisiert.Substring(0, normalisiert.Length - 4);
            ProzessName = normalisiert;
        }

        public string ModulName { get; }
        public string ProzessName { get; }
    }

    /// <summary>
    /// Factories for the two known modules. Standardmodule returns a new array with both on each
    /// call, ready for LokaleProzessPruefung.
    /// </summary>
    public static class ProgrammModule
    {
        public static ProgrammModulDefinition Chefmodul()
        {
            return new ProgrammModulDefinition("Chefmodul", "ArbeitszeiterfassungPro");
        }

        public static ProgrammModulDefinition Mitarbeitermodul()
        {
            return new ProgrammModulDefinition("Mitarbeitermodul", "ArbeitszeiterfassungMA");
        }

        public static IReadOnlyList<ProgrammModulDefinition> Standardmodule()
        {
            return new[]
            {
                Chefmodul(),
                Mitarbeitermodul()
            };
        }
    }
}
