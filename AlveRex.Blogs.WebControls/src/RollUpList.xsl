<?xml version="1.0"?>
<!-- RollUpList's view: an item per row; createdDate, userName and parentDisplayName of linked rows come HTML encoded. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" omit-xml-declaration="yes" />
  <xsl:template match="/rows">
    <ul>
      <xsl:for-each select="row">
        <li>
          <xsl:choose>
            <xsl:when test="@totalUsers">
              Users: <span class="totalUsers"><xsl:value-of select="@totalUsers" /></span>,
              Sites: <span class="totalSites"><xsl:value-of select="@totalSites" /></span>,
              Discussion posts: <span class="totalDiscPosts"><xsl:value-of select="@totalDiscPosts" /></span>,
              Threads: <span class="totalThreads"><xsl:value-of select="@totalThreads" /></span>,
              Documents: <span class="totalArtifacts"><xsl:value-of select="@totalArtifacts" /></span>
            </xsl:when>
            <xsl:when test="@url">
              <a href="{@url}"><xsl:value-of select="@displayName" /></a>
              (<span class="date"><xsl:value-of select="@createdDate" disable-output-escaping="yes" /></span>)
              by <span class="author"><xsl:value-of select="@userName" disable-output-escaping="yes" /></span>
              in <span class="list"><xsl:value-of select="@parentDisplayName" disable-output-escaping="yes" /></span>
            </xsl:when>
            <xsl:otherwise>
              <span class="author"><xsl:value-of select="@userName" /></span>
            </xsl:otherwise>
          </xsl:choose>
        </li>
      </xsl:for-each>
    </ul>
  </xsl:template>
  <xsl:template match="/Error">
    <div class="error"><xsl:value-of select="." /></div>
  </xsl:template>
</xsl:stylesheet>
