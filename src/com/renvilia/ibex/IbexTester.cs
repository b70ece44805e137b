/*
 * Command-line driver that reads its options into static fields and UserAgent settings, sets up
 * logging, and then takes one of three paths: the SQL demo, a standalone XSLT transform, or
 * rendering an FO file through FODocument into a PDF file. The XSLT step can also run first,
 * writing to a temporary FO file that is rendered and then deleted. Option parsing must finish
 * before logging is configured and the stored fields are copied to UserAgent, so every option
 * affects the run that follows.
 */
using System;
using System.Text;
using System.Collections;
using System.IO;
using System.Data;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Data.SqlClient;
using Ibex;
using xslfo;
using xmlpdf;
using xmlpdf.logging;

namespace Ibex
{
   /// <summary>
   /// Holds the parsed option values in static fields that Main fills and later reads, together
   /// with the helpers Main calls.
   /// </summary>
   class IbexTester
   {
      static bool _pauseAtEnd = false;
      static bool _consoleLogging = true;
      static int _repeats = 1;
      /// <summary>
      /// Logging level used when no -level option is given; Main applies it to the logger after
      /// parsing.
      /// </summary>
      static xmlpdf.logging.Level _level = xmlpdf.logging.Level.WARNING;
      static string _logFileName;
      static string _xslFileName;
      /// <summary>
      /// Starts from UserAgent's own ImageQuality, so when -quality is absent Main writes the same
      /// value back.
      /// </summary>
      static int _quality = xslfo.UserAgent.ImageQuality;
      static string _baseURI_XML = "";
      static string _document_baseURI_XML = null;
      static string _document_baseURI_XSL = null;
      static string _baseURI_XSL = "";
      static bool _useStreams = false;
      /// <summary>
      /// Default PDF version assigned to FODocument.PDFVersion when -pdf-version is not given.
      /// </summary>
      static string _pdfVersion = "1.3";

      /// <summary>
      /// Prints the option summary; Main calls it for an unrecognised dash option, or when no FO
      /// file was named and neither -sql nor -transform was used.
      /// </summary>
      private static void usage() {
         Console.WriteLine("ibex [options] fo-file [pdf-file]");
         Console.WriteLine("options:");

         Console.WriteLine("\t-transform  xml-file xsl-file fo-file [param=val] [param=val]");
         Console.WriteLine();

         Console.WriteLine("\t-fonts [pattern]             to list all available fonts ");
         Console.WriteLine("\t                             or all those containing 'pattern'");
         Console.WriteLine();

         Console.WriteLine("\t-baseuri uri                 set UserAgent.BaseURI_XML");
         Console.WriteLine("\t-baseuri-xml uri             set UserAgent.BaseURI_XML");
         Console.WriteLine("\t-baseuri-xsl uri             set UserAgent.BaseURI_XSL");
         Console.WriteLine("\t-level [info|warning|severe] set logging level");
         Console.WriteLine("\t-quality [1-100]             set the UserAgent.ImageQuality value");
         Console.WriteLine("\t-xsl xsl-file                apply xsl translation then create PDF");
         Console.WriteLine("\t-quiet                       do not show errors on console");
         Console.WriteLine("\t-logfile                     log errors to named file");

         Console.WriteLine("\t-storepngasjpeg [true|false]");
         Console.WriteLine("\t-pngstripalpha");
         Console.WriteLine("\t-line-height-normal [value]");
         Console.WriteLine("\t-max-rows-before-rendering [value]");
         Console.WriteLine("\t-log-font-matching-process   to log matching of font names");
         Console.WriteLine("\t                             with registered fonts");
         Console.WriteLine("\t-disable-bidi                disable Unicode BIDI algorithm ");
         Console.WriteLine("\t                             to improve speed");
         Console.WriteLine("\t-overflow-is-hidden          set UserAgent.OverflowIsVisible to false");
         Console.WriteLine("\t-page-height [value]         set UserAgent.PageHeight");
         Console.WriteLine("\t-webtimeout [value]          set UserAgent.WebRequestTimeout (in milliseconds)");
         Console.WriteLine("\t-nocache                     set UserAgent.DisableImageCaching to true");
         Console.WriteLine("\t-noexpand                    set UserAgent.ExpandLastCellOfFixedHeightTable to false");
         Console.WriteLine("\t-current [directory]         set current directory before generating");
         Console.WriteLine("\t-mrbr [num]                  set UserAgent.MaxRowsBeforeRendering");
         Console.WriteLine("\t-noresolve                   disable border collapsing");
         Console.WriteLine("\t-decimals                    set UserAgent.DecimalsOnRGBColor");
            Console.WriteLine("\t-tiff-as-jpeg                set UserAgent.TIFFAsJPEGNotPNG = true");
            Console.WriteLine("\t-force-svg-namespace         set UserAgent.ForceSVGNamespace = true");
            Console.WriteLine("\t-disable-negative-leading    set UserAgent.AllowNegativeLeading = false");
            Console.WriteLine("\t-line-height-normal [value]  set UserAgent.LineHeightNormal");
         Console.WriteLine("\t-msri [value]\t               set UserAgent.MaxSpanRearrangeIterations");
         Console.WriteLine("\t-pdf-version [1.3|1.4|1.5]   set PDF Version for FODocument");
         Console.WriteLine("\t-sql                         create sql.pdf from the pubs employee table, with sqltemplate.xsl");
   }

   /// <summary>
   /// Builds a FOR XML EXPLICIT query in which Tag and Parent nest Customer (1) over Order (2) over
   /// OrderDetail (3), runs it, and returns an empty string.
   /// </summary>
   public string RetrieveRowsWithDataTable() {
      string connectionString = "server=(local);Integrated Security=SSPI;database=northwind";
      SqlConnection conn = null;
      try
      {
         conn = new SqlConnection(connectionString);
         conn.Open();
         StringBuilder sb = new StringBuilder();
         sb.Append("SELECT 1             as Tag, ")
            .Append("NULL          as Parent,")
            .Append("C.CustomerID  as [Customer!1!cid],")
            .Append("C.ContactName as [Customer!1!name],")
            .Append("NULL          as [Order!2!id],")
            .Append("NULL          as [Order!2!date],")
            .Append("NULL          as [OrderDetail!3!id!id],")
            .Append("NULL          as [OrderDetail!3!pid!idref] ")
            .Append("FROM Customers C ")
            .Append("UNION ALL ")
            .Append("SELECT 2 as Tag, ")
            .Append("1 as Parent, ")
            .Append("C.CustomerID, ")
            .Append("NULL, O.OrderID, O.OrderDate, NULL, NULL ")
            .Append("FROM Customers C, Orders O ")
            .Append("WHERE C.CustomerID = O.CustomerID ")
            .Append("UNION ALL ")
            .Append("SELECT 3 as Tag, ")
            .Append("2 as Parent, ")
            .Append("C.CustomerID, NULL, O.OrderID, NULL, OD.OrderID, OD.ProductID ")
            .Append("FROM Customers C, Orders O, [Order Details] OD ")
            .Append("WHERE C.CustomerID = O.CustomerID ")
            .Append("AND O.OrderID = OD.OrderID ")
            .Append("ORDER BY [Customer!1!cid], [Order!2!id] ")
            .Append("FOR XML EXPLICIT ");
         SqlCommand cmd = new SqlCommand(sb.ToString(), conn);
         cmd.CommandType = CommandType.Text;
         cmd.ExecuteXmlReader();
         return "";
      }
      finally
      {
         // The null check covers the case where the SqlConnection constructor throws before conn
         // is assigned.
         if (conn != null)
         {
            conn.Close();
         }
      }
   }

   /// <summary>
   /// Applies xslFile to xmlFile and writes the result to foFile, passing each entry of args as a
   /// stylesheet parameter. Failures are logged as severe and not rethrown, so the caller carries
   /// on.
   /// </summary>
   static void transform(string xmlFile, string xslFile, string foFile, Hashtable args) {
      Logger.getLogger().info("doing XSLT transform");
      try {
         XmlDocument stylesheetDoc = new XmlDocument();
         XmlDocument xmlDoc = new XmlDocument();
         XslTransform xslTransformer = new XslTransform();
         XsltArgumentList argList = new XsltArgumentList();
         // args may be null or empty; Main passes null on the -xsl path.
         if (args != null && args.Count > 0) {
            foreach (DictionaryEntry param in args) {
               Logger.getLogger().info("  " + param.Key + "=" + param.Value);
               // Keys and values are cast to string and added with an empty namespace URI; a
               // non-string entry throws, and the catch below handles it.
               argList.AddParam((string)param.Key, "", (string)param.Value);
            }
         }

         stylesheetDoc.Load(xslFile);
         xmlDoc.Load(xmlFile);
         XmlResolver resolver = new XmlUrlResolver();
         // 0.GetType() is System.Int32, so this takes the evidence of the core library assembly
         // that defines it.
         System.Security.Policy.Evidence e = 0.GetType().Assembly.Evidence;
         xslTransformer.Load(stylesheetDoc, resolver, e);

         // FileMode.Create truncates any existing file at foFile.
         Stream stream = new System.IO.FileStream(foFile, System.IO.FileMode.Create, System.IO.FileAccess.Write);
         
         xslTransformer.Transform(xmlDoc, argList, stream, resolver);
         stream.Close();
         Logger.getLogger().info("XSLT transform completed");
      }
      catch(Exception e) {
         Logger.getLogger().severe("XSLT Transformation failed.", e);
      }
   }

   /// <summary>
   /// Queries the employee table as XML elements, transforms it with sqltemplate.xsl from the
   /// current directory into memory, and renders the result to sql.pdf. Any exception is logged at
   /// info level, message only.
   /// </summary>
   static void testSql() {
      string connectionString = "server=(local);Integrated Security=SSPI;database=pubs";
      SqlConnection conn = null;
      try {
         conn = new SqlConnection(connectionString);
         conn.Open();

         StringBuilder sb = new StringBuilder();
         sb.Append("select emp_id, fname ")
            .Append("from employee data ")
            .Append("for xml auto, elements");
         SqlCommand cmd = new SqlCommand(sb.ToString(), conn);
         cmd.CommandType = CommandType.Text;
         XmlReader reader = cmd.ExecuteXmlReader();

         XmlDocument stylesheetDoc = new XmlDocument();                 
         XslTransform xslTransformer = new XslTransform(); 
         XsltArgumentList argList = new XsltArgumentList(); 
         stylesheetDoc.Load("sqltemplate.xsl");                       
         // XPathDocument reads the whole XmlReader into memory, which lets the transform walk it
         // freely.
         XPathDocument xpathDoc = new XPathDocument(reader);             
         XmlResolver resolver = new XmlUrlResolver();                 
         System.Security.Policy.Evidence e = 0.GetType().Assembly.Evidence;
         xslTransformer.Load(stylesheetDoc, resolver, e);              
         Stream stream = new MemoryStream();                             
         xslTransformer.Transform(xpathDoc, argList, stream, resolver);   
         Logger.getLogger().info("XSLT transform completed");

         FODocument doc = new FODocument();
         // The transform left the stream positioned at its end, so it is rewound before generate
         // reads it.
         stream.Position = 0;
         doc.generate(stream, new System.IO.FileStream("sql.pdf", System.IO.FileMode.Create, System.IO.FileAccess.Write));
      }
      catch(Exception ex) {
         Logger.getLogger().info(ex.Message);
      }
   }

   /// <summary>
   /// Copies the rest of the stream into a new MemoryStream in 100000-byte reads until Read returns
   /// 0, then rewinds it. For example, 250000 bytes arrive as 100000, 100000 and 50000. An already
   /// exhausted stream yields an empty MemoryStream.
   /// </summary>
   static MemoryStream getBytesFromStream(Stream stream) {
      MemoryStream ms = new MemoryStream();
      int chunkSize = 100000;
      byte[] bytes = new byte[chunkSize];
      int n = 0;
      // read content from stream into memory a chunk at a time…
      n = stream.Read(bytes, 0, chunkSize);
      while(n > 0) {
         ms.Write(bytes, 0, n);
         n = stream.Read(bytes, 0, chunkSize);
      }
      ms.Position = 0;
      return ms;
   }

   /// <summary>
   /// Parses options in one pass, then configures logging and UserAgent and chooses a path.
   /// </summary>
   static void Main(string[] args) {
      string foFile = null, pdfFile = null;
      // transformAt bounds the loop, so when -transform sets it to i, the loop ends and everything
      // after it is left for the transform branch. For "-quiet -transform a.xml b.xsl c.fo x=1",
      // transformAt is 1 and parameters start at index 5.
      int transformAt = args.Length;
      bool sql = false;
      for (int i = 0; i < transformAt; i++) {
         switch (args[i]) {
            case "-transform": transformAt = i; break;
            case "-sql": sql = true; break;
            case "-fonts":
               foreach (string font in FODocument.StandardFonts) {
                  // With no following argument every font is printed, otherwise only fonts
                  // containing that argument. Main returns at once, so later options are ignored
                  // and logging is never set up.
                  if (i + 1 == args.Length || font.Contains(args[i + 1])) {
                     Console.WriteLine(font);
                  }
               }
               return;
            case "-level":
               // Any value other than info or severe gives WARNING. Options that read args[++i]
               // throw IndexOutOfRangeException when they are the last argument.
               _level = args[++i] == "info" ? Level.INFO : args[i] == "severe" ? Level.SEVERE : Level.WARNING;
               break;
            case "-quiet": _consoleLogging = false; break;
            case "-logfile": _logFileName = args[++i]; break;
            case "-xsl": _xslFileName = args[++i]; break;
            case "-quality": _quality = int.Parse(args[++i]); break;
            case "-baseuri": case "-baseuri-xml": _baseURI_XML = args[++i]; break;
            case "-baseuri-xsl": _baseURI_XSL = args[++i]; break;
            case "-pdf-version": _pdfVersion = args[++i]; break;
            // Changes directory right away, so relative paths opened later, such as the FO file or
            // sqltemplate.xsl, resolve against it.
            case "-current": Directory.SetCurrentDirectory(args[++i]); break;
            case "-storepngasjpeg": UserAgent.StorePNGAsJPEG = bool.Parse(args[++i]); break;
            case "-pngstripalpha": UserAgent.PNGStripAlpha = true; break;
            case "-line-height-normal":
               // Invariant culture makes "1.2" parse with a dot whatever the machine locale.
               UserAgent.LineHeightNormal = double.Parse(args[++i], System.Globalization.CultureInfo.InvariantCulture);
               break;
            case "-max-rows-before-rendering": case "-mrbr": UserAgent.MaxRowsBeforeRendering = int.Parse(args[++i]); break;
            case "-log-font-matching-process": UserAgent.LogFontMatchingProcess = true; break;
            case "-disable-bidi": UserAgent.DisableBIDI = true; break;
            case "-overflow-is-hidden": UserAgent.OverflowIsVisible = false; break;
            case "-page-height": UserAgent.PageHeight = args[++i]; break;
            case "-webtimeout": UserAgent.WebRequestTimeout = int.Parse(args[++i]); break;
            case "-nocache": UserAgent.DisableImageCaching = true; break;
            case "-noexpand": UserAgent.ExpandLastCellOfFixedHeightTable = false; break;
            case "-noresolve": UserAgent.ResolveBorders = false; break;
            case "-decimals": UserAgent.DecimalsOnRGBColor = true; break;
            case "-tiff-as-jpeg": UserAgent.TIFFAsJPEGNotPNG = true; break;
            case "-force-svg-namespace": UserAgent.ForceSVGNamespace = true; break;
            case "-disable-negative-leading": UserAgent.AllowNegativeLeading = false; break;
            case "-msri": UserAgent.MaxSpanRearrangeIterations = int.Parse(args[++i]); break;
            default:
               // Any unrecognised dash option prints usage and stops without generating anything.
               if (args[i].StartsWith("-")) {
                  usage();
                  return;
               }
               // The first plain argument is the input; each later one overwrites pdfFile, so the
               // last one wins.
               if (foFile == null) {
                  foFile = args[i];
               } else {
                  pdfFile = args[i];
               }
               break;
         }
      }
      // Handlers are added only after parsing, because -quiet and -logfile must be known first.
      if (_consoleLogging) {
         Logger.getLogger().addHandler(new Callback());
      }
      if (_logFileName != null) {
         Logger.getLogger().addHandler(new FileHandler(_logFileName));
      }
      Logger.getLogger().setLevel(_level);
      UserAgent.ImageQuality = _quality;
      UserAgent.BaseURI_XML = _baseURI_XML;
      UserAgent.BaseURI_XSL = _baseURI_XSL;

      // -sql takes precedence over -transform, which takes precedence over normal rendering.
      if (sql) {
         testSql();
      } else if (transformAt < args.Length) {
         Hashtable param = new Hashtable();
         // Each parameter must contain '='. Without one, IndexOf returns -1 and Substring(0, -1)
         // throws. A repeated key keeps its last value.
         for (int i = transformAt + 4; i < args.Length; i++) {
            int eq = args[i].IndexOf('=');
            param[args[i].Substring(0, eq)] = args[i].Substring(eq + 1);
         }
         // Fewer than three arguments after -transform throws IndexOutOfRangeException here.
         transform(args[transformAt + 1], args[transformAt + 2], args[transformAt + 3], param);
      } else if (foFile == null) {
         usage();
      } else {
         // With no output name, the input's extension is replaced, so "report.fo" becomes
         // "report.pdf".
         pdfFile = pdfFile ?? Path.ChangeExtension(foFile, ".pdf");
         if (_xslFileName != null) {
            // With -xsl, the positional file is the XML input, and foFile is reassigned to a
            // temporary file that receives the transform output and is then opened for rendering.
            string xmlFile = foFile;
            transform(xmlFile, _xslFileName, foFile = Path.GetTempFileName(), null);
         }
         try {
            // The using block closes the FO input after generate returns or throws.
            using (Stream fo = new FileStream(foFile, FileMode.Open, FileAccess.Read)) {
               FODocument doc = new FODocument();
               doc.PDFVersion = _pdfVersion;
               doc.generate(fo, new FileStream(pdfFile, FileMode.Create, FileAccess.Write));
            }
         }
         catch (Exception e) {
            // A rendering failure is logged; the temporary-file cleanup below still runs.
            Logger.getLogger().severe(e.Message, e);
         }
         // Only the temporary file created for -xsl is deleted; a user-supplied FO file is left
         // alone.
         if (_xslFileName != null) {
            File.Delete(foFile);
         }
      }
   }
   }
}

/// <summary>
/// Log handler that Main installs unless -quiet is given; it writes each record's message to the
/// console with a "CALLBACK:" prefix.
/// </summary>
class Callback : Handler {
   /// <summary>
   /// Holds no resources, so there is nothing to release.
   /// </summary>
   public override void close() {
   }

   public override void publish(LogRecord lr) {
      System.Console.WriteLine("CALLBACK:" + lr.getMessage());
   }
}
