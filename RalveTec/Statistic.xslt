<?xml version="1.0" encoding="utf-8"?>
<!-- Turns the selected statistic element, or an Error with its copied step, into RTF for the
     administrator's detail pane: the element's name in bold, then its attributes, then its
     children indented below it. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
	<xsl:output method="text" encoding="utf-8" />

	<xsl:template match="/">
		<xsl:text>{\rtf1\ansi\deff0{\fonttbl{\f0 Microsoft Sans Serif;}}\f0\fs17 </xsl:text>
		<xsl:apply-templates select="*" />
		<xsl:text>}</xsl:text>
	</xsl:template>

	<xsl:template match="*">
		<xsl:text>\pard\li</xsl:text>
		<xsl:value-of select="count(ancestor::*) * 360" />
		<xsl:text> \b </xsl:text>
		<xsl:value-of select="local-name()" />
		<xsl:text>\b0\par </xsl:text>
		<xsl:for-each select="@*[not(starts-with(name(), 'Cylarel.'))]">
			<xsl:value-of select="name()" />
			<xsl:text>: </xsl:text>
			<xsl:call-template name="escape">
				<xsl:with-param name="text" select="." />
			</xsl:call-template>
			<xsl:text>\par </xsl:text>
		</xsl:for-each>
		<xsl:if test="normalize-space(text())">
			<xsl:call-template name="escape">
				<xsl:with-param name="text" select="normalize-space(text())" />
			</xsl:call-template>
			<xsl:text>\par </xsl:text>
		</xsl:if>
		<xsl:apply-templates select="*" />
	</xsl:template>

	<!-- RTF takes \, { and } literally only behind a backslash. -->
	<xsl:template name="escape">
		<xsl:param name="text" />
		<xsl:choose>
			<xsl:when test="contains($text, '\') or contains($text, '{') or contains($text, '}')">
				<xsl:variable name="first" select="substring($text, 1, 1)" />
				<xsl:if test="$first = '\' or $first = '{' or $first = '}'">
					<xsl:text>\</xsl:text>
				</xsl:if>
				<xsl:value-of select="$first" />
				<xsl:call-template name="escape">
					<xsl:with-param name="text" select="substring($text, 2)" />
				</xsl:call-template>
			</xsl:when>
			<xsl:otherwise>
				<xsl:value-of select="$text" />
			</xsl:otherwise>
		</xsl:choose>
	</xsl:template>
</xsl:stylesheet>
