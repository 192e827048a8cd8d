/*
 * Extends SecurityResponse with a single Company, which is serialised as a data member next to the
 * base members.
 */
namespace DeviceManager.WPF.Entities.Company
{
    using System;
    using System.Runtime.Serialization;
    using TuningLibrary.BL.Entities.Security;

    [DataContract]
    [Serializable]
    public class CompanyResponse : SecurityResponse
    {
        #region Properties
        [DataMember]
        public Company Company { get; set; }
        #endregion Properties
    }
}
