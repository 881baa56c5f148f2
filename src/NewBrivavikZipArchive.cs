/*
 * Compresses each given file or folder into a .zip placed beside it, named after the item with
 * .zip appended, and writes the archive path to the pipeline. BeginProcessing starts a
 * command-wide stopwatch, ProcessRecord handles every path in the bound Path array for each
 * pipeline input, and EndProcessing reports the total time. For each item the flow is: classify it
 * as a source to archive, an existing zip to skip or a missing item, remove an outdated archive
 * when Force is set, build the archive, delete the source unless Keep is set, then copy the
 * source's UTC timestamps onto the archive. A problem with one path writes a non-terminating error
 * and moves on to the next path, but exceptions thrown by the archiving calls themselves are not
 * caught here and stop the command.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management.Automation;
using System.Threading;

namespace JalsaVia
{
    /// <summary>
    /// The aliases let the command be called by several shorter names; each object it writes is the
    /// full path of one created archive.
    /// </summary>
    [ Cmdlet ( "New", "BrivavikZipArchive"  ), OutputType(typeof(String[])), Alias( "ArchiveItem", "Archive-Item", "ZipItem", "Zip-Item", "CompressItem", "Compress-Item", "New-ZipArchive"  ) ]
    public class NewBrivavikZipArchive : PSCmdlet
    {
        /// <summary>
        /// Runs from BeginProcessing to EndProcessing, so it spans all pipeline input, not one
        /// record.
        /// </summary>
        private Stopwatch objCmdStopWatch = new Stopwatch();

        private string [] arrPath;
        /// <summary>
        /// PassThru and Force start as true, unlike a normal switch, so archives are reported and
        /// outdated archives replaced unless the caller passes -PassThru:$false or -Force:$false.
        /// </summary>
        private bool bolPassThru = true;
        private bool bolForce = true;
        /// <summary>
        /// When false, the default, the source file or folder is deleted once its archive is
        /// confirmed to exist.
        /// </summary>
        private bool bolKeep = false;

        /// <summary>
        /// Validation runs at binding, before ProcessRecord: every path must be an existing file or
        /// folder with no leading or trailing white space, so an input failing it never reaches the
        /// loop.
        /// </summary>
        [ Parameter (Mandatory = true,  ValueFromPipeline = true, ValueFromPipelineByPropertyName = true), ValidatePathString, ValidateStringWhiteSpace, ValidateNotNullOrEmpty, Alias ( "FilePath", "FolderPath" )  ]
        public String[] Path
        {
            get            { return ( arrPath);     }
            set            { arrPath = value;       }
        }

        [ Parameter ]
        public SwitchParameter PassThru
        {
            get { return bolPassThru;   }
            set { bolPassThru = value;  }
        }

        [ Parameter ]
        public SwitchParameter Force
        {
            get { return bolForce;      }
            set { bolForce = value;     }
        }

        [ Parameter ]
        public SwitchParameter Keep
        {
            get            { return bolKeep;       }
            set            { bolKeep = value;      }
        }

        protected override void BeginProcessing()
        {
            WriteVerbose     ( ""                           );
            WriteVerbose     ( "New-BrivavikZipArchive"          );
            WriteDebug       ( "Override Begin Method"      );
            objCmdStopWatch.Start();
        }

        protected override void ProcessRecord()
        {
            // One progress record is reused for every path, and it is only written when more than
            // five paths arrive in one record.
            var objProgressBar = new ProgressRecord( 1, "New-BrivavikZipArchive", "File:" );

            WriteDebug       ( "Process Each Provided Path"                 );

            for( int intCounter = 0;  intCounter < arrPath.Length;  intCounter++)
            {
                if( arrPath.Length > 5 )
                {
                    objProgressBar.StatusDescription = arrPath[ intCounter ];
                    // The percent is taken before the item is processed, by integer division: with
                    // 8 paths, the fourth (index 3) shows 300 / 8 = 37.
                    objProgressBar.PercentComplete   = ( intCounter * 100 ) / arrPath.Length;
                    WriteProgress( objProgressBar );
                }
                // Times this one path; the elapsed time is reported at the end of the iteration
                // only when the path gets that far, since skipped paths continue before the
                // report.
                Stopwatch objCompStopWatch = new Stopwatch();
                objCompStopWatch.Start();
                WriteVerbose   ( ""                              );
                WriteDebug     ( "Get The Item"                  );

                // A trailing separator of the platform is dropped, so a folder given as /tmp/data/ is
                // zipped to /tmp/data.zip beside it.
                FileInfo objItem = new FileInfo( System.IO.Path.TrimEndingDirectorySeparator( arrPath[ intCounter ] ) );

                WriteDebug     ( "Verify The Path Existence"       );
                // && binds tighter than ||, so this reads: an existing file whose extension is not
                // .zip, or any item whose attributes include Directory. The extension is compared
                // in lower case, so a file ending in .ZIP also counts as an archive.
                if ( objItem.Exists == true && objItem.Extension.ToLower() != ".zip" || objItem.Attributes.ToString().ToLower().Contains( "directory" ) == true )
                {
                    WriteVerbose   ( "Item: \"" + objItem.FullName + "\""               );
                }
                else if ( objItem.Exists == true && objItem.Extension.ToLower() == ".zip" )
                {
                    WriteWarning   ( "The Item \"" + objItem.Name + "\" Is Already A ZIP Archive" );
                    WriteVerbose   ( "Skip File: \"" + arrPath[ intCounter ] + "\""     );
                    continue;
                }
                else
                {
                    // The error is non-terminating, so the remaining paths are still processed.
                    WriteError     ( new ErrorRecord( new System.IO.FileNotFoundException ( "The File Was Not Found.", arrPath[ intCounter ] ) , "The File Was Not Found." , ErrorCategory.ResourceUnavailable , arrPath[ intCounter ] ) );
                    WriteVerbose   ( "Skip File: \"" + arrPath[ intCounter ] + "\""     );
                    continue;
                }

                WriteDebug         ( "Generate The Output File Name" ); 
                // The archive name is the full source name plus .zip, so C:\data\report.txt gives
                // C:\data\report.txt.zip and the folder C:\data\logs gives C:\data\logs.zip.
                string strZipFilePath = objItem.FullName.TrimEnd( '\\' ) + ".zip";
                WriteVerbose       ( "Output File: \"" + strZipFilePath + "\"" );
                WriteDebug         ( "Store On A Temporary Variable The File Properties" );
                // Timestamps are read now, before the source may be deleted, so they can still be
                // copied onto the archive at the end.
                DateTime objCreationTime = objItem.CreationTimeUtc;
                DateTime objLastAccessTime = objItem.LastAccessTimeUtc;
                DateTime objLastWriteTime = objItem.LastWriteTimeUtc;

                WriteDebug         ( "Verify Whether The ZIP File Already Exists" );
                // Without Force an existing archive is left alone, and the check below reports it
                // as an error and skips the path.
                if ( System.IO.File.Exists( strZipFilePath ) == true && bolForce == true )
                {
                    WriteDebug     ( "Remove Read Only Attribute" );
                    // Clearing the attributes first lets a read-only archive be deleted.
                    File.SetAttributes( strZipFilePath, FileAttributes.Normal );
                    WriteVerbose   ( "Delete Existing: \"" + strZipFilePath + "\"" );
                    System.IO.File.Delete ( strZipFilePath );
                    WriteDebug     ( "Wait Until The File Is Deleted Or Timeout" );
                    // Polls every 100 ms for at most 600 * 10 = 6000 rounds, about ten minutes,
                    // until the file is gone; if it never goes, the next check reports it and
                    // skips the path.
                    for( int intTimeOut = 0; ( File.Exists( strZipFilePath ) == true && intTimeOut < 600 * 10 ); intTimeOut ++ )
                    { 
                        Thread.Sleep( 100 );
                    }
                    if ( File.Exists( strZipFilePath ) == false )
                    { 
                        WriteVerbose   ( "Deleted Outdated File: \"" + strZipFilePath + "\"" );
                    }
                }

                // Reached with a surviving archive either when Force is off or when deletion did
                // not finish within the wait.
                if( File.Exists( strZipFilePath ) == true )
                {
                    WriteError     ( new ErrorRecord( new System.InvalidOperationException ( "Target Archive File Already Exists." ) , "Target Archive File Already Exists." , ErrorCategory.ResourceExists , strZipFilePath ) );
                    WriteVerbose   ( "Skip File: \"" + arrPath[ intCounter ] + "\""     );
                    continue;
                } 

                if ( objItem.Attributes.ToString().ToLower().Contains( "directory" ) == true )
                {
                    WriteVerbose       ( DateTime.Now.ToString("HH:mm:ss") + " - ZIP'ing Folder: \"" + objItem.FullName.TrimEnd( '\\' ) + "\"" );
                    // The last argument stores the entries under the folder's own name rather than
                    // at the root of the archive.
                    System.IO.Compression.ZipFile.CreateFromDirectory( objItem.FullName.TrimEnd( '\\' ), strZipFilePath, CompressionLevel.Optimal, true );
                    // A one-second pause comes before the existence check that decides whether the
                    // source may be deleted.
                    Thread.Sleep( 1 * 1000 );
                    if ( File.Exists( strZipFilePath ) )
                    {
                        WriteVerbose       ( DateTime.Now.ToString( "HH:mm:ss" ) + " - Created: \"" + strZipFilePath + "\"" );
                        if( bolKeep == false) // User request not to keep the source file
                        { 
                            WriteVerbose   ( "Delete: \"" + objItem.FullName.TrimEnd( '\\' ) + "\""       );
                            var objSourceDir = new System.IO.DirectoryInfo ( objItem.FullName.TrimEnd( '\\' ) );
                            // The delete is recursive: the folder and everything in it are
                            // removed.
                            objSourceDir.Delete( true );
                        }
                    }
                    else
                    {
                        WriteError     ( new ErrorRecord( new System.Exception ( "Failed To Archive Folder." ) , "Failed To Archive Folder." , ErrorCategory.NotSpecified , objItem.FullName.TrimEnd( '\\' ) )   );
                        WriteVerbose   ( "Skip Folder: \"" + arrPath[ intCounter ] + "\""       );
                        continue;
                    }
                }
                
                // A folder archived above fails this test, so each item goes through exactly one
                // of the two branches.
                if ( objItem.Attributes.ToString().ToLower().Contains( "directory" ) == false )
                {
                    WriteVerbose       ( DateTime.Now.ToString("HH:mm:ss") + " - ZIP'ing File: \"" + objItem.FullName.TrimEnd( '\\' ) + "\"" );
                    WriteVerbose       ( "Create Empty .ZIP File" );
                    // Create mode makes a new archive with no entries; the single entry is added
                    // next and the archive is written out when it is disposed.
                    ZipArchive objZip = System.IO.Compression.ZipFile.Open( strZipFilePath, ZipArchiveMode.Create );

                    WriteVerbose       ( "Copy The Item Into The New Empty .ZIP file" );
                    try
                    {
                        // The entry name is the last segment after splitting on the platform
                        // separator, so C:\data\report.txt is stored as report.txt, with no folder
                        // path.
                        objZip.CreateEntryFromFile( objItem.FullName.TrimEnd( '\\' ), objItem.FullName.TrimEnd( '\\' ).Split( System.IO.Path.DirectorySeparatorChar ).Last() );
                    }
                    catch
                    {
                        // A source that cannot be read leaves no archive behind: it is closed and
                        // deleted before the error goes on.
                        objZip.Dispose();
                        File.Delete( strZipFilePath );
                        throw;
                    }

                    WriteVerbose       ( "Close The .ZIP file" );
                    // Disposing writes out the archive, so it must come before the existence check
                    // and before the source is deleted.
                    objZip.Dispose();
                    Thread.Sleep( 1 * 1000 );
                    if ( File.Exists( strZipFilePath ) == true )
                    {
                        WriteVerbose       ( DateTime.Now.ToString( "HH:mm:ss" ) + " - Created: \"" + strZipFilePath + "\"" );
                        if( bolKeep == false) // User request not to keep the source file
                        { 
                            WriteVerbose       ( "Delete: \"" + objItem.FullName.TrimEnd( '\\' ) + "\""  );
                            // Normal attributes are set first so a read-only source can be
                            // deleted.
                            File.SetAttributes ( objItem.FullName.TrimEnd( '\\' ), FileAttributes.Normal );
                            File.Delete        ( objItem.FullName.TrimEnd( '\\' ) );
                        }
                    }
                    else
                    {
                        WriteError         ( new ErrorRecord( new System.Exception ( "Failed To Archive File." ) , "Failed To Archive File." , ErrorCategory.NotSpecified , objItem.FullName.TrimEnd( '\\' ) )   );
                        WriteVerbose       ( "Skip File: \"" + arrPath[ intCounter ] + "\""     );
                        continue;
                    }
                }

                // Applied to files and folders alike, so a folder's archive takes the folder's own
                // timestamps.
                if( File.Exists( strZipFilePath ) == true )
                {
                    WriteVerbose       ( "Set The Archive Properties To Match The Original File Properties" );
                    File.SetCreationTimeUtc( strZipFilePath, objCreationTime );
                    File.SetLastAccessTimeUtc( strZipFilePath, objLastAccessTime );
                    File.SetLastWriteTimeUtc( strZipFilePath, objLastWriteTime );
                    if( bolPassThru == true )
                    {
                        WriteDebug     ( "Pass The Output Object To The Pipeline" );
                        // The full archive path is written as a string.
                        WriteObject    ( strZipFilePath );
                    }
                }

                objCompStopWatch.Stop();
                WriteVerbose       ( "File Archiving Elapsed: \"" + objCompStopWatch.ElapsedMilliseconds.ToString() + "\" Milliseconds." );
            }
            // A final 100 percent record closes the bar that the loop showed, under the same
            // more-than-five rule.
            if( arrPath.Length > 5 )
            {
                objProgressBar.StatusDescription = "File:";
                objProgressBar.PercentComplete   = 100;
                WriteProgress( objProgressBar );
            }
        }

        protected override void EndProcessing()
        {
            // Stops the stopwatch started in BeginProcessing, so the time covers all pipeline
            // input.
            objCmdStopWatch.Stop();
            WriteVerbose         ( "Command Elapsed: \"" + objCmdStopWatch.ElapsedMilliseconds.ToString() + "\" Milliseconds." );
            WriteVerbose         ( "End!" );
        }

        /// <summary>
        /// Runs at binding for the Path array and throws FileNotFoundException for the first entry
        /// that is neither an existing file nor an existing folder.
        /// </summary>
        private class ValidatePathString: ValidateArgumentsAttribute
        {
            protected override void Validate ( Object arguments, EngineIntrinsics engineIntrinsics )
            {
                foreach ( String strPath in ( String[] )arguments )
                {
                    if ( ! ( File.Exists( strPath )  || Directory.Exists( strPath ) ) )
                    { 
                        throw new FileNotFoundException( strPath );
                    }
                }
            }
        }

        /// <summary>
        /// Rejects any path with leading or trailing white space, such as one ending in a space, by
        /// throwing ArgumentException; spaces inside a path are allowed.
        /// </summary>
        private class ValidateStringWhiteSpace: ValidateArgumentsAttribute
        {
            protected override void Validate ( Object arguments, EngineIntrinsics engineIntrinsics )
            {
                foreach ( String strPath in ( String[] )arguments )
                { 
                    if ( strPath.Trim() != strPath )
                    { 
                        throw new ArgumentException( strPath );
                    } 
                }
            }
        }
    }
}
