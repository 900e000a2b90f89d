<?xml version="1.0" encoding="utf-8"?>
<!-- Turns a web-shop order into the import document that Importer reads: a component per Visma table, in the order they are imported. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:common="urn:common-helper" exclude-result-prefixes="common">

  <xsl:template match="/Order">
    <xsl:variable name="customerNumber" select="normalize-space(Customer/CustomerNumber)" />
    <Import>
      <!-- The customer: by its number when the shop knows it, else by e-mail; a new one reports its number. -->
      <CUST>
        <xsl:choose>
          <xsl:when test="$customerNumber != ''">
            <xsl:attribute name="key">CUSTCODE</xsl:attribute>
          </xsl:when>
          <xsl:otherwise>
            <xsl:attribute name="searchField">EMAIL</xsl:attribute>
          </xsl:otherwise>
        </xsl:choose>
        <Set>
          <CUSTCODE><xsl:value-of select="$customerNumber" /></CUSTCODE>
          <NAME><xsl:value-of select="Customer/Name" /></NAME>
          <EMAIL><xsl:value-of select="Customer/Email" /></EMAIL>
          <ADDRESS><xsl:value-of select="Customer/Address" /></ADDRESS>
          <CITY><xsl:value-of select="Customer/City" /></CITY>
        </Set>
        <Get>
          <CUSTCODE variable="CustomerNumber" />
          <xsl:if test="$customerNumber = ''">
            <CUSTCODE variable="SaveCustomerNo:{Customer/ContactId}" />
          </xsl:if>
        </Get>
      </CUST>

      <xsl:for-each select="Lines/Line">
        <ARTI action="OnlyCreate" key="ARTCODE">
          <Set>
            <ARTCODE><xsl:value-of select="ArticleNumber" /></ARTCODE>
            <NAME><xsl:value-of select="Name" /></NAME>
            <PRICE type="Double"><xsl:value-of select="Price" /></PRICE>
          </Set>
        </ARTI>
      </xsl:for-each>

      <ORDER>
        <Set>
          <CUSTCODE variable="CustomerNumber" />
          <NAME><xsl:value-of select="Customer/Name" /></NAME>
          <ORDERDATE type="DateTime"><xsl:value-of select="Date" /></ORDERDATE>
          <REFERENCE><xsl:value-of select="Id" /></REFERENCE>
          <ROWS type="Object">
            <OROW>
              <xsl:for-each select="Lines/Line">
                <Row>
                  <ARTCODE><xsl:value-of select="ArticleNumber" /></ARTCODE>
                  <TEXT><xsl:value-of select="Name" /></TEXT>
                  <QUANTITY type="Double"><xsl:value-of select="Quantity" /></QUANTITY>
                  <PRICE type="Double"><xsl:value-of select="Price" /></PRICE>
                </Row>
              </xsl:for-each>
              <!-- The comment, as text rows of at most 60 characters. -->
              <xsl:for-each select="common:SplitToLines(string(Comment), 60, ' ')">
                <Row>
                  <TEXT><xsl:value-of select="." /></TEXT>
                </Row>
              </xsl:for-each>
            </OROW>
          </ROWS>
        </Set>
        <Get>
          <ORDERNO type="Double" variable="SalesOrderNumber" />
        </Get>
      </ORDER>
    </Import>
  </xsl:template>

</xsl:stylesheet>
