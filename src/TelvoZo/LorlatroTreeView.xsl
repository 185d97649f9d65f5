<?xml version="1.0" encoding="utf-8"?>
<!-- TelvoZo: the directory cache to the tree, contacts nested by the keys param0, param1, param2 -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="xml" omit-xml-declaration="yes" indent="no"/>
  <xsl:param name="param0" select="'title'"/>
  <xsl:param name="param1" select="'department'"/>
  <xsl:param name="param2" select="'name'"/>
  <xsl:variable name="rows" select="TelvoZo/LorlatroRows/LorlatroRow"/>
  <xsl:template match="/">
    <nodes text="Сотрудники">
      <xsl:for-each select="$rows[not(*[name()=$param0] = preceding-sibling::LorlatroRow/*[name()=$param0])]">
        <xsl:sort select="*[name()=$param0]"/>
        <xsl:variable name="v0" select="string(*[name()=$param0])"/>
        <xsl:variable name="rows0" select="$rows[*[name()=$param0] = $v0]"/>
        <xsl:element name="{$param0}">
          <xsl:attribute name="text"><xsl:value-of select="$v0"/></xsl:attribute>
          <xsl:for-each select="$rows0">
            <xsl:sort select="*[name()=$param1]"/>
            <xsl:variable name="v1" select="string(*[name()=$param1])"/>
            <xsl:if test="not(preceding-sibling::LorlatroRow[*[name()=$param0] = $v0 and *[name()=$param1] = $v1])">
              <xsl:element name="{$param1}">
                <xsl:attribute name="text"><xsl:value-of select="$v1"/></xsl:attribute>
                <xsl:for-each select="$rows0[*[name()=$param1] = $v1]">
                  <xsl:sort select="*[name()=$param2]"/>
                  <xsl:element name="{$param2}">
                    <xsl:attribute name="text"><xsl:value-of select="*[name()=$param2]"/></xsl:attribute>
                    <xsl:attribute name="imageurl"></xsl:attribute>
                    <xsl:attribute name="imagetooltip"></xsl:attribute>
                    <xsl:attribute name="navigateurl">javascript:InvokeMethod('<xsl:value-of select="@id"/>','')</xsl:attribute>
                    <xsl:attribute name="tooltip"><xsl:value-of select="title"/></xsl:attribute>
                  </xsl:element>
                </xsl:for-each>
              </xsl:element>
            </xsl:if>
          </xsl:for-each>
        </xsl:element>
      </xsl:for-each>
    </nodes>
  </xsl:template>
</xsl:stylesheet>
