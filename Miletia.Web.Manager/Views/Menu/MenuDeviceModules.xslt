<?xml version="1.0" encoding="utf-8"?>
<!-- The device page's menu from Configuration/*.menu.device.xml (MenuHelper.CreateDeviceMenu, already filtered by
     the device's type): one link per group, loading Single/Modules for the group (its view and its modules). -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" omit-xml-declaration="yes" indent="yes" />
  <xsl:template match="/menu_modules">
    <ul class="menu"><xsl:apply-templates select="group" /></ul>
  </xsl:template>
  <xsl:template match="group">
    <xsl:variable name="name"><xsl:for-each select="ancestor-or-self::group"><xsl:if test="position() &gt; 1">/</xsl:if><xsl:value-of select="@name" /></xsl:for-each></xsl:variable>
    <li>
      <a href="#/Single/Modules?menuGroup=Modules/{$name}" data-label="{@label}"><xsl:value-of select="@label" /></a>
      <xsl:if test="group"><ul><xsl:apply-templates select="group" /></ul></xsl:if>
    </li>
  </xsl:template>
</xsl:stylesheet>
