using System.Collections.Generic;
using System.Xml.Serialization;

/*
 * 
 * A NAV Online Számla API 3.0 válaszainak XmlSerializer osztályai és a kérésekben
 * használt felsorolás típusok. Csak a program által olvasott tagok szerepelnek;
 * a válasz többi elemét az XmlSerializer átugorja.
 * 
 */

namespace Quameno
{
    /// <summary>
    /// A NAV API névterei
    /// </summary>
    internal static class NavNevter
    {
        public const string Api = "http://schemas.nav.gov.hu/OSA/3.0/api";
        public const string Common = "http://schemas.nav.gov.hu/NTCA/1.0/common";
        public const string Base = "http://schemas.nav.gov.hu/OSA/3.0/base";
        public const string Data = "http://schemas.nav.gov.hu/OSA/3.0/data";
    }

    #region Válaszok

    /// <summary>
    /// POST /tokenExchange válasza
    /// </summary>
    [XmlType(AnonymousType = true, Namespace = NavNevter.Api)]
    [XmlRoot(Namespace = NavNevter.Api, IsNullable = false)]
    public class TokenExchangeResponse
    {
        [XmlElement(Namespace = NavNevter.Common)]
        public BasicResultType result { get; set; }

        /// <summary>
        /// A kiadott token AES-128 ECB kódolt alakja (BASE64 a válaszban)
        /// </summary>
        [XmlElement(DataType = "base64Binary")]
        public byte[] encodedExchangeToken { get; set; }
    }

    /// <summary>
    /// POST /manageInvoice válasza
    /// </summary>
    [XmlType(AnonymousType = true, Namespace = NavNevter.Api)]
    [XmlRoot(Namespace = NavNevter.Api, IsNullable = false)]
    public class ManageInvoiceResponse
    {
        [XmlElement(Namespace = NavNevter.Common)]
        public BasicResultType result { get; set; }

        public string transactionId { get; set; }
    }

    /// <summary>
    /// POST /queryTransactionStatus válasza
    /// </summary>
    [XmlType(AnonymousType = true, Namespace = NavNevter.Api)]
    [XmlRoot(Namespace = NavNevter.Api, IsNullable = false)]
    public class QueryTransactionStatusResponse
    {
        [XmlElement(Namespace = NavNevter.Common)]
        public BasicResultType result { get; set; }

        public ProcessingResultListType processingResults { get; set; }
    }

    /// <summary>
    /// POST /queryInvoiceData válasza
    /// </summary>
    [XmlType(AnonymousType = true, Namespace = NavNevter.Api)]
    [XmlRoot(Namespace = NavNevter.Api, IsNullable = false)]
    public class QueryInvoiceDataResponse
    {
        [XmlElement(Namespace = NavNevter.Common)]
        public BasicResultType result { get; set; }

        /// <summary>
        /// Nincs találat esetén null
        /// </summary>
        public InvoiceDataResultType invoiceDataResult { get; set; }
    }

    /// <summary>
    /// POST /queryTaxpayer válasza
    /// </summary>
    [XmlType(AnonymousType = true, Namespace = NavNevter.Api)]
    [XmlRoot(Namespace = NavNevter.Api, IsNullable = false)]
    public class QueryTaxpayerResponse
    {
        [XmlElement(Namespace = NavNevter.Common)]
        public BasicResultType result { get; set; }
    }

    /// <summary>
    /// POST /queryInvoiceDigest válasza
    /// </summary>
    [XmlType(AnonymousType = true, Namespace = NavNevter.Api)]
    [XmlRoot(Namespace = NavNevter.Api, IsNullable = false)]
    public class QueryInvoiceDigestResponse
    {
        public InvoiceDigestResultType invoiceDigestResult { get; set; }
    }

    /// <summary>
    /// Az API általános hibaválasza (HTTP 400/500 törzsében)
    /// </summary>
    [XmlType(AnonymousType = true, Namespace = NavNevter.Api)]
    [XmlRoot(Namespace = NavNevter.Api, IsNullable = false)]
    public class GeneralErrorResponse
    {
        [XmlElement(Namespace = NavNevter.Common)]
        public BasicResultType result { get; set; }
    }

    /// <summary>
    /// Az API kivétel válasza (common névtérben, a result elemei közvetlenül a gyökér alatt)
    /// </summary>
    [XmlType(AnonymousType = true, Namespace = NavNevter.Common)]
    [XmlRoot(Namespace = NavNevter.Common, IsNullable = false)]
    public class GeneralExceptionResponse
    {
        public FunctionCodeType funcCode { get; set; }

        public string errorCode { get; set; }

        public string message { get; set; }
    }

    #endregion

    #region Válasz altípusok

    /// <summary>
    /// Alap válaszeredmény adatok
    /// </summary>
    [XmlType(Namespace = NavNevter.Common)]
    public class BasicResultType
    {
        public FunctionCodeType funcCode { get; set; }

        public string errorCode { get; set; }

        public string message { get; set; }
    }

    /// <summary>
    /// Funkciókód
    /// </summary>
    [XmlType(Namespace = NavNevter.Common)]
    public enum FunctionCodeType
    {
        OK,
        ERROR,
    }

    /// <summary>
    /// A kéréshez tartozó feldolgozási eredmények
    /// </summary>
    [XmlType(Namespace = NavNevter.Api)]
    public class ProcessingResultListType
    {
        [XmlElement("processingResult")]
        public ProcessingResultType[] processingResult { get; set; }
    }

    /// <summary>
    /// Számla feldolgozási eredmény
    /// </summary>
    [XmlType(Namespace = NavNevter.Api)]
    public class ProcessingResultType
    {
        /// <summary>
        /// A számla sorszáma a kérésen belül (1-től)
        /// </summary>
        public int index { get; set; }

        public InvoiceStatusType invoiceStatus { get; set; }

        /// <summary>
        /// Üzleti validációs üzenetek; üzenet nélkül üres lista
        /// </summary>
        [XmlElement("businessValidationMessages")]
        public List<BusinessValidationResultType> businessValidationMessages { get; set; } = new List<BusinessValidationResultType>();
    }

    /// <summary>
    /// Üzleti validációs eredmény
    /// </summary>
    [XmlType(Namespace = NavNevter.Api)]
    public class BusinessValidationResultType
    {
        public string validationErrorCode { get; set; }
    }

    /// <summary>
    /// Számlaszámra történő lekérdezés eredménye
    /// </summary>
    [XmlType(Namespace = NavNevter.Api)]
    public class InvoiceDataResultType
    {
        /// <summary>
        /// A számla adatai (BASE64 a válaszban; tömörítve, ha compressedContentIndicator)
        /// </summary>
        [XmlElement(DataType = "base64Binary")]
        public byte[] invoiceData { get; set; }

        public AuditDataType auditData { get; set; }

        public bool compressedContentIndicator { get; set; }
    }

    /// <summary>
    /// A számla audit adatai
    /// </summary>
    [XmlType(Namespace = NavNevter.Api)]
    public class AuditDataType
    {
        public string transactionId { get; set; }

        public int index { get; set; }
    }

    /// <summary>
    /// Számla kivonat lekérdezés eredménye
    /// </summary>
    [XmlType(Namespace = NavNevter.Api)]
    public class InvoiceDigestResultType
    {
        /// <summary>
        /// Az elérhető utolsó lapszám
        /// </summary>
        public int availablePage { get; set; }
    }

    #endregion

    #region Felsorolás típusok (a tagok neve a szolgáltatás által írt érték)

    /// <summary>
    /// Kimenő vagy bejövő számla keresési paramétere (api)
    /// </summary>
    [XmlType(Namespace = NavNevter.Api)]
    public enum InvoiceDirectionType
    {
        INBOUND,
        OUTBOUND,
    }

    /// <summary>
    /// Számlaművelet típus (api)
    /// </summary>
    [XmlType(Namespace = NavNevter.Api)]
    public enum ManageInvoiceOperationType
    {
        CREATE,
        MODIFY,
        STORNO,
    }

    /// <summary>
    /// A számla feldolgozási státusza (api)
    /// </summary>
    [XmlType(Namespace = NavNevter.Api)]
    public enum InvoiceStatusType
    {
        RECEIVED,
        PROCESSING,
        SAVED,
        DONE,
        ABORTED,
    }

    /// <summary>
    /// A számlázóprogram működési típusa (api)
    /// </summary>
    [XmlType(Namespace = NavNevter.Api)]
    public enum SoftwareOperationType
    {
        LOCAL_SOFTWARE,
    }

    /// <summary>
    /// Vevő ÁFA szerinti státusza (data)
    /// </summary>
    [XmlType(Namespace = NavNevter.Data)]
    public enum CustomerVatStatusType
    {
        DOMESTIC,
        OTHER,
        PRIVATE_PERSON,
    }

    /// <summary>
    /// Fizetés módja (base)
    /// </summary>
    [XmlType(Namespace = NavNevter.Base)]
    public enum PaymentMethodType
    {
        TRANSFER,
        CASH,
        CARD,
        VOUCHER,
        OTHER,
    }

    /// <summary>
    /// A számla típusa (base)
    /// </summary>
    [XmlType(Namespace = NavNevter.Base)]
    public enum InvoiceCategoryType
    {
        NORMAL,
        SIMPLIFIED,
    }

    /// <summary>
    /// A számla megjelenési formája (base)
    /// </summary>
    [XmlType(Namespace = NavNevter.Base)]
    public enum InvoiceAppearanceType
    {
        PAPER,
        ELECTRONIC,
    }

    /// <summary>
    /// A VatRateType választható elemei (data): a tag neve az elem neve
    /// </summary>
    [XmlType(Namespace = NavNevter.Data, IncludeInSchema = false)]
    public enum ItemChoiceType2
    {
        vatPercentage,
        vatContent,
        vatExemption,
        vatOutOfScope,
        vatDomesticReverseCharge,
    }

    /// <summary>
    /// A termékkód fajtája (data)
    /// </summary>
    [XmlType(Namespace = NavNevter.Data)]
    public enum ProductCodeCategoryType
    {
        VTSZ,
        SZJ,
        KN,
    }

    /// <summary>
    /// Mennyiség egység (data)
    /// </summary>
    [XmlType(Namespace = NavNevter.Data)]
    public enum UnitOfMeasureType
    {
        PIECE,
        KILOGRAM,
        TON,
        KWH,
        DAY,
        HOUR,
        MINUTE,
        MONTH,
        LITER,
        KILOMETER,
        CUBIC_METER,
        METER,
        LINEAR_METER,
        CARTON,
        PACK,
        OWN,
    }

    /// <summary>
    /// A számlatétel módosítás típusa (data)
    /// </summary>
    [XmlType(Namespace = NavNevter.Data)]
    public enum LineOperationType
    {
        CREATE,
    }

    #endregion
}
