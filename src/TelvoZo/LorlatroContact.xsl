<?xml version="1.0" encoding="utf-8"?>
<!-- TelvoZo: the contact card (an HTML fragment) of the row whose id is alxdcontactkey -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" omit-xml-declaration="yes" indent="no"/>
  <xsl:param name="alxdcontactkey" select="'0'"/>
  <xsl:param name="alxdusername"/>
  <xsl:template match="/">
    <table>
      <xsl:for-each select="TelvoZo/LorlatroRows/LorlatroRow[@id = $alxdcontactkey]/*[string-length(.) &gt; 0]">
        <tr>
          <td><xsl:value-of select="name()"/></td>
          <td>
            <xsl:choose>
              <xsl:when test="name() = 'mail'"><a href="mailto:{.}"><xsl:value-of select="."/></a></xsl:when>
              <xsl:otherwise><xsl:value-of select="."/></xsl:otherwise>
            </xsl:choose>
          </td>
        </tr>
      </xsl:for-each>
    </table>
  </xsl:template>
</xsl:stylesheet>
