/*
 * Plain data classes for an online tender: vendors, tender headers and issuers, catalog items with
 * the vendor's reply, abstentions, logins, stored propositions and approval records, with
 * ProposalInfo gathering a tender, vendor, signer, items, attachments and declaration objects into
 * one proposal. None of the classes holds logic, so any rule beyond property types sits in the
 * annotations. The annotation classes at the end take the same constructor arguments as their
 * names suggest but store none of them, so within this code the annotations mark properties
 * without carrying their limits.
 */
namespace Ixsator.OnlineTender.Entities {
    using System;
    using System.ComponentModel.DataAnnotations;

    /// <summary>
    /// Vendor uses an int Id, unlike Item and Proposition, whose Id is a string.
    /// </summary>
    public class Vendor {
        public int Id { get; set; }
    
        public string Number { get; set; }
    
        public string Name { get; set; }
    
        public string QualityLevels { get; set; }
    
        public string Phone { get; set; }
    
        public string Email { get; set; }
    }
    
    
    /// <summary>
    /// One tender line. The fields above QualityLevel describe what is requested, and Currency is
    /// kept per item apart from TenderHeader.Currency.
    /// </summary>
    public class Item {
        public string Id { get; set; }
    
        public string CatalogNumber { get; set; }
    
        public string Name { get; set; }
    
        public string Description { get; set; }
    
        public decimal MinimalPercent { get; set; }
    
        public decimal RequiredQuantity { get; set; }
    
        public string UnitOfMeasure { get; set; }
    
        /// <summary>
        /// Nullable, so an item can carry no supply date at all rather than a default DateTime.
        /// </summary>
        public System.Nullable<System.DateTime> SupplyDate { get; set; }
    
        public string SupplyLocation { get; set; }
    
        // The next fields are the vendor's response
        public string QualityLevel { get; set; }
    
        public decimal ProposedQuantity { get; set; }
    
        public decimal ProposedPrice { get; set; }

        public string Currency { get; set; }
    }
    
    /// <summary>
    /// Identifies the tender and vendor by int ids, the same type as TenderHeader.Id and Vendor.Id,
    /// and also copies the tender's name.
    /// </summary>
    public class AbstainInfo {

        public int TenderId { get; set; }
    
        public int VendorId { get; set; }
    
        public string Remarks { get; set; }
    
        public string Reason { get; set; }

        public string TenderName { get; set; }
    }

    public class TenderHeader {
        public int Id { get; set; }
    
        public string Name { get; set; }
    
        public string Description { get; set; }
    
        public string Currency { get; set; }
    
        public System.DateTime LastReplyDate { get; set; }
    
        public System.DateTime UpdatedAt { get; set; }
    }
    
    /// <summary>
    /// C# enum properties start at 0, not at Unset. For example, a new NationalPriority has
    /// WorkArea equal to PriorityAreas.A and ServicesCitizenshipStatus equal to Citizen, while
    /// ProductType starts at Unset because that enum's Unset is 0.
    /// </summary>
    public class NationalPriority {

        public bool IsNationalPriority { get; set; }
    
        public PriorityProductTypes ProductType { get; set; }
    
        public PriorityAreas GoodsPlantArea { get; set; }
    
        public CitizenshipStatuses ServicesCitizenshipStatus { get; set; }
    
        public PriorityEmployeeNumbers RequestorEmployeeNumbers { get; set; }
    
        public PriorityEmployeeNumbers SubContractorEmployeeNumbers { get; set; }
    
        [Required()]
        public PriorityAreas WorkArea { get; set; }
    
        /// <summary>
        /// Nullable, so a missing percent stays null instead of reading as 0. The Range arguments
        /// mark 0 to 100.
        /// </summary>
        [Required()]
        [Range(0, 100)]
        public System.Nullable<decimal> WorkAreaPercentTotal { get; set; }
    
        [Range(0, 100)]
        public System.Nullable<decimal> WorkAreaPercentRequestor { get; set; }
    
        [Range(0, 100)]
        public System.Nullable<decimal> WorkAreaPercentSubContractor { get; set; }
    }
    
    
    /// <summary>
    /// Each count's Range runs from 0 up to Int32.MaxValue, so only the lower bound limits
    /// anything. The properties after Total share names with the members of PriorityAreas other
    /// than Unset.
    /// </summary>
    public class PriorityEmployeeNumbers {

        [Required()]
        [Range(0, global::System.Int32.MaxValue)]
        public System.Nullable<int> Total { get; set; }
    
        [Range(0, global::System.Int32.MaxValue)]
        public System.Nullable<int> A { get; set; }
    
        [Range(0, global::System.Int32.MaxValue)]
        public System.Nullable<int> B { get; set; }
    
        [Range(0, global::System.Int32.MaxValue)]
        public System.Nullable<int> Frontier { get; set; }
    
        [Range(0, global::System.Int32.MaxValue)]
        public System.Nullable<int> Jerusalem { get; set; }
    }
    
    /// <summary>
    /// IsNationalPriorityApplicable is a flag of its own, separate from the IsNationalPriority flag
    /// inside the NationalPriority object it sits beside.
    /// </summary>
    public class ProposalInfo {

        public Tender Tender { get; set; }
    
        public Vendor Vendor { get; set; }
    
        public Signer Signer { get; set; }
    
        public System.DateTime CreatedAt { get; set; }
    
        public decimal VatPercent { get; set; }
    
        [Required()]
        public Item[] Items { get; set; }
    
        /// <summary>
        /// The StringLength argument caps the comment at 500 characters.
        /// </summary>
        [StringLength(500)]
        public string Comment { get; set; }
    
        [Required()]
        public string ContactPhone { get; set; }
    
        public string ContactEmail { get; set; }
    
        public AttachementInfo[] Attachments { get; set; }
    
        public IsraeliProduct IsraeliProduct { get; set; }
    
        public FemaleOwnership FemaleOwnership { get; set; }
    
        public bool IsNationalPriorityApplicable { get; set; }
    
        public NationalPriority NationalPriority { get; set; }

        public ItemSum ItemSum { get; set; }
    }
    
    
    public class FemaleOwnership {

        public bool IsFemaleOwnership { get; set; }
    }
    
    /// <summary>
    /// Both descriptions are limited to 500 characters and both percents to 0 to 100. Only the
    /// requestor pair is marked Required.
    /// </summary>
    public class IsraeliProduct {
        public bool IsIsraeliProduct { get; set; }
    
        [StringLength(500)]
        [Required()]
        public string MadeByRequestorDescription { get; set; }
    
        [Required()]
        [Range(0, 100)]
        public System.Nullable<decimal> MadeByRequestorPercent { get; set; }
    
        [StringLength(500)]
        public string MadeBySubContractorDescription { get; set; }
    
        [Range(0, 100)]
        public System.Nullable<decimal> MadeBySubContractorPercent { get; set; }
    }

    /// <summary>
    /// Wraps a single flag so the proposal treats it like its other declaration objects.
    /// </summary>
    public class ItemSum
    {
        public bool IsItemSum { get; set; }
    }

    /// <summary>
    /// ProposalApproval is 0, so it is the value ApprovalInfo.Type holds until it is set.
    /// </summary>
    public enum ApprovalType {
        ProposalApproval = 0,
        Absatin = 1
    }

    /// <summary>
    /// Unset is -1, so a property of this type defaults to Citizen, not Unset.
    /// </summary>
    public enum CitizenshipStatuses {
        Unset = -1,
        Citizen = 0,
        PermanentResident = 1,
        RegisteredCorporation = 2
    }

    public enum PriorityAreas {
        Unset = -1,
        A = 0,
        B = 1,
        Frontier = 2,
        Jerusalem = 3
    }

    public enum PriorityProductTypes {
        Unset = 0,
        Services = 1,
        Goods = 2
    }

    public class Signer {

        public string CerificateSubject { get; set; }
        public string CerificateSerial { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public string Description { get; set; }
    }
    
    public class Tender {
        public TenderHeader Header { get; set; }
        public TenderIssuer Issuer { get; set; }
    }

    public class AttachementInfo {
        public string Path { get; set; }

        public long Size { get; set; }
    }

    public class TenderIssuer
    {
        public string Organization { get; set; }
        public string Group { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
    }

    /// <summary>
    /// CompletedSuccessfuly holds true, false or null, so an outcome that was never recorded stays
    /// apart from false.
    /// </summary>
    public class Proposition
    {
        public string Id { get; set; }
        public int TenderId { get; set; }
        public int VendorId { get; set; }
        public string SignerCerificateSubject { get; set; }
        public decimal Total { get; set; }
        public decimal VatPercent { get; set; }
        public System.DateTime CreateAt { get; set; }
        public System.DateTime UpdateAt { get; set; }
        public System.Nullable<bool> CompletedSuccessfuly { get; set; }
        public string ExceptionData { get; set; }
    }

    public class LoginDetails {
        public int TenderId { get; set; }
        public int VendorId { get; set; }
        public System.DateTime LoginTime { get; set; }
        public string UserIP { get; set; }
    }

    /// <summary>
    /// One approval stored as three strings named for XML, HTML and JSON, with Type telling a
    /// proposal approval from an Absatin.
    /// </summary>
    public class ApprovalInfo {

        public string Id { get; set; }
        public string Xml { get; set; }
        public string Html { get; set; }
        public string Json { get; set; }
        public ApprovalType Type { get; set; }
    }
}

namespace System.ComponentModel.DataAnnotations {
    /// <summary>
    /// The constructor takes no arguments and keeps nothing.
    /// </summary>
    class RequiredAttribute:Attribute {
        public RequiredAttribute(){}
    }

    /// <summary>
    /// Takes int bounds only, so the Range marks on decimal properties give whole-number limits,
    /// and the bounds are discarded.
    /// </summary>
    class RangeAttribute : Attribute {
        public RangeAttribute(int x,int y) { }
    }

    /// <summary>
    /// The length argument is accepted and dropped.
    /// </summary>
    class StringLengthAttribute : Attribute {
        public StringLengthAttribute(int x) { }
    }
}
