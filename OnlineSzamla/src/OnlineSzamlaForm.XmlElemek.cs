/*
 * Builds the XElement pieces of an invoice data document in the xNamespaceData and xNamespaceBase
 * namespaces: the invoice reference, tax number parts, addresses, and invoice lines with product
 * codes, unit of measure and VAT rate. It also validates a finished XDocument against XSD schema
 * strings. Most helpers report failure by setting the shared hiba field and returning null or
 * false, so a caller must check the return value before it uses the element or reads hiba. Numeric
 * values pass through TipusEllenorzo.NumericTipus wrappers, and text values through SimpleText,
 * which trims, cuts and flattens line breaks. CimHistory separately rewrites an address DataRow
 * from history tables and lookup tables.
 */
using System;
using System.Data;
using System.Windows.Forms;
using System.Xml;
using Quameno.MyTools;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Linq;
using System.Data.SqlClient;
using System.Xml.Serialization;
using System.Text.RegularExpressions;
using System.Reflection;
using System.IO;

/*
 * 
 * Ebben a modulban csak és kizárólag az online számla rendszerhez
 * kötődő számlák küldése és tárolása található!
 * 
 * 
 */

namespace Quameno
{
    public partial class OnlineSzamlaForm : Form
    {
        /// <summary>
        /// Builds the invoiceReference block from a SzlaHiv. modifyWithoutMaster is false only when
        /// szlaHivOnSzlaStat is exactly "O". A null value or any other value, such as "X", gives
        /// true. The original invoice number is trimmed and cut to 50 characters.
        /// </summary>
        private XElement InvoiceReferenceXElement(SzlaHiv szlaHiv)
        {
            return new XElement(xNamespaceData + "invoiceReference",
                new XElement(xNamespaceData + "originalInvoiceNumber", SimpleText50NotBlankType(szlaHiv.szszam)),
                new XElement(xNamespaceData + "modifyWithoutMaster", szlaHiv.szlaHivOnSzlaStat == null || szlaHiv.szlaHivOnSzlaStat != "O"),
                new XElement(xNamespaceData + "modificationIndex", szlaHiv.modificationIndex)
                );

        }

        /// <summary>
        /// Rewrites the address columns of row in place in four steps: city from VarosID, country
        /// from OrszagID, street from UtcaID, and public-space type from KoztertpID. It then
        /// decodes the house-number tail into the ref parameters. It returns false only when
        /// CimKiKodolas fails, and in that case it sets the ref hiba, which shadows the field of
        /// the same name. The ref outputs are written only when a street exists and the tail is
        /// non-blank.
        /// </summary>
        private bool CimHistory(bool vevo, HistoryDataTable historyDataTable, ref DataRow row,
            ref string hsz, ref string epulet, ref string emelet, ref string lph, ref string ajto, ref string hrsz, ref string hiba)
        {
            // When the history value of VarosID differs from the row's current one, the city
            // columns are reloaded from varosokDT first. This happens before the history overrides
            // below, so those overrides start from the values of the right city.
            int varosID = Convert.ToInt32(historyDataTable.Ertek("VarosID", row["VarosID"]));
                if (varosID != Convert.ToInt32(row["VarosID"]))
                {
                    row["VarosID"] = varosID;
                    DataRow varosDataRow = varosokDT.Rows.Find(varosID);
                    row["VarosIrsz"] = varosDataRow["VarosIrsz"];
                    row["VarosNev"] = varosDataRow["VarosNev"];
                    row["Kerulet"] = varosDataRow["Kerulet"];
                    row["OrszagID"] = varosDataRow["OrszagID"];
                }
                // RekordID is set to the chosen city ID before the four ErtekTrim calls. Each call
                // gets the row's current value as its second argument.
                varosokHDT.RekordID = varosID;
                row["VarosIrsz"] = varosokHDT.ErtekTrim("VarosIrsz", row["VarosIrsz"]);
                row["VarosNev"] = varosokHDT.ErtekTrim("VarosNev", row["VarosNev"]);
                row["Kerulet"] = varosokHDT.ErtekTrim("Kerulet", row["Kerulet"]);
                row["OrszagID"] = varosokHDT.ErtekTrim("OrszagID", row["OrszagID"]);

                // The country is resolved only when OrszagID is non-null, non-blank and non-zero.
                // Otherwise AbevKod and EUtag are cleared, so no values from a previous country
                // remain.
                if (row["OrszagID"] != DBNull.Value && row["OrszagID"].ToString().Trim() != "" && Convert.ToInt32(row["OrszagID"]) != 0)
                {
                    DataRow orszagDataRow = orszagDT.Rows.Find(row["OrszagID"]);
                    row["AbevKod"] = orszagDataRow["AbevKod"];
                    orszagHDT.RekordID = Convert.ToInt32(row["OrszagID"]);
                    row["AbevKod"] = orszagHDT.ErtekTrim("AbevKod", row["AbevKod"]);
                    row["EUtag"] = orszagHDT.Ertek("EUtag", row["EUtag"]);
                }
                else
                {
                    row["AbevKod"] = DBNull.Value;
                    row["EUtag"] = DBNull.Value;
                }

                // A null or zero street ID means there is no street record. All street columns are
                // cleared, and the house-number decoding below is skipped.
                object utcaID = historyDataTable.Ertek("UtcaID", row["UtcaID"]);
                if (utcaID == DBNull.Value || Convert.ToInt32(utcaID) == 0)
                {
                    row["UtcaID"] = DBNull.Value;
                    row["CsakNev"] = DBNull.Value;
                    row["UtcaNev"] = DBNull.Value;
                    row["KoztertpID"] = DBNull.Value;
                    row["KoztertpNv"] = DBNull.Value;
                }
                else
                {
                    // The street columns are reloaded from utcakDT only when the row had no street
                    // yet or had a different street ID. After that, the history values for that
                    // street are applied on top.
                    if (row["UtcaID"] == DBNull.Value || Convert.ToInt32(utcaID) != Convert.ToInt32(row["UtcaID"]))
                    {
                        row["UtcaID"] = utcaID;
                        DataRow utcaDataRow = utcakDT.Rows.Find(utcaID);
                        row["CsakNev"] = utcaDataRow["CsakNev"];
                        row["UtcaNev"] = utcaDataRow["UtcaNev"];
                        row["KoztertpID"] = utcaDataRow["KoztertpID"];
                    }
                    utcakHDT.RekordID = Convert.ToInt32(utcaID);
                    row["CsakNev"] = utcakHDT.ErtekTrim("CsakNev", row["CsakNev"]);
                    row["UtcaNev"] = utcakHDT.ErtekTrim("UtcaNev", row["UtcaNev"]);
                    row["KoztertpID"] = utcakHDT.Ertek("KoztertpID", row["KoztertpID"]);

                    // The public-space type name is looked up only for a non-null, non-blank,
                    // non-zero KoztertpID. Otherwise the name is cleared.
                    if (row["KoztertpID"] != DBNull.Value && row["KoztertpID"].ToString().Trim() != "" && Convert.ToInt32(row["KoztertpID"]) != 0)
                    {
                        DataRow koztertpDataRow = koztertpDT.Rows.Find(row["KoztertpID"]);
                        row["KoztertpNv"] = koztertpDataRow["KoztertpNv"];
                        koztertpHDT.RekordID = Convert.ToInt32(row["KoztertpID"]);
                        row["KoztertpNv"] = koztertpHDT.ErtekTrim("KoztertpNv", row["KoztertpNv"]);
                    }
                    else row["KoztertpNv"] = DBNull.Value;

                    // The column name depends on vevo: true reads "vcimveg", false reads "cimveg".
                    string cimveg = (vevo ? "v" : "") + "cimveg";
                    row[cimveg] = historyDataTable.Ertek(cimveg, row[cimveg]);
                    if (row[cimveg].ToString().Trim() != "")
                    {
                        decimal? hazszamTol = null, hazszamIg = null;
                        // CimKiKodolas splits the tail into a number range and building, floor,
                        // staircase, door and lot-number parts. If it fails, the whole method
                        // stops with an error.
                        if (!MyUtility.CimKiKodolas(row[cimveg].ToString(), ref hazszamTol, ref hazszamIg, ref epulet, ref emelet, ref lph, ref ajto, ref hrsz))
                        {
                            hiba = "Sikertelen cím kikódolás";
                            return false;
                        }
                        // A house number is built only when no lot number was decoded. Example:
                        // from and to values 12 and 14 give "12-14", only 14 gives "14", and only
                        // 12 gives "12".
                        if(hrsz==null)
                        {
                            hsz = hazszamTol.HasValue ? hazszamTol.ToString() : "";
                            if (hazszamIg.HasValue) hsz += (hazszamTol.HasValue ? "-" : "") + hazszamIg.ToString();
                        }
                    }

                }

                // This fallback runs whether or not a street was found. An empty CsakNev takes
                // UtcaNev if that is present. Otherwise it takes the free-text Cim, and the type
                // columns are cleared because no structured street remains.
                if (row["CsakNev"] == DBNull.Value || row["CsakNev"].ToString().Trim() == "")
                {
                    if (row["UtcaNev"] != DBNull.Value && row["UtcaNev"].ToString().Trim() != "") row["CsakNev"] = row["UtcaNev"];
                    else
                    {
                        row["CsakNev"] = row["Cim"];
                        row["KoztertpID"] = DBNull.Value;
                        row["KoztertpNv"] = DBNull.Value;
                    }
                }

                return true;
        }

        /// <summary>
        /// Validates the document by reading it through a validating XmlReader built on all given
        /// schemas. Each validation message is collected with an approximate line number, and the
        /// collected errors are logged. The method returns true only when no message was raised.
        /// </summary>
        private bool XMLEllenorzes(XDocument xDocument, params string[] schemaXSD)
        {
            string hibak = "";
            int sor = 1;
            int elozoMelyseg = 0;
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.ValidationType = ValidationType.Schema;
            // Each schema string is parsed from its text. The null target namespace means the
            // namespace is taken from the schema itself.
            for(int i=0;i<schemaXSD.Length;i++) settings.Schemas.Add(null, XmlReader.Create(new StringReader(schemaXSD[i])));
            settings.ValidationEventHandler += new ValidationEventHandler(
                (object validateSender, ValidationEventArgs validateEventArgs) =>
                {
                    hibak += (sor.ToString() + ".sor: " + validateEventArgs.Message + "\n");
                });
            XmlReader xmlReader = XmlReader.Create(xDocument.CreateReader(), settings);
            while (xmlReader.Read())
            {
                // Because && binds tighter than ||, sor counts every start element plus each end
                // element whose depth differs from the previous counted node. This imitates the
                // lines of an indented layout. For <a><b>x</b></a>, errors raised while reading
                // <a> report 1, <b> reports 2, and </a> reports 3.
                if (xmlReader.NodeType == XmlNodeType.Element || xmlReader.NodeType == XmlNodeType.EndElement && xmlReader.Depth != elozoMelyseg) { sor++; elozoMelyseg = xmlReader.Depth; }
                // A progress entry is added to esemenyListBox each time a start element named
                // szamla is read.
                if (xmlReader.Name == "szamla" && xmlReader.IsStartElement())
                    esemenyListBox.Items.Add("XML ellenőrzés");
            }
            if (hibak != "")
            {
                MyFile.Log(hibak, LogTipus.Adat);
            }
            return hibak == "";
        }

        /// <summary>
        /// Splits an 11-character tax number into its three parts. Example: "12345678242" gives
        /// taxpayerId 12345678, vatCode 2 and countyCode 42. A string shorter than 11 characters
        /// makes Substring throw; AdoszamEllenorzes checks for exactly that length.
        /// </summary>
        private XElement[] AdoszamXElement(string adoszam)
        {
            return new XElement[] {
                new XElement(xNamespaceBase + "taxpayerId",adoszam.Substring(0,8)),
                new XElement(xNamespaceBase + "vatCode",adoszam.Substring(8,1)),
                new XElement(xNamespaceBase + "countyCode",adoszam.Substring(9,2))
                };
        }

        /// <summary>
        /// Accepts only strings of exactly 11 characters that are all digits. On failure it sets
        /// hiba and returns false.
        /// </summary>
        private bool AdoszamEllenorzes(string adoszam)
        {
            if (adoszam.Length != 11)
            {
                hiba = "Az adószámnak 11 karakternek kell lennie";
                return false;
            }
            else
            {
                foreach (char ch in adoszam)
                {
                    if (!char.IsDigit(ch))
                    {
                        hiba = "Az adószám nem szám";
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Returns a detailedAddress when both the street name and the street type are non-blank,
        /// and a simpleAddress that carries cim otherwise. It returns null with hiba set when the
        /// country code is empty or longer than 2 characters. kozteruletNeve, irsz, telepules and
        /// cim are converted with ToString without a null check; only kozteruletJellege and the
        /// optional parts are null-tested.
        /// </summary>
        private XElement CimXElement(object orszagKod, object irsz,
            object telepules, object kozteruletNeve, object kozteruletJellege, object hazszam, 
            object epulet, object lepcsohaz, object szint, object ajto, object hrsz, object cim)
        {
            if (orszagKod.ToString().Trim().Length == 0)
            {
                hiba = "Az országkód üres";
                return null;    
            }

            if (orszagKod.ToString().Trim().Length > 2)
            {
                hiba = "Az országkód nagyobb mint 2 karakter";
                return null;
            }

            if (irsz.ToString().Trim() != "")
            {
                // A postal code that fails IsPostalCodeType is blanked, so the output falls back
                // to "0000". Example: "12" is too short and becomes "0000", while "1234" is kept.
                if (!IsPostalCodeType(irsz.ToString().Trim())) irsz = "";
            }

            // Each optional part is added only when it is non-null and non-blank. The null entries
            // produced otherwise are ignored by the XElement constructor.
            if (kozteruletNeve.ToString().Trim() != "" && kozteruletJellege != null && kozteruletJellege.ToString().Trim() != "")
            {
                return new XElement(xNamespaceBase + "detailedAddress",

                    new XElement(xNamespaceBase + "countryCode", orszagKod.ToString().Trim()),
                    new XElement(xNamespaceBase + "postalCode", irsz.ToString().Trim() != "" ? irsz.ToString().Trim() : "0000"), // üresnél hiba
                    new XElement(xNamespaceBase + "city", telepules.ToString().Trim() != "" ? SimpleText255NotBlankType(telepules) : "Ismeretlen"),
                    new XElement(xNamespaceBase + "streetName", kozteruletNeve.ToString().Trim() != "" ? SimpleText255NotBlankType(kozteruletNeve) : "Ismeretlen"),
                    new XElement(xNamespaceBase + "publicPlaceCategory", SimpleText50NotBlankType(kozteruletJellege)),

                (hazszam != null && hazszam.ToString().Trim() != "" ? new XElement(xNamespaceBase + "number", SimpleText50NotBlankType(hazszam)) : null),
                (epulet != null && epulet.ToString().Trim() != "" ? new XElement(xNamespaceBase + "building", SimpleText50NotBlankType(epulet)) : null),
                (lepcsohaz != null && lepcsohaz.ToString().Trim() != "" ? new XElement(xNamespaceBase + "staircase", SimpleText50NotBlankType(lepcsohaz)) : null),
                (szint != null && szint.ToString().Trim() != "" ? new XElement(xNamespaceBase + "floor", SimpleText50NotBlankType(szint)) : null),
                (ajto != null && ajto.ToString().Trim() != "" ? new XElement(xNamespaceBase + "door", SimpleText50NotBlankType(ajto)) : null),
                (hrsz != null && hrsz.ToString().Trim() != "" ? new XElement(xNamespaceBase + "lotNumber", SimpleText50NotBlankType(hrsz)) : null)
                );
            }
            else
            {
                return new XElement(xNamespaceBase + "simpleAddress",
                    new XElement(xNamespaceBase + "countryCode", orszagKod.ToString().Trim()),
                    new XElement(xNamespaceBase + "postalCode", irsz.ToString().Trim() != "" ? irsz.ToString().Trim() : "0000"), // üresnél hiba
                    new XElement(xNamespaceBase + "city", telepules.ToString().Trim() != "" ? SimpleText255NotBlankType(telepules) : "Ismeretlen"),
                    new XElement(xNamespaceBase + "additionalAddressDetail", cim.ToString().Trim() != "" ? SimpleText255NotBlankType(cim) : "Ismeretlen")
                    );
            }
        }

        /// <summary>
        /// Builds one invoice line. It returns null as soon as the quantity, VAT rate, any amount
        /// or a product code fails validation, with hiba left set by the failing helper. Simplified
        /// invoices carry only gross amounts. Normal invoices also need valid net and VAT amounts
        /// in both currencies.
        /// </summary>
        private XElement LineXElement(InvoiceCategoryType invoiceCategoryType,
            int sorszam, string termeknev, string gyujtoSzamlaCsoport, string vtszKn, string vtszType,
            string szj,
            decimal? mennyiseg, string meNev, bool kozvetitettSzolgaltatas,
            decimal? nettoAr, decimal? nettoArFt, decimal? egysegAr,
            ItemChoiceType2 itemChoiceType, MentesKod? mentesKod, decimal afaKulcs, decimal? afa, decimal? afaFt,
            decimal? bruttoAr, decimal? bruttoArFt, int? lineModificationReference)
        {
            decimal? unitPrice = null;

            // Convert.ToDecimal turns a null quantity into 0. A missing quantity therefore goes on
            // as zero instead of failing here.
            mennyiseg = QuantityType(Convert.ToDecimal(mennyiseg));
            if (!mennyiseg.HasValue) return null;
            XElement vatRateXElement = VatRateValueXElement(itemChoiceType, afaKulcs, mentesKod);
            if (vatRateXElement == null) return null;
            // Both branches validate the unit price with QuantityType. Only the normal branch
            // validates and rounds the net and VAT amounts, because the simplified XML does not
            // carry them.
            if (invoiceCategoryType == InvoiceCategoryType.SIMPLIFIED)
            {
                unitPrice = QuantityType(egysegAr);
            }
            else
            {
                unitPrice = QuantityType(egysegAr);
                nettoAr = MonetaryType(nettoAr); if (!nettoAr.HasValue) return null;
                nettoArFt = MonetaryType(nettoArFt); if (!nettoArFt.HasValue) return null;
                afa = MonetaryType(afa); if (!afa.HasValue) return null;
                afaFt = MonetaryType(afaFt); if (!afaFt.HasValue) return null;
            }
            if (!unitPrice.HasValue) return null;
            // Gross amounts are needed in both layouts, so they are validated and rounded to 2
            // decimals for every category.
            bruttoAr = MonetaryType(bruttoAr); if (!bruttoAr.HasValue) return null;
            bruttoArFt = MonetaryType(bruttoArFt); if (!bruttoArFt.HasValue) return null;

            XElement productCodes = null;
            // The product-code block is emitted only when at least one code is given. Each code is
            // reduced by CsakNagybetuSzam and must then have 2–30 uppercase letters or digits. A
            // vtszType that is null, empty or "V" means VTSZ; anything else means KN.
            if (vtszKn != null || szj != null)
            {
                if (vtszKn != null)
                {
                    vtszKn = MyUtility.CsakNagybetuSzam(vtszKn);
                    if (!IsProductCodeValueType(vtszKn)) return null;
                }
                if (szj != null)
                {
                    szj = MyUtility.CsakNagybetuSzam(szj);
                    if (!IsProductCodeValueType(szj)) return null;
                }
                productCodes = new XElement(xNamespaceData + "productCodes",
                    vtszKn != null ? ProductCodeXElement(vtszType == null || vtszType == "" || vtszType == "V" ? ProductCodeCategoryType.VTSZ : ProductCodeCategoryType.KN, vtszKn) : null,
                    szj != null ? ProductCodeXElement(ProductCodeCategoryType.SZJ, szj) : null
                    );
            }

            // The unit name is lowercased, stripped of dots and trimmed before matching. Unknown
            // names stay OWN. Example: "Db." becomes "db" and gives PIECE, while "csomag" gives
            // OWN. The original name is also written as unitOfMeasureOwn in every case.
            UnitOfMeasureType unitOfMeasureType = UnitOfMeasureType.OWN;
            switch (meNev.ToLower().Replace(".", "").Trim())
            {
                case "db":
                case "dar":
                case "darab":
                    unitOfMeasureType = UnitOfMeasureType.PIECE;
                    break;
                case "kg":
                case "kiló":
                case "kilo":
                case "kilógramm":
                case "kilogramm":
                    unitOfMeasureType = UnitOfMeasureType.KILOGRAM;
                    break;
                case "t":
                case "ton":
                case "tonna":
                    unitOfMeasureType = UnitOfMeasureType.TON;
                    break;
                case "kwh":
                    unitOfMeasureType = UnitOfMeasureType.KWH;
                    break;
                case "nap":
                    unitOfMeasureType = UnitOfMeasureType.DAY;
                    break;
                case "ora":
                case "óra":
                    unitOfMeasureType = UnitOfMeasureType.HOUR;
                    break;
                case "per":
                case "perc":
                    unitOfMeasureType = UnitOfMeasureType.MINUTE;
                    break;
                case "hó":
                case "ho":
                case "hón":
                case "hon":
                case "hónap":
                case "honap":
                    unitOfMeasureType = UnitOfMeasureType.MONTH;
                    break;
                case "l":
                case "lit":
                case "liter":
                    unitOfMeasureType = UnitOfMeasureType.LITER;
                    break;
                case "km":
                case "kilometer":
                case "kilométer":
                case "kilóméter":
                    unitOfMeasureType = UnitOfMeasureType.KILOMETER;
                    break;
                case "m3":
                case "kobmeter":
                case "köbméter":
                    unitOfMeasureType = UnitOfMeasureType.CUBIC_METER;
                    break;
                case "m":
                case "met":
                case "mét":
                case "meter":
                case "méter":
                    unitOfMeasureType = UnitOfMeasureType.METER;
                    break;
                case "fm":
                case "folyom":
                case "folyóm":
                case "folyometer":
                case "folyóméter":
                    unitOfMeasureType = UnitOfMeasureType.LINEAR_METER;
                    break;
                case "kar":
                case "karton":
                    unitOfMeasureType = UnitOfMeasureType.CARTON;
                    break;
                case "dob":
                case "doboz":
                    unitOfMeasureType = UnitOfMeasureType.PACK;
                    break;
            }
            // Enum values such as unitOfMeasure and lineOperation are written with their ToString
            // names. Null children, such as a missing modification reference, are left out of the
            // element.
            return new XElement(xNamespaceData + "line",
                new XElement(xNamespaceData + "lineNumber", sorszam),
                lineModificationReference != null ? new XElement(xNamespaceData + "lineModificationReference",
                    new XElement(xNamespaceData + "lineNumberReference", lineModificationReference),
                    new XElement(xNamespaceData + "lineOperation", LineOperationType.CREATE)
                    ) : null,
                (termeknev.ToLower().Contains("előleg") && nettoAr>=0M ?
                new XElement(xNamespaceData + "advanceData", new XElement(xNamespaceData + "advanceIndicator", true)) : null),
                productCodes,
                new XElement(xNamespaceData + "lineExpressionIndicator", true),
                new XElement(xNamespaceData + "lineDescription", SimpleText512NotBlankType(termeknev)),
                new XElement(xNamespaceData + "quantity", mennyiseg),
                new XElement(xNamespaceData + "unitOfMeasure", unitOfMeasureType),
                new XElement(xNamespaceData + "unitOfMeasureOwn", SimpleText50NotBlankType(meNev)),
                new XElement(xNamespaceData + "unitPrice", unitPrice),
                invoiceCategoryType == InvoiceCategoryType.SIMPLIFIED ?
                new XElement(xNamespaceData + "lineAmountsSimplified",
                        new XElement(xNamespaceData + "lineVatRate", vatRateXElement),
                        new XElement(xNamespaceData + "lineGrossAmountSimplified", bruttoAr),
                        new XElement(xNamespaceData + "lineGrossAmountSimplifiedHUF", bruttoArFt)
                        ) :
                new XElement(xNamespaceData + "lineAmountsNormal",
                        new XElement(xNamespaceData + "lineNetAmountData",
                            new XElement(xNamespaceData + "lineNetAmount", nettoAr),
                            new XElement(xNamespaceData + "lineNetAmountHUF", nettoArFt)
                            ),
                        new XElement(xNamespaceData + "lineVatRate", vatRateXElement),
                        new XElement(xNamespaceData + "lineVatData",
                            new XElement(xNamespaceData + "lineVatAmount", afa),
                            new XElement(xNamespaceData + "lineVatAmountHUF", afaFt)
                            ),
                        new XElement(xNamespaceData + "lineGrossAmountData",
                            new XElement(xNamespaceData + "lineGrossAmountNormal", bruttoAr),
                            new XElement(xNamespaceData + "lineGrossAmountNormalHUF", bruttoArFt)
                            )),
                kozvetitettSzolgaltatas ? new XElement(xNamespaceData + "intermediatedService", kozvetitettSzolgaltatas) : null
                );
        }

        /// <summary>
        /// Wraps one code and its category in a productCode element. The category is written by its
        /// enum name.
        /// </summary>
        private XElement ProductCodeXElement(ProductCodeCategoryType productCodeCategoryType, string ertek)
        {
            return new XElement(xNamespaceData + "productCode",
                    new XElement(xNamespaceData + "productCodeCategory", productCodeCategoryType),
                    new XElement(xNamespaceData + "productCodeValue", ertek)
                    );
        }

        /// <summary>
        /// Emits exactly one of five VAT forms. Percentage and content pass through RateType. The
        /// out-of-scope and exemption forms write the code name and a fixed reason text, and a code
        /// without a listed text gets an empty reason. Any other choice sets hiba and returns null.
        /// </summary>
        private XElement VatRateValueXElement(ItemChoiceType2 itemChoiceType, decimal? afaKulcs, MentesKod? mentesKod)
        {
            switch (itemChoiceType)
            {
                case ItemChoiceType2.vatPercentage:
                    afaKulcs = RateType(afaKulcs); if (!afaKulcs.HasValue) return null;
                    return new XElement(xNamespaceData + "vatPercentage", afaKulcs);

                case ItemChoiceType2.vatOutOfScope:
                    string vatOutOfScopeReason = "";
                    switch (mentesKod)
                    {
                        case MentesKod.ATK: vatOutOfScopeReason = "Áfa tárgyi hatályán kívül/Outside the scope of VAT"; break;
                        case MentesKod.UNKNOWN: vatOutOfScopeReason = "3.0 előtti számlára hivatkozó, illetve előzmény nélküli módosító és sztornó számlák esetén használható, ha nem megállapítható az érték."; break;
                        case MentesKod.EUFAD37: vatOutOfScopeReason = "Áfa tv. 37. §-a alapján másik tagállamban teljesített, fordítottan adózó ügylet"; break;
                        case MentesKod.EUFADE: vatOutOfScopeReason = "Másik tagállamban teljesített, nem az Áfa tv. 37. §-a alá tartozó, fordítottan adózó ügylet"; break;
                        case MentesKod.EUE: vatOutOfScopeReason = "Másik tagállamban teljesített, nem fordítottan adózó ügylet"; break;
                        case MentesKod.HO: vatOutOfScopeReason = "Harmadik országban teljesített ügylet"; break;
                    }
                    return new XElement(xNamespaceData + "vatOutOfScope",
                        new XElement(xNamespaceData + "case", mentesKod.ToString()),
                        new XElement(xNamespaceData + "reason", vatOutOfScopeReason)
                        );
                case ItemChoiceType2.vatDomesticReverseCharge:
                    return new XElement(xNamespaceData + "vatDomesticReverseCharge", true);

                case ItemChoiceType2.vatExemption:
                    string vatExemptionReason = "";
                    switch (mentesKod)
                    {
                        case MentesKod.AAM: vatExemptionReason = "Alanyi adómentes"; break;
                        case MentesKod.TAM: vatExemptionReason = "„tárgyi adómentes” ill. a tevékenység közérdekű vagy speciális jellegére tekintettel adómentes"; break;
                        case MentesKod.KBAET: vatExemptionReason = "adómentes Közösségen belüli termékértékesítés, új közlekedési eszköz nélkül"; break;
                        case MentesKod.EAM: vatExemptionReason = "adómentes termékértékesítés a Közösség területén kívülre (termékexport harmadik országba)"; break;
                        case MentesKod.NAM: vatExemptionReason = "egyéb nemzetközi ügyletekhez kapcsolódó jogcímen megállapított adómentesség"; break;
                    }
                    return new XElement(xNamespaceData + "vatExemption",
                       new XElement(xNamespaceData + "case", mentesKod.ToString()),
                       new XElement(xNamespaceData + "reason", vatExemptionReason));

                case ItemChoiceType2.vatContent:
                    afaKulcs = RateType(afaKulcs); if (!afaKulcs.HasValue) return null;
                    return new XElement(xNamespaceData + "vatContent", afaKulcs);
            }
            hiba = "Nem lekezelt ÁFA mérték";
            return null;
        }

        /// <summary>
        /// Scans egyeb line by line and splits each line on '|'. Every line whose first field is
        /// "GY" puts its second field in front of megnevezes. Example: "GY|A1\nGY|B2" on "Pump"
        /// gives "B2 A1 Pump". DBNull leaves the name unchanged.
        /// </summary>
        private void GyariszamKiolvas(ref string megnevezes, object egyeb)
        {
            if (egyeb != DBNull.Value)
            {
                string[] sorok = egyeb.ToString().Split(new char[] { '\n' });
                foreach (string sor in sorok)
                {
                    string[] adatok = sor.Split(new char[] { '|' });
                    if (adatok[0] == "GY") megnevezes = adatok[1] + " " + megnevezes;
                }
            }
        }

        private string SimpleText15NotBlankType(object ertek)
        {
            return SimpleText(ertek, 15);
        }

        private string SimpleText50NotBlankType(object ertek)
        {
            return SimpleText(ertek, 50);
        }

        private string SimpleText200NotBlankType(object ertek)
        {
            return SimpleText(ertek, 200);
        }

        private string SimpleText255NotBlankType(object ertek)
        {
            return SimpleText(ertek, 255);
        }

        private string SimpleText512NotBlankType(object ertek)
        {
            return SimpleText(ertek, 512);
        }

        /// <summary>
        /// Trims, cuts to hossz characters, then replaces each CRLF with one space. Because the
        /// replacement shortens the text, the result never exceeds hossz. Example: a 60-character
        /// value becomes its first 50 characters under SimpleText50NotBlankType. A lone "\n" is
        /// left in place.
        /// </summary>
        private string SimpleText(object ertek, int hossz)
        {
            return (ertek.ToString().Trim().Length > hossz ? ertek.ToString().Trim().Substring(0, hossz) : ertek.ToString().Trim()).Replace("\r\n", " ");
        }

        /// <summary>
        /// Writes only the date part, in yyyy-MM-dd form. Any time of day is dropped.
        /// </summary>
        private string DateType(object ertek)
        {
            return Convert.ToDateTime(ertek).ToString("yyyy-MM-dd");
        }

        /// <summary>
        /// Returns null with hiba set when NumericTipus rejects the value. Otherwise the value is
        /// converted unchanged, without rounding.
        /// </summary>
        private decimal? ExchangeRateType(object ertek)
        {
            if (!TipusEllenorzo.NumericTipus(ertek, false, 8, 6, "Az árfolyam", ref hiba)) return null;
            return Convert.ToDecimal(ertek);
        }

        private decimal? QuantityType(object ertek)
        {
            if (!TipusEllenorzo.NumericTipus(ertek, true, 16, 6, "A mennyiség", ref hiba)) return null;
            return Convert.ToDecimal(ertek);
        }

        /// <summary>
        /// Unlike the sibling helpers, the accepted value is rounded to 2 decimals with midpoints
        /// away from zero. Example: 2.345 gives 2.35 and -2.345 gives -2.35.
        /// </summary>
        private decimal? MonetaryType(object ertek)
        {
            if (!TipusEllenorzo.NumericTipus(ertek, true, 16, null, "A pénzösszeg", ref hiba)) return null;
            return Math.Round(Convert.ToDecimal(ertek), 2, MidpointRounding.AwayFromZero);
        }

        private decimal? RateType(object ertek)
        {
            if (!TipusEllenorzo.NumericTipus(ertek, false, 1, 4, "A százalék", ref hiba)) return null;
            return Convert.ToDecimal(ertek);
        }

        /// <summary>
        /// The pattern needs two uppercase letters followed by 2–13 uppercase letters or digits. It
        /// is case-sensitive, so lowercase input is rejected and hiba is set.
        /// </summary>
        private bool IsCommunityVatNumberType(string adoszam)
        {
            Regex regex = new Regex("^[A-Z]{2}[0-9A-Z]{2,13}$");
            if (!regex.IsMatch(adoszam))
            {
                hiba = "Érvénytelen közösségi adószám";
                return false;
            }
            return true;
        }

        private bool IsProductCodeValueType(string termekkod)
        {
            Regex regex = new Regex("^[A-Z0-9]{2,30}$");
            if (!regex.IsMatch(termekkod))
            {
                hiba = "Érvénytelen termékkód érték";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Needs 3–10 characters that begin and end with an uppercase letter or a digit; the middle
        /// may also contain whitespace or hyphens. Example: "AB 1CD" matches. Unlike the other
        /// checks, it does not set hiba.
        /// </summary>
        private bool IsPostalCodeType(string irsz)
        {
            Regex regex = new Regex("^[A-Z0-9][A-Z0-9\\s\\-]{1,8}[A-Z0-9]$");
            return regex.IsMatch(irsz);
        }

        /// <summary>
        /// Returns the Name of the XmlEnumAttribute on the enum member when one is declared, and
        /// the member name otherwise. Example: a member marked XmlEnum("X") gives "X".
        /// </summary>
        private string EnumAttributeToString(Enum e)
        {
            var type = e.GetType();
            var info = type.GetField(e.ToString("G"));
            if (!info.IsDefined(typeof(XmlEnumAttribute), false))
            {
                return e.ToString("G");
            }
            else
            {
                var attributes = info.GetCustomAttributes(typeof(XmlEnumAttribute), false);
                var attribute = (XmlEnumAttribute)attributes[0];
                return attribute.Name;
            }
        }

        /// <summary>
        /// Formats with milliseconds and appends 'Z' as literal text without converting the time.
        /// ido should therefore already be in UTC for the timestamp to be correct.
        /// </summary>
        private string DateTimeToTimestampType(DateTime ido)
        {
            return ido.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'");
        }
    }
}
