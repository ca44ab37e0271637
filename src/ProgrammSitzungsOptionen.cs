/*
 * Holds the settings for the session repository: database kind, connection factory, current
 * module, active time window, whether old employee-module locks are checked, and the lock name
 * prefix.
 */
using System;
using System.Data.Common;

namespace Arbeitszeiterfassung.Sitzungspruefung
{
    public enum ProgrammDatenbankTyp
    {
        SqlServer,
        MySql
    }

    public sealed class ProgrammSitzungsOptionen
    {
        public ProgrammDatenbankTyp DatenbankTyp { get; set; }
        public Func<DbConnection> VerbindungErstellen { get; set; }
        public ProgrammModulDefinition AktuellesModul { get; set; }
        /// <summary>
        /// Program sets its heartbeat interval to half of this value.
        /// </summary>
        public TimeSpan AktivZeitfenster { get; set; } = TimeSpan.FromMinutes(2);
        public bool AlteMitarbeitermodulSperrenPruefen { get; set; } = true;
        /// <summary>
        /// The tests hold locks named with this prefix followed by an employee id.
        /// </summary>
        public string MitarbeitermodulSperrPraefix { get; set; } = "Arbeitszeiterfassung.Mitarbeitermodul.";
    }
}
