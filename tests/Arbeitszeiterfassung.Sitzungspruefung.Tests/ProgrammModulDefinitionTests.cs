/*
 * Checks the order and process names of the standard modules, the trimming of names and the
 * removal of the ".exe" ending in any letter case, and the rejection of blank names.
 */
using System;
using System.Linq;
using Xunit;

namespace Arbeitszeiterfassung.Sitzungspruefung.Tests
{
    public sealed class ProgrammModulDefinitionTests
    {
        [Fact]
        public void Standardmodule_und_Endung_exe()
        {
            Assert.Equal(new[] { "Chefmodul:ArbeitszeiterfassungPro", "Mitarbeitermodul:ArbeitszeiterfassungMA" },
                ProgrammModule.Standardmodule().Select(x => x.ModulName + ":" + x.ProzessName));
            // " Mitarbeitermodul " with "ArbeitszeiterfassungMA.EXE " gives the process name
            // "ArbeitszeiterfassungMA".
            Assert.Equal("ArbeitszeiterfassungMA", new ProgrammModulDefinition(" Mitarbeitermodul ", "ArbeitszeiterfassungMA.EXE ").ProzessName);
        }

        [Theory]
        [InlineData(" ", "ArbeitszeiterfassungPro", "modulName")]
        [InlineData("Chefmodul", "", "prozessName")]
        public void Leere_Namen_werden_abgelehnt(string modulName, string prozessName, string parameter)
        {
            // A whitespace-only module name or an empty process name throws an ArgumentException
            // whose ParamName names the parameter.
            Assert.Equal(parameter, Assert.Throws<ArgumentException>(() => new ProgrammModulDefinition(modulName, prozessName)).ParamName);
        }
    }
}
