using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;

namespace JalsaVia.Tests
{
    // Runs one command line in a new runspace that has imported the built module, as a user types it
    internal static class ModuleShell
    {
        internal static (Collection<PSObject> Output, ErrorRecord[] Errors, WarningRecord[] Warnings) Run( string strLine )
        {
            using var objShell = PowerShell.Create();
            objShell.AddScript( "Import-Module '" + typeof( NewBrivavikHtmlHeader ).Assembly.Location + "'; " + strLine );
            Collection<PSObject> colOutput = objShell.Invoke();
            return ( colOutput, objShell.Streams.Error.ToArray(), objShell.Streams.Warning.ToArray() );
        }

        internal static string[] Strings( string strLine )
        {
            return Run( strLine ).Output.Select( objItem => objItem.ToString() ).ToArray();
        }
    }
}
