/*
 * Runs New-BrivavikHtmlHeader through ModuleShell and checks the head text it writes: the doctype,
 * the title, and keywords that carry SHA-256 hashes of the module assembly and of any calling
 * script. It also checks inline versus linked CSS, the ASPX and JavaScript placeholders, the
 * refresh meta, the table style switches, and CSS arguments that are refused while parameters
 * bind. Most tests take the first string the command writes and assert that certain fragments are
 * present, absent or in a given order.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

namespace JalsaVia.Tests
{
    public class HtmlHeaderTests
    {
        /// <summary>
        /// Convert.ToHexString writes upper-case hex, which is the form the keywords expect after
        /// the MDL and SCR markers.
        /// </summary>
        private static string Hash( string strFile )
        {
            return Convert.ToHexString( SHA256.HashData( File.ReadAllBytes( strFile ) ) );
        }

        [Fact]
        public void InnerCssReturnsTheHeadWithTheInlineStylesheet()
        {
            string[] arrOutput = ModuleShell.Strings( "New-BrivavikHtmlHeader -ScriptName Disk-Report" );

            string strHead = Assert.Single( arrOutput );
            Assert.StartsWith( "<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Transitional//EN\"", strHead );
            Assert.Contains( "<title>Disk-Report - Created by Example Author</title>", strHead );
            // The keywords are the script name, "Example" and "Author" as separate words, and
            // "MDL" followed by the hash of the assembly that holds the cmdlet.
            Assert.Contains( "content=\"Disk-Report,Example,Author,MDL" + Hash( typeof( NewBrivavikHtmlHeader ).Assembly.Location ) + "\" />", strHead );
            Assert.Contains( "<style type=\"text/css\">", strHead );
            Assert.Contains( "background-color: #fafffa;", strHead );
            Assert.Contains( "td.fail {", strHead );
            // A command line typed directly runs from no script file, so it carries no SCR
            // keyword.
            Assert.DoesNotContain( "SCR", strHead );
            // The head is left open so that the caller can add to it.
            Assert.DoesNotContain( "</head>", strHead );
        }

        [Fact]
        public void ExternalCssLinksTheStylesheetAndWritesItToTheFile()
        {
            string strFolder = Directory.CreateTempSubdirectory().FullName;
            string strCssFile = Path.Combine( strFolder, "site.css" );

            string strHead = Assert.Single( ModuleShell.Strings( $"New-BrivavikHtmlHeader -ScriptName Disk-Report -CssLink site.css -CssFilePath '{strCssFile}'" ) );

            // The link tag is expected with a CR LF and two tabs between its attributes.
            Assert.Contains( "<link rel=\"stylesheet\" type=\"text/css\" \r\n\t\thref=\"site.css\" />", strHead );
            Assert.DoesNotContain( "<style", strHead );
            string strInline = ModuleShell.Strings( "New-BrivavikHtmlHeader -ScriptName Disk-Report" )[ 0 ];
            // This run relies on the inline stylesheet being the same text as the one the external
            // run wrote to site.css, placed after the style tag and a blank line and ending at the
            // tab before </style>.
            Assert.Contains( "<style type=\"text/css\">\r\n\r\n" + File.ReadAllText( strCssFile ) + "\t</style>", strInline );
        }

        [Fact]
        public void DoctypeAndPlaceholdersFollowTheSwitches()
        {
            string strStrict = ModuleShell.Strings( "New-BrivavikHtmlHeader -ScriptName R -Doctype XHTML1.0Strict" )[ 0 ];
            Assert.StartsWith( "<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Strict//EN\"", strStrict );
            Assert.Contains( "<meta http-equiv=\"Content-Type\" ", strStrict );

            string strHtml4 = ModuleShell.Strings( "New-BrivavikHtmlHeader -ScriptName R -Doctype HTML4.01Strict -UsingAspx -UsingJavaScript" )[ 0 ];
            string[] arrInOrder = { "<%@ Page Language=\"C#\" %>", "<!DOCTYPE HTML PUBLIC \"-//W3C//DTD HTML 4.01//EN\"", "<ReplaceThisWithAspxCode>", "<ReplaceThisWithJavaScriptCode>", "<html lang=", "<head>", "<meta charset=\"UTF-8\">" };
            Assert.StartsWith( arrInOrder[ 0 ], strHtml4 );
            // The part positions equal their sorted order only when every part appears in the
            // listed order. A missing part gives -1, which would sort to the front and break the
            // match.
            Assert.Equal( arrInOrder.Select( strPart => strHtml4.IndexOf( strPart ) ).OrderBy( intIndex => intIndex ), arrInOrder.Select( strPart => strHtml4.IndexOf( strPart ) ) );
            // The HTML 4.01 head uses the charset meta instead of the Content-Type one.
            Assert.DoesNotContain( "http-equiv=\"Content-Type\"", strHtml4 );
        }

        [Fact]
        public void RefreshIsWrittenOnlyAboveZero()
        {
            // Zero and negative values both leave out the refresh meta.
            Assert.DoesNotContain( "refresh", ModuleShell.Strings( "New-BrivavikHtmlHeader -ScriptName R -AutoRefresh 0" )[ 0 ] );
            Assert.DoesNotContain( "refresh", ModuleShell.Strings( "New-BrivavikHtmlHeader -ScriptName R -AutoRefresh -5" )[ 0 ] );
            Assert.Contains( "<meta http-equiv=\"refresh\" content=\"30\" />", ModuleShell.Strings( "New-BrivavikHtmlHeader -ScriptName R -AutoRefresh 30" )[ 0 ] );
        }

        [Fact]
        public void AdditionalStyleReplacesTheTableSection()
        {
            string strTables = ModuleShell.Strings( "New-BrivavikHtmlHeader -ScriptName R -CascadeTableRows -MouseHover -RedEmail" )[ 0 ];
            // -RedEmail swaps in the red background colour.
            Assert.Contains( "background-color: #fffafa;", strTables );
            Assert.Contains( "tr:nth-child(odd) {\r\n\t/* Red Background (Light90%) */", strTables );
            Assert.Contains( "th:hover, td:hover {", strTables );

            // -AdditionalStyle takes the place of the whole table section. Even with
            // -CascadeTableRows and -MouseHover given, the fail, row and hover rules are gone.
            string strAdditional = ModuleShell.Strings( "New-BrivavikHtmlHeader -ScriptName R -CascadeTableRows -MouseHover -AdditionalStyle 'div.note {color: red;}'" )[ 0 ];
            Assert.Contains( "div.note {color: red;}\r\n\r\n\t</style>", strAdditional );
            Assert.DoesNotContain( "td.fail", strAdditional );
            Assert.DoesNotContain( "tr:nth-child", strAdditional );
            Assert.DoesNotContain( "th:hover", strAdditional );
        }

        [Fact]
        public void ScriptFileAddsItsHashAsKeyword()
        {
            string strScript = Path.Combine( Directory.CreateTempSubdirectory().FullName, "report.ps1" );
            // The script calls the cmdlet from a file, so the keywords gain SCR plus that file's
            // hash, placed before MDL.
            File.WriteAllText( strScript, "New-BrivavikHtmlHeader -ScriptName Disk-Report\n" );

            string strHead = ModuleShell.Strings( $"& '{strScript}'" )[ 0 ];

            Assert.Contains( "content=\"Disk-Report,Example,Author,SCR" + Hash( strScript ) + ",MDL", strHead );
        }

        [Fact]
        public void BadCssArgumentsAreRefusedAtBinding()
        {
            // The lines refuse a link that isn't .css, a file path in a folder that doesn't exist,
            // and a file path that isn't .css. The empty folder at the end shows that no file is
            // written before the refusal.
            string strFolder = Directory.CreateTempSubdirectory().FullName;
            string[] arrLines =
            {
                "New-BrivavikHtmlHeader -ScriptName R -CssLink site.txt",
                $"New-BrivavikHtmlHeader -ScriptName R -CssLink site.css -CssFilePath '{strFolder}/missing/site.css'",
                $"New-BrivavikHtmlHeader -ScriptName R -CssLink site.css -CssFilePath '{strFolder}/site.txt'"
            };
            foreach ( string strLine in arrLines )
            {
                var objResult = ModuleShell.Run( strLine );
                Assert.Empty( objResult.Output );
                Assert.StartsWith( "ParameterArgumentValidationError", Assert.Single( objResult.Errors ).FullyQualifiedErrorId );
            }
            Assert.Empty( Directory.GetFiles( strFolder ) );
        }
    }
}
