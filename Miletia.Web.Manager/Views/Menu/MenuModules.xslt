<?xml version="1.0" encoding="utf-8"?>
<!-- The shell's menu from Configuration/*.menu.xml (MenuHelper.CreateMenu): one link per group, "#/<full name>",
     opening the group's view in the shell; labels are localization keys, translated by miletia.js. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" omit-xml-declaration="yes" indent="yes" />
  <xsl:template match="/menu_modules">
    <ul class="menu"><xsl:apply-templates select="group" /></ul>
  </xsl:template>
  <xsl:template match="group">
    <xsl:variable name="name"><xsl:for-each select="ancestor-or-self::group"><xsl:if test="position() &gt; 1">/</xsl:if><xsl:value-of select="@name" /></xsl:for-each></xsl:variable>
    <li>
      <xsl:choose>
        <xsl:when test="@view">
          <a href="#/{$name}" data-menu="{$name}" data-view="{@view}" data-label="{@label}"><xsl:value-of select="@label" /></a>
        </xsl:when>
        <xsl:otherwise><span data-label="{@label}"><xsl:value-of select="@label" /></span></xsl:otherwise>
      </xsl:choose>
      <xsl:if test="group"><ul><xsl:apply-templates select="group" /></ul></xsl:if>
    </li>
  </xsl:template>
</xsl:stylesheet>
