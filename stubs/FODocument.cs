// Stand-in for the Ibex library's renderer (xslfo.FODocument): a plain one that writes each
// innermost fo:block as one line of text, in one of the 14 standard PDF fonts, on A4 pages.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using xmlpdf.logging;

namespace xslfo {
   public class FODocument {
      public static readonly string[] StandardFonts = {
         "Courier", "Courier-Bold", "Courier-Oblique", "Courier-BoldOblique",
         "Helvetica", "Helvetica-Bold", "Helvetica-Oblique", "Helvetica-BoldOblique",
         "Times-Roman", "Times-Bold", "Times-Italic", "Times-BoldItalic", "Symbol", "ZapfDingbats" };
      const int LinesPerPage = 58;
      static readonly Encoding latin1 = Encoding.GetEncoding("ISO-8859-1");
      public string PDFVersion = "1.3";

      public void generate(Stream fo, Stream pdf) {
         XmlDocument doc = new XmlDocument();
         doc.Load(fo);
         XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
         ns.AddNamespace("fo", "http://www.w3.org/1999/XSL/Format");
         // Only blocks with no block inside them are drawn, so text lying directly in a block that
         // also holds child blocks is dropped, while an XSL-FO formatter renders the text of every
         // block.
         XmlNodeList blocks = doc.SelectNodes("//fo:block[not(.//fo:block)]", ns);
         int pages = Math.Max(1, (blocks.Count + LinesPerPage - 1) / LinesPerPage);

         StringBuilder sb = new StringBuilder("%PDF-" + PDFVersion + "\n");
         List<int> offsets = new List<int>();
         string kids = "", fonts = "";
         for (int p = 0; p < pages; p++) {
            kids += (3 + StandardFonts.Length + 2 * p) + " 0 R ";
         }
         addObject(sb, offsets, "<< /Type /Catalog /Pages 2 0 R >>");
         addObject(sb, offsets, "<< /Type /Pages /Kids [" + kids + "] /Count " + pages + " >>");
         for (int f = 0; f < StandardFonts.Length; f++) {
            fonts += "/F" + f + " " + (3 + f) + " 0 R ";
            addObject(sb, offsets, "<< /Type /Font /Subtype /Type1 /BaseFont /" + StandardFonts[f] + " >>");
         }
         for (int p = 0; p < pages; p++) {
            StringBuilder content = new StringBuilder();
            for (int i = p * LinesPerPage; i < Math.Min(blocks.Count, (p + 1) * LinesPerPage); i++) {
               string text = Regex.Replace(blocks[i].InnerText, @"\s+", " ").Trim();
               text = latin1.GetString(latin1.GetBytes(text)).Replace(@"\", @"\\").Replace("(", @"\(").Replace(")", @"\)");
               // Each block becomes one unwrapped 12-point line, ignoring font-size and width, so
               // long text runs off the right edge, where an XSL-FO formatter would apply
               // font-size and break lines.
               content.Append("BT /F" + matchFont(blocks[i]) + " 12 Tf 72 " + (770 - 12 * (i % LinesPerPage))
                  + " Td (" + text + ") Tj ET\n");
            }
            addObject(sb, offsets, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << "
               + fonts + ">> >> /Contents " + (offsets.Count + 2) + " 0 R >>");
            addObject(sb, offsets, "<< /Length " + content.Length + " >>\nstream\n" + content + "endstream");
         }

         int xref = sb.Length;
         sb.Append("xref\n0 " + (offsets.Count + 1) + "\n0000000000 65535 f \n");
         foreach (int offset in offsets) {
            sb.Append(offset.ToString("D10") + " 00000 n \n");
         }
         sb.Append("trailer\n<< /Size " + (offsets.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
         byte[] bytes = latin1.GetBytes(sb.ToString());
         pdf.Write(bytes, 0, bytes.Length);
         pdf.Close();
      }

      // the standard font whose name starts with the font-family of the block or its nearest ancestor
      static int matchFont(XmlNode block) {
         XmlNode family = block.SelectSingleNode("ancestor-or-self::*[@font-family][1]/@font-family");
         int found = Array.FindIndex(StandardFonts,
            font => family != null && font.StartsWith(family.Value, StringComparison.OrdinalIgnoreCase));
         found = found < 0 ? Array.IndexOf(StandardFonts, "Helvetica") : found;
         if (UserAgent.LogFontMatchingProcess) {
            Logger.getLogger().info("font-family '" + (family == null ? "" : family.Value) + "' matched " + StandardFonts[found]);
         }
         return found;
      }

      static void addObject(StringBuilder sb, List<int> offsets, string body) {
         offsets.Add(sb.Length);
         sb.Append(offsets.Count + " 0 obj\n" + body + "\nendobj\n");
      }
   }
}
