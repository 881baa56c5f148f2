/*
 * Runs Search-BrivavikAdObject through ModuleShell against the LDIF directory file that the
 * constructor names, and asserts on the entry paths, counts and property names that come back.
 * Paths flattens every result collection the command writes into one list of entry paths, and
 * Names cuts those paths down to each entry's cn. The cases cover several queries on several
 * roots, global catalog prefixes, filter operators, the size and property limits, and arguments
 * that are refused while parameters bind.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace JalsaVia.Tests
{
    public class DirectoryTests
    {
        private const string strDomain = "DC=corp,DC=example,DC=com";
        private const string strStaff = "OU=Staff," + strDomain;

        public DirectoryTests()
        {
            // The directory stub reads this variable again on every bind and search, so it has to
            // be set before ModuleShell runs any command.
            Environment.SetEnvironmentVariable( "JALSAVIA_DIRECTORY", Path.Combine( AppContext.BaseDirectory, "directory.ldif" ) );
        }

        // The entry paths of every result collection that the command line writes
        private static string[] Paths( string strLine )
        {
            // The first ForEach-Object unrolls each result collection into its SearchResult items,
            // so several queries or roots still give one flat list, and the second takes each
            // item's Path.
            return ModuleShell.Strings( strLine + " | ForEach-Object { $_ } | ForEach-Object Path" );
        }

        // The cn of each entry that one filter finds in the domain
        private static string[] Names( string strFilter )
        {
            return Paths( $"Search-BrivavikAdObject -LdapQuery '{strFilter}'" ).Select( strPath => strPath.Split( ',' )[ 0 ].Substring( "LDAP://CN=".Length ) ).ToArray();
        }

        [Fact]
        public void DcSearchRunsEachQueryOnEachRoot()
        {
            Assert.Equal( new[] { "Alice Archer", "Andrew Adams", "Bob Baker", "svc-backup" }, Names( "(objectClass=user)" ) );
            Assert.Equal( new[] { $"LDAP://dc1.corp.example.com/CN=Bob Baker,{strStaff}" }, Paths( $"Search-BrivavikAdObject -LdapQuery '(cn=Bob*)' -DomainController dc1.corp.example.com" ) );
            // Two queries on two roots give four collections, ordered by query first and then by
            // root: users under Staff (3), users in the domain (4), cn=A* under Staff (2) and
            // cn=A* in the domain (3).
            Assert.Equal( new[] { "3", "4", "2", "3" }, ModuleShell.Strings( $"Search-BrivavikAdObject -LdapQuery '(objectClass=user)','(cn=A*)' -SearchRoot '{strStaff}','{strDomain}' | ForEach-Object Count" ) );
        }

        [Fact]
        public void GcSearchSearchesTheWholeForest()
        {
            // With -GcSearch the paths use the GC prefix with the server. APP01 lies under
            // OU=Servers, so the search covers the whole directory and not just Staff.
            Assert.Equal( new[] { $"GC://dc1.corp.example.com/CN=Alice Archer,{strStaff}", $"GC://dc1.corp.example.com/CN=Andrew Adams,{strStaff}", $"GC://dc1.corp.example.com/CN=APP01,OU=Servers,{strDomain}" },
                Paths( "Search-BrivavikAdObject -LdapQuery '(cn=A*)' -GcSearch -DomainController dc1.corp.example.com" ) );
        }

        [Fact]
        public void ConnectionStringsFromThePipelineAreUsedAsGiven()
        {
            Assert.Equal( new[] { $"LDAP://dc1.corp.example.com/CN=Bob Baker,{strStaff}" },
                Paths( $"'LDAP://dc1.corp.example.com/{strStaff}' | Search-BrivavikAdObject -LdapQuery '(sAMAccountName=bbaker)'" ) );
        }

        [Fact]
        public void FilterOperatorsSelectTheEntries()
        {
            Assert.Equal( new[] { "Alice Archer", "svc-backup" }, Names( "(&(objectClass=user)(!(department=Sales)))" ) );
            // BBAKER still finds bbaker because equality ignores case, and dNSHostName=* is a
            // presence test.
            Assert.Equal( new[] { "Bob Baker", "APP01" }, Names( "(|(sAMAccountName=BBAKER)(dNSHostName=*))" ) );
            Assert.Equal( new[] { "Andrew Adams", "Sales" }, Names( "(|(member=*Adams*)(mail=andrew*com))" ) );
            Assert.Equal( new[] { "Andrew Adams", "svc-backup" }, Names( "(|(userAccountControl>=1000)(&(userAccountControl<=514)(department=Sales)(cn=*Adams)))" ) );
            // The C# literal gives the filter text \2d, which the filter escape turns into a
            // hyphen, so this matches svc-backup exactly.
            Assert.Equal( new[] { "svc-backup" }, Names( "(cn=svc\\2dbackup)" ) );

            // The filters are, in order: unclosed, unbracketed, an empty AND, a NOT with two
            // parts, the ~= operator, and two filters with no outer operator, which leaves text
            // after the first filter.
            foreach ( string strBad in new[] { "(objectClass=user", "objectClass=user", "(&)", "(!(cn=a)(cn=b))", "(cn~=a)", "(cn=a)(cn=b)" } )
            {
                Assert.Contains( "search filter is invalid", Assert.Single( ModuleShell.Run( $"Search-BrivavikAdObject -LdapQuery '{strBad}'" ).Errors ).Exception.Message );
            }
        }

        [Fact]
        public void ResultSizeAndReturnPropertiesLimitTheResults()
        {
            Assert.Equal( new[] { "1" }, ModuleShell.Strings( "Search-BrivavikAdObject -LdapQuery '(objectClass=user)' -ResultSize 1 | ForEach-Object Count" ) );
            // CN,Mail is given in upper case, yet the keys come back as cn and mail.
            Assert.Equal( new[] { "cn", "mail" }, ModuleShell.Strings( "Search-BrivavikAdObject -LdapQuery '(cn=Alice*)' -ReturnProperties CN,Mail | ForEach-Object { $_ } | ForEach-Object { $_.Properties.Keys }" ) );
            Assert.Equal( new[] { "1" }, ModuleShell.Strings( "Search-BrivavikAdObject -LdapQuery '(cn=Alice*)' -ReturnProperties $null | ForEach-Object Count" ) );
        }

        [Fact]
        public void UnknownRootsServersAndSizesAreRefusedAtBinding()
        {
            // Each line is refused while parameters bind, with nothing written: an OU that doesn't
            // exist, an unknown domain controller, an unknown server in a connection string, a DN
            // that doesn't exist, and a ResultSize above 1000.
            string[] arrLines =
            {
                "Search-BrivavikAdObject -LdapQuery '(cn=*)' -SearchRoot 'OU=Missing," + strDomain + "'",
                "Search-BrivavikAdObject -LdapQuery '(cn=*)' -GcSearch -DomainController dc2.corp.example.com",
                "Search-BrivavikAdObject -LdapQuery '(cn=*)' -ConnectionString 'LDAP://dc2.corp.example.com/" + strDomain + "'",
                "Search-BrivavikAdObject -LdapQuery '(cn=*)' -ConnectionString 'LDAP://OU=Missing," + strDomain + "'",
                "Search-BrivavikAdObject -LdapQuery '(cn=*)' -ResultSize 1001"
            };
            foreach ( string strLine in arrLines )
            {
                var objResult = ModuleShell.Run( strLine );
                Assert.Empty( objResult.Output );
                Assert.StartsWith( "ParameterArgumentValidationError", Assert.Single( objResult.Errors ).FullyQualifiedErrorId );
            }
        }
    }
}
