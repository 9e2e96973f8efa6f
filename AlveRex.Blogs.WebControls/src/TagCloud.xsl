<?xml version="1.0"?>
<!-- TagCloud's view: a link per tag; displayTitle comes HTML encoded. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" omit-xml-declaration="yes" />
  <xsl:template match="/rows">
    <xsl:for-each select="row">
      <a href="{@tagUrl}" title="{@title}" class="tag{@weight}"><xsl:value-of select="@displayTitle" disable-output-escaping="yes" /></a>
      <xsl:text> </xsl:text>
    </xsl:for-each>
  </xsl:template>
  <xsl:template match="/Error">
    <div class="error"><xsl:value-of select="." /></div>
  </xsl:template>
</xsl:stylesheet>
