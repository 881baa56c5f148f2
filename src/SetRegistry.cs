/*
 * Sets one registry value to a requested text and kind, retrying until reading it back shows a
 * match. The key path, with a hive prefix, is opened writable by CreateRegistryKeyObject, which
 * the path validator also uses. ProcessRecord reads the current value and kind, and writes only
 * when either differs and ShouldProcess agrees; each write is followed by a read back and compare,
 * at most AttemptsToMake times. ConvertToRegistryData and ConvertToRegistryText map between the
 * requested text and registry data in both directions, so the comparison is made on text. The
 * output is either a BrivavikRegistryValue describing the final state or just whether the value
 * ended correct.
 */
using System;
using System.Diagnostics;
using System.Management.Automation;
using Microsoft.Win32;
using System.Threading;

namespace JalsaVia
{
    /// <summary>
    /// With ConfirmImpact High, PowerShell asks for confirmation before ShouldProcess returns true
    /// under the default confirm preference, unless -Confirm:$false is given.
    /// </summary>
    [ Cmdlet( "Set", "BrivavikRegistry", SupportsShouldProcess = true, ConfirmImpact = ConfirmImpact.High ), OutputType(typeof(BrivavikRegistryValue[])) ]
    public class SetRegistry : PSCmdlet
    {
        private Stopwatch objCmdStopWatch = new Stopwatch();
        private string strRegistryPath = "";
        private string strRegistryName = "";
        private RegistryValueKind objRegistryType;
        private string strRegistryValue = "";
        /// <summary>
        /// The number of write-and-check rounds, 3 by default.
        /// </summary>
        private int intAttemptsToMake = 3;
        /// <summary>
        /// With Force, a missing value or kind is taken as empty text instead of ending the record,
        /// so a new value can be created.
        /// </summary>
        private bool bolForce;
        /// <summary>
        /// Chooses between a full result object and a plain true or false on output.
        /// </summary>
        private bool bolPassThru;


        [ Parameter (Mandatory = true,  ValueFromPipeline = false, ValueFromPipelineByPropertyName = true), ValidateNotNullOrEmpty, ValidateRegistryKeyExists]
        public String RegistryPath
        {
            get            { return strRegistryPath;      }
            set            { strRegistryPath = value;     }
        }

        [ Parameter (Mandatory = true,  ValueFromPipeline = false, ValueFromPipelineByPropertyName = true), ValidateNotNullOrEmpty ]
        public String RegistryName
        {
            get            { return strRegistryName;      }
            set            { strRegistryName = value;     }
        }

        [ Parameter (Mandatory = true,  ValueFromPipeline = false, ValueFromPipelineByPropertyName = false), ValidateNotNullOrEmpty ]
        public RegistryValueKind RegistryType
        {
            get            { return objRegistryType;      }
            set            { objRegistryType = value;     }
        }

        [ Parameter (Mandatory = true,  ValueFromPipeline = false, ValueFromPipelineByPropertyName = true), ValidateNotNullOrEmpty ]
        public String RegistryValue
        {
            get            { return strRegistryValue;       }
            set            { strRegistryValue = value;      }
        }

        [ Parameter (Mandatory = false,  ValueFromPipeline = false, ValueFromPipelineByPropertyName = false), ValidateNotNullOrEmpty ]
        public int AttemptsToMake
        {
            get            { return intAttemptsToMake;    }
            set            { intAttemptsToMake = value;   }
        }

        [ Parameter ]
        public SwitchParameter Force
        {
            get { return bolForce;      }
            set { bolForce = value;     }
        }

        [ Parameter ]
        public SwitchParameter PassThru
        {
            get { return bolPassThru;      }
            set { bolPassThru = value;     }
        }

        protected override void BeginProcessing()
        {
            WriteVerbose     ( ""                           );
            WriteVerbose     ( "Set-BrivavikRegistry"            );
            WriteDebug       ( "Override Begin Method"      );
            objCmdStopWatch.Start();

            // Under WhatIf ShouldProcess only reports the action and the write loop does not run;
            // one attempt is set here as well.
            if ( this.MyInvocation.BoundParameters.ContainsKey( "WhatIf" ) == true )
            {
                intAttemptsToMake = 1;
            }
        }

        protected override void ProcessRecord()
        {
            string strCurrentRegistryValue;
            string strCurrentRegistryType;
            bool bolValueCorrect = false;
            int intAttempt = 0;
            // Set once SetValue has run, even if the final comparison still fails.
            bool bolValueModified = false;

            WriteDebug       ( "Override ProcessRecord Method"              );
            // The key is opened writable and the using block disposes it on every exit, including
            // the early returns below; null means an unknown hive prefix or a missing key.
            using ( RegistryKey objRegistry = CreateRegistryKeyObject( strRegistryPath ) )
            {
                if ( objRegistry != null )
                {
                    WriteDebug         ( "Get The Kurrent Key Value" );
                    try
                    {
                        // DoNotExpandEnvironmentNames keeps %NAME% references as stored, so an
                        // expandable string is compared in its raw form. A missing value reads as
                        // null, which makes ConvertToRegistryText throw into the catch.
                        strCurrentRegistryValue = ConvertToRegistryText( objRegistry.GetValue( strRegistryName, null, RegistryValueOptions.DoNotExpandEnvironmentNames ) );
                    }
                    catch ( System.Exception objException )
                    {
                        strCurrentRegistryValue = ""; 
                        // Without Force, a missing value ends this record with an error and no
                        // output.
                        if ( bolForce == false )
                        {
                            WriteError     ( new ErrorRecord( objException , "The Key Value Does Not Exists" , ErrorCategory.CloseError , strRegistryPath ) ); 
                            return;
                        }
                    }

                    WriteDebug         ( "Get The Kurrent Key Value" );
                    try
                    {
                        // GetValueKind throws for a missing value, which is handled like the read
                        // above.
                        strCurrentRegistryType = objRegistry.GetValueKind( strRegistryName ).ToString();
                    }
                    catch ( System.Exception objException )
                    {
                        strCurrentRegistryType = ""; 
                        if ( bolForce == false )
                        {
                            WriteError     ( new ErrorRecord( objException , "The Key Value Does Not Exists" , ErrorCategory.CloseError , strRegistryPath ) ); 
                            return;
                        }
                    }
                
                    WriteDebug         ( "Compare The Current And The Requested Registry Values" );
                    // The match is by text: the stored value's text, unexpanded, is compared with
                    // the requested string, and the kind's name with the requested RegistryValueKind
                    // name; both must agree.
                    bolValueCorrect = strCurrentRegistryValue == strRegistryValue;
                    if ( strCurrentRegistryType != this.objRegistryType.ToString() ) 
                    {
                        bolValueCorrect = false; 
                    }

                    if ( bolValueCorrect == false )
                    { 
                        // Reached only when the value or kind differs; the target text names the
                        // value and the requested data.
                        if( ShouldProcess( "Registry Key " + strRegistryName + " With Value " + strRegistryValue ) == true )
                        {
                            // Each round writes, reads back and compares; with the default of 3
                            // and a value that never reads back correctly, there are 3 writes and
                            // three 2-second pauses, about 6 seconds.
                            while ( bolValueCorrect == false && intAttempt < this.intAttemptsToMake )
                            { 
                                WriteVerbose       ( "Setting The Registry" );
                                // The data is written with the requested kind, replacing any
                                // earlier data and kind under that name.
                                objRegistry.SetValue( strRegistryName, ConvertToRegistryData( strRegistryValue, objRegistryType ), objRegistryType );
                                intAttempt ++;
                                bolValueModified = true;
                        
                                WriteDebug         ( "Compare The Current And The Requested Registry Values" );
                                // Reset so that a failed read back, whose exception is swallowed
                                // below, leaves empty text; that never matches, since
                                // RegistryValue cannot be empty and no kind name is empty.
                                strCurrentRegistryValue = "";
                                strCurrentRegistryType = "";
                                try
                                {
                                    strCurrentRegistryValue = ConvertToRegistryText( objRegistry.GetValue( strRegistryName, null, RegistryValueOptions.DoNotExpandEnvironmentNames ) );
                                }
                                catch { }
                                
                                try
                                {
                                    strCurrentRegistryType = objRegistry.GetValueKind( strRegistryName ).ToString();
                                }
                                catch { }

                                bolValueCorrect = strCurrentRegistryValue == strRegistryValue;
                                if ( strCurrentRegistryType != this.objRegistryType.ToString() ) { bolValueCorrect = false; }

                                if ( bolValueCorrect == true )
                                { 
                                    WriteVerbose       ( "Registry \"" + strRegistryName + "\" Set Successfully With Value \"" + strCurrentRegistryValue + "\""  );
                                }
                                else
                                { 
                                    Thread.Sleep( 2 * 1000);
                                }
                            }
                        }
                    }
                    else
                    {
                        WriteVerbose       ( "Registry Value Is Already Correct" );
                    }

                    WriteDebug         ( "Check If Output Object Is Requested" );
                    if ( bolPassThru == true )
                    {
                        // The reported type and value are the ones last read, not the requested
                        // ones; with Force and a value that never appeared they can be empty.
                        var objOutput = new BrivavikRegistryValue
                                                       {   
                                                           ValueCorrect         = bolValueCorrect      ,
                                                           ValueModified        = bolValueModified     ,
                                                           RegistryPath         = strRegistryPath      ,
                                                           RegistryName         = strRegistryName      ,
                                                           RegistryType         = strCurrentRegistryType    ,
                                                           RegistryValue        = strCurrentRegistryValue   
                                                       };

                        WriteDebug         ( "Pass The Output Object To The Pipeline" );
                        WriteObject( objOutput );
                    }
                    else
                    { 
                        WriteDebug         ( "Pass The Output Object To The Pipeline" );
                        // Without PassThru, only the final match result is written, as a boolean.
                        WriteObject        ( bolValueCorrect );
                    }
                }
                else
                {
                    // A key that cannot be opened ends the record with an error and no output.
                    WriteError     ( new ErrorRecord( new System.Exception ( "The Registry Key Does Not Exists" ) , "The Registry Key Does Not Exists" , ErrorCategory.CloseError , strRegistryPath ) );
                    return;
                }
            }
        }

        protected override void EndProcessing()
        {
            objCmdStopWatch.Stop();
            WriteVerbose         ( "Command Elapsed: \"" + objCmdStopWatch.ElapsedMilliseconds.ToString() + "\" Milliseconds." );
            WriteVerbose         ( "End!" );
        }

        /// <summary>
        /// Maps a hive prefix to a base key: HKLM, HKCU, HKUS for users, HKCC and HKCR. The prefix
        /// is removed and the rest opened as a writable subkey, so HKLM:\SOFTWARE\Example opens
        /// SOFTWARE\Example under LocalMachine. The prefix match is case-sensitive; any other
        /// prefix returns null, as does a missing key. The caller owns the returned key and must
        /// dispose it.
        /// </summary>
        internal static RegistryKey CreateRegistryKeyObject ( string strRegPath )
        {
            RegistryKey objRegistry = null;
            if ( strRegPath.StartsWith( "HKLM:\\" ) )
            {
                objRegistry = Registry.LocalMachine.OpenSubKey( strRegPath.Replace( "HKLM:\\", "" ), true );
            }
            else if ( strRegPath.StartsWith( "HKCU:\\" ) )
            {
                objRegistry = Registry.CurrentUser.OpenSubKey( strRegPath.Replace( "HKCU:\\", "" ), true );
            }
            else if ( strRegPath.StartsWith( "HKUS:\\" ) )
            {
                objRegistry = Registry.Users.OpenSubKey( strRegPath.Replace( "HKUS:\\", "" ), true );
            }
            else if ( strRegPath.StartsWith( "HKCC:\\" ) )
            {
                objRegistry = Registry.CurrentConfig.OpenSubKey( strRegPath.Replace( "HKCC:\\", "" ), true );
            }
            else if ( strRegPath.StartsWith( "HKCR:\\" ) )
            {
                objRegistry = Registry.ClassesRoot.OpenSubKey( strRegPath.Replace( "HKCR:\\", "" ), true );
            }
            return objRegistry;
        }

        /// <summary>
        /// The data that SetValue takes for the requested text: one string per line for
        /// MultiString, the bytes of its hex digits for Binary, the text itself for the other kinds.
        /// </summary>
        internal static object ConvertToRegistryData ( string strValue, RegistryValueKind objKind )
        {
            if ( objKind == RegistryValueKind.MultiString )
            {
                // Text with one newline gives two strings, one for each line.
                return strValue.Split( '\n' );
            }
            if ( objKind == RegistryValueKind.Binary )
            {
                // Two hex digits per byte, so 0A1B gives the bytes 0x0A and 0x1B; an odd digit
                // count or a non-hex character throws FormatException, which ProcessRecord does
                // not catch.
                return Convert.FromHexString( strValue );
            }
            return strValue;
        }

        /// <summary>
        /// The text of a value read back, in the form that ConvertToRegistryData takes; hex digits
        /// come back in upper case. A missing value (null) throws, as ToString does.
        /// </summary>
        internal static string ConvertToRegistryText ( object objValue )
        {
            if ( objValue is string[] arrLines )
            {
                // Joins with the same newline that ConvertToRegistryData splits on, so a
                // multi-string reads back as the text that produced it.
                return String.Join( "\n", arrLines );
            }
            if ( objValue is byte[] arrBytes )
            {
                return Convert.ToHexString( arrBytes );
            }
            // Numbers such as a DWord come back as decimal text, so 16 reads as 16, not 0x10.
            return objValue.ToString();
        }

       /// <summary>
       /// Checks RegistryPath at binding by opening the key through the same method ProcessRecord
       /// uses; it throws ArgumentException when the result is null and otherwise disposes the key
       /// at once.
       /// </summary>
       private class ValidateRegistryKeyExists: ValidateArgumentsAttribute
        {
            protected override void Validate ( Object arguments, EngineIntrinsics engineIntrinsics )
            {
                RegistryKey objRegistry = SetRegistry.CreateRegistryKeyObject( arguments.ToString() );
                if ( objRegistry == null )
                { 
                    throw new ArgumentException( arguments.ToString() );
                }
                objRegistry.Dispose();
            }
        }
    }

	/// <summary>
	/// The result object written under PassThru; the constructor starts every property at false or
	/// empty text, so one never set reads as empty, not null.
	/// </summary>
	internal class BrivavikRegistryValue
	{
    
        public BrivavikRegistryValue ( )
        {
            ValueCorrect = false;
            ValueModified = false;
            RegistryPath = "";
            RegistryName = "";
            RegistryType = "";
            RegistryValue = "";
            return;
        }

        public bool ValueCorrect{ get; set;}
        public bool ValueModified{ get; set;}
        public string RegistryPath{ get; set;}
        public string RegistryName{ get; set;}
        public string RegistryType{ get; set;}
        public string RegistryValue{ get; set;}
    }
}
