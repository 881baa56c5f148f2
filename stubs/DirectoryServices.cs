// Stand-in for ADSI (System.DirectoryServices and System.DirectoryServices.ActiveDirectory), compiled
// into the module on non-Windows builds only. Its directory is the LDIF file that the environment
// variable JALSAVIA_DIRECTORY names: entries of a "dn:" line and "attribute: value" lines, a blank line
// between entries, "#" comment lines. The entry with the empty dn is the RootDSE: its
// defaultNamingContext is the domain and its dnsHostName the one domain controller, which is also the
// forest's one global catalog. Searches evaluate their LDAP filter against that file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace System.DirectoryServices
{
    // Holds no connection here, so Dispose releases nothing
    public class DirectoryEntry : IDisposable
    {
        private string strPath;
        private string[] arrParts;
        private PropertyCollection objProperties;

        public DirectoryEntry ( string path )
        {
            strPath = path;
        }

        public void Dispose()
        {
        }

        // Binds on first use, as ADSI does
        public PropertyCollection Properties
        {
            get
            {
                if ( objProperties == null )
                {
                    objProperties = new PropertyCollection( Bind( ReadDirectory() ) );
                }
                return objProperties;
            }
        }

        // "LDAP://" or "GC://", with "server/" when the path names one
        internal string Prefix
        {
            get { return ( arrParts ??= SplitPath() )[ 0 ]; }
        }

        // The DN the path names; empty for the whole directory of "GC://server"
        internal string Dn
        {
            get { return ( arrParts ??= SplitPath() )[ 1 ]; }
        }

        // The prefix, the DN and the server name ("" when the path names none)
        private string[] SplitPath()
        {
            var objMatch = Regex.Match( strPath, "^(LDAP|GC)://(?:([^/]*)/)?(.*)$" );
            if ( objMatch.Success == false )
            {
                throw new COMException( "Unknown error (0x80005000): " + strPath );
            }
            if ( objMatch.Groups[ 1 ].Value == "GC" && objMatch.Groups[ 2 ].Success == false )
            {
                return new[] { "GC://" + objMatch.Groups[ 3 ].Value + "/", "", objMatch.Groups[ 3 ].Value };
            }
            return new[] { objMatch.Groups[ 1 ].Value + "://" + ( objMatch.Groups[ 2 ].Success ? objMatch.Groups[ 2 ].Value + "/" : "" ), objMatch.Groups[ 3 ].Value, objMatch.Groups[ 2 ].Value };
        }

        // The attributes of the entry the path names, after checking its server and DN
        internal Dictionary<string, List<string>> Bind( List<Dictionary<string, List<string>>> lstEntries )
        {
            Dictionary<string, List<string>> objRootDsE = lstEntries.First( objEntry => objEntry[ "distinguishedName" ][ 0 ].Length == 0 );
            string strServer = ( arrParts ??= SplitPath() )[ 2 ];
            if ( strServer.Length != 0 && ( objRootDsE.ContainsKey( "dnsHostName" ) == false || string.Equals( strServer, objRootDsE[ "dnsHostName" ][ 0 ], StringComparison.OrdinalIgnoreCase ) == false ) )
            {
                throw new COMException( "The server is not operational: " + strServer );
            }
            if ( string.Equals( Dn, "RootDSE", StringComparison.OrdinalIgnoreCase ) == true )
            {
                return objRootDsE;
            }
            if ( Dn.Length == 0 && Prefix.StartsWith( "GC://" ) == true )
            {
                return new Dictionary<string, List<string>>( StringComparer.OrdinalIgnoreCase );
            }
            Dictionary<string, List<string>> objFound = lstEntries.FirstOrDefault( objEntry => Dn.Length != 0 && string.Equals( objEntry[ "distinguishedName" ][ 0 ], Dn, StringComparison.OrdinalIgnoreCase ) );
            if ( objFound == null )
            {
                throw new COMException( "There is no such object on the server: " + Dn );
            }
            return objFound;
        }

        // Every entry of the LDIF file in file order; the dn is kept as the entry's distinguishedName
        internal static List<Dictionary<string, List<string>>> ReadDirectory()
        {
            string strFile = Environment.GetEnvironmentVariable( "JALSAVIA_DIRECTORY" );
            if ( string.IsNullOrEmpty( strFile ) == true )
            {
                throw new COMException( "The specified domain either does not exist or could not be contacted (JALSAVIA_DIRECTORY is not set)" );
            }
            var lstEntries = new List<Dictionary<string, List<string>>>();
            Dictionary<string, List<string>> objEntry = null;
            foreach ( string strLine in File.ReadAllLines( strFile ) )
            {
                if ( strLine.Trim().Length == 0 )
                {
                    objEntry = null;
                    continue;
                }
                if ( strLine.StartsWith( "#" ) == true )
                {
                    continue;
                }
                int intColon = strLine.IndexOf( ':' );
                if ( intColon < 1 )
                {
                    throw new FormatException( "Not an LDIF line: " + strLine );
                }
                string strAttribute = strLine.Substring( 0, intColon ).Trim();
                string strValue = strLine.Substring( intColon + 1 ).Trim();
                if ( objEntry == null )
                {
                    if ( strAttribute.ToLower() != "dn" )
                    {
                        throw new FormatException( "An LDIF entry starts with its dn: " + strLine );
                    }
                    objEntry = new Dictionary<string, List<string>>( StringComparer.OrdinalIgnoreCase );
                    lstEntries.Add( objEntry );
                    strAttribute = "distinguishedName";
                }
                if ( objEntry.ContainsKey( strAttribute ) == false )
                {
                    objEntry[ strAttribute ] = new List<string>();
                }
                objEntry[ strAttribute ].Add( strValue );
            }
            return lstEntries;
        }
    }

    public class PropertyCollection
    {
        private Dictionary<string, List<string>> objAttributes;

        internal PropertyCollection ( Dictionary<string, List<string>> objEntry )
        {
            objAttributes = objEntry;
        }

        public PropertyValueCollection this[ string propertyName ]
        {
            get { return new PropertyValueCollection( objAttributes.ContainsKey( propertyName ) ? objAttributes[ propertyName ] : new List<string>() ); }
        }
    }

    // Keeps object's own ToString, as the real collection does
    public class PropertyValueCollection
    {
        private List<string> lstValues;

        internal PropertyValueCollection ( List<string> lstEntryValues )
        {
            lstValues = lstEntryValues;
        }

        public object Value
        {
            // Values are always strings here, and several values come back as string[]. .NET gives
            // each value in its attribute's own type, such as an int for an integer attribute, and
            // object[] when there are several.
            get { return lstValues.Count == 0 ? null : lstValues.Count == 1 ? lstValues[ 0 ] : lstValues.ToArray(); }
        }
    }

    public class DirectorySearcher : IDisposable
    {
        private DirectoryEntry objSearchRoot;
        private string strFilter;
        private string[] arrPropertiesToLoad;

        public DirectorySearcher ( DirectoryEntry searchRoot, string filter ) : this( searchRoot, filter, new string[ 0 ] )
        {
        }

        public DirectorySearcher ( DirectoryEntry searchRoot, string filter, string[] propertiesToLoad )
        {
            objSearchRoot = searchRoot;
            strFilter = filter;
            arrPropertiesToLoad = propertiesToLoad;
        }

        public DirectoryEntry SearchRoot
        {
            get { return objSearchRoot; }
        }

        public void Dispose()
        {
        }

        // Kept for the caller; the whole result comes back in one page here
        public int PageSize { get; set; }

        public int SizeLimit { get; set; }

        // The entries below the search root, in file order, that match the filter
        public SearchResultCollection FindAll()
        {
            int intPosition = 0;
            string strText = strFilter ?? "";
            Func<Dictionary<string, List<string>>, bool> objMatches = ParseFilter( strText, ref intPosition );
            if ( intPosition != strText.Length )
            {
                throw new ArgumentException( "The " + strText + " search filter is invalid." );
            }
            List<Dictionary<string, List<string>>> lstEntries = DirectoryEntry.ReadDirectory();
            objSearchRoot.Bind( lstEntries );
            string strBase = objSearchRoot.Dn;
            var lstResults = new List<SearchResult>();
            foreach ( Dictionary<string, List<string>> objEntry in lstEntries )
            {
                string strDn = objEntry[ "distinguishedName" ][ 0 ];
                bool bolInSubtree = strBase.Length == 0 || string.Equals( strDn, strBase, StringComparison.OrdinalIgnoreCase ) || strDn.EndsWith( "," + strBase, StringComparison.OrdinalIgnoreCase );
                if ( strDn.Length == 0 || bolInSubtree == false || objMatches( objEntry ) == false )
                {
                    continue;
                }
                var objProperties = new Dictionary<string, List<string>>( StringComparer.OrdinalIgnoreCase );
                foreach ( var objAttribute in objEntry )
                {
                    if ( arrPropertiesToLoad.Length == 0 || arrPropertiesToLoad.Contains( objAttribute.Key, StringComparer.OrdinalIgnoreCase ) )
                    {
                        objProperties[ objAttribute.Key ] = objAttribute.Value;
                    }
                }
                lstResults.Add( new SearchResult( objSearchRoot.Prefix + strDn, objProperties ) );
                if ( SizeLimit > 0 && lstResults.Count == SizeLimit )
                {
                    break;
                }
            }
            return new SearchResultCollection( lstResults );
        }

        // Reads one RFC 4515 filter from intPosition into a test of an entry's attributes
        private Func<Dictionary<string, List<string>>, bool> ParseFilter( string strText, ref int intPosition )
        {
            if ( intPosition >= strText.Length || strText[ intPosition ] != '(' )
            {
                throw new ArgumentException( "The " + strText + " search filter is invalid." );
            }
            intPosition++;
            Func<Dictionary<string, List<string>>, bool> objTest;
            char chrOperator = intPosition < strText.Length ? strText[ intPosition ] : ')';
            if ( chrOperator == '&' || chrOperator == '|' || chrOperator == '!' )
            {
                intPosition++;
                var lstTests = new List<Func<Dictionary<string, List<string>>, bool>>();
                while ( intPosition < strText.Length && strText[ intPosition ] == '(' )
                {
                    lstTests.Add( ParseFilter( strText, ref intPosition ) );
                }
                if ( lstTests.Count == 0 || ( chrOperator == '!' && lstTests.Count != 1 ) )
                {
                    throw new ArgumentException( "The " + strText + " search filter is invalid." );
                }
                if ( chrOperator == '&' )
                {
                    objTest = objEntry => lstTests.All( objSubTest => objSubTest( objEntry ) );
                }
                else if ( chrOperator == '|' )
                {
                    objTest = objEntry => lstTests.Any( objSubTest => objSubTest( objEntry ) );
                }
                else
                {
                    objTest = objEntry => lstTests[ 0 ]( objEntry ) == false;
                }
            }
            else
            {
                int intEnd = strText.IndexOf( ')', intPosition );
                // Only =, >= and <= items are read. The approximate (~=) and extensible (:=) items
                // that RFC 4515 allows are refused here as invalid filters.
                var objItem = Regex.Match( intEnd < 0 ? "" : strText.Substring( intPosition, intEnd - intPosition ), @"^([A-Za-z0-9][A-Za-z0-9\-;.]*)(>=|<=|=)([^(]*)$" );
                if ( objItem.Success == false )
                {
                    throw new ArgumentException( "The " + strText + " search filter is invalid." );
                }
                intPosition = intEnd;
                string strAttribute = objItem.Groups[ 1 ].Value;
                string strOperator = objItem.Groups[ 2 ].Value;
                string strValue = objItem.Groups[ 3 ].Value;
                Func<string, bool> objValueTest;
                if ( strOperator == "=" && strValue == "*" )
                {
                    objValueTest = strEntryValue => true;
                }
                else if ( strOperator == "=" && strValue.Contains( '*' ) == true )
                {
                    var objPattern = new Regex( "^" + string.Join( ".*", strValue.Split( '*' ).Select( strPart => Regex.Escape( Unescape( strPart ) ) ) ) + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline );
                    objValueTest = strEntryValue => objPattern.IsMatch( strEntryValue );
                }
                else
                {
                    string strWanted = Unescape( strValue );
                    objValueTest = strEntryValue =>
                    {
                        // Ordering compares numbers when both sides parse as long and otherwise
                        // uses an ordinal string order that ignores case. A directory server uses
                        // each attribute's own matching rule instead.
                        int intOrder = long.TryParse( strEntryValue, out long lngEntry ) && long.TryParse( strWanted, out long lngWanted ) ? lngEntry.CompareTo( lngWanted ) : string.Compare( strEntryValue, strWanted, StringComparison.OrdinalIgnoreCase );
                        return strOperator == "=" ? intOrder == 0 : strOperator == ">=" ? intOrder >= 0 : intOrder <= 0;
                    };
                }
                objTest = objEntry => objEntry.ContainsKey( strAttribute ) && objEntry[ strAttribute ].Any( objValueTest );
            }
            if ( intPosition >= strText.Length || strText[ intPosition ] != ')' )
            {
                throw new ArgumentException( "The " + strText + " search filter is invalid." );
            }
            intPosition++;
            return objTest;
        }

        // Turns the \XX escapes of a filter value into their characters
        private static string Unescape( string strValue )
        {
            return Regex.Replace( strValue, @"\\([0-9A-Fa-f]{2})", objMatch => ( ( char )Convert.ToByte( objMatch.Groups[ 1 ].Value, 16 ) ).ToString() );
        }
    }

    public class SearchResultCollection : IEnumerable
    {
        private List<SearchResult> lstResults;

        internal SearchResultCollection ( List<SearchResult> lstFound )
        {
            lstResults = lstFound;
        }

        public int Count
        {
            get { return lstResults.Count; }
        }

        public SearchResult this[ int index ]
        {
            get { return lstResults[ index ]; }
        }

        public IEnumerator GetEnumerator()
        {
            return lstResults.GetEnumerator();
        }
    }

    public class SearchResult
    {
        internal SearchResult ( string strEntryPath, Dictionary<string, List<string>> objEntryProperties )
        {
            Path = strEntryPath;
            Properties = objEntryProperties;
        }

        public string Path { get; private set; }

        /// <summary>
        /// This is a plain dictionary of string lists, keyed by the attribute names as the file
        /// spells them. .NET gives a ResultPropertyCollection of typed values instead.
        /// </summary>
        public Dictionary<string, List<string>> Properties { get; private set; }
    }
}

namespace System.DirectoryServices.ActiveDirectory
{
    public class Domain
    {
        public static Domain GetCurrentDomain()
        {
            // Only checks that the file has a RootDSE before returning a Domain that holds
            // nothing. .NET finds the current domain from the logged-on context.
            new DirectoryEntry( "LDAP://RootDSE" ).Bind( DirectoryEntry.ReadDirectory() );
            return new Domain();
        }

        public Forest Forest
        {
            get { return new Forest(); }
        }
    }

    public class Forest
    {
        // The one domain controller of the directory is its global catalog
        public GlobalCatalog[] GlobalCatalogs
        {
            // Returns an array, where .NET returns a GlobalCatalogCollection.
            get { return new[] { new GlobalCatalog( new DirectoryEntry( "LDAP://RootDSE" ).Properties[ "dnsHostName" ].Value.ToString() ) }; }
        }
    }

    public class GlobalCatalog
    {
        internal GlobalCatalog ( string strName )
        {
            Name = strName;
        }

        public string Name { get; private set; }
    }
}
