/*
 * Holds one company's record: identity, contact details, address fields, three availability flags,
 * a customer code and a record count.
 */
namespace DeviceManager.WPF.Entities.Company
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// With [DataContract], DataContractSerializer includes only members marked [DataMember]; every
    /// property here is marked, so all of them are serialised.
    /// </summary>
    [DataContract]
    [Serializable]
    public class Company
    {
        #region Properties
        [DataMember]
        public int CompanyID { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public short CompanyTypeID { get; set; }
        [DataMember]
        public string WebsiteUrl { get; set; }
        [DataMember]
        public bool Active { get; set; }
        [DataMember]
        public string EmailAddress { get; set; }
        [DataMember]
        public string ContactPersonFirstName { get; set; }
        [DataMember]
        public string ContactPersonLastName { get; set; }
        [DataMember]
        public short AddressTypeID { get; set; }
        [DataMember]
        public string AddressDetail { get; set; }
        [DataMember]
        public string Province { get; set; }
        [DataMember]
        public string Region { get; set; }
        [DataMember]
        public string PostalCode { get; set; }
        [DataMember]        
        public bool FitmentAvailable { get; set; }
        [DataMember]
        public bool DynoAvailable { get; set; }
        [DataMember]
        public bool ProgrammerAvailable { get; set; }
        [DataMember]
        public short CustomerCode { get; set; }
        [DataMember]
        public virtual int RecordCount { get; set; }
        #endregion Properties
    }
}
