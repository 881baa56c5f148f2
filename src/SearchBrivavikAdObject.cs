/*
 * Runs LDAP filters against Active Directory and writes each search's results to the pipeline.
 * ProcessRecord first turns the chosen parameter set into a list of ADsPath connection strings: a
 * global catalog on a named server, one or more search roots on a named or unnamed domain
 * controller, the current domain's default naming context read from RootDSE, or strings given
 * directly. Every LDAP query is then run against every connection string, so 2 queries and 3 roots
 * make 6 searches, each writing one result collection. Return attributes and a result cap apply to
 * all searches alike.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Management.Automation;

namespace JalsaVia
{
    /// <summary>
    /// DcSearch is the set chosen when no set-specific parameter is given.
    /// </summary>
    [ Cmdlet ( "Search", "BrivavikAdObject", DefaultParameterSetName = "DcSearch" ), OutputType(typeof(SearchResult[])), Alias( "Search-AdObject"  ) ]
    public class SearchBrivavikAdObject : PSCmdlet
    {
        private Stopwatch objCmdStopWatch = new Stopwatch();
        /// <summary>
        /// Empty arrays rather than null let the Length tests in ProcessRecord run when these
        /// parameters are not given.
        /// </summary>
        private string[] arrSearchRoot = new string[ 0 ];
        private string[] arrLdapQuery;
        /// <summary>
        /// Empty means no server was named; ProcessRecord tests its Length to pick the
        /// connection-string form.
        /// </summary>
        private string strDomainController = "";
        private bool bolGcSearch;
        private bool bolDcSearch;        
        private string[] arrConnectionString = new string[ 0 ];
        private string[] arrReturnProperties = new string[ 0 ];
        /// <summary>
        /// Zero, the default, leaves the searcher's size limit untouched.
        /// </summary>
        private int intResultSize;

        [ Parameter (Mandatory = true,  ValueFromPipeline = false, ValueFromPipelineByPropertyName = true), ValidateNotNullOrEmpty  ]
        public String[] LdapQuery
        {
            get            { return ( arrLdapQuery);     }
            set            { arrLdapQuery = value;       }
        }

        /// <summary>
        /// The switch's value is not read anywhere; it only selects the GcSearch set, which also
        /// needs DomainController.
        /// </summary>
        [ Parameter( Mandatory = true, ParameterSetName = "GcSearch", ValueFromPipeline = false, ValueFromPipelineByPropertyName = false ) ]
        public SwitchParameter GcSearch
        {
            get { return bolGcSearch;  }
            set { bolGcSearch = value; }
        }


        [ Parameter(ParameterSetName = "DcSearch", ValueFromPipeline = false, ValueFromPipelineByPropertyName = false) ]
        public SwitchParameter DcSearch
        {
            get { return bolDcSearch;  }
            set { bolDcSearch = value; }
        }

        [ Parameter(ParameterSetName = "DcSearch", ValueFromPipeline = false, ValueFromPipelineByPropertyName = true), ValidateNotNullOrEmpty, ValidateDnString ]
        public String[] SearchRoot
        {
            get            { return arrSearchRoot;  }
            set            { arrSearchRoot = value; }
        }

        /// <summary>
        /// Mandatory for a global catalog search and optional for a domain search; the validator
        /// accepts only a name found among the current forest's global catalog servers.
        /// </summary>
        [ Parameter( Mandatory = true, ParameterSetName = "GcSearch", ValueFromPipeline = false, ValueFromPipelineByPropertyName = false ), Parameter(ParameterSetName = "DcSearch", ValueFromPipeline = false, ValueFromPipelineByPropertyName = false), ValidateNotNullOrEmpty, ValidateDomainControllerString ]
        public String DomainController
        {
            get { return strDomainController;  }
            set { strDomainController = value; }
        }

        /// <summary>
        /// The only parameter of the Connection set and the only one taking pipeline input by
        /// value; each string is used as an ADsPath as given.
        /// </summary>
        [ Parameter(Mandatory=true, ParameterSetName = "Connection", ValueFromPipeline = true, ValueFromPipelineByPropertyName = true), ValidateNotNullOrEmpty, ValidateConnectionString ]
        public String[] ConnectionString
        {
            get            { return arrConnectionString;  }
            set            { arrConnectionString = value; }
        }

        [ Parameter, AllowNull, AllowEmptyString, AllowEmptyCollection ]
        public String[] ReturnProperties
        {
            get            { return arrReturnProperties;  }
            set            { arrReturnProperties = value; }
        }

        /// <summary>
        /// The valid range is 0 to 1000; ProcessRecord applies the value only when it is greater
        /// than zero.
        /// </summary>
        [ Parameter, ValidateRange( 0, 1000 ), AllowNull ]
        public int ResultSize
        {
            get            { return intResultSize;        }
            set            { intResultSize = value;       }
        }

        protected override void BeginProcessing()
        {
            WriteVerbose     ( ""                           );
            WriteVerbose     ( "Search-BrivavikAdObject"         );
            WriteVerbose     ( "ParameterSetName: " + this.ParameterSetName );
            WriteDebug       ( "Override Begin Method"      );
            objCmdStopWatch.Start();
        }

        protected override void ProcessRecord()
        {
            WriteDebug       ( "Override ProcessRecord Method" );
            var objProgressBar = new ProgressRecord( 1, "Search-BrivavikAdObject", "LDAP Query:" );
            // The field keeps timing the whole command for EndProcessing while this one times each
            // search.
            Stopwatch objSearchStopWatch = new Stopwatch();
            List<String> objConnectionString = new List<String>();
            // Created whatever the set, but read only for defaultNamingContext and disposed at the
            // end of ProcessRecord.
            DirectoryEntry objRootDsE = new DirectoryEntry( "LDAP://RootDSE" );
            DirectorySearcher objSearch = null;

            WriteDebug     ( "Verify The Parameter Set" );
            if ( this.ParameterSetName == "GcSearch" )
            {
                WriteVerbose   ( "Global Catalog Search" );
                objConnectionString.Add( "GC://" + strDomainController);
            }
            else if ( this.ParameterSetName == "DcSearch" )
            {
                WriteVerbose   ( "Domain Search" );
                if ( strDomainController.Length != 0 )
                { 
                    if ( arrSearchRoot.Length != 0 )
                    { 
                        WriteDebug     ( "Domain Search With Specified DC And Search Root" );
                        for( int intSearchRootCounter = 0;  intSearchRootCounter < arrSearchRoot.Length;  intSearchRootCounter++)
                        { 
                            // One connection string per root, all on the same named server, so two
                            // roots give two searches per query.
                            objConnectionString.Add("LDAP://" + strDomainController + "/" + arrSearchRoot[ intSearchRootCounter ]);
                        }
                    }
                    else
                    { 
                        WriteDebug     ( "Domain Search With Specified DC And Search Root The Current Domain" );
                        // AD syntax is: LDAP://[Domain Controller]/[Search_Root]
                        objConnectionString.Add( "LDAP://" + strDomainController + "/" + objRootDsE.Properties["defaultNamingContext" ].Value.ToString() );
                    }
                }
                else
                {
                    if ( arrSearchRoot.Length != 0 )
                    { 
                        WriteDebug     ( "Domain Search With Specified Search Root And Random DC" );
                        for( int intSearchRootCounter = 0;  intSearchRootCounter < arrSearchRoot.Length;  intSearchRootCounter++)
                        { 
                            // Without a server name the ADsPath carries only the root, leaving the
                            // choice of domain controller to the directory client.
                            objConnectionString.Add("LDAP://" + arrSearchRoot[ intSearchRootCounter ] );
                        }
                    }
                    else
                    { 
                        WriteDebug     ( "Domain Search With Random DC And Search Root The Current Domain" );
                        // RootDSE supplies the current domain's naming context, so the search
                        // covers the domain of the default connection.
                        objConnectionString.Add( "LDAP://" + objRootDsE.Properties["defaultNamingContext" ].Value.ToString() ); 
                    }
                } 
            }
            else if ( this.ParameterSetName == "Connection" )
            {
                // The given strings are copied into a new list and used unchanged.
                objConnectionString = new List<String>( arrConnectionString );
            }

            if ( objConnectionString.Count == 0 )
            { 
                // The error is non-terminating; with an empty list the inner loop below runs zero
                // times, so no search is made and nothing is written.
                WriteError     ( new ErrorRecord( new System.Exception ( "Failed To Generate The AD Connection String" ) , "AD Connection String Generation" , ErrorCategory.CloseError , objConnectionString )    );
            }

            WriteDebug     ( "Process Each LDAP Query" );
            // Queries form the outer loop and connections the inner one, so output is grouped by
            // query.
            for( int intCounter = 0;  intCounter < arrLdapQuery.Length;  intCounter++)
            {
                if( arrLdapQuery.Length > 5 )
                {
                    objProgressBar.StatusDescription = arrLdapQuery[ intCounter ];
                    // The integer percent is taken before each query: the third of 7 (index 2)
                    // shows 200 / 7 = 28.
                    objProgressBar.PercentComplete   = ( intCounter * 100 ) / arrLdapQuery.Length;
                    WriteProgress( objProgressBar );
                }
                WriteVerbose   ( "AD Query: " + arrLdapQuery[ intCounter ]               );
                WriteDebug     ( "Process Each Connection String" );
                for( int intConnectionStringCounter = 0;  intConnectionStringCounter < objConnectionString.Count;  intConnectionStringCounter++)
                { 
                    // A fresh stopwatch per search, so each Elapsed figure covers one query on one
                    // connection.
                    objSearchStopWatch = new Stopwatch();
                    objSearchStopWatch.Start();
                    WriteVerbose   ( "AD ConnectionString: " + objConnectionString[ intConnectionStringCounter ]  );

                    if ( arrReturnProperties != null && arrReturnProperties.Length != 0 )
                    { 
                        WriteDebug     ( "Initialize A Search Object With Specified Return Properties" );
                        // A null or empty ReturnProperties array falls through to the default attribute
                        // set rather than asking for no attributes.
                        objSearch = new DirectorySearcher( new DirectoryEntry( objConnectionString[ intConnectionStringCounter ] ), arrLdapQuery[ intCounter ], arrReturnProperties );
                    }
                    else
                    {
                        WriteDebug     ( "Initialize A Search Object With Default Return Properties" );
                        objSearch = new DirectorySearcher( new DirectoryEntry( objConnectionString[ intConnectionStringCounter ] ), arrLdapQuery[ intCounter ] );
                    }

                    WriteDebug     ( "Set The PageSize To 1 Mil" );
                    // A non-zero PageSize makes the searcher request results in pages, so results
                    // past the server's per-request limit are still returned.
                    objSearch.PageSize = 1000000;

                    // The upper bound repeats the ValidateRange limit; 0 leaves the limit at its
                    // default.
                    if ( intResultSize > 0 && intResultSize <= 1000 )
                    { 
                        WriteDebug     ( "Set The ResultSize To " + intResultSize.ToString() );
                        objSearch.SizeLimit = intResultSize;
                    }

                    WriteDebug     ( "Pass Output Object To The Pipeline" );
                    // FindAll's collection is written as one pipeline object, not enumerated
                    // result by result.
                    WriteObject( objSearch.FindAll() );
                    // The DirectoryEntry made inline above is reached through SearchRoot and
                    // disposed along with the searcher.
                    objSearch.SearchRoot.Dispose();
                    objSearch.Dispose();
                    objSearchStopWatch.Stop();
                    WriteVerbose   ( "Elapsed: \"" + objSearchStopWatch.ElapsedMilliseconds.ToString() + "\" Milliseconds." );
                }
            }
            // A final 100 percent record closes the bar, shown only when more than five queries
            // were given.
            if( arrLdapQuery.Length > 5 )
            {
                objProgressBar.StatusDescription = "LDAP Query:";
                objProgressBar.PercentComplete   = 100;
                WriteProgress( objProgressBar );
            }
            // Released after all queries and connections have been processed.
            objRootDsE.Dispose();
        }

        protected override void EndProcessing()
        {
            objCmdStopWatch.Stop();
            WriteVerbose         ( "Command Elapsed: \"" + objCmdStopWatch.ElapsedMilliseconds.ToString() + "\" Milliseconds." );
            WriteVerbose         ( "End!" );
        }

        private class ValidateDnString: ValidateArgumentsAttribute
        {
            protected override void Validate ( Object arguments, EngineIntrinsics engineIntrinsics )
            {
                foreach ( String strDn in ( String[] )arguments )
                {
                    var objDirectoryEntry = new DirectoryEntry( "LDAP://" + strDn );
                    if ( objDirectoryEntry.Properties["distinguishedName" ].ToString() == strDn )
                    { 
                        throw new ArgumentException( strDn );
                    }
                }
            }
        }

        private class ValidateDomainControllerString: ValidateArgumentsAttribute
        {
            protected override void Validate ( Object arguments, EngineIntrinsics engineIntrinsics )
            {
                bool bolValidDc = false;
                // Compares the single DomainController value, ignoring case, with the name of each
                // global catalog in the current domain's forest, so a domain controller that is
                // not a global catalog is rejected with ArgumentException.
                foreach ( GlobalCatalog objDc in Domain.GetCurrentDomain().Forest.GlobalCatalogs )
                {
                    if ( objDc.Name.ToLower() == arguments.ToString().ToLower() ) 
                    {
                        bolValidDc = true;
                    }
                }
 
                if ( bolValidDc == false )
                { 
                    throw new ArgumentException( arguments.ToString() );
                }
            }
        }

        private class ValidateConnectionString: ValidateArgumentsAttribute
        {
            protected override void Validate ( Object arguments, EngineIntrinsics engineIntrinsics )
            {
                foreach ( String strConnectionString in ( String[] )arguments )
                {
                    var objDirectoryEntry = new DirectoryEntry( strConnectionString );
                    if ( String.IsNullOrEmpty( objDirectoryEntry.Properties["distinguishedName" ].ToString() ) == true )
                    { 
                        throw new ArgumentException( strConnectionString );
                    }
                }
            }
        }
    }
}
