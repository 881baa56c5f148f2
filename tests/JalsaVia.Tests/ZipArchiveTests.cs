/*
 * Checks the ZIP cmdlet end to end through ModuleShell, making source files in a temporary folder
 * of its own and reading the produced archives back with ZipFile. Each archive is expected beside
 * its source, named as the source path plus .zip, and the cmdlet's output is the list of those
 * archive paths. The tests cover deleting or keeping sources, kept timestamps, a trailing
 * separator, and inputs that are skipped or rejected.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace JalsaVia.Tests
{
    public class ZipArchiveTests
    {
        /// <summary>
        /// The initializer runs for every test instance, so each test works in a fresh empty
        /// folder.
        /// </summary>
        private readonly string strFolder = Directory.CreateTempSubdirectory().FullName;

        /// <summary>
        /// Creates any parent folders named in strName, such as data/sub, fills the file with text
        /// naming it, and returns its full path.
        /// </summary>
        private string MakeFile( string strName )
        {
            string strFile = Path.Combine( strFolder, strName );
            Directory.CreateDirectory( Path.GetDirectoryName( strFile ) );
            File.WriteAllText( strFile, "content of " + strName );
            return strFile;
        }

        private static string[] EntryNames( string strZipFile )
        {
            using ZipArchive objZip = ZipFile.OpenRead( strZipFile );
            // FullName keeps the entry's folder part with forward slashes, so nesting inside the
            // archive can be compared as plain strings.
            return objZip.Entries.Select( objEntry => objEntry.FullName ).ToArray();
        }

        [Fact]
        public void ZipsAFileAndAFolderBesideThemAndDeletesTheSources()
        {
            string strFile = MakeFile( "a.txt" );
            string strData = Path.Combine( strFolder, "data" );
            MakeFile( "data/sub/b.txt" );
            var objFileTime = File.GetLastWriteTimeUtc( strFile );
            // Both times are taken before zipping so the archives can be checked to carry their
            // source's last write time.
            var objFolderTime = Directory.GetLastWriteTimeUtc( strData );

            string[] arrOutput = ModuleShell.Strings( $"New-BrivavikZipArchive -Path '{strFile}','{strData}'" );

            // One archive path per input, in input order.
            Assert.Equal( new[] { strFile + ".zip", strData + ".zip" }, arrOutput );
            // A file's archive holds just its name, while a folder's archive keeps the folder name
            // as the top level: data/sub/b.txt, not sub/b.txt.
            Assert.Equal( new[] { "a.txt" }, EntryNames( strFile + ".zip" ) );
            Assert.Equal( new[] { "data/sub/b.txt" }, EntryNames( strData + ".zip" ) );
            // Without -Keep both sources are gone after zipping.
            Assert.False( File.Exists( strFile ) );
            Assert.False( Directory.Exists( strData ) );
            Assert.Equal( objFileTime, File.GetLastWriteTimeUtc( strFile + ".zip" ) );
            Assert.Equal( objFolderTime, File.GetLastWriteTimeUtc( strData + ".zip" ) );
        }

        [Fact]
        public void KeepLeavesTheSourceAndATrailingSeparatorZipsBesideTheFolder()
        {
            MakeFile( "data/b.txt" );
            string strData = Path.Combine( strFolder, "data" );

            // The trailing separator must not change where the archive goes: data.zip lands beside
            // the folder, not inside it.
            string[] arrOutput = ModuleShell.Strings( $"New-BrivavikZipArchive -Path '{strData}{Path.DirectorySeparatorChar}' -Keep" );

            Assert.Equal( new[] { strData + ".zip" }, arrOutput );
            Assert.Equal( new[] { "data/b.txt" }, EntryNames( strData + ".zip" ) );
            // -Keep leaves the folder's content in place.
            Assert.True( File.Exists( Path.Combine( strData, "b.txt" ) ) );
        }

        [Fact]
        public void ZipInputsExistingArchivesAndMissingPathsAreNotZipped()
        {
            string strZip = MakeFile( "old.zip" );
            var objSkipped = ModuleShell.Run( $"New-BrivavikZipArchive -Path '{strZip}'" );
            Assert.Empty( objSkipped.Output );
            // An input already ending in .zip is skipped with one warning and no output.
            Assert.Contains( "Is Already A ZIP Archive", Assert.Single( objSkipped.Warnings ).Message );

            string strFile = MakeFile( "a.txt" );
            File.WriteAllText( strFile + ".zip", "older archive" );
            var objExisting = ModuleShell.Run( $"New-BrivavikZipArchive -Path '{strFile}' -Force:$false" );
            Assert.Empty( objExisting.Output );
            // FullyQualifiedErrorId has the form ErrorId,CommandName, so the part before the first
            // comma is the error id itself.
            Assert.Equal( "Target Archive File Already Exists.", Assert.Single( objExisting.Errors ).FullyQualifiedErrorId.Split( ',' )[ 0 ] );
            // The refused call leaves both the source and the older archive untouched.
            Assert.True( File.Exists( strFile ) );
            Assert.Equal( "older archive", File.ReadAllText( strFile + ".zip" ) );

            var objMissing = ModuleShell.Run( $"New-BrivavikZipArchive -Path '{strFolder}/missing.txt'" );
            // A path that does not exist is rejected during parameter binding.
            Assert.StartsWith( "ParameterArgumentValidationError", Assert.Single( objMissing.Errors ).FullyQualifiedErrorId );
        }
    }
}
