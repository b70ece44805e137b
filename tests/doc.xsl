<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:fo="http://www.w3.org/1999/XSL/Format">
  <xsl:param name="title" select="'No title'"/>
  <xsl:template match="/">
    <fo:root>
      <fo:block><xsl:value-of select="$title"/></fo:block>
      <fo:block><xsl:value-of select="doc"/></fo:block>
    </fo:root>
  </xsl:template>
</xsl:stylesheet>
