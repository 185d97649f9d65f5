<?xml version="1.0" encoding="utf-8"?>
<!-- TelvoZo: the directory cache to the contact list, one item per contact (text = name, value = row id) -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="xml" omit-xml-declaration="yes" indent="no"/>
  <xsl:template match="/">
    <items>
      <xsl:for-each select="TelvoZo/LorlatroRows/LorlatroRow">
        <xsl:sort select="name"/>
        <item text="{name}" value="{@id}"/>
      </xsl:for-each>
    </items>
  </xsl:template>
</xsl:stylesheet>
