/*
 * Checks the registry cmdlet through ModuleShell against a temporary root named by
 * JALSAVIA_REGISTRY, in which a folder for HKCU:\Software\Demo is created before each test. Each
 * test calls the cmdlet several times, each call in a fresh runspace, so the ValueModified results
 * of later calls depend on what earlier calls left behind. Most calls ask for the PassThru object
 * and read its properties as strings to check whether a value was already right and whether it was
 * changed.
 */
using System;
using System.IO;
using System.Linq;
using System.Management.Automation;
using Xunit;

namespace JalsaVia.Tests
{
    public class RegistryTests
    {
        /// <summary>
        /// Path of values.txt inside the Demo key folder; the last test expects it never to appear.
        /// </summary>
        private readonly string strValuesFile;

        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own empty root; the
        /// variable is process-wide, so the runspaces that ModuleShell creates in this process see
        /// it too.
        /// </summary>
        public RegistryTests()
        {
            string strRoot = Directory.CreateTempSubdirectory().FullName;
            Environment.SetEnvironmentVariable( "JALSAVIA_REGISTRY", strRoot );
            Directory.CreateDirectory( Path.Combine( strRoot, "HKEY_CURRENT_USER", "Software", "Demo" ) );
            strValuesFile = Path.Combine( strRoot, "HKEY_CURRENT_USER", "Software", "Demo", "values.txt" );
        }

        private static PSObject Set( string strArguments )
        {
            // -Force lets a missing value be created and -PassThru asks for the result object; the
            // last test shows that a missing value without -Force gives an error and no output.
            var objResult = ModuleShell.Run( "Set-BrivavikRegistry -RegistryPath HKCU:\\Software\\Demo -Force -PassThru -Confirm:$false " + strArguments );
            Assert.Empty( objResult.Errors );
            // Exactly one output object is expected; Assert.Single fails the test on zero or
            // several.
            return Assert.Single( objResult.Output );
        }

        private static string Property( PSObject objOutput, string strName )
        {
            return objOutput.Properties[ strName ].Value.ToString();
        }

        [Fact]
        public void SetsAValueAndReadsItBack()
        {
            PSObject objColour = Set( "-RegistryName Colour -RegistryType String -RegistryValue Blue" );
            // A first write of a new value reports both ValueCorrect and ValueModified as True and
            // echoes the path, name, kind and value back.
            Assert.Equal( new[] { "True", "True", "HKCU:\\Software\\Demo", "Colour", "String", "Blue" },
                new[] { "ValueCorrect", "ValueModified", "RegistryPath", "RegistryName", "RegistryType", "RegistryValue" }.Select( strName => Property( objColour, strName ) ) );

            PSObject objSize = Set( "-RegistryName Size -RegistryType DWord -RegistryValue 42" );
            Assert.Equal( "42", Property( objSize, "RegistryValue" ) );
            Assert.Equal( "DWord", Property( objSize, "RegistryType" ) );

            // The first call creates Path, so the second finds it equal and reports ValueModified
            // False, and the value comes back as the literal %HOME%/bin, not expanded.
            Set( "-RegistryName Path -RegistryType ExpandString -RegistryValue '%HOME%/bin'" );
            PSObject objPath = Set( "-RegistryName Path -RegistryType ExpandString -RegistryValue '%HOME%/bin'" );
            Assert.Equal( new[] { "True", "False", "%HOME%/bin" }, new[] { "ValueCorrect", "ValueModified", "RegistryValue" }.Select( strName => Property( objPath, strName ) ) );

            // Binary data is passed in and read back as the hex text 0A0B.
            Assert.Equal( "0A0B", Property( Set( "-RegistryName Data -RegistryType Binary -RegistryValue 0A0B" ), "RegistryValue" ) );
            // A backtick n inside a PowerShell double-quoted string is a line feed, so the two
            // names come back joined by one.
            Assert.Equal( "one\ntwo", Property( Set( "-RegistryName Names -RegistryType MultiString -RegistryValue \"one`ntwo\"" ), "RegistryValue" ) );
        }

        [Fact]
        public void OnlyADifferentValueOrKindIsWritten()
        {
            Set( "-RegistryName Size -RegistryType DWord -RegistryValue 42" );

            // Same name, kind and value as the call above, so nothing is written.
            Assert.Equal( "False", Property( Set( "-RegistryName Size -RegistryType DWord -RegistryValue 42" ), "ValueModified" ) );

            // The same text 42 under a different kind still counts as a change.
            PSObject objKindChanged = Set( "-RegistryName Size -RegistryType String -RegistryValue 42" );
            Assert.Equal( "True", Property( objKindChanged, "ValueModified" ) );
            Assert.Equal( "String", Property( objKindChanged, "RegistryType" ) );
            // Size already exists as String 42, so no -Force is needed, and without -PassThru only
            // a single item printing as True comes out instead of the result object.
            Assert.Equal( new[] { "True" }, ModuleShell.Strings( "Set-BrivavikRegistry -RegistryPath HKCU:\\Software\\Demo -RegistryName Size -RegistryType String -RegistryValue 42 -Confirm:$false" ) );
        }

        [Fact]
        public void NothingIsWrittenForAMissingValueWhatIfOrAMissingKey()
        {
            var objMissingValue = ModuleShell.Run( "Set-BrivavikRegistry -RegistryPath HKCU:\\Software\\Demo -RegistryName Colour -RegistryType String -RegistryValue Blue -Confirm:$false" );
            Assert.Empty( objMissingValue.Output );
            // Nothing exists yet and -Force is absent, so the cmdlet writes one error and no
            // output.
            Assert.StartsWith( "The Key Value Does Not Exists", Assert.Single( objMissingValue.Errors ).FullyQualifiedErrorId );

            // -WhatIf still yields the PassThru object but reports ValueModified False.
            PSObject objWhatIf = Assert.Single( ModuleShell.Run( "Set-BrivavikRegistry -RegistryPath HKCU:\\Software\\Demo -RegistryName Colour -RegistryType String -RegistryValue Blue -Force -PassThru -WhatIf" ).Output );
            Assert.Equal( "False", Property( objWhatIf, "ValueModified" ) );

            var objMissingKey = ModuleShell.Run( "Set-BrivavikRegistry -RegistryPath HKCU:\\Software\\Missing -RegistryName Colour -RegistryType String -RegistryValue Blue -Force -Confirm:$false" );
            // A key that does not exist is rejected while parameters are bound, before the cmdlet
            // body runs.
            Assert.StartsWith( "ParameterArgumentValidationError", Assert.Single( objMissingKey.Errors ).FullyQualifiedErrorId );
            // None of the three calls above left a values file in the Demo key.
            Assert.False( File.Exists( strValuesFile ) );
        }
    }
}
