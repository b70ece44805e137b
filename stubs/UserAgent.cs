// Stand-in for the Ibex library's UserAgent settings (xslfo): only those that ibex sets.
namespace xslfo {
   public class UserAgent {
      public static int ImageQuality = 80, MaxRowsBeforeRendering, WebRequestTimeout, MaxSpanRearrangeIterations;
      public static string BaseURI_XML, BaseURI_XSL, PageHeight;
      public static bool StorePNGAsJPEG, PNGStripAlpha, LogFontMatchingProcess, DisableBIDI, DisableImageCaching,
         DecimalsOnRGBColor, TIFFAsJPEGNotPNG, ForceSVGNamespace;
      public static bool OverflowIsVisible = true, ExpandLastCellOfFixedHeightTable = true, ResolveBorders = true,
         AllowNegativeLeading = true;
      public static double LineHeightNormal = 1.2;
   }
}
