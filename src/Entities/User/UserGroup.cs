/*
 * Describes a user group by its ID and description, with a flag marking administrator groups; all
 * three properties are data members.
 */
namespace DeviceManager.WPF.Entities.User
{
    using System;
    using System.Runtime.Serialization;

    [DataContract]
    [Serializable]
    public class UserGroup
    {
        #region Properties
        [DataMember]
        public int GroupID { get; set; }
        [DataMember]
        public bool AdministratorGroup { get; set; }
        [DataMember]
        public string GroupDescription { get; set; }
        #endregion Properties
    }
}
