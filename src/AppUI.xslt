<?xml version="1.0" encoding="utf-8"?>
<!-- Registers the Calligraphy Maker docker with CorelDRAW's UI configuration. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="xml" encoding="UTF-8" indent="yes"/>

  <!-- Copy the UI configuration as it is. -->
  <xsl:template match="node()|@*">
    <xsl:copy>
      <xsl:apply-templates select="node()|@*"/>
    </xsl:copy>
  </xsl:template>

  <xsl:template match="uiConfig/items">
    <xsl:copy>
      <xsl:apply-templates select="node()|@*"/>
      <itemData guid="6d3c1f8e-2b4a-4c7e-9f51-0a8b7c2d4e61" type="wpfhost"
                hostedType="Addons\CalligraphyMaker\CalligraphyMaker.dll,Zennedex.CalligraphyMaker.Docker"
                enable="true"/>
      <itemData guid="a41e9b27-5c83-4d0f-b6e2-93f7d1c8a052" type="checkButton"
                dynamicCategory="2cc24a3e-fe24-4708-9a74-9c75406eebcd"
                check="*Docker('e2b7c4a9-0f16-4b3d-8a5e-7c91d2f6b834')"
                userCaption="Calligraphy Maker" enable="true"/>
    </xsl:copy>
  </xsl:template>

  <xsl:template match="uiConfig/dockers">
    <xsl:copy>
      <xsl:apply-templates select="node()|@*"/>
      <dockerData guid="e2b7c4a9-0f16-4b3d-8a5e-7c91d2f6b834" userCaption="Calligraphy Maker" wantReturn="true" focusStyle="noThrow">
        <container>
          <item dock="fill" margin="0,0,0,0" guidRef="6d3c1f8e-2b4a-4c7e-9f51-0a8b7c2d4e61"/>
        </container>
      </dockerData>
    </xsl:copy>
  </xsl:template>
</xsl:stylesheet>
