/*
 * Builds the opening part of an HTML page as one string and writes it to the PowerShell pipeline
 * from BeginProcessing, so each call of the cmdlet yields one string. The text follows a fixed
 * order: an optional ASP.NET page directive, a DOCTYPE chosen by Doctype, optional ASP.NET and
 * JavaScript placeholder blocks, the html element, and an open head element. The head holds
 * charset, title, description, keywords, author, cache and optional refresh meta tags, then either
 * a stylesheet link or an embedded style block. The CSS text is assembled in its own local string,
 * so it can be written to CssFilePath, embedded in the page, or both. The keywords include SHA-256
 * hashes of the calling script and of this module's assembly file, computed by GetSHA256. Two
 * nested validation attributes check the CSS file parameters before the cmdlet body runs.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Security.Cryptography;

namespace JalsaVia
{

/// <summary>
/// CmdletBinding(DefaultParameterSetName="InnerCss")
/// JalsaVia New-BrivavikHtmlHeader -ScriptName "[string]" [-Author "[string]"]
/// [-DocType "<XHTML1.0Strict|HTML4.01Strict|XHTML1.0Transitional>"]
/// [-AutoRefresh <Int32>] [-CssFilePath "<c:\path\filename.css>"]
/// [-CssLink "..."] [-CascadeTableRows] [-InnerCss...] 
/// [-UsingAspx] [-UsingJavaScript] [-AdditionalStyle "[string]"] [MouseHover]
/// [-RedEmail]
/// 
/// Alias("CreateHtmlHeader", "Create-HtmlHeader", "New-HtmlHeader")] 
/// </summary>

[Cmdlet(VerbsCommon.New, "BrivavikHtmlHeader", DefaultParameterSetName = "InnerCss")]
[Alias("CreateHtmlHeader", "Create-HtmlHeader", "New-HtmlHeader")]
[OutputType(typeof (System.String))]
public class NewBrivavikHtmlHeader : PSCmdlet
{

  // Declare the HTML CmdLet's parameters

  [Parameter(
    Mandatory = true,
    ValueFromPipeline = false,
    ValueFromPipelineByPropertyName = false
  )]
  [ValidateNotNullOrEmpty()]
  public string ScriptName
    {
      get { return strScriptName; }
      set { strScriptName = value; }
    }
  /// <summary>
  /// Backing field for ScriptName; the empty default never reaches the output because the parameter
  /// is mandatory, and the value starts the page title and supplies keyword words.
  /// </summary>
  private string strScriptName = "";

  /// <summary>
  /// Optional author name that appears in the title, the description, the author meta tag and,
  /// split into words, in the keywords; any value replaces the Example Author default, and
  /// ValidateNotNullOrEmpty rejects an empty string.
  /// </summary>
  [Parameter(
    Mandatory = false,
    ValueFromPipeline = false,
    ValueFromPipelineByPropertyName = false
  )]
  [ValidateNotNullOrEmpty()]
  public string Author
    {
      get { return strAuthor; }
      set { strAuthor = value; }
    }
    private string strAuthor = "Example Author";

  /// <summary>
  /// Selects the DOCTYPE line and the form of the html and charset tags; ValidateSet limits it to
  /// the three names compared in BeginProcessing, and the default is XHTML1.0Transitional.
  /// </summary>
  [Parameter(
    Mandatory = false,
    ValueFromPipeline = false,
    ValueFromPipelineByPropertyName = false
  )]
  [ValidateNotNullOrEmpty()]
  [ValidateSet("XHTML1.0Strict", "HTML4.01Strict", "XHTML1.0Transitional")]
  public string Doctype
    {
      get { return strDoctype; }
      set { strDoctype = value; }
    }
    private string strDoctype = "XHTML1.0Transitional";

  /// <summary>
  /// Seconds for the refresh meta tag; zero, the default, or a negative value emits no refresh tag.
  /// </summary>
  private int intAutoRefresh;
  [Parameter(
    Mandatory = false,
    ValueFromPipeline = false,
    ValueFromPipelineByPropertyName = false
  )]
  [ValidateNotNullOrEmpty()]
  public int AutoRefresh
    {
      get { return intAutoRefresh; }
      set { intAutoRefresh = value; }
    }

  /// <summary>
  /// Path where the generated CSS text is written as a file. It belongs to the ExternalCss set, so
  /// it can only be used together with CssLink. The two attributes require a .css ending and an
  /// existing parent folder; the file itself is created or overwritten later by File.WriteAllText.
  /// </summary>
  [Parameter(
    ParameterSetName =  "ExternalCss",
    Mandatory =  false,
    ValueFromPipeline = false,
    ValueFromPipelineByPropertyName = false) 
    ]
  [ValidateCssExtension()]
  [ValidateCssFilePathString()]
  [AllowNull()]
  [AllowEmptyString()]
  public string CssFilePath
    {
      get { return strCssFilePath; }
      set { strCssFilePath = value; }
    }
    /// <summary>
    /// An empty path means no CSS file is written.
    /// </summary>
    private string strCssFilePath = "";

  /// <summary>
  /// Value placed verbatim into the href of the stylesheet link. It is mandatory in the ExternalCss
  /// set, so choosing that set always produces a link element instead of an embedded style block.
  /// Only the .css ending is checked, not whether the target exists.
  /// </summary>
  [Parameter(
    ParameterSetName =  "ExternalCss",
    Mandatory =  true,
    ValueFromPipeline = false,
    ValueFromPipelineByPropertyName = false) 
    ]
  [ValidateCssExtension()]
  [ValidateNotNullOrEmpty()]
  public string CssLink
    {
      get { return strCssLink; }
      set { strCssLink = value; }
    }
    /// <summary>
    /// Stays empty in the InnerCss set, which makes the page embed the style instead of linking it.
    /// </summary>
    private string strCssLink = "";

  /// <summary>
  /// Switch that names the InnerCss set. Its backing field starts as true and only changes if the
  /// switch is bound, so the CSS text is built in both sets unless -InnerCss:$false is passed.
  /// </summary>
  [Parameter(
    ParameterSetName =  "InnerCss",
    Mandatory =  false,
    ValueFromPipeline = false,
    ValueFromPipelineByPropertyName = false) 
    ]
  public SwitchParameter InnerCss
    {
      get { return(bolInnerCss);}
      set { bolInnerCss = value;}
    }
    private bool bolInnerCss = true;

  private bool bolUsingAspx = false;
  /// <summary>
  /// Switch that adds the C# page directive before the DOCTYPE and a server script placeholder
  /// after it.
  /// </summary>
  [Parameter(
    Mandatory =  false,
    ValueFromPipeline = false,
    ValueFromPipelineByPropertyName = false
  )]
  public SwitchParameter UsingAspx
    {
      get { return bolUsingAspx; }
      set { bolUsingAspx = value; }
    }

  private bool bolUsingJavaScript = false;
  /// <summary>
  /// Switch that adds a JavaScript script element holding the literal marker
  /// &lt;ReplaceThisWithJavaScriptCode&gt;.
  /// </summary>
  [Parameter(
    Mandatory =  false,
    ValueFromPipeline = false,
    ValueFromPipelineByPropertyName = false
  )]
  public SwitchParameter UsingJavaScript
    {
      get { return bolUsingJavaScript; }
      set { bolUsingJavaScript = value; }
    }

  /// <summary>
  /// Raw CSS text that, when given, replaces the whole built-in table section of the style; it is
  /// inserted unchanged and followed by a blank line.
  /// </summary>
  [Parameter(
    Mandatory =  false,
    ValueFromPipeline = false,
    ValueFromPipelineByPropertyName = false
  )]
  [ValidateNotNullOrEmpty()]
  public string AdditionalStyle
    {
      get { return strAdditionalStyle; }
      set { strAdditionalStyle = value; }
    }
    private string strAdditionalStyle = "";

  private bool bolCascadeTableRows = false;
  /// <summary>
  /// Switch for zebra striping, where odd table rows get a red or green background depending on
  /// RedEmail; it takes effect only when AdditionalStyle is empty.
  /// </summary>
  [Parameter(
    Mandatory =  false,
    ValueFromPipeline = false,
    ValueFromPipelineByPropertyName = false
  )]
  public SwitchParameter CascadeTableRows
    {
      get { return bolCascadeTableRows; }
      set { bolCascadeTableRows = value; }
    }

  private bool bolMouseHover = false;
  /// <summary>
  /// Switch adding a th:hover, td:hover rule with black borders and text; like CascadeTableRows it
  /// is ignored when AdditionalStyle is given.
  /// </summary>
  [Parameter(
    Mandatory =  false,
    ValueFromPipeline = false,
    ValueFromPipelineByPropertyName = false
  )]
  public SwitchParameter MouseHover
    {
      get { return bolMouseHover; }
      set { bolMouseHover = value; }
    }

  private bool bolRedEmail = false;
  /// <summary>
  /// Switch that replaces the green color variants with red ones in the body background, p.mail
  /// text, #footer and striped rows. It belongs only to the InnerCss set, so a stylesheet produced
  /// in the ExternalCss set always uses the green variants.
  /// </summary>
  [Parameter(
    ParameterSetName =  "InnerCss",
    Mandatory =  false,
    ValueFromPipeline = false,
    ValueFromPipelineByPropertyName = false
  )]
  public SwitchParameter RedEmail
    {
      get { return bolRedEmail; }
      set { bolRedEmail = value; }
    }

  //Defines a custom argument validation attribute used to
  //Validate that a argument is valid CSSExtension file
  //argument implementation
  private class ValidateCssExtension: ValidateArgumentsAttribute
  {
    protected override void Validate(object arguments, EngineIntrinsics engineIntrinsics)
    {
      // String.EndsWith without a comparison argument is case-sensitive, so site.css passes while
      // style.CSS is rejected.
      if(!arguments.ToString().EndsWith(".css"))
      {
        // The exception message is just the offending value; PowerShell reports it as a failed
        // parameter validation, and the cmdlet body does not run.
        throw new ArgumentException(arguments.ToString());
      }
    }
  }

  //Defines a custom argument validation attribute used to
  //Validate that the folder of the argument file path exists
  //argument implementation
  private class ValidateCssFilePathString: ValidateArgumentsAttribute
  {
    protected override void Validate(object arguments, EngineIntrinsics engineIntrinsics)
    {
      // The folder checked is everything before the last directory separator of the platform, so
      // "c:\reports\daily.css" requires "c:\reports" to exist (and "/tmp/site/site.css" requires
      // "/tmp/site"). The file itself does not have to exist, because it is written later.
      if(Directory.Exists(arguments.ToString().Substring(0,arguments.ToString().LastIndexOf(Path.DirectorySeparatorChar))) == false)
      {
        // Rejecting a missing folder here means the later File.WriteAllText is never reached for a
        // path whose folder does not exist.
        throw new ArgumentException(arguments.ToString());
      }
    }
  }

	// Declare the HTML CmdLet's begin processing internal function  

  protected override void BeginProcessing()
  { 
    // Write the HTML verbose execution mode information
    WriteVerbose("");
    WriteVerbose("New-BrivavikHtmlHeader");
    // The set name shows which CSS mode was chosen: InnerCss embeds the style, and ExternalCss
    // links to CssLink.
    WriteVerbose("ParameterSetName: " + ParameterSetName);
    
    // Use the WriteDebug method in the BeginProcessing method to start
    // an internal Debug session
    WriteDebug("Override Begin Method");

    // strHtmlPage collects the page text in output order, strHtmlStyle collects the CSS separately
    // so it can go to a file, to the page or to both, and lstKeyWords collects the items joined
    // into the keywords meta tag.
    string strHtmlTitle;
    List<string> lstKeyWords = new List<string>();
    string strKeyWords = "";
    string strHtmlPage = "";
    string strHtmlStyle = "";

    WriteVerbose("Extract The Information Required for The HTML Title");
    // The title also feeds the description meta tag; for example, ScriptName Disk Report with the
    // default author gives Disk Report - Created by Example Author.
    strHtmlTitle = strScriptName + " - " + "Created by " + strAuthor;
    // Splitting on single spaces keeps words longer than three characters that do not contain
    // Created; for the example above, Disk, Report, Example and Author are kept, while -, by and
    // Created are dropped. Empty pieces caused by double spaces have length zero and are skipped
    // too.
    foreach(string str in strHtmlTitle.Split(' '))
    {
      if(str.Length>3 && str.Contains("Created")==false)
      {
        lstKeyWords.Add(str);
      }
    }
    // MyInvocation.ScriptName is the path of the calling script and is empty when the cmdlet is
    // run from the prompt, so the script hash is added only for calls from a script.
    if(string.IsNullOrEmpty(MyInvocation.ScriptName) == false)
    {
      WriteVerbose("Insert The Script File SHA256 Hash");
      // The item is SCR followed by 64 uppercase hex digits, which keeps it distinct from the MDL
      // item for the module.
      lstKeyWords.Add("SCR"+GetSHA256(MyInvocation.ScriptName));
    }
    // Assembly.Location is empty when the assembly was loaded from bytes rather than from a file,
    // and in that case no module hash is added.
    if(string.IsNullOrEmpty(Assembly.GetExecutingAssembly().Location) == false)
    {
      WriteVerbose("Insert The Module SHA256 Hash");
      lstKeyWords.Add("MDL"+GetSHA256(Assembly.GetExecutingAssembly().Location));
    }
    if(lstKeyWords.Count > 0)
    {
      // With items Disk, Report and one script hash, the content becomes Disk,Report,SCR followed
      // by the hex digits, with no spaces; with no items, strKeyWords stays empty and an empty
      // content attribute is still written.
      strKeyWords = String.Join(",",lstKeyWords);
    }

    // The page directive has to come before the DOCTYPE, so this check runs first and a second
    // UsingAspx check after the DOCTYPE adds the server script block.
    if(bolUsingAspx == true)
    {
      WriteVerbose("Add The C# ASP Header");
      // Repeating a tab zero times yields an empty string; the repeat count is the indent level
      // used throughout (0 for top-level elements, 1 inside head, 2 for continued attribute
      // lines), and two CRLFs end the line with a blank line.
      strHtmlPage = strHtmlPage +
        String.Concat(Enumerable.Repeat("\t",0)) +
        "<%@ Page Language=\"C#\" %>" +
        String.Concat(Enumerable.Repeat("\r\n",2));
    }

    // The DOCTYPE is chosen by comparing Doctype with the names listed in its ValidateSet.
    if(strDoctype == "XHTML1.0Strict")
    {
      WriteVerbose("Declare XHTML 1.0 Strict");
      strHtmlPage = strHtmlPage +
        String.Concat(Enumerable.Repeat("\t",0)) +
        "<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Strict//EN\" " +
        "\"http://www.w3.org/TR/xhtml1/DTD/xhtml1-strict.dtd\">" +
        String.Concat(Enumerable.Repeat("\r\n",2));
    } else if(strDoctype == "HTML4.01Strict")
    {
      WriteVerbose("Declare HTML 4.01 Strict");
      strHtmlPage = strHtmlPage +
        String.Concat(Enumerable.Repeat("\t",0)) +
        "<!DOCTYPE HTML PUBLIC \"-//W3C//DTD HTML 4.01//EN\" " +
        "\"http://www.w3.org/TR/html4/strict.dtd\">" +
        String.Concat(Enumerable.Repeat("\r\n",2));    
    } else if(strDoctype == "XHTML1.0Transitional")
    {
      WriteVerbose("Declare XHTML 1.0 Transitional");
      strHtmlPage = strHtmlPage + 
        String.Concat(Enumerable.Repeat("\t",0)) +
        "<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Transitional//EN\" " +
        "\"http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd\">" +
        String.Concat(Enumerable.Repeat("\r\n",2));
    }

    if(bolUsingAspx == true)
    {
      WriteVerbose("Add The ASP.NET Code Place Holder");
      // <ReplaceThisWithAspxCode> is a literal marker inside the server script element, and
      // nothing in this cmdlet replaces it.
      strHtmlPage = strHtmlPage +
        String.Concat(Enumerable.Repeat("\t",0)) +
        "<script runat=\"server\">" +
        String.Concat(Enumerable.Repeat("\r\n",2)) +
        String.Concat(Enumerable.Repeat("\t",0)) +
        "<ReplaceThisWithAspxCode>" +
        String.Concat(Enumerable.Repeat("\r\n",2)) +
        String.Concat(Enumerable.Repeat("\t",0)) +
        "</script>" +
        String.Concat(Enumerable.Repeat("\r\n",2));
    }

    if(bolUsingJavaScript == true)
    {
      WriteVerbose("Add The JavaScript Code Place Holder");
      strHtmlPage = strHtmlPage +
        String.Concat(Enumerable.Repeat("\t",0)) +
        "<script type=\"text/javascript\" language=\"javascript\">" +
        String.Concat(Enumerable.Repeat("\r\n",2)) +
        String.Concat(Enumerable.Repeat("\t",0)) +
        "<ReplaceThisWithJavaScriptCode>" +
        String.Concat(Enumerable.Repeat("\r\n",2)) +
        String.Concat(Enumerable.Repeat("\t",0)) +
        "</script>" +
        String.Concat(Enumerable.Repeat("\r\n",2));
    }

    WriteVerbose("Add The HTML And HTML Language Tag");
    // The html element carries the en-US language; the XHTML doctypes add xml:lang and the XHTML
    // namespace.
    if(strDoctype == "HTML4.01Strict")
    {
      strHtmlPage = strHtmlPage +
        String.Concat(Enumerable.Repeat("\t",0)) +
        "<html lang=\"en-US\">" +
        String.Concat(Enumerable.Repeat("\r\n",2));
    }
    else
    {
      strHtmlPage = strHtmlPage +
        String.Concat(Enumerable.Repeat("\t",0)) +
        "<html lang=\"en-US\" xml:lang=\"en-US\" " +
        "xmlns=\"http://www.w3.org/1999/xhtml\">" +
        String.Concat(Enumerable.Repeat("\r\n",2));
    }
    // The head element is opened here and never closed by this cmdlet; every later block is
    // indented one tab as head content and ends with a tab-only line.
    strHtmlPage = strHtmlPage +
      String.Concat(Enumerable.Repeat("\t",0)) +
      "<head>\r\n" +
      String.Concat(Enumerable.Repeat("\t",1)) +
      "\r\n";

    WriteVerbose("Define UTF8 Character Set");
    // HTML 4.01 gets the short charset meta form, while the XHTML doctypes get the http-equiv
    // Content-Type form closed with /> as XML requires.
    if(strDoctype == "HTML4.01Strict")
    {
      strHtmlPage = strHtmlPage +
        String.Concat(Enumerable.Repeat("\t",1)) +
        "<meta charset=\"UTF-8\">\r\n" +
        String.Concat(Enumerable.Repeat("\t",1)) +
        "\r\n";
    }
    else
    {
      strHtmlPage = strHtmlPage +
        String.Concat(Enumerable.Repeat("\t",1)) +
        "<meta http-equiv=\"Content-Type\" " +
        "\r\n" +
        String.Concat(Enumerable.Repeat("\t",2)) +
        "content=\"text/html; charset=utf-8\" />" +
        "\r\n" +
        String.Concat(Enumerable.Repeat("\t",1)) +
        "\r\n";
    }

    //Add the page title

    WriteVerbose("Set The Web Page Title");    
    strHtmlPage = strHtmlPage +
      String.Concat(Enumerable.Repeat("\t",1)) +
      "<title>" +
      strHtmlTitle +
      "</title>" +
      "\r\n" +
      String.Concat(Enumerable.Repeat("\t",1)) +
      "\r\n";

    //Add the page description

    WriteVerbose("Set The Web Page Description");    
    // The description content is the same title string that fills the title element.
    strHtmlPage = strHtmlPage +
      String.Concat(Enumerable.Repeat("\t",1)) +
      "<meta name=\"description\" " +
      "\r\n" +
      String.Concat(Enumerable.Repeat("\t",2)) +
      "content=\"" +
      strHtmlTitle +
      "\" />" +
      "\r\n" +
      String.Concat(Enumerable.Repeat("\t",1)) +
      "\r\n";

    //Add the page keywords

    WriteVerbose("Set The Web Page KeyWords");    
    strHtmlPage = strHtmlPage +
      String.Concat(Enumerable.Repeat("\t",1)) +
      "<meta name=\"keywords\" " +
      "\r\n" +
      String.Concat(Enumerable.Repeat("\t",2)) +
      "content=\"" +
      strKeyWords +
      "\" />" +
      "\r\n" +
      String.Concat(Enumerable.Repeat("\t",1)) +
      "\r\n";

    //Add the page author

    WriteVerbose("Set The Web Page Author To: \""+ strAuthor + "\"");
    strHtmlPage = strHtmlPage +
      String.Concat(Enumerable.Repeat("\t",1)) +
      "<meta name=\"author\" " +
      "\r\n" +
      String.Concat(Enumerable.Repeat("\t",2)) +
      "content=\"" +
      strAuthor +
      "\" />" +
      "\r\n" +
      String.Concat(Enumerable.Repeat("\t",1)) +
      "\r\n";

    //Add the page cache control

    WriteVerbose("Set The Cache Control To Cache Disabled");    
    // The no-store Cache-Control meta tag is written whatever the other options are.
    strHtmlPage = strHtmlPage +
      String.Concat(Enumerable.Repeat("\t",1)) +
      "<meta name=\"Cache-Control\" " +
      "\r\n" +
      String.Concat(Enumerable.Repeat("\t",2)) +
      "content=\"no-store\" />" +
      "\r\n" +
      String.Concat(Enumerable.Repeat("\t",1)) +
      "\r\n";

    //Add the page autorefresh if it is specified

    if(intAutoRefresh > 0)
    {
      WriteVerbose("Set The Web Page AutoRefresh To: \""+ intAutoRefresh.ToString() + "\" Seconds");
      // With AutoRefresh 30 the tag reads content="30", which makes browsers reload the same page
      // every 30 seconds, since no URL part is given.
      strHtmlPage = strHtmlPage +
        String.Concat(Enumerable.Repeat("\t",1)) +
        "<meta http-equiv=\"refresh\" " +
        "content=\"" +
        intAutoRefresh.ToString() +
        "\" />" +
        "\r\n" +
        String.Concat(Enumerable.Repeat("\t",1)) +
        "\r\n";
    }

    WriteDebug("Verify Whether CSS Style Creation Is Needed");
    // The CSS text is built when InnerCss is true or a CSS file path is given; because the
    // InnerCss field defaults to true, this also happens in the ExternalCss set.
    if (bolInnerCss == true || string.IsNullOrEmpty(strCssFilePath) == false)
    {
      WriteVerbose("Specify The Body CSS3 Style");

      // Begin specifying the CSS style

      strHtmlStyle = strHtmlStyle + "/* Body Style */\r\n" + 
      "body {" + "\r\n\t" +
      "font-family: arial, sans-serif;" +
      "\r\n\t" + "font-size: 100%;" +
      "\r\n\t" + "/* Black Font */" +
      "\r\n\t" + "color: #000000;";

      // The body background is the first place where RedEmail picks a variant: #fffafa for red and
      // #fafffa for green.
      if(bolRedEmail == true)
      {
        WriteVerbose("Red Email Is Specified");
        strHtmlStyle = strHtmlStyle +
        "\r\n\t" + "/* Red Background (Light99%) */" +
        "\r\n\t" + "background-color: #fffafa;";
      }
      else
      {
        WriteVerbose("Regular Colors Email Is Specified");
        strHtmlStyle = strHtmlStyle +
        "\r\n\t" + "/* Green Background (Light99%) */" +
        "\r\n\t" + "background-color: #fafffa;";
      }
      
      // Headings, paragraphs and the start of p.mail are the same in both color modes; the p.mail
      // rule is left open so that the color picked next is appended inside it.
      strHtmlStyle = strHtmlStyle +
      "\r\n}" +
      "\r\n\r\n" +
      "/* Header 1 Style */" +
      "\r\n" +
      "h1 {" +
      "\r\n\t" +
      "font-size: 1.2em;" +
      "\r\n\t" +
      "text-indent: 0em;" +
      "\r\n\t" +
      "text-align: center;" +
      "\r\n\t" +
      "/* Deep Purple Font */" +
      "\r\n\t" +
      "color: #400040;" +
      "\r\n\t" +
      "background-color: inherit;" +
      "\r\n\t" +
      "clear: both;" +
      "\r\n" +
      "}" +
      "\r\n\r\n" +
      "/* Header 2 Style */" +
      "\r\n" +
      "h2 {" +
      "\r\n\t" +
      "font-size: 1.1em;" +
      "\r\n\t" +
      "text-indent: 3em;" +
      "\r\n\t" +
      "text-align: left;" +
      "\r\n\t" +
      "/* Deep Purple Font */" +
      "\r\n\t" +
      "color: #400040;" +
      "\r\n\t" +
      "background-color: inherit;" +
      "\r\n\t" +
      "clear: both;" +
      "\r\n" +
      "}" +
      "\r\n\r\n" +
      "/* Header 3 Style */" +
      "\r\n" +
      "h3 {" +
      "\r\n\t" +
      "font-size: 1.0em;" +
      "\r\n\t" +
      "text-indent: 3em;" +
      "\r\n\t" +
      "text-align: left;" +
      "\r\n\t" +
      "/* Deep Purple Font */" +
      "\r\n\t" +
      "color: #400040;" +
      "\r\n\t" +
      "background-color: inherit;" +
      "\r\n\t" +
      "clear: both;" +
      "\r\n" +
      "}" +
      "\r\n\r\n" +
      "/* Paragraph Style */" +
      "\r\n" +
      "p {" +
      "\r\n\t" +
      "font-size: 0.93em;" +
      "\r\n\t" +
      "text-indent: 2em;" +
      "\r\n\t" +
      "text-align: left;" +
      "\r\n" +
      "}" +
      "\r\n\r\n" +
      "/* Paragraph Class mail Style */" +
      "\r\n" +
      "p.mail {" +
      "\r\n\t" +
      "font-size: 11pt;" +
      "\r\n\t" +
      "text-indent: 22pt;" +
      "\r\n\t" +
      "text-align: left;" +
      "\r\n\t" +
      "font-family: calibri, sans-serif;";

      // Sets the p.mail text color: dark red #990000 with RedEmail, otherwise #1f497d.
      if(bolRedEmail == true)
      {
        strHtmlStyle = strHtmlStyle +
        "\r\n\t" +
        "/* Red Font (Light30%) */" +
        "\r\n\t" +
        "color: #990000;";
      }
      else
      {
        strHtmlStyle = strHtmlStyle +
        "\r\n\t" +
        "/* EMailBlue Font */" +
        "\r\n\t" +
        "color: #1f497d;";
      }

      // p.hid uses a 0.001em font size and the text color #fafffa in both color modes, the same as
      // the green body background. The #footer rule at the end is left open for the colors chosen
      // next.
      strHtmlStyle = strHtmlStyle +
      "\r\n\t" +
      "background-color: inherit;" +
      "\r\n\t" +
      "clear: both;" +
      "\r\n}" +
      "\r\n\r\n" +
      "/* Paragraph Class hid Style */" +
      "\r\n" +
      "p.hid {" +
      "\r\n\t" +
      "font-size: 0.001em;" +
      "\r\n\t" +
      "text-indent: 0pt;" +
      "\r\n\t" +
      "text-align: left;" +
      "\r\n\t" +
      "font-family: calibri, sans-serif;" +
      "\r\n\t" +
      "/* Green Font (Light99%) */" +
      "\r\n\t" +
      "color: #fafffa;" +
      "\r\n}" +
      "\r\n\r\n" +
      "/* Paragraph Class app Style */" +
      "\r\n" +
      "p.app {" +
      "\r\n\t" +
      "font-size: 0.93em;" +
      "\r\n\t" +
      "text-indent: 0em;" +
      "\r\n\t" +
      "text-align:center;" +
      "\r\n}" +
      "\r\n\r\n" +
      "/* Generic clear: both To All Tables */" +
      "\r\n" +
      "table {clear: both;}" +
      "\r\n\r\n" +
      "/* Definition Of Underlined Class */" +
      "\r\n" +
      "/* <u> Is No Longer Available In XHTML 1.0 Strict */" +
      "\r\n" +
      ".underline {text-decoration: underline;}" +
      "\r\n\r\n" +
      "/* ID=footer Style */" +
      "\r\n" +
      "#footer {" +
      "\r\n\t" +
      "font-size: 11px;" +
      "\r\n\t" +
      "text-indent: 0em;" +
      "\r\n\t" +
      "text-align:center;";

      // Footer colors are #990000 on #ffe6e6 for red and #009900 on #e6ffe6 for green.
      if(bolRedEmail == true)
      {
        strHtmlStyle = strHtmlStyle +
        "\r\n\t" +
        "/* Red Background (Light95%) */" +
        "\r\n\t" +
        "background-color: #ffe6e6;" +
        "\r\n\t" +
        "/* Red Font (Light30%) */" +
        "\r\n\t" +
        "color: #990000;";
      }
      else
      {
        strHtmlStyle = strHtmlStyle +
        "\r\n\t" +
        "/* Green Background (Light95%) */" +
        "\r\n\t" +
        "background-color: #e6ffe6;" +
        "\r\n\t" +
        "/* Green Font (Light30%) */" +
        "\r\n\t" +
        "color: #009900;";
      }

      // Links in every state inherit color, decoration and background from their parent, so a link
      // looks like the text around it.
      strHtmlStyle = strHtmlStyle +
      "\r\n" +
      "}" +
      "\r\n\r\n" +
      "/* Link Default Blue #0000FF underline */" +
      "\r\n" +
      "/* Link Visited Default Purple #800080 underline */" +
      "\r\n" +
      "/* Link Hover Default Blue #0000FF underline */" +
      "\r\n" +
      "/* Link Active Default Red #EE0000 underline */" +
      "\r\n" +
      "a:link, a:visited, a:hover, a:active {" +
      "\r\n\t" +
      "text-decoration: inherit;" +
      "\r\n\t" +
      "color: inherit;" +
      "\r\n\t" +
      "background-color: inherit;" +
      "\r\n\t" +
      "font-weight: normal;" +
      "\r\n" +
      "}" +
      "\r\n\r\n" +
      "/* SuperScript Style */" +
      "\r\n" +
      "sup {"  +
      "\r\n\t" +
      "vertical-align: text-top;"  +
      "\r\n\t" +
      "font-size: smaller;"  +
      "\r\n" +
      "}"  +
      "\r\n\r\n";

      WriteDebug("Continue With The Table Stile If No Additional Stile Is Provided");
      // An empty AdditionalStyle selects the built-in table rules; any other text replaces them,
      // and that also leaves out the stripe and hover rules.
      if(string.IsNullOrEmpty(strAdditionalStyle) == true)
      {
        WriteVerbose("Specify Table Style Section");
        // The earlier generic table rule only sets clear: both, and this rule adds borders and
        // sizes, so both apply. The td classes obj, info, pass, warn and fail use fixed colors
        // that do not depend on RedEmail.
        strHtmlStyle = strHtmlStyle +
        "/* Regular Tables Used For EMails */" +
        "\r\n" +
        "/* Table Style */" +
        "\r\n" +
        "table {" +
        "\r\n\t" +
        "/* Gray Borders (Light45%) */" +
        "\r\n\t" +
        "border: 1px solid #737373;" +
        "\r\n\t" +
        "border-collapse: collapse;" +
        "\r\n\t" +
        "font-size: 0.68em;" +
        "\r\n\t" +
        "text-align: left;" +
        "\r\n\t" +
        "vertical-align: middle;" +
        "\r\n\t" +
        "margin-left: 0em;" +
        "\r\n" +
        "}" +
        "\r\n\r\n" +
        "/* Table Header Style */" +
        "\r\n" +
        "th {" +
        "\r\n\t" +
        "/* Gray Borders (Light45%) */" +
        "\r\n\t" +
        "border: 1px solid #737373;" +
        "\r\n\t" +
        "padding: 0.3em;" +
        "\r\n\t" +
        "/* Gray Background (Light60%) */" +
        "\r\n\t" +
        "background-color: #bfbfbf;" +
        "\r\n\t" +
        "/* Black Font */" +
        "\r\n\t" +
        "color: #000000;" +
        "\r\n\t" +
        "text-align: center;" +
        "\r\n" +
        "}" +
        "\r\n\r\n" +
        "/* Table Cell Style */" +
        "\r\n" +
        "td {" +
        "\r\n\t" +
        "/* Gray Borders (Light45%) */" +
        "\r\n\t" +
        "border: 1px solid #737373;" +
        "\r\n\t" +
        "padding: 0.3em;" +
        "\r\n\t" +
        "text-align: center;" +
        "\r\n" +
        "}" +
        "\r\n\r\n" +
        "/* Table Cell Class obj Style */" +
        "\r\n" +
        "td.obj {" +
        "\r\n\t" +
        "/* Blue Background (Light95%) */" +
        "\r\n\t" +
        "background-color: #e5e5ff;" +
        "\r\n\t" +
        "/* Blue Font (Light5%) */" +
        "\r\n\t" +
        "color: #00001a;" +
        "\r\n\t" +
        "font-weight: bold;" +
        "\r\n" +
        "}" +
        "\r\n\r\n" +
        "/* Table Cell Class info Style */" +
        "\r\n" +
        "td.info {" +
        "\r\n\t" +
        "/* Green Font (Light5%) */" +
        "\r\n\t" +
        "color: #001a00;" +
        "\r\n" +
        "}" +
        "\r\n\r\n" +
        "/* Table Cell Class pass Style */" +
        "\r\n" +
        "td.pass {" +
        "\r\n\t" +
        "/* Green Background (Ligh85%) */" +
        "\r\n\t" +
        "background-color: #b3ffb3;" +
        "\r\n\t" +
        "/* Green Font (Light15%) */" +
        "\r\n\t" +
        "color: #004d00;" +
        "\r\n" +
        "}" +
        "\r\n\r\n" +
        "/* Table Cell Class warn Style */" +
        "\r\n" +
        "td.warn {" +
        "\r\n\t" +
        "/* Amber Background (Ligh85%) */" +
        "\r\n\t" +
        "background-color: #ffedb3;" +
        "\r\n\t" +
        "/* Amber Font (Light15%) */" +
        "\r\n\t" +
        "color: #4d3b00;" +
        "\r\n" +
        "}" +
        "\r\n\r\n" +
        "/* Specify The Table Cell Class fail Style */" +
        "\r\n" +
        "td.fail {" +
        "\r\n\t" +
        "/* Red Background (Light85%) */" +
        "\r\n\t" +
        "background-color: #ffb3b3;" +
        "\r\n\t" +
        "/* Red Font (Light15%) */" +
        "\r\n\t" +
        "color: #4d0000;" +
        "\r\n" +
        "}" +
        "\r\n\r\n";

        // tr:nth-child(odd) shades rows 1, 3, 5 and so on within their parent, so a header row in
        // the same parent counts as row 1.
        if(bolCascadeTableRows == true)
        {
          WriteVerbose("CascadeTableRows Is Specified");
          if(bolRedEmail == true)
          {
            strHtmlStyle = strHtmlStyle  +
            "/* Cascade Table Rows In Different Color Zebra Like */" +
            "\r\n" +
            "tr:nth-child(odd) {" +
            "\r\n\t" +
            "/* Red Background (Light90%) */" +
            "\r\n\t" +
            "background-color: #ffcccc;" +
            "\r\n" +
            "}" +
            "\r\n\r\n";          
          }
          else
          {
            strHtmlStyle = strHtmlStyle  +
            "/* Cascade Table Rows In Different Color Zebra Like */" +
            "\r\n" +
            "tr:nth-child(odd) {" +
            "\r\n\t" +
            "/* Green Background (Light90%) */" +
            "\r\n\t" +
            "background-color: #ccffcc;" +
            "\r\n" +
            "}" +
            "\r\n\r\n";          
          }
        }

        if(bolMouseHover == true)
        {
          WriteVerbose("MouseHover Is Specified");
          // This rule is appended after the stripe rule, so when both switches are given the hover
          // rule comes last in the style text.
          strHtmlStyle = strHtmlStyle  +
          "/* Mouse Hover Over Table Cell And Table Header */" +
          "\r\n" +
          "th:hover, td:hover {" +
          "\r\n\t" +
          "/* Black Borders */" +
          "\r\n\t" +
          "border: 1px solid #000000;" +
          "\r\n\t" +
          "/* Black Font */" +
          "\r\n\t" +
          "color: #000000;" +
          "\r\n" +
          "}" +
          "\r\n\r\n";
        }

      }
      else
      {
        WriteVerbose("Add The Provided Additional Style");
        // The supplied CSS follows the common rules, so for selectors of equal specificity its
        // declarations win by source order.
        strHtmlStyle = strHtmlStyle +
          strAdditionalStyle +
          String.Concat(Enumerable.Repeat("\r\n",2));
      }
    }

    // If The CSS Style Out File Path Is Provided Write The Output 
    // Into The File

    if(string.IsNullOrEmpty(strCssFilePath) == false)
    {
      WriteVerbose("Export The CSS Style On A File: " + strCssFilePath);
      // The file receives only the CSS text, without a style element, and an existing file is
      // overwritten; this happens before the link or embed choice below.
      File.WriteAllText(strCssFilePath,strHtmlStyle);
    }

    // If The External CSS Style Link Is Provided Place The Link Into 
    // The HTML Header

    if(string.IsNullOrEmpty(strCssLink) == false)
    {
      WriteVerbose("Specify Link To External CSS Style File: " + strCssLink); 
      // A non-empty CssLink, possible only in the ExternalCss set, produces a link element, and
      // the embedded style branch is then skipped.
      strHtmlPage = strHtmlPage +
      String.Concat(Enumerable.Repeat("\t",1)) +
      "<link rel=\"stylesheet\" type=\"text/css\" " + "\r\n" +
      String.Concat(Enumerable.Repeat("\t",2)) +
      "href=\"" +
      strCssLink + 
      "\" />" +
      "\r\n" +
      String.Concat(Enumerable.Repeat("\t",1)) +
      "\r\n";
    }
    else if (ParameterSetName == "InnerCss")
    {
      // Insert The CSS Style As Text Into The HTML Page Header

      WriteVerbose("Include The CSS Style As Text Inside The HTML Header");
      // The style text already ends with a blank line, so the closing tag only needs the one-tab
      // indent.
      strHtmlPage = strHtmlPage
        + String.Concat(Enumerable.Repeat("\t",1))
        + "<style type=\"text/css\">"
        + String.Concat(Enumerable.Repeat("\r\n",2))
        + strHtmlStyle
        + String.Concat(Enumerable.Repeat("\t",1))
        + "</style>"
        + "\r\n"
        + String.Concat(Enumerable.Repeat("\t",1))
        + "\r\n";
      }

    // Create the output object and pass it onto the pipeline

    WriteDebug("Pass The Output Object To The Pipeline");
    // The single output string stops inside the open head element, after the style or link block,
    // with head and html still unclosed; it is written in BeginProcessing, so it reaches the
    // pipeline before ProcessRecord and EndProcessing run.
    WriteObject(strHtmlPage);

  }

  // Declare the cmdlet ProcessRecord internal function  

  protected override void ProcessRecord()
  {
    // Use the WriteDebug method in the ProcessRecord method to start
    // an internal Debug session
    WriteDebug("Override ProcessRecord Method");
  }


  // Declare the CmdLet EndProcessing Internal Function 

  protected override void EndProcessing()
  {
    // Only writes a verbose line, since all output has already been produced in BeginProcessing.
    WriteVerbose("End!");
  }

  // Declare the file SHA256 hash internal function

  internal static string GetSHA256(string file)
  {
    // Streams the whole file through SHA-256; File.OpenRead throws for a missing or unreadable
    // file, and that exception leaves BeginProcessing.
    using (FileStream stream = File.OpenRead(file))
    {
      SHA256Managed sha = new SHA256Managed();
      byte[] checkSum = sha.ComputeHash(stream);
      // BitConverter yields pairs joined by dashes, such as 3F-A0; removing the dashes leaves 64
      // uppercase hex characters for the 32-byte hash.
      return BitConverter.ToString(checkSum).Replace("-", String.Empty);
    }
  }

}

}
